using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using RimStream;
using RimStream.Example;
using Verse;
using Xunit;

public class ScreenTests : IDisposable
{
    private Host _host;

    /// <summary>Native code does not see Environment.SetEnvironmentVariable.</summary>
    [DllImport("libc")] private static extern int setenv(string name, string value, int overwrite);

    public ScreenTests()
    {
        setenv("RIMSTREAM_DESKTOP", "desktop.txt", 1);
        Mod.ConfigFolder = Directory.CreateTempSubdirectory().FullName;
        Ppm(1, 200, 0, 0);
        // The hidden and the untitled window are left out of the sources.
        Desktop("monitor 1 a.ppm", "monitor 2 a.ppm", "window 10 1 0 a.ppm Hidden", "window 11 1 1 a.ppm  Notes ", "window 12 1 1 a.ppm ");
    }

    public void Dispose() => _host?.Run("destroy");

    private static void Desktop(params string[] lines) { File.WriteAllLines("desktop.txt", lines); BrowserFinder.InvalidateCache(); }

    private static void Ppm(int w, params byte[] rgb) => File.WriteAllBytes("a.ppm", $"P6 {w} {rgb.Length / 3 / w} 255\n".Select(c => (byte)c).Concat(rgb).ToArray());

    private string Run(params string[] commands) => commands.Aggregate("", (_, c) => (_host ??= new Host()).Run(c));

    private byte[] Shown() => Run("tick 1", "draw") == "nothing drawn" ? null : GenDraw.LastMaterial.mainTexture.GetRawTextureData();

    private static bool Captured(string label) => RimStreamFrameBuffer.TryPeek(label, out _, out _, out _);

    [Fact]
    public void FramesReachTheTextureRgbaBottomUp()
    {
        Ppm(2, 255, 0, 0, 0, 255, 0, 0, 0, 255, 9, 9, 9);
        Assert.Equal(new byte[] { 0, 0, 255, 255, 9, 9, 9, 255, 255, 0, 0, 255, 0, 255, 0, 255 }, Shown());
    }

    [Fact]
    public void CycleReachesEverySourceAndWraps()
    {
        Assert.Equal(new[] { "DISPLAY2", "Notes", "DISPLAY1" }, new[] { 1, 2, 3 }.Select(i => Run("select", "key cycle", "inspect").Split(" | ")[1]));
        Assert.True(!Captured("Notes") && Captured("DISPLAY1"));
    }

    [Fact]
    public void ClosingTheShownWindowSwitchesToTheFirstSource()
    {
        Run("gizmo 1", "gizmo 1");
        Desktop("monitor 1 a.ppm");
        Assert.EndsWith("| DISPLAY1", Run("tick 60", "inspect"));
        Assert.False(Captured("Notes"));
    }

    [Fact]
    public void ToggleOnlyWhenSelectedAndASharedLabelCapturesUntilBothLetGo()
    {
        Assert.Equal("RimStream: Off", Run("tick 1", "key toggle", "select", "key toggle", "inspect"));
        Assert.False(Captured("DISPLAY1"));
        Assert.Equal("0: RimStream | Float > Toggle capture on/off", Run("gizmos"));
        Run("gizmo 0", "tick 1");
        RimStreamCaptureRegistry.Register("DISPLAY1", IntPtr.Zero, (IntPtr)1);
        Run("despawn");
        Assert.True(Captured("DISPLAY1"));
        RimStreamCaptureRegistry.Unregister("DISPLAY1");
        Assert.False(Captured("DISPLAY1"));
    }

    /// <summary>The monitor's top window is an adult kind; then nothing known. The other colonist waits at it, then watches nothing.</summary>
    [Fact]
    public void WatchingColonistGetsTheThoughtOfWhatIsShown()
    {
        Desktop("monitor 1 a.ppm", "window 12 1 1 a.ppm XHamster", "window 13 1 1 a.ppm Notes");
        Run("tick 120", "gizmo 1", "gizmo 1");
        _host.Other.CurJob = new Verse.AI.Job { def = _host.Watcher.CurJob.def };
        Assert.Equal("RimStream_WatchedAdult RimStream_WatchedStream\n", Run("tick 120", "memories"));
    }

    [Fact]
    public void ModLoadsDefsPatchAndIcon()
    {
        Run("");
        var fields = typeof(RimStreamThoughtDefOf).GetFields().Concat(typeof(RimStreamKeyBindingDefOf).GetFields());
        Assert.All(fields, f => Assert.Equal(f.Name, ((Def)f.GetValue(null)).defName));
        Assert.NotNull(_host.Build("MegascreenTelevision").GetComp<CompRimStreamScreen>());
        Assert.NotNull(RimStreamTexRefs.IconToggle);
    }

    [Fact]
    public void ConfigFileSetsUploadIntervalAndQuadAndBadAspectFallsBackTo16By9()
    {
        Config("<fps>1</fps><offsetX>0.5</offsetX><offsetY>0.25</offsetY><screenScale>1</screenScale><aspectW>4</aspectW><aspectH>3</aspectH>");
        var m = GenDraw.LastMatrix;
        Assert.Equal((0.5f, 0.0234375f, -0.25f, 3f, 2.25f), (m.position.x, m.position.y, m.position.z, m.scale.x, m.scale.z));
        Ppm(1, 0, 0, 200);
        Assert.Equal(200, Shown()[0]);
        Run("tick 60");
        Assert.Equal(200, Shown()[2]);
        Config("<aspectW>0</aspectW>");
        Assert.Equal(3f * 0.79f * 9 / 16, GenDraw.LastMatrix.scale.z, 5);
    }

    private void Config(string settings)
    {
        File.WriteAllText(Mod.ConfigFolder + "/Mod_rimstream.screen_RimStreamMod.xml", "<x><ModSettings>" + settings + "</ModSettings></x>");
        _host?.Run("destroy");
        _host = new Host();
        Shown();
    }
}
