using System.IO;
using System.Text.Json;

namespace GameloopFix;

/// <summary>
/// Live PUBG save round trip for --graphics-live: the save is pulled, edited to another allowed
/// profile through the journal as the Graphics Editor applies it, read back, restored and compared
/// byte for byte with the original.
/// </summary>
public static class GraphicsLiveProbe
{
    public static int Run()
    {
        var dir=Path.Combine(AppContext.BaseDirectory,"graphics-live-results",DateTime.Now.ToString("yyyyMMdd-HHmmss"));var lines=new List<string>();
        void Save()=>File.WriteAllLines(Path.Combine(dir,"results.txt"),lines);
        Directory.CreateDirectory(dir);
        using var host=new WindowsHost();var journal=new Journal(Path.Combine(dir,"journal.json"),host);
        PubgTarget? target=null;byte[]? original=null;
        try
        {
            target=GameLoopConnection.Connect();original=GameLoopConnection.Pull(target);
            var current=PubgGraphics.Read(original);
            // Balanced/HD and Medium/High are all sample-verified options, so the edit is allowed
            // whatever the save holds and always differs from it.
            var edited=PubgGraphics.Edit(original,new GraphicsProfile(current.BattleQuality==3?4:3,current.LobbyQuality==3?4:3,current.BattleFps==4?3:4,current.LobbyFps==4?3:4,current.Separate));
            var change=new Change{Module="pubg-graphics",Kind="pubg-save",Target=JsonSerializer.Serialize(target),Name=GameLoopConnection.SavePath,ExpectedBefore=new ValueState(true,"PubgSave",Convert.ToBase64String(original)),After=new ValueState(true,"PubgSave",Convert.ToBase64String(edited))};
            journal.ApplyFreshPubg(change);
            lines.Add((GameLoopConnection.Pull(target).AsSpan().SequenceEqual(edited)?"PASS ":"FAIL ")+"Edited save reads back");Save();
        }
        catch(Exception e){lines.Add("FAIL Graphics edit: "+e);}
        finally
        {
            foreach(var change in journal.Entries.AsEnumerable().Reverse().ToArray())
                try{journal.Restore(change);}catch(Exception e){lines.Add("FAIL Recovery: "+e);}
            try{if(target!=null&&original!=null)lines.Add((GameLoopConnection.Pull(target).AsSpan().SequenceEqual(original)?"PASS ":"FAIL ")+"Original save bytes restored");}
            catch(Exception e){lines.Add("FAIL Restored save read: "+e);}
            Save();
        }
        return lines.Any(l=>l.StartsWith("FAIL "))?1:0;
    }
}
