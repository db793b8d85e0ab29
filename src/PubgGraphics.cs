/*
 * Reads and edits graphics quality and frame-rate values inside a binary "GVAS" save held in a
 * byte array. Each field is found by rebuilding its exact header bytes and requiring exactly one
 * match, so an unexpected layout is rejected rather than guessed. Validate checks the header and
 * every required field, Read returns the four main values plus an optional separate-config flag,
 * and Edit copies the bytes and overwrites only the values that changed, together with their
 * companion fields.
 */
using System.IO;
using System.Text;

namespace GameloopFix;

public static class PubgGraphics
{
    /// <summary>
    /// Edit accepts only values in these tables or the value already stored.
    /// </summary>
    public static readonly (string Label, int Value)[] Qualities = [("Super Smooth",1),("Balanced",3),("HD",4),("HDR",5),("Ultra HD",6)];
    public static readonly (string Label, int Value)[] Rates = [("Medium",3),("High",4),("Ultra",5),("90 FPS",6),("90 FPS (preset)",7),("120 FPS",8)];
    public static readonly string[] QualityFields = ["BattleRenderQuality","LobbyRenderQuality","GFBestQBattle","GFBestQLobby","ManorRenderQuality","MainCityRenderQuality"];
    /// <summary>
    /// These may be absent; Validate checks their layout only when the name occurs.
    /// </summary>
    public static readonly string[] OptionalQualityFields = ["GFBestQBattle","GFBestQLobby"];
    public static readonly string[] FpsFields = ["BattleFPS","LobbyFPS","MainCityFPS"];

    /// <summary>
    /// Builds the header expected before a value: for name and type, an int length then the ASCII
    /// text with a trailing zero byte, then the int size and an int zero. For "BattleFPS",
    /// "IntProperty", 4 that is 4+10+4+12+4+4 = 38 bytes. A size that does not fit an int throws
    /// OverflowException.
    /// </summary>
    static byte[] Prefix(string name, string type, long size)
    {
        using var ms=new MemoryStream(); using var w=new BinaryWriter(ms, Encoding.UTF8, true);
        foreach(string s in new[]{name,type}){var raw=Encoding.ASCII.GetBytes(s+"\0");w.Write(raw.Length);w.Write(raw);}
        w.Write(checked((int)size)); w.Write(0);
        return ms.ToArray();
    }

    static int Offset(byte[] bytes, string name, string type, long size)
    {
        byte[] prefix=Prefix(name,type,size); int found=-1;
        // Keeps scanning after a hit so that a second copy of the header is caught.
        for(int i=0;i<=bytes.Length-prefix.Length;i++)
            if(bytes.AsSpan(i,prefix.Length).SequenceEqual(prefix))
            {
                if(found!=-1)throw new IOException("Duplicate field "+name+"; unsupported save structure.");
                found=i+prefix.Length;
            }
        // At least five bytes must follow the header: a one-byte flag plus a four-byte int.
        if(found<0||found+5>bytes.Length)throw new IOException("Missing/invalid "+name+" field; this save version is not supported.");
        // An int field needs a zero byte after the header, with the value following; a bool keeps
        // its value in that byte, so it must be 0 or 1 and the next byte 0.
        if(type=="IntProperty" && bytes[found]!=0 || type=="BoolProperty" && (bytes[found]>1 || bytes[found+1]!=0))
            throw new IOException("Unsupported property metadata: "+name);
        return type=="IntProperty"?found+1:found;
    }

    static int SeparateOffset(byte[] bytes)
    {
        // If the name is absent this returns -1; if it is present with a different header, Offset
        // throws.
        if(!bytes.AsSpan().IndexOf("HasGraphicsSeparateConfig\0"u8).Equals(-1))
            return Offset(bytes,"HasGraphicsSeparateConfig","BoolProperty",0);
        return -1;
    }
    static int OptionalIntOffset(byte[] bytes,string name)=>bytes.AsSpan().IndexOf(Encoding.ASCII.GetBytes(name+"\0")).Equals(-1)?-1:Offset(bytes,name,"IntProperty",4);

