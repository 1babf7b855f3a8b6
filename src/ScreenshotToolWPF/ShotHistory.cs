/*
 * Keeps the list of past captures in a JSON file next to a folder of their images. Load is
 * lenient: it drops any entry whose FileName is not a bare file name or whose image is missing in
 * imagesDir, and leaves fields that are absent or of the wrong type at their defaults. Save writes
 * the whole list through a temp file. Prune trims a newest-first list from its end and returns
 * what it removed.
 */
using System.IO;
using System.Text.Json;

namespace ScreenshotToolWPF;

public sealed class HistoryEntry { public DateTime Time{get;set;} public int Width{get;set;} public int Height{get;set;} public string? SavedPath{get;set;} public string FileName{get;set;}=""; }

public static class ShotHistory
{
    public const int MaxItems=200;

    /// <summary>history.json is aanpasbaar. Een "FileName": ".." of iets met een pad erin wordt geweigerd.</summary>
    public static bool IsSafeFileName(string? name)=>!string.IsNullOrWhiteSpace(name)&&Path.GetFileName(name)==name&&name.IndexOfAny(Path.GetInvalidFileNameChars())<0&&name!="."&&name!="..";

    /// <summary>
    /// The list lives outside the try, so a failure partway through returns the entries read up to
    /// that point. Time is read from a date string, or else from "Ts" as DateTime ticks.
    /// </summary>
    public static List<HistoryEntry> Load(string jsonPath,string imagesDir)
    {
        var list=new List<HistoryEntry>();
        try
        {
            if(!File.Exists(jsonPath))return list;
            using var doc=JsonDocument.Parse(File.ReadAllText(jsonPath));
            if(doc.RootElement.ValueKind!=JsonValueKind.Array)return list;
            foreach(var el in doc.RootElement.EnumerateArray())
            {
                string? fn=el.TryGetProperty("FileName",out var f)&&f.ValueKind==JsonValueKind.String?f.GetString():null;
                if(!IsSafeFileName(fn))continue;
                if(!File.Exists(Path.Combine(imagesDir,fn!)))continue;
                var e=new HistoryEntry{FileName=fn!};
                if(el.TryGetProperty("Time",out var t)&&t.ValueKind==JsonValueKind.String&&t.TryGetDateTime(out var dt))e.Time=dt;
                else if(el.TryGetProperty("Ts",out var ts)&&ts.ValueKind==JsonValueKind.Number&&ts.TryGetInt64(out var ticks))e.Time=new DateTime(ticks);
                if(el.TryGetProperty("Width",out var w)&&w.ValueKind==JsonValueKind.Number&&w.TryGetInt32(out int wi))e.Width=wi;
                if(el.TryGetProperty("Height",out var h)&&h.ValueKind==JsonValueKind.Number&&h.TryGetInt32(out int hi))e.Height=hi;
                if(el.TryGetProperty("SavedPath",out var sp)&&sp.ValueKind==JsonValueKind.String)e.SavedPath=sp.GetString();
                list.Add(e);
            }
        }
        catch{}
        return list;
    }

    public static void Save(string jsonPath,IEnumerable<HistoryEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(jsonPath)!);
        string tmp=jsonPath+".tmp";
        // The temp file lies beside the JSON file. Moving it with overwrite replaces the old file
        // in one step, and errors are left to propagate.
        File.WriteAllText(tmp,JsonSerializer.Serialize(entries.ToList(),new JsonSerializerOptions{WriteIndented=false}));
        File.Move(tmp,jsonPath,true);
    }

    /// <param name="newestFirst">eerste = nieuwste</param>
    public static List<HistoryEntry> Prune(IList<HistoryEntry> newestFirst,int max=MaxItems)
    {
        var removed=new List<HistoryEntry>();
        // Removes from the end, the oldest entry, until at most max remain, changing the caller's
        // list. For example, 203 entries with max 200 lose the last three, returned starting with
        // the oldest. A negative max empties the list.
        while(newestFirst.Count>max){removed.Add(newestFirst[newestFirst.Count-1]);newestFirst.RemoveAt(newestFirst.Count-1);}
        return removed;
    }
}
