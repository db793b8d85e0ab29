using System.IO;
using System.Text;

namespace GameloopFix;

/// <summary>PUBG save fixtures and the PubgGraphics rule checks run by --self-test.</summary>
public static class FeatureTests
{
    /// <summary>
    /// Builds a small Active.sav that PubgGraphics.Validate accepts: the GVAS header, the required
    /// int fields laid out as PubgGraphics.Prefix writes them, the GFBestQ pair when
    /// optionalFields, the HasGraphicsSeparateConfig flag when separate, and a closing "None"
    /// record outside the graphics fields. Without values it holds (3, 3, 4, 4), a profile no test
    /// edits to.
    /// </summary>
    public static byte[] SaveFixture(bool separate, GraphicsProfile? values, bool optionalFields)
    {
        var v=values??new GraphicsProfile(3,3,4,4,null);
        using var ms=new MemoryStream(); using var w=new BinaryWriter(ms, Encoding.UTF8, true);
        w.Write("GVAS"u8); w.Write(2); w.Write(529);
        void Text(string s){var raw=Encoding.ASCII.GetBytes(s+"\0");w.Write(raw.Length);w.Write(raw);}
        void Header(string name,string type,int size){Text(name);Text(type);w.Write(size);w.Write(0);}
        void Int(string name,int value){Header(name,"IntProperty",4);w.Write((byte)0);w.Write(value);}
        Int("BattleRenderQuality",v.BattleQuality);Int("LobbyRenderQuality",v.LobbyQuality);Int("ManorRenderQuality",v.LobbyQuality);Int("MainCityRenderQuality",v.LobbyQuality);
        if(optionalFields){Int("GFBestQBattle",v.BattleQuality);Int("GFBestQLobby",v.LobbyQuality);}
        Int("BattleFPS",v.BattleFps);Int("LobbyFPS",v.LobbyFps);Int("MainCityFPS",v.LobbyFps);
        if(separate){Header("HasGraphicsSeparateConfig","BoolProperty",0);w.Write((byte)(values?.Separate==true?1:0));w.Write((byte)0);}
        // The tests flip the last byte as a game-side change, so the save ends outside the graphics fields.
        Text("None"); w.Write(0);
        w.Flush(); return ms.ToArray();
    }

    /// <summary>Checks the rules PubgGraphics states in its comments, one PASS/FAIL line each.</summary>
    public static IEnumerable<string> Run()
    {
        var results=new List<string>();
        void Test(string name,Func<bool> body)
        {
            try{results.Add((body()?"PASS ":"FAIL ")+name);}
            catch(Exception ex){results.Add("FAIL "+name+": "+ex);}
        }
        // Only IOException counts as a refusal, as in GameLoopLaunchTests.AssertRejected.
        static bool Refused(Action action){try{action();return false;}catch(IOException){return true;}}
        byte[] f=SaveFixture(true,new GraphicsProfile(3,3,4,4,false),true);
        Test("PUBG save with a duplicated field is refused",()=>Refused(()=>PubgGraphics.Validate(f.Concat(f[12..]).ToArray())));
        Test("PUBG save with an unknown header version is refused",()=>{var bad=(byte[])f.Clone();bad[8]^=1;return Refused(()=>PubgGraphics.Read(bad));});
        Test("Lobby quality is mirrored to manor, main city and GFBestQLobby",()=>
        {
            var e=PubgGraphics.Edit(f,new GraphicsProfile(3,5,4,4,false));
            return new[]{"LobbyRenderQuality","ManorRenderQuality","MainCityRenderQuality","GFBestQLobby"}.All(n=>PubgGraphics.ReadInt(e,n)==5)&&PubgGraphics.ReadInt(e,"GFBestQBattle")==3;
        });
        Test("MainCityFPS follows LobbyFPS",()=>{var e=PubgGraphics.Edit(f,new GraphicsProfile(3,3,4,6,false));return PubgGraphics.ReadInt(e,"MainCityFPS")==6&&PubgGraphics.ReadInt(e,"BattleFPS")==4;});
        Test("Separate-config flag is raised only when something changed",()=>
            PubgGraphics.Edit(f,PubgGraphics.Read(f)).SequenceEqual(f)&&PubgGraphics.Read(PubgGraphics.Edit(f,new GraphicsProfile(5,3,4,4,false))).Separate==true);
        Test("Unknown saved value may be kept but a new unknown value is refused",()=>
        {
            var unknown=SaveFixture(false,new GraphicsProfile(9,3,4,4,null),false);
            return PubgGraphics.Read(PubgGraphics.Edit(unknown,new GraphicsProfile(9,5,4,4,null))).BattleQuality==9&&Refused(()=>PubgGraphics.Edit(unknown,new GraphicsProfile(2,3,4,4,null)));
        });
        Test("PUBG option names fall back for unknown values",()=>
            PubgGraphics.QualityName(9)=="Unknown PUBG option (9)"&&PubgGraphics.FpsName(6)=="90 FPS"&&PubgGraphics.FpsName(7)=="90 FPS"&&PubgGraphics.FpsName(8)=="120 FPS"&&PubgGraphics.FpsName(2)=="Unknown PUBG option (2)");
        return results;
    }
}
