using System;
using System.Collections.Generic;

namespace RimStream;

/// <summary>A text shows the first StreamContent kind whose name it contains, ignoring case.</summary>
public static class RimStreamContentDetector
{
    /// <summary>For a monitor's label that names nothing, the title of the first window on that monitor.</summary>
    public static StreamContent Detect(string label, List<CaptureSource> sources)
    {
        var content = Match(label);
        var own = sources.Find(s => s.Label == label);
        if (content != StreamContent.Unknown || own == null || own.Handle != IntPtr.Zero) return content;
        var top = sources.Find(s => s.Handle != IntPtr.Zero && s.MonitorHandle == own.MonitorHandle);
        return top == null ? content : Match(top.Label);
    }

    public static StreamContent DetectFromExe(string exeName) => exeName == null ? StreamContent.Unknown : Match(exeName);

    private static StreamContent Match(string text)
    {
        foreach (StreamContent kind in Enum.GetValues(typeof(StreamContent)))
            if (kind != StreamContent.Unknown && text.IndexOf(kind.ToString(), StringComparison.OrdinalIgnoreCase) >= 0) return kind;
        return StreamContent.Unknown;
    }
}