    public static void Validate(byte[] bytes)
    {
        if(bytes.Length<100 || bytes.Length>2_097_152 || !bytes[..4].SequenceEqual("GVAS"u8) ||
           BitConverter.ToInt32(bytes,4)!=2 || BitConverter.ToInt32(bytes,8)!=529)
            throw new IOException("Unsupported Active.sav header/version. No guessed offsets will be used.");
        if(bytes.AsSpan().IndexOf("BattleRenderQuality\0"u8)<0)
            throw new IOException("This PUBG save has no supported battle/lobby graphics fields. " +
                "Open PUBG to the lobby, save its graphics choices, close the game, then reconnect. A newer save format will remain read-only until its fields are verified.");
        // Each lookup throws on a missing, duplicated or malformed field, so Read and Edit can
        // rely on them afterwards.
        foreach(string n in QualityFields.Except(OptionalQualityFields).Concat(FpsFields))Offset(bytes,n,"IntProperty",4);
        foreach(string n in OptionalQualityFields)OptionalIntOffset(bytes,n);
        SeparateOffset(bytes);
    }
    public static int ReadInt(byte[] bytes,string name)=>BitConverter.ToInt32(bytes,Offset(bytes,name,"IntProperty",4));
    public static int? ReadOptionalInt(byte[] bytes,string name)=>OptionalIntOffset(bytes,name) is var o and >=0?BitConverter.ToInt32(bytes,o):null;
    public static GraphicsProfile Read(byte[] bytes)
    {
        // The flag is null when absent and true only when its byte is 1.
        Validate(bytes); int s=SeparateOffset(bytes);
        return new(ReadInt(bytes,"BattleRenderQuality"),ReadInt(bytes,"LobbyRenderQuality"),ReadInt(bytes,"BattleFPS"),ReadInt(bytes,"LobbyFPS"),s>=0?bytes[s]==1:null);
    }
    public static byte[] Edit(byte[] source, GraphicsProfile requested)
    {
        // A value equal to the saved one passes even if unlisted, so an unchanged unknown value
        // never blocks an edit.
        bool QualityAllowed(int requestedValue,int savedValue)=>requestedValue==savedValue||Qualities.Any(q=>q.Value==requestedValue);
        bool RateAllowed(int requestedValue,int savedValue)=>requestedValue==savedValue||Rates.Any(r=>r.Value==requestedValue);
        var current=Read(source);
        if(!(QualityAllowed(requested.BattleQuality,current.BattleQuality)&&QualityAllowed(requested.LobbyQuality,current.LobbyQuality)&&
             RateAllowed(requested.BattleFps,current.BattleFps)&&RateAllowed(requested.LobbyFps,current.LobbyFps)))
            throw new IOException("Choose only the sample-verified graphics/FPS options, or keep the exact saved value.");
        var output=(byte[])source.Clone();
        // The offset is found again in the copy; only value bytes change, so headers still match.
        void Set(string field,int value)=>BitConverter.GetBytes(value).CopyTo(output,Offset(output,field,"IntProperty",4));
        if(requested.BattleQuality!=current.BattleQuality){Set("BattleRenderQuality",requested.BattleQuality);if(OptionalIntOffset(output,"GFBestQBattle")>=0)Set("GFBestQBattle",requested.BattleQuality);}
        if(requested.LobbyQuality!=current.LobbyQuality){foreach(string f in new[]{"LobbyRenderQuality","GFBestQLobby","ManorRenderQuality","MainCityRenderQuality"})if(f!="GFBestQLobby"||OptionalIntOffset(output,f)>=0)Set(f,requested.LobbyQuality);}
        if(requested.BattleFps!=current.BattleFps)Set("BattleFPS",requested.BattleFps);
        if(requested.LobbyFps!=current.LobbyFps){Set("LobbyFPS",requested.LobbyFps);Set("MainCityFPS",requested.LobbyFps);}
        // Any change sets the separate-config flag to 1 when present; an unchanged profile returns
        // a plain copy.
        if(requested.BattleQuality!=current.BattleQuality||requested.LobbyQuality!=current.LobbyQuality||requested.BattleFps!=current.BattleFps||requested.LobbyFps!=current.LobbyFps)
        {
            int separate=SeparateOffset(output);
            if(separate>=0)output[separate]=1;
        }
        return output;
    }
    /// <summary>
    /// FirstOrDefault yields a tuple with a null Label, so 2 becomes "Unknown PUBG option (2)".
    /// </summary>
    public static string QualityName(int value)=>Qualities.FirstOrDefault(q=>q.Value==value).Label ?? $"Unknown PUBG option ({value})";
    /// <summary>
    /// 6 and 7 both show "90 FPS", so the "90 FPS (preset)" label is never returned here.
    /// </summary>
    public static string FpsName(int value)=>value is 6 or 7 ? "90 FPS" : value==8 ? "120 FPS" : Rates.FirstOrDefault(q=>q.Value==value).Label ?? $"Unknown PUBG option ({value})";
}
