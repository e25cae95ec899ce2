using System;
using System.IO;
using System.Linq;
using RimStream;
using RimStream.Example;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the mod through the example's host on the desktop stand-in, which reads desktop.txt (see test.runsettings).</summary>
public class ScreenTests : IDisposable
{
    private Host _host;

    public ScreenTests()
    {
        Mod.ConfigFolder = Directory.CreateTempSubdirectory().FullName;
        Ppm(1, 200, 0, 0);
        Desktop("monitor 1 a.ppm", "monitor 2 a.ppm", "window 11 1 1 7 C:/Apps/player.exe a.ppm Notes");
    }

    public void Dispose() => _host?.Run("destroy");

    private static void Desktop(params string[] lines) { File.WriteAllLines("desktop.txt", lines); BrowserFinder.InvalidateCache(); }

    private static void Ppm(int w, params byte[] rgb) => File.WriteAllBytes("a.ppm", $"P6 {w} {rgb.Length / 3 / w} 255\n".Select(c => (byte)c).Concat(rgb).ToArray());

    private void Run(params string[] commands) { foreach (var c in commands) _host.Run(c); }

    /// <summary>Ticks until the condition holds, three seconds at most.</summary>
    private void TickUntil(Func<bool> done) { for (int i = 0; i < 180 && !done(); i++) _host.Tick(1); Assert.True(done()); }

    private byte[] Shown() => _host.Run("draw") == "nothing drawn" ? null : GenDraw.LastMaterial.mainTexture.GetRawTextureData();

    private static bool Captured(string label) => RimStreamFrameBuffer.TryPeek(label, out _, out _, out _);

    private string Label => _host.Run("inspect").Split(" | ").Last();

    [Fact]
    public void FramesReachTheTextureRgbaBottomUp()
    {
        Ppm(2, 255, 0, 0, 0, 255, 0, 0, 0, 255, 9, 9, 9);
        _host = new Host();
        TickUntil(() => Shown() != null);
        Assert.Equal(new byte[] { 0, 0, 255, 255, 9, 9, 9, 255, 255, 0, 0, 255, 0, 255, 0, 255 }, Shown());
    }

    [Fact]
    public void CycleReachesEverySourceAndWraps()
    {
        _host = new Host();
        Run("select");
        Assert.Equal(new[] { "DISPLAY2", "Notes", "DISPLAY1" }, new[] { 1, 2, 3 }.Select(i => _host.Run("key cycle") + Label));
        TickUntil(() => !Captured("Notes") && Captured("DISPLAY1"));
    }

    [Fact]
    public void ClosingTheShownWindowSwitchesToTheFirstSource()
    {
        _host = new Host();
        Run("gizmo 1", "gizmo 1");
        Desktop("monitor 1 a.ppm");
        Run("tick 60");
        Assert.Equal("DISPLAY1", Label);
        Assert.False(Captured("Notes"));
    }

    [Fact]
    public void ToggleOnlyWhenSelectedAndDespawnReleaseCapture()
    {
        _host = new Host();
        TickUntil(() => Captured("DISPLAY1"));
        Run("key toggle", "select", "key toggle");
        Assert.Equal("RimStream: Off", _host.Run("inspect"));
        Assert.False(Captured("DISPLAY1"));
        Assert.Equal("0: RimStream | Float > Toggle capture on/off", _host.Run("gizmos"));
        Run("gizmo 0");
        TickUntil(() => Captured("DISPLAY1"));
        Run("despawn");
        Assert.False(Captured("DISPLAY1"));
    }

    [Fact]
    public void InvisibleAndUntitledWindowsAreLeftOut()
    {
        Desktop("monitor 5 a.ppm", "window 20 5 0 1 a.exe a.ppm Hidden", "window 21 5 1 1 a.exe a.ppm  ", "window 23 6 1 2 C:/Apps/top.exe a.ppm  Top ");
        var s = BrowserFinder.GetSources();
        Assert.Equal((2, "Top", (IntPtr)23, (IntPtr)6, "top.exe"), (s.Count, s[1].Label, s[1].Handle, s[1].MonitorHandle, s[1].ExeName));
    }

