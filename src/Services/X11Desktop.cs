using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using Agent.Abstractions;
using SkiaSharp;

namespace Agent.Services;

/// <summary>
/// Reads idle time, the active window and screenshots from the X11 display in $DISPLAY.
/// Every member returns null/false instead of throwing when X11 (or libXss) is unavailable.
/// </summary>
internal static unsafe class X11Desktop
{
    private const string LibX11 = "libX11.so.6";
    private const string LibXss = "libXss.so.1";

    private const int Success = 0;
    private const int ZPixmap = 2;
    private const nint AllPlanes = -1; // ~0UL
    private const nint AnyPropertyType = 0;
    private const nint XA_CARDINAL = 6, XA_STRING = 31, XA_WINDOW = 33, XA_WM_NAME = 39, XA_WM_CLASS = 67;

    private static readonly object Gate = new();
    private static nint _display;
    private static bool _disabled;            // libX11 missing: never try again
    private static long _nextOpenAttempt;     // Environment.TickCount64 throttle for failed XOpenDisplay
    private static bool? _hasScreenSaver;
    private static nint _netActiveWindow, _netWmName, _netWmPid, _utf8String;

    public static bool IsAvailable
    {
        get { lock (Gate) return Display() != 0; }
    }

    public static TimeSpan? GetIdleTime()
    {
        lock (Gate)
        {
            try
            {
                var d = Display();
                if (d == 0) return null;
                _hasScreenSaver ??= XScreenSaverQueryExtension(d, out _, out _) != 0;
                if (_hasScreenSaver != true) return null;

                XScreenSaverInfo info;
                if (XScreenSaverQueryInfo(d, XDefaultRootWindow(d), &info) == 0) return null;
                return TimeSpan.FromMilliseconds((ulong)info.idle);
            }
            catch (Exception) // DllNotFoundException for libXss, EntryPointNotFoundException, ...
            {
                _hasScreenSaver = false;
                return null;
            }
        }
    }

