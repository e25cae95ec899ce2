using System;
using System.Collections.Generic;

namespace RimStream;

/// <summary>Finds the first StreamContent kind, in the enum's order, whose name a text contains, case-insensitively.</summary>
public static class RimStreamContentDetector
{
    /// <summary>For a monitor's label that names nothing, the first window on that monitor by title, else by executable.</summary>
    public static StreamContent Detect(string label, List<CaptureSource> sources)
    {
        var content = Match(label);
        var own = sources.Find(s => s.Label == label);
        if (content != StreamContent.Unknown || own == null || own.Handle != IntPtr.Zero) return content;
        var top = sources.Find(s => s.Handle != IntPtr.Zero && s.MonitorHandle == own.MonitorHandle);
        if (top == null) return content;
        content = Match(top.Label);
        return content != StreamContent.Unknown ? content : DetectFromExe(top.ExeName);
    }

    public static StreamContent DetectFromExe(string exeName) => exeName == null ? StreamContent.Unknown : Match(exeName);

    private static StreamContent Match(string text)
    {
        foreach (StreamContent kind in Enum.GetValues(typeof(StreamContent)))
            if (kind != StreamContent.Unknown && text.IndexOf(kind.ToString(), StringComparison.OrdinalIgnoreCase) >= 0) return kind;
        return StreamContent.Unknown;
    }
}
