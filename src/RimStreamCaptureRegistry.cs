using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace RimStream
{
    /// <summary>The mod's Windows Graphics Capture bridge; a frame is BGRA, rows top-down, valid until the session's next read or stop.</summary>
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

    /// <summary>One capture session per label, counted per registration, and a worker filling RimStreamFrameBuffer.</summary>
    public static class RimStreamCaptureRegistry
    {
        private class Entry { public IntPtr Session; public int Count = 1; }
        private static readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        private static Thread _worker;

        public static void Register(string label, IntPtr hwnd, IntPtr hmon)
        {
            lock (_entries)
            {
                if (_entries.TryGetValue(label, out var e)) { e.Count++; return; }
                IntPtr session = hwnd != IntPtr.Zero ? WgcNative.StartWindow(hwnd) : WgcNative.StartMonitor(hmon);
                if (session == IntPtr.Zero) return;
                _entries[label] = new Entry { Session = session };
                if (_worker == null) { _worker = new Thread(Work) { IsBackground = true }; _worker.Start(); }
            }
        }

        public static void Unregister(string label)
        {
            lock (_entries)
            {
                if (!_entries.TryGetValue(label, out var e) || --e.Count > 0) return;
                WgcNative.Stop(e.Session);
                _entries.Remove(label);
                RimStreamFrameBuffer.Remove(label);
            }
        }

        /// <summary>Reads each session about once a frame interval and ends once no label is registered.</summary>
        private static void Work()
        {
            while (true)
            {
                lock (_entries)
                {
                    if (_entries.Count == 0) { _worker = null; return; }
                    foreach (var kv in _entries)
                    {
                        IntPtr frame = WgcNative.GetFrame(kv.Value.Session, out int w, out int h);
                        if (frame == IntPtr.Zero) continue;
                        var bgra = new byte[w * h * 4];
                        Marshal.Copy(frame, bgra, 0, bgra.Length);
                        // To RGBA with rows bottom-up, as Texture2D.LoadRawTextureData expects.
                        var rgba = new byte[bgra.Length];
                        for (int s = 0; s < bgra.Length; s += 4)
                        {
                            int d = ((h - 1 - s / 4 / w) * w + s / 4 % w) * 4;
                            rgba[d] = bgra[s + 2]; rgba[d + 1] = bgra[s + 1]; rgba[d + 2] = bgra[s]; rgba[d + 3] = bgra[s + 3];
                        }
                        RimStreamFrameBuffer.Put(kv.Key, rgba, w, h);
                    }
                }
                Thread.Sleep(TimeSpan.FromSeconds(RimStreamMod.Settings?.FrameInterval ?? 0.033333335f));
            }
        }
    }

    /// <summary>The latest frame of each label, RGBA rows bottom-up; thread-safe.</summary>
    public static class RimStreamFrameBuffer
    {
        private static readonly Dictionary<string, (byte[], int, int)> _frames = new Dictionary<string, (byte[], int, int)>();
        public static void Put(string label, byte[] rgba, int w, int h) { lock (_frames) _frames[label] = (rgba, w, h); }
        public static void Remove(string label) { lock (_frames) _frames.Remove(label); }
        public static bool TryPeek(string label, out byte[] rgba, out int w, out int h)
        {
            lock (_frames) { bool found = _frames.TryGetValue(label, out var f); (rgba, w, h) = f; return found; }
        }
    }
}