    public static ForegroundWindowInfo? GetForegroundWindow()
    {
        lock (Gate)
        {
            try
            {
                var d = Display();
                if (d == 0) return null;

                var active = GetProperty(d, XDefaultRootWindow(d), _netActiveWindow, XA_WINDOW, out _, out var format);
                if (active is null || format != 32 || active.Length < IntPtr.Size) return null;
                var window = MemoryMarshal.Read<nint>(active);
                if (window == 0) return null;

                var title = GetString(d, window, _netWmName, _utf8String) ?? GetString(d, window, XA_WM_NAME, AnyPropertyType);

                // WM_CLASS holds two NUL-terminated Latin-1 strings: instance, then class.
                string? instance = null, wmClass = null;
                if (GetProperty(d, window, XA_WM_CLASS, XA_STRING, out _, out _) is { } classBytes)
                {
                    var parts = Encoding.Latin1.GetString(classBytes).Split('\0');
                    instance = NullIfBlank(parts[0]);
                    wmClass = parts.Length > 1 ? NullIfBlank(parts[1]) : null;
                }

                string? processName = null;
                var pidBytes = GetProperty(d, window, _netWmPid, XA_CARDINAL, out _, out format);
                if (pidBytes is not null && format == 32 && pidBytes.Length >= IntPtr.Size)
                {
                    var pid = (long)MemoryMarshal.Read<nint>(pidBytes);
                    try { processName = NullIfBlank(File.ReadAllText($"/proc/{pid}/comm").Trim()); }
                    catch (IOException) { } // process gone or on another host
                    catch (UnauthorizedAccessException) { }
                }

                processName ??= instance ?? wmClass ?? "unknown";
                return new ForegroundWindowInfo(processName, wmClass ?? processName, NullIfBlank(title));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public static (byte[] Image, byte[] Thumbnail)? CaptureScreen()
    {
        lock (Gate)
        {
            XImage* image = null;
            try
            {
                var d = Display();
                if (d == 0) return null;
                var screen = XDefaultScreen(d);
                int width = XDisplayWidth(d, screen), height = XDisplayHeight(d, screen);
                if (width <= 0 || height <= 0) return null;

                image = XGetImage(d, XDefaultRootWindow(d), 0, 0, (uint)width, (uint)height, AllPlanes, ZPixmap);
                if (image == null) return null;

                using var bitmap = ToBitmap(image);
                if (bitmap is null) return null;

                var thumbHeight = Math.Max(1, (int)Math.Round(bitmap.Height * 240.0 / bitmap.Width));
                using var thumb = bitmap.Resize(new SKImageInfo(240, thumbHeight, SKColorType.Bgra8888, SKAlphaType.Opaque),
                    new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
                if (thumb is null) return null;

                using var full = bitmap.Encode(SKEncodedImageFormat.Jpeg, 70);
                using var small = thumb.Encode(SKEncodedImageFormat.Jpeg, 70);
                if (full is null || small is null) return null;
                return (full.ToArray(), small.ToArray());
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (image != null) XDestroyImage(image);
            }
        }
    }

    /// <summary>Copies a 16/24/32 bpp ZPixmap into an opaque BGRA bitmap, honouring the channel masks and byte order.</summary>
    private static SKBitmap? ToBitmap(XImage* image)
    {
        int bytesPerPixel = image->bits_per_pixel / 8;
        if (image->bits_per_pixel is not (16 or 24 or 32) || image->data == 0) return null;

        var (rShift, rBits) = MaskInfo((ulong)image->red_mask);
        var (gShift, gBits) = MaskInfo((ulong)image->green_mask);
        var (bShift, bBits) = MaskInfo((ulong)image->blue_mask);
        bool msbFirst = image->byte_order == 1;

        var bitmap = new SKBitmap(new SKImageInfo(image->width, image->height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        var dstBase = (byte*)bitmap.GetPixels();
        for (int y = 0; y < image->height; y++)
        {
            var src = (byte*)image->data + (long)y * image->bytes_per_line;
            var dst = (uint*)(dstBase + (long)y * bitmap.RowBytes);
            for (int x = 0; x < image->width; x++, src += bytesPerPixel)
            {
                uint p = 0;
                for (int i = 0; i < bytesPerPixel; i++)
                    p |= (uint)src[msbFirst ? bytesPerPixel - 1 - i : i] << (8 * i);
                dst[x] = 0xFF000000u | Channel(p, rShift, rBits) << 16 | Channel(p, gShift, gBits) << 8 | Channel(p, bShift, bBits);
            }
        }
        return bitmap;
    }

    private static (int Shift, int Bits) MaskInfo(ulong mask) =>
        mask == 0 ? (0, 0) : (BitOperations.TrailingZeroCount(mask), BitOperations.PopCount(mask));

    private static uint Channel(uint pixel, int shift, int bits)
    {
        if (bits == 0) return 0;
        var v = (pixel >> shift) & ((1u << bits) - 1);
        return bits >= 8 ? v >> (bits - 8) : v * 255 / ((1u << bits) - 1);
    }

    /// <summary>Returns the shared display, opening it on first use. Must be called under <see cref="Gate"/>.</summary>
    private static nint Display()
    {
        if (_display != 0 || _disabled || Environment.TickCount64 < _nextOpenAttempt) return _display;
        try
        {
            XSetErrorHandler(&IgnoreXError);
            _display = XOpenDisplay(0);
            if (_display == 0)
            {
                _nextOpenAttempt = Environment.TickCount64 + 30_000;
                return 0;
            }
            _netActiveWindow = XInternAtom(_display, "_NET_ACTIVE_WINDOW", 0);
            _netWmName = XInternAtom(_display, "_NET_WM_NAME", 0);
            _netWmPid = XInternAtom(_display, "_NET_WM_PID", 0);
            _utf8String = XInternAtom(_display, "UTF8_STRING", 0);
        }
        catch (Exception) // DllNotFoundException, EntryPointNotFoundException, ...
        {
            _disabled = true;
            _display = 0;
        }
        return _display;
    }

    // Xlib's default handler exits the process; a BadWindow from a window closing mid-query must not do that.
    // Note the handler is process-wide (Avalonia's own X11 handler likewise only records errors).
    [UnmanagedCallersOnly]
    private static int IgnoreXError(nint display, nint errorEvent) => 0;

    private static string? GetString(nint d, nint window, nint atom, nint type)
    {
        var bytes = GetProperty(d, window, atom, type, out var actualType, out var format);
        if (bytes is null || format != 8) return null;
        var text = actualType == XA_STRING ? Encoding.Latin1.GetString(bytes) : Encoding.UTF8.GetString(bytes);
        return text.TrimEnd('\0');
    }

    /// <summary>Reads a window property into managed memory (format-32 items are C longs) and frees the Xlib copy.</summary>
    private static byte[]? GetProperty(nint d, nint window, nint atom, nint type, out nint actualType, out int format)
    {
        format = 0;
        actualType = 0;
        if (XGetWindowProperty(d, window, atom, 0, 1 << 16, 0, type, out actualType, out format,
                out var items, out _, out var data) != Success)
            return null;
        try
        {
            if (data == 0 || actualType == 0 || items == 0) return null;
            var itemSize = format switch { 8 => 1, 16 => sizeof(short), 32 => IntPtr.Size, _ => 0 };
            return new ReadOnlySpan<byte>((void*)data, checked((int)items * itemSize)).ToArray();
        }
        finally
        {
            if (data != 0) XFree(data);
        }
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    [StructLayout(LayoutKind.Sequential)]
    private struct XScreenSaverInfo
    {
        public nint window;
        public int state, kind;
        public nint til_or_since, idle, eventMask;
    }

    // Leading fields of Xlib's XImage (the trailing function table is not needed: XDestroyImage is exported).
    [StructLayout(LayoutKind.Sequential)]
    private struct XImage
    {
        public int width, height, xoffset, format;
        public nint data;
        public int byte_order, bitmap_unit, bitmap_bit_order, bitmap_pad, depth, bytes_per_line, bits_per_pixel;
        public nint red_mask, green_mask, blue_mask;
    }

    [DllImport(LibX11)] private static extern nint XOpenDisplay(nint name);
    [DllImport(LibX11)] private static extern nint XSetErrorHandler(delegate* unmanaged<nint, nint, int> handler);
    [DllImport(LibX11)] private static extern nint XInternAtom(nint display, string name, int onlyIfExists);
    [DllImport(LibX11)] private static extern nint XDefaultRootWindow(nint display);
    [DllImport(LibX11)] private static extern int XDefaultScreen(nint display);
    [DllImport(LibX11)] private static extern int XDisplayWidth(nint display, int screen);
    [DllImport(LibX11)] private static extern int XDisplayHeight(nint display, int screen);
    [DllImport(LibX11)] private static extern int XFree(nint data);
    [DllImport(LibX11)] private static extern XImage* XGetImage(nint display, nint drawable, int x, int y, uint width, uint height, nint planeMask, int format);
    [DllImport(LibX11)] private static extern int XDestroyImage(XImage* image);

    [DllImport(LibX11)]
    private static extern int XGetWindowProperty(nint display, nint window, nint property, nint offset, nint length, int delete,
        nint reqType, out nint actualType, out int actualFormat, out nint items, out nint bytesAfter, out nint data);

    [DllImport(LibXss)] private static extern int XScreenSaverQueryExtension(nint display, out int eventBase, out int errorBase);
    [DllImport(LibXss)] private static extern int XScreenSaverQueryInfo(nint display, nint drawable, XScreenSaverInfo* info);
}

/// <summary>
/// The desktop as X11 shows it. Screenshots and the foreground window need a display; idle time
/// also needs the XScreenSaver extension.
/// </summary>
internal sealed class X11DesktopProbe : IDesktopProbe
{
    public bool SupportsScreenshots => X11Desktop.IsAvailable;

    public bool SupportsIdleTracking => X11Desktop.GetIdleTime() is not null;

    public bool SupportsForegroundTracking => X11Desktop.IsAvailable;

    public TimeSpan? GetIdleTime() => X11Desktop.GetIdleTime();

    public ForegroundWindowInfo? GetForegroundWindow() => X11Desktop.GetForegroundWindow();

    public (byte[] Image, byte[] Thumbnail)? CaptureScreen() => X11Desktop.CaptureScreen();
}
