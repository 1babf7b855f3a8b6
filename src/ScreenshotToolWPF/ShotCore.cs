/*
 * Captures the screen and turns selections into saved or copied images. ScreenGrab uses Win32 and
 * GDI to grab the whole virtual desktop as one frozen 96-DPI bitmap, list the visible windows and
 * find monitors, all in physical pixels. ShotMath holds the pure geometry: it normalises drag
 * rectangles, scales a selection from display units to image pixels and clamps it to the image.
 * ImageFiles loads, crops, pixelates, saves and copies BitmapSources, keeping them at 96 DPI in
 * Bgra32 or Pbgra32 so pixel sizes match rectangle sizes. ShotNames builds timestamped file names
 * and finds a path that is not yet taken.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Drawing=System.Drawing;

namespace ScreenshotToolWPF;

public enum CaptureMode { Region=0, Window=1, Full=2 }

public static class ShotMath
{
    /// <summary>
    /// Orders the corners so width and height are never negative, whatever the drag direction. For
    /// example, (50,80) and (10,20) give X=10, Y=20, W=40, H=60.
    /// </summary>
    public static Rect FromPoints(Point a, Point b) => new Rect(Math.Min(a.X,b.X),Math.Min(a.Y,b.Y),Math.Abs(a.X-b.X),Math.Abs(a.Y-b.Y));

    /// <summary>
    /// Scales each axis by the image-to-surface ratio, then clamps the result to the image. For
    /// example, a 960x540 surface showing a 1920x1080 image gives sx=sy=2, so (10,10,100,50)
    /// becomes (20,20,200,100). A zero or negative surface size, or an empty selection, gives
    /// Empty.
    /// </summary>
    public static Int32Rect ToPixels(Rect dip,double surfaceW,double surfaceH,int imageW,int imageH)
    {
        if(surfaceW<=0||surfaceH<=0||dip.IsEmpty)return Int32Rect.Empty;
        double sx=imageW/surfaceW,sy=imageH/surfaceH;
        return Clamp(new Rect(dip.X*sx,dip.Y*sy,dip.Width*sx,dip.Height*sy),imageW,imageH);
    }

    /// <summary>
    /// Clamps each edge into [0,w] or [0,h] before rounding, so a rectangle partly off the image
    /// keeps only its overlap. For example, (-5,10,20,20) with w=100 becomes (0,10,15,20).
    /// Math.Round rounds halves to even, so 2.5 becomes 2. An overlap thinner than one pixel gives
    /// Empty. NaN is rejected first because Math.Clamp passes it through and the int cast would be
    /// meaningless.
    /// </summary>
    public static Int32Rect Clamp(Rect r,int w,int h)
    {
        if(r.IsEmpty||double.IsNaN(r.X)||double.IsNaN(r.Y))return Int32Rect.Empty;
        int l=(int)Math.Round(Math.Clamp(r.Left,0,w));
        int t=(int)Math.Round(Math.Clamp(r.Top,0,h));
        int rt=(int)Math.Round(Math.Clamp(r.Right,0,w));
        int b=(int)Math.Round(Math.Clamp(r.Bottom,0,h));
        return rt-l>=1&&b-t>=1 ? new Int32Rect(l,t,rt-l,b-t) : Int32Rect.Empty;
    }

    /// <summary>
    /// Runs through the double overload so integer rectangles get the same clamping and emptiness
    /// rule.
    /// </summary>
    public static Int32Rect Clamp(Int32Rect r,int w,int h)=>r.IsEmpty?Int32Rect.Empty:Clamp(new Rect(r.X,r.Y,r.Width,r.Height),w,h);

    /// <summary>
    /// Treats right and bottom edges as exclusive, so rectangles that only touch give Empty. For
    /// example, (0,0,10,10) and (5,5,10,10) give (5,5,5,5).
    /// </summary>
    public static Int32Rect Intersect(Int32Rect a,Int32Rect b)
    {
        int x1=Math.Max(a.X,b.X),y1=Math.Max(a.Y,b.Y);
        int x2=Math.Min(a.X+a.Width,b.X+b.Width),y2=Math.Min(a.Y+a.Height,b.Y+b.Height);
        return x2>x1&&y2>y1 ? new Int32Rect(x1,y1,x2-x1,y2-y1) : Int32Rect.Empty;
    }

    /// <summary>
    /// Returns the bounding box of all non-empty monitors, including any gaps between them, and its
    /// origin can be negative. For example, (-1920,0,1920,1080) and (0,0,2560,1440) give
    /// (-1920,0,4480,1440). With no monitors it returns Empty.
    /// </summary>
    public static Int32Rect VirtualBounds(IEnumerable<Int32Rect> screens)
    {
        var list=screens.Where(s=>!s.IsEmpty).ToList();
        if(list.Count==0)return Int32Rect.Empty;
        int l=list.Min(s=>s.X),t=list.Min(s=>s.Y),r=list.Max(s=>s.X+s.Width),b=list.Max(s=>s.Y+s.Height);
        return new Int32Rect(l,t,r-l,b-t);
    }

    /// <summary>
    /// Returns the first window containing the point, in list order. With a list from
    /// VisibleWindows, which is topmost first, that is the window the user sees. Right and bottom
    /// edges are exclusive, and it returns null when no window matches.
    /// </summary>
    public static WindowInfo? WindowAt(IReadOnlyList<WindowInfo> windows,int x,int y) =>
        windows.FirstOrDefault(w=>x>=w.Bounds.X&&y>=w.Bounds.Y&&x<w.Bounds.X+w.Bounds.Width&&y<w.Bounds.Y+w.Bounds.Height);

    /// <summary>
    /// Uses a third of the shorter side, truncated and kept within 10..32. For example, 60x200
    /// gives 20 and 300x400 gives 32. A 12x12 area gives 10, so it splits into blocks of 10 and 2.
    /// </summary>
    public static int PixelBlock(int w,int h)=>(int)Math.Clamp(Math.Min(w,h)/3.0,10,32);

    /// <summary>
    /// Indexes 1, 2 and 3 give 3, 5 and 10 seconds. Any other index, including 0, means no delay.
    /// </summary>
    public static int DelaySeconds(int index)=>index switch{1=>3,2=>5,3=>10,_=>0};
}

/// <summary>
/// The screen side of a capture, through Win32 and GDI. All coordinates are physical screen
/// pixels (the app manifest declares per-monitor DPI awareness); X and Y may be negative.
/// </summary>
public static class ScreenGrab
{
    /// <summary>
    /// These structs mirror the Win32 layouts field for field. RECT right and bottom are exclusive
    /// edges, not sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left,Top,Right,Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X,Y; }
    /// <summary>
    /// Size must hold the struct's byte size before GetMonitorInfo is called, as MonitorAt does.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int Size; public RECT Monitor,Work; public uint Flags; }
    private delegate bool MonitorEnumProc(nint monitor,nint hdc,ref RECT bounds,nint data);
    private delegate bool WindowEnumProc(nint hWnd,nint data);
    private const uint MONITOR_DEFAULTTONEAREST=2;
    private const int DWMWA_EXTENDED_FRAME_BOUNDS=9,DWMWA_CLOAKED=14;

    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc,nint clip,MonitorEnumProc proc,nint data);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT pt,uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor,ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT pt);
    [DllImport("user32.dll")] private static extern bool EnumWindows(WindowEnumProc proc,nint data);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd,out RECT rect);
    [DllImport("user32.dll")] private static extern int GetWindowTextLength(nint hWnd);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern int GetWindowText(nint hWnd,char[] text,int max);
    /// <summary>
    /// The two overloads differ only in the out type: a RECT for frame bounds and an int for the
    /// cloaked flag.
    /// </summary>
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hWnd,int attr,out RECT value,int size);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(nint hWnd,int attr,out int value,int size);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);

    private static Int32Rect ToRect(RECT r)=>new Int32Rect(r.Left,r.Top,r.Right-r.Left,r.Bottom-r.Top);

    /// <summary>
    /// The whole virtual screen, all monitors, as a frozen 96-DPI image, and its bounds.
    /// </summary>
    public static (BitmapSource Image,Int32Rect Bounds) CaptureDesktop()
    {
        var monitors=new List<Int32Rect>();
        // The callback adds each monitor rectangle and returns true so enumeration goes on to the
        // next monitor.
        EnumDisplayMonitors(0,0,(nint _,nint _,ref RECT r,nint _)=>{monitors.Add(ToRect(r));return true;},0);
        var vb=ShotMath.VirtualBounds(monitors);
        using var bmp=new Drawing.Bitmap(vb.Width,vb.Height);
        // Copies from the virtual screen's top-left, which may be negative, to bitmap (0,0).
        // Bitmap pixel (x,y) is therefore screen point (vb.X+x, vb.Y+y).
        using(var g=Drawing.Graphics.FromImage(bmp))g.CopyFromScreen(vb.X,vb.Y,0,0,new Drawing.Size(vb.Width,vb.Height));
        // The GDI handle belongs to this method and must be released with DeleteObject, hence the
        // finally after the WPF copy is made.
        nint hbmp=bmp.GetHbitmap();
        try
        {
            // The GDI bitmap's DPI need not be 96. Normalising makes the image's DIP size equal
            // its pixel size, vb.Width by vb.Height. Freezing lets the image cross threads.
            var img=ImageFiles.Normalize96(Imaging.CreateBitmapSourceFromHBitmap(hbmp,0,Int32Rect.Empty,BitmapSizeOptions.FromEmptyOptions()));
            img.Freeze();return (img,vb);
        }
        finally{DeleteObject(hbmp);}
    }

    /// <summary>
    /// Visible top-level windows in Z order, topmost first, with their frames on screen.
    /// </summary>
    public static IReadOnlyList<WindowInfo> VisibleWindows()
    {
        var list=new List<WindowInfo>();
        EnumWindows((h,_)=>
        {
            // Returning true skips this window but keeps the enumeration going. Every exit in this
            // callback returns true so all windows are visited.
            if(!IsWindowVisible(h))return true;
            // Cloaked windows (another virtual desktop, a suspended app) are "visible" but not on
            // screen.
            if(DwmGetWindowAttribute(h,DWMWA_CLOAKED,out int cloaked,sizeof(int))==0&&cloaked!=0)return true;
            // The DWM frame leaves out the invisible resize borders that GetWindowRect counts.
            if(DwmGetWindowAttribute(h,DWMWA_EXTENDED_FRAME_BOUNDS,out RECT r,Marshal.SizeOf<RECT>())!=0&&!GetWindowRect(h,out r))return true;
            // If the DWM call fails, the bounds come from GetWindowRect instead. Windows with no
            // area are skipped.
            var b=ToRect(r);if(b.Width<=0||b.Height<=0)return true;
            // The buffer has one slot for the terminator. GetWindowText returns the number of
            // characters copied, and using that as the string length drops the trailing null.
            var text=new char[GetWindowTextLength(h)+1];
            list.Add(new WindowInfo(h,new string(text,0,GetWindowText(h,text,text.Length)),b));
            return true;
        },0);
        return list;
    }

    public static (int X,int Y) Cursor(){GetCursorPos(out var p);return (p.X,p.Y);}

    /// <summary>The bounds of the monitor at (or nearest to) that point.</summary>
    public static Int32Rect MonitorAt(int x,int y)
    {
        var info=new MONITORINFO{Size=Marshal.SizeOf<MONITORINFO>()};
        // MONITOR_DEFAULTTONEAREST means a point outside every monitor still resolves to the
        // closest one. Empty is returned only when GetMonitorInfo fails.
        return GetMonitorInfo(MonitorFromPoint(new POINT{X=x,Y=y},MONITOR_DEFAULTTONEAREST),ref info)?ToRect(info.Monitor):Int32Rect.Empty;
    }
}

public static class ShotNames
{
    public static string FileName(string prefix,DateTime time,string ext)
    {
        // Strips characters not allowed in file names and trims the result. A null prefix, or one
        // with nothing left, falls back to "Screenshot".
        var p=new string((prefix??"").Where(c=>!Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
        if(p=="")p="Screenshot";
        // The time uses hyphens because colons are invalid in file names, and the invariant
        // culture keeps digits and calendar fixed. The extension loses any leading dots and is
        // lowercased, so ".PNG" becomes "png".
        return $"{p} {time.ToString("yyyy-MM-dd HH-mm-ss",System.Globalization.CultureInfo.InvariantCulture)}.{ext.TrimStart('.').ToLowerInvariant()}";
    }

    public static string UniquePath(string dir,string fileName)
    {
        string full=Path.Combine(dir,fileName);
        if(!File.Exists(full))return full;
        string stem=Path.GetFileNameWithoutExtension(fileName),ext=Path.GetExtension(fileName);
        // Tries " (2)", " (3)" and so on before the extension until a name is free. For example,
        // "a.png" becomes "a (2).png".
        for(int i=2;;i++){string c=Path.Combine(dir,$"{stem} ({i}){ext}");if(!File.Exists(c))return c;}
    }

    /// <summary>
    /// Only the exact string "jpg" gives jpg. Anything else, including "jpeg" or null, gives png.
    /// </summary>
    public static string Extension(string format)=>format=="jpg"?"jpg":"png";
}

public static class ImageFiles
{
    public static BitmapSource Load(string path)
    {
        // The share flags let the file stay open or be deleted elsewhere. BitmapCacheOption.OnLoad
        // decodes all pixels before the stream closes at the end of the using.
        using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);
        var dec=BitmapDecoder.Create(s,BitmapCreateOptions.PreservePixelFormat|BitmapCreateOptions.IgnoreColorProfile,BitmapCacheOption.OnLoad);
        BitmapSource f=dec.Frames[0];
        // Only the first frame is used. It is converted to Bgra32 unless it is already Bgra32 or
        // Pbgra32.
        if(f.Format!=PixelFormats.Bgra32&&f.Format!=PixelFormats.Pbgra32)f=new FormatConvertedBitmap(f,PixelFormats.Bgra32,null,0);
        f=Normalize96(f);f.Freeze();return f;
    }

    /// <summary>Komt een bitmap met een andere DPI dan 96 binnen, dan klopt de pixelmaat niet meer; daarom wordt die op 96 gezet.</summary>
    public static BitmapSource Normalize96(BitmapSource src)
    {
        // Within 0.01 of 96 on both axes, the same instance is returned unchanged.
        if(Math.Abs(src.DpiX-96)<0.01&&Math.Abs(src.DpiY-96)<0.01)return src;
        var fmt=src.Format==PixelFormats.Pbgra32?PixelFormats.Pbgra32:PixelFormats.Bgra32;
        var conv=src.Format==fmt?src:new FormatConvertedBitmap(src,fmt,null,0);
        // Every format here has 4 bytes per pixel, so the stride is width times 4. The pixels are
        // copied out and rebuilt with the DPI set to 96.
        int stride=conv.PixelWidth*4;byte[] pix=new byte[stride*conv.PixelHeight];
        conv.CopyPixels(pix,stride,0);
        var d=BitmapSource.Create(conv.PixelWidth,conv.PixelHeight,96,96,fmt,null,pix,stride);d.Freeze();return d;
    }

    public static BitmapSource Crop(BitmapSource src,Int32Rect r)
    {
        r=ShotMath.Clamp(r,src.PixelWidth,src.PixelHeight);if(r.IsEmpty)throw new ArgumentException("Empty crop");
        // Pbgra32 is kept as it is, and any other format becomes Bgra32.
        var sel=src.Format==PixelFormats.Bgra32||src.Format==PixelFormats.Pbgra32?src:new FormatConvertedBitmap(src,PixelFormats.Bgra32,null,0);
        int stride=r.Width*4;byte[] pix=new byte[stride*r.Height];
        sel.CopyPixels(r,pix,stride,0);
        var crop=BitmapSource.Create(r.Width,r.Height,96,96,sel.Format,null,pix,stride);crop.Freeze();return crop;
    }

    /// <summary>
    /// Returns only the area, pixelated, as its own bitmap of area size, not the whole source.
    /// Unlike Crop, Pbgra32 input is converted to Bgra32.
    /// </summary>
    public static BitmapSource Pixelate(BitmapSource src,Int32Rect area)
    {
        area=ShotMath.Clamp(area,src.PixelWidth,src.PixelHeight);if(area.IsEmpty)throw new ArgumentException("Empty area");
        var sel=src.Format==PixelFormats.Bgra32?src:new FormatConvertedBitmap(src,PixelFormats.Bgra32,null,0);
        int w=area.Width,h=area.Height,stride=w*4;byte[] pix=new byte[stride*h];
        sel.CopyPixels(area,pix,stride,0);
        int block=ShotMath.PixelBlock(w,h);
        // Averages each channel over a block and writes that average back over the block. Edge
        // blocks are narrower. For example, 50x40 gives block 13, so the columns start at 0, 13,
        // 26 and 39, and the last is 11 wide. Sums are long, and the averages truncate.
        for(int y0=0;y0<h;y0+=block)
        for(int x0=0;x0<w;x0+=block)
        {
            int bw=Math.Min(block,w-x0),bh=Math.Min(block,h-y0);
            long r=0,g=0,b=0,a=0;
            for(int y=y0;y<y0+bh;y++)for(int x=x0;x<x0+bw;x++)
            {int i=y*stride+x*4;b+=pix[i];g+=pix[i+1];r+=pix[i+2];a+=pix[i+3];}
            int n=bw*bh;byte B=(byte)(b/n),G=(byte)(g/n),R=(byte)(r/n),A=(byte)(a/n);
            for(int y=y0;y<y0+bh;y++)for(int x=x0;x<x0+bw;x++)
            {int i=y*stride+x*4;pix[i]=B;pix[i+1]=G;pix[i+2]=R;pix[i+3]=A;}
        }
        var bmp=BitmapSource.Create(w,h,96,96,PixelFormats.Bgra32,null,pix,stride);bmp.Freeze();return bmp;
    }

    /// <summary>Tmp-file + move. Geen half geschreven pngs meer als er middenin stroom uitvalt.</summary>
    public static void Save(BitmapSource bmp,string path,int jpegQuality=92)
    {
        // The extension alone picks the encoder: .jpg or .jpeg gives JPEG, and anything else gives
        // PNG.
        string ext=Path.GetExtension(path).ToLowerInvariant();
        BitmapEncoder enc;
        if(ext==".jpg"||ext==".jpeg")
        {
            enc=new JpegBitmapEncoder{QualityLevel=Math.Clamp(jpegQuality,1,100)};
            // JPEG has no alpha channel, so transparent pixels are first flattened onto white.
            enc.Frames.Add(BitmapFrame.Create(OnWhite(bmp)));
        }
        else
        {
            enc=new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
        }
        string dir=Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        // The temp file sits in the target folder, so the move is a rename on the same volume. The
        // GUID name together with CreateNew means no existing file is reused.
        string tmp=Path.Combine(dir,"."+Guid.NewGuid().ToString("N")+".tmp");
        try
        {
            using(var s=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write))enc.Save(s);
            File.Move(tmp,path,true);
        }
        finally{try{if(File.Exists(tmp))File.Delete(tmp);}catch{}}
    }

    public static BitmapSource OnWhite(BitmapSource bmp)
    {
        var vis=new DrawingVisual();
        using(var dc=vis.RenderOpen())
        {
            // White goes down first and the image is drawn over it. At 96 DPI one DIP is one
            // pixel, so the image fills the target exactly. The result is Pbgra32.
            dc.DrawRectangle(Brushes.White,null,new Rect(0,0,bmp.PixelWidth,bmp.PixelHeight));
            dc.DrawImage(bmp,new Rect(0,0,bmp.PixelWidth,bmp.PixelHeight));
        }
        var rtb=new RenderTargetBitmap(bmp.PixelWidth,bmp.PixelHeight,96,96,PixelFormats.Pbgra32);
        rtb.Render(vis);rtb.Freeze();return rtb;
    }

    public static bool TryCopyToClipboard(BitmapSource bmp)
    {
        var data=new DataObject();data.SetImage(bmp);
        // A second "PNG" format carries the image with its alpha for readers that take it. If
        // encoding fails, the standard image set above is still offered.
        try{var ms=new MemoryStream();var pe=new PngBitmapEncoder();pe.Frames.Add(BitmapFrame.Create(bmp));pe.Save(ms);ms.Position=0;data.SetData("PNG",ms,false);}catch{}
        // The clipboard can be held open by another process, so setting it is tried up to ten
        // times, 60 ms apart, which blocks this thread. The copy flag keeps the data after the app
        // exits.
        for(int i=0;i<10;i++)
        {
            try{Clipboard.SetDataObject(data,true);return true;}
            catch(System.Runtime.InteropServices.COMException){Thread.Sleep(60);}
            catch(System.Runtime.InteropServices.ExternalException){Thread.Sleep(60);}
        }
        return false;
    }
}