    [Fact]
    public void SharedLabelKeepsCapturingUntilBothLetGo()
    {
        RimStreamCaptureRegistry.Register("DISPLAY2", IntPtr.Zero, (IntPtr)2);
        RimStreamCaptureRegistry.Register("DISPLAY2", IntPtr.Zero, (IntPtr)2);
        RimStreamCaptureRegistry.Unregister("DISPLAY2");
        Ppm(1, 0, 0, 200);
        _host = new Host();
        TickUntil(() => RimStreamFrameBuffer.TryPeek("DISPLAY2", out var rgba, out _, out _) && rgba[2] == 200);
        RimStreamCaptureRegistry.Unregister("DISPLAY2");
        Assert.False(Captured("DISPLAY2"));
    }

    /// <summary>The monitor's top window names nothing but runs vlc.exe; then an adult kind; then nothing known.</summary>
    [Fact]
    public void WatchingColonistGetsTheThoughtOfWhatIsShown()
    {
        Desktop("monitor 1 a.ppm", "window 11 1 1 7 C:/Apps/vlc.exe a.ppm Film night", "window 12 1 1 8 a.exe a.ppm XHamster", "window 13 1 1 8 a.exe a.ppm Notes");
        _host = new Host();
        var elsewhere = new Pawn { CurJob = new Verse.AI.Job { def = _host.Watcher.CurJob.def, targetA = _host.Build("TubeTelevision") } };
        _host.Map.mapPawns.FreeColonistsSpawned.Add(elsewhere);
        Run("tick 120", "gizmo 1", "gizmo 1", "tick 120", "gizmo 1", "tick 120");
        Assert.Equal("watcher: RimStream_WatchedVLC RimStream_WatchedAdult RimStream_WatchedStream\nother:", _host.Run("memories"));
        Assert.Empty(elsewhere.needs.mood.thoughts.memories.Memories);
    }

    [Fact]
    public void ModLoadsDefsPatchAndIcon()
    {
        _host = new Host();
        var fields = typeof(RimStreamThoughtDefOf).GetFields().Concat(typeof(RimStreamKeyBindingDefOf).GetFields());
        Assert.All(fields, f => Assert.Equal(f.Name, ((Def)f.GetValue(null)).defName));
        Assert.NotNull(_host.Build("MegascreenTelevision").GetComp<CompRimStreamScreen>());
        Assert.NotNull(RimStreamTexRefs.IconToggle);
    }

    private static void Config(string settings) => File.WriteAllText(Mod.ConfigFolder + "/Mod_rimstream.screen_RimStreamMod.xml", "<x><ModSettings>" + settings + "</ModSettings></x>");

    [Fact]
    public void ConfigFileSetsUploadIntervalAndQuad()
    {
        Config("<fps>1</fps><offsetX>0.5</offsetX><offsetY>0.25</offsetY><screenScale>1</screenScale><aspectW>4</aspectW><aspectH>3</aspectH>");
        _host = new Host();
        TickUntil(() => Shown() != null);
        var m = GenDraw.LastMatrix;
        Assert.Equal((0.5f, 0.0234375f, -0.25f, 3f, 2.25f), (m.position.x, m.position.y, m.position.z, m.scale.x, m.scale.z));
        Ppm(1, 0, 0, 200);
        Run("tick 20");
        Assert.Equal(200, Shown()[0]);
        TickUntil(() => Shown()[2] == 200);
    }

    [Fact]
    public void NonPositiveAspectFallsBackTo16By9()
    {
        Config("<aspectW>0</aspectW>");
        _host = new Host();
        TickUntil(() => Shown() != null);
        Assert.Equal(3f * 0.79f * 9 / 16, GenDraw.LastMatrix.scale.z, 5);
    }
}
