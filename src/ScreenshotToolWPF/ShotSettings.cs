/*
 * Reads and writes key=value settings files and maps the hotkey choice to key codes, labels and
 * stored strings. Keys are compared without regard to case, and values are URI-escaped on save and
 * unescaped on load.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ScreenshotToolWPF;

/// <summary>Waarden worden URI-escaped opgeslagen, zodat bijvoorbeeld een % in een mapnaam het bestand overleeft.</summary>
public static class ShotSettings
{
    public static Dictionary<string,string> Load(string path)
    {
        var d=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if(!File.Exists(path))return d;
            foreach(var line in File.ReadAllLines(path))
            {
                // The split is at the first '=', and lines with no key are skipped. A value that
                // fails to unescape is kept raw. A repeated key keeps its last value. Keys are
                // trimmed but values are not.
                int i=line.IndexOf('=');if(i<=0)continue;
                string v=line[(i+1)..];try{v=Uri.UnescapeDataString(v);}catch{}
                d[line[..i].Trim()]=v;
            }
        }catch{}
        return d;
    }

    public static void Save(string path,IDictionary<string,string> values)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllLines(path,values.Select(kv=>kv.Key+"="+Uri.EscapeDataString(kv.Value??"")));
    }

    /// <summary>
    /// Only "1", "true" and "True" mean true. Any other present value is false, and a missing key
    /// gives def.
    /// </summary>
    public static bool Flag(IDictionary<string,string> d,string key,bool def)=>d.TryGetValue(key,out var v)?(v=="1"||v=="true"||v=="True"):def;
}

public enum HotkeyChoice { CtrlShiftS=0, PrintScreen=1, Off=2 }

public static class Hotkeys
{
    public const uint MOD_ALT=0x0001,MOD_CONTROL=0x0002,MOD_SHIFT=0x0004,MOD_NOREPEAT=0x4000,VK_SNAPSHOT=0x2C;

    /// <returns>(modifiers, virtuele toetscode) of null bij Off</returns>
    public static (uint Mod,uint Key)? Keys(HotkeyChoice c)=>c switch
    {
        HotkeyChoice.CtrlShiftS=>(MOD_CONTROL|MOD_SHIFT|MOD_NOREPEAT,(uint)'S'),
        HotkeyChoice.PrintScreen=>(MOD_NOREPEAT,VK_SNAPSHOT),
        _=>null
    };

    public static string Label(HotkeyChoice c)=>c switch{HotkeyChoice.CtrlShiftS=>"Ctrl+Shift+S",HotkeyChoice.PrintScreen=>"Print Screen",_=>""};

    /// <summary>
    /// null and any unknown string fall back to CtrlShiftS. Key gives back the strings Parse
    /// accepts.
    /// </summary>
    public static HotkeyChoice Parse(string? s)=>s switch{"print"=>HotkeyChoice.PrintScreen,"off"=>HotkeyChoice.Off,_=>HotkeyChoice.CtrlShiftS};

    public static string Key(HotkeyChoice c)=>c switch{HotkeyChoice.PrintScreen=>"print",HotkeyChoice.Off=>"off",_=>"ctrlshifts"};
}
