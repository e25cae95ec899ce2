using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace RimStream;

/// <summary>The mod's native capture bridge; a frame is BGRA, rows top-down.</summary>
public static class WgcNative
{
    private const string Dll = "RimStreamWgc";
    [DllImport(Dll)] private static extern int RSW_IsSupported();
    [DllImport(Dll, EntryPoint = "RSW_StartWindow")] public static extern IntPtr StartWindow(IntPtr hwnd);
    [DllImport(Dll, EntryPoint = "RSW_StartMonitor")] public static extern IntPtr StartMonitor(IntPtr hmon);
    [DllImport(Dll, EntryPoint = "RSW_GetFrame")] public static extern IntPtr GetFrame(IntPtr session, out int width, out int height);
    [DllImport(Dll, EntryPoint = "RSW_Stop")] public static extern void Stop(IntPtr session);
    public static readonly bool IsAvailable = Probe();
    private static bool Probe() { try { return RSW_IsSupported() != 0; } catch (DllNotFoundException) { return false; } }
}

/// <summary>One capture session per label, shared by every screen registered under it.</summary>
public static class RimStreamCaptureRegistry
{
    private class Entry { public IntPtr Session; public int Count = 1; }
    private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

    public static void Register(string label, IntPtr hwnd, IntPtr hmon)
    {
        if (_entries.TryGetValue(label, out var e)) { e.Count++; return; }
        IntPtr session = hwnd != IntPtr.Zero ? WgcNative.StartWindow(hwnd) : WgcNative.StartMonitor(hmon);
        if (session != IntPtr.Zero) _entries[label] = new Entry { Session = session };
    }

    /// <summary>The last registration of a label stops its capture.</summary>
    public static void Unregister(string label)
    {
        if (!_entries.TryGetValue(label, out var e) || --e.Count > 0) return;
        WgcNative.Stop(e.Session);
        _entries.Remove(label);
    }

    internal static IntPtr Session(string label) => _entries.TryGetValue(label, out var e) ? e.Session : IntPtr.Zero;
}

/// <summary>The latest frame captured under a label, left in place for the next peek.</summary>
public static class RimStreamFrameBuffer
{
    /// <summary>Gives RGBA rows bottom-up, as Texture2D.LoadRawTextureData expects.</summary>
    public static bool TryPeek(string label, out byte[] rgba, out int w, out int h)
    {
        IntPtr session = RimStreamCaptureRegistry.Session(label), frame = IntPtr.Zero;
        (rgba, w, h) = (null, 0, 0);
        if (session != IntPtr.Zero) frame = WgcNative.GetFrame(session, out w, out h);
        if (frame == IntPtr.Zero) return false;
        var bgra = new byte[w * h * 4];
        Marshal.Copy(frame, bgra, 0, bgra.Length);
        rgba = new byte[bgra.Length];
        for (int s = 0; s < bgra.Length; s += 4)
        {
            int d = ((h - 1 - s / 4 / w) * w + s / 4 % w) * 4;
            rgba[d] = bgra[s + 2]; rgba[d + 1] = bgra[s + 1]; rgba[d + 2] = bgra[s]; rgba[d + 3] = bgra[s + 3];
        }
        return true;
    }
}
