/*
 * Shows frames captured from a desktop window or monitor on the parent thing and gives mood
 * thoughts to colonists watching it. Each tick the comp keeps a capture registration in step with
 * its state and rechecks the chosen window every 60 ticks. It also handles the toggle and cycle
 * keys while the thing is selected, and, while active, copies the buffered frame for its label
 * into a texture at the configured interval. PostDraw lays that texture over the parent as a flat
 * quad, and every 120 active ticks watching colonists get a thought chosen from the detected
 * content. Any change of source goes through EnsureUnregistered before the new label is set and
 * EnsureRegistered after it, so the registry key, handles and label stay together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Verse;
using Verse.AI;
using Verse.Sound;
using RimWorld;

namespace RimStream
{
    /// <summary>
    /// Content kinds the detector can report; Unknown triggers the executable-name fallback and
    /// then the generic stream thought.
    /// </summary>
    public enum StreamContent
    {
        Unknown, Reddit, Discord, YouTube, Twitch, VLC, RimWorld,
        Instagram, Rule34Video, Pornhub, XHamster, XVideos
    }

    /// <summary>
    /// Filled by RimWorld at load from defs whose defNames match these field names.
    /// </summary>
    [DefOf]
    public static class RimStreamThoughtDefOf
    {
        public static ThoughtDef RimStream_WatchedReddit;
        public static ThoughtDef RimStream_WatchedDiscord;
        public static ThoughtDef RimStream_WatchedYouTube;
        public static ThoughtDef RimStream_WatchedTwitch;
        public static ThoughtDef RimStream_WatchedVLC;
        public static ThoughtDef RimStream_WatchedRimWorld;
        public static ThoughtDef RimStream_WatchedInstagram;
        public static ThoughtDef RimStream_WatchedRule34Video;
        /// <summary>
        /// Shared by three content kinds in GetThoughtForContent.
        /// </summary>
        public static ThoughtDef RimStream_WatchedAdult;
        public static ThoughtDef RimStream_WatchedStream;
    }

    /// <summary>
    /// Polled in CompTick and acted on only while this thing is selected.
    /// </summary>
    [DefOf]
    public static class RimStreamKeyBindingDefOf
    {
        public static KeyBindingDef RimStream_ToggleScreen;
        public static KeyBindingDef RimStream_CycleSource;
    }

    public class CompRimStreamScreen : ThingComp
    {
        /// <summary>
        /// Saved, and on by default, so a new screen captures once it is powered and facing south.
        /// </summary>
        public bool IsOn = true;
        /// <summary>
        /// Recreated when the frame size changes and destroyed on toggle-off, despawn and destroy.
        /// </summary>
        private Texture2D _tex;
        private Material _mat;
        /// <summary>
        /// Created lazily with the transparent shader; the one instance keeps pointing at whatever
        /// texture is current.
        /// </summary>
        private Material ScreenMat { get { if (_mat == null) { _mat = new Material(ShaderDatabase.Transparent); _mat.name = "RimStreamScreen"; } return _mat; } }

        /// <summary>
        /// Wall-clock seconds of the last upload, so the frame rate limit follows real time rather
        /// than game speed.
        /// </summary>
        private double _lastDisplayTime;
        /// <summary>
        /// Key for both the capture registry and the frame buffer; saved.
        /// </summary>
        private string _sourceLabel = "DISPLAY1";
        private IntPtr _sourceHandle = IntPtr.Zero;
        private IntPtr _sourceMonitorHandle = IntPtr.Zero;
        private bool _registered;
        /// <summary>
        /// The exact label given to the registry, so Unregister uses the same key after
        /// _sourceLabel changes.
        /// </summary>
        private string _registeredLabel;
        private int _sourceValidationTicks;
        private int _moodCheckTicks;
        /// <summary>
        /// Null when the parent has no power comp, in which case power is not required.
        /// </summary>
        private CompPowerTrader _power;

        public override void Initialize(CompProperties props)
        {
            base.Initialize(props);
            _power = parent.GetComp<CompPowerTrader>();
        }

        /// <summary>
        /// All four must hold: south rotation, power on (or no power comp), switched on, and native
        /// capture available.
        /// </summary>
        private bool IsActive()
        {
            if (parent.Rotation != Rot4.South) return false;
            if (_power != null && !_power.PowerOn) return false;
            if (!IsOn) return false;
            return WgcNative.IsAvailable;
        }

        private bool IsPlaying() => IsActive();

        /// <summary>
        /// Does nothing while no window handle is held. When the held window is gone, it refreshes
        /// the source list and switches to its first entry. With an empty list nothing changes.
        /// </summary>
        private void ValidateCurrentSource()
        {
            if (_sourceHandle == IntPtr.Zero) return;
            if (!BrowserFinder.IsWindowValid(_sourceHandle))
            {
                Log.Message("[RimStream] Source closed, switching...");
                BrowserFinder.InvalidateCache();
                var sources = BrowserFinder.GetSources();
                if (sources.Count > 0)
                {
                    // Unregistering first removes the old entry under its old key; it also zeroes
                    // the handles, which is why they are assigned afterwards.
                    EnsureUnregistered();
                    _sourceLabel = sources[0].Label;
                    _sourceHandle = sources[0].Handle;
                    _sourceMonitorHandle = sources[0].MonitorHandle;
                    EnsureRegistered();
                    SoundDefOf.Click.PlayOneShotOnCamera();
                }
            }
        }

        private void DisposeTexture() { if (_tex != null) { UnityEngine.Object.Destroy(_tex); _tex = null; } }
        private void DisposeMaterial() { if (_mat != null) { UnityEngine.Object.Destroy(_mat); _mat = null; } }

        /// <summary>
        /// Runs every tick, so the early return for an unchanged label keeps it cheap. When
        /// inactive, it releases the registration. If the saved label is no longer listed, for
        /// example after loading, it adopts the first source. With no sources it stays unregistered
        /// and retries next tick.
        /// </summary>
        private void EnsureRegistered()
        {
            if (!IsActive()) { EnsureUnregistered(); return; }
            if (_registered && _registeredLabel == _sourceLabel) return;
            EnsureUnregistered();
            var sources = BrowserFinder.GetSources();
            CaptureSource target = null;
            foreach (var s in sources) if (s.Label == _sourceLabel) { target = s; break; }
            if (target == null && sources.Count > 0) { target = sources[0]; _sourceLabel = target.Label.Trim(); }
            if (target == null) return;
            _sourceHandle = target.Handle;
            _sourceMonitorHandle = target.MonitorHandle;
            RimStreamCaptureRegistry.Register(target.Label, target.Handle, target.MonitorHandle);
            _registered = true;
            _registeredLabel = target.Label;
        }

        private void EnsureUnregistered()
        {
            if (!_registered) return;
            RimStreamCaptureRegistry.Unregister(_registeredLabel);
            _registered = false;
            _registeredLabel = null;
            _sourceHandle = IntPtr.Zero;
            _sourceMonitorHandle = IntPtr.Zero;
        }

        private ThoughtDef GetThoughtForContent(StreamContent content)
        {
            switch (content)
            {
                case StreamContent.Reddit: return RimStreamThoughtDefOf.RimStream_WatchedReddit;
                case StreamContent.Discord: return RimStreamThoughtDefOf.RimStream_WatchedDiscord;
                case StreamContent.YouTube: return RimStreamThoughtDefOf.RimStream_WatchedYouTube;
                case StreamContent.Twitch: return RimStreamThoughtDefOf.RimStream_WatchedTwitch;
                case StreamContent.VLC: return RimStreamThoughtDefOf.RimStream_WatchedVLC;
                case StreamContent.RimWorld: return RimStreamThoughtDefOf.RimStream_WatchedRimWorld;
                case StreamContent.Instagram: return RimStreamThoughtDefOf.RimStream_WatchedInstagram;
                case StreamContent.Rule34Video: return RimStreamThoughtDefOf.RimStream_WatchedRule34Video;
                case StreamContent.Pornhub:
                case StreamContent.XHamster:
                case StreamContent.XVideos:
                    return RimStreamThoughtDefOf.RimStream_WatchedAdult;
                default: return RimStreamThoughtDefOf.RimStream_WatchedStream;
            }
        }

        /// <summary>
        /// Detects content from the label and source list first. If that gives Unknown, it finds
        /// the source with this label and detects from its executable name. The null-conditional
        /// chain skips pawns without a mood need.
        /// </summary>
        private void TryGiveMoodBuff(Pawn pawn)
        {
            var sources = BrowserFinder.GetSources();
            var content = RimStreamContentDetector.Detect(_sourceLabel, sources);
            if (content == StreamContent.Unknown)
            {
                CaptureSource found = null;
                foreach (var s in sources) if (s.Label == _sourceLabel) { found = s; break; }
                if (found != null) content = RimStreamContentDetector.DetectFromExe(found.ExeName);
            }
            var thought = GetThoughtForContent(content);
            if (thought != null)
                pawn.needs?.mood?.thoughts?.memories?.TryGainMemory(thought);
        }

        /// <summary>
        /// Only spawned free colonists whose current job is WatchTelevision aimed at this exact
        /// thing count.
        /// </summary>
        private void CheckWatchingPawns()
        {
            if (parent.Map == null) return;
            foreach (var pawn in parent.Map.mapPawns.FreeColonistsSpawned)
            {
                if (pawn.CurJob?.def?.defName != "WatchTelevision") continue;
                if (pawn.CurJob.targetA.Thing != parent) continue;
                TryGiveMoodBuff(pawn);
            }
        }

        public override void CompTick()
        {
            base.CompTick();
            // Runs before the active check, so losing power or switching off releases capture even
            // though the rest of the tick is skipped.
            EnsureRegistered();

            if (++_sourceValidationTicks >= 60) { _sourceValidationTicks = 0; ValidateCurrentSource(); }
            // Key polling also runs while inactive, so a switched-off screen can be turned back
            // on.
            if (RimStreamKeyBindingDefOf.RimStream_ToggleScreen?.KeyDownEvent == true &&
                Find.Selector.SelectedObjects.Contains(parent)) ToggleOn();
            if (RimStreamKeyBindingDefOf.RimStream_CycleSource?.KeyDownEvent == true &&
                Find.Selector.SelectedObjects.Contains(parent)) CycleSource();

            if (!IsPlaying()) return;

            // DateTime ticks are 100 ns, so this gives seconds. The default interval of 0.0333 s
            // allows about 30 uploads per real second; at 60 ticks per second, roughly every
            // second tick uploads.
            double now = DateTime.UtcNow.Ticks / (double)TimeSpan.TicksPerSecond;
            float interval = RimStreamMod.Settings?.FrameInterval ?? 0.033333335f;
            if (now - _lastDisplayTime >= interval)
            {
                _lastDisplayTime = now;
                TryDisplayNextFrame();
            }

            // Counts only active ticks, because inactive ticks return above.
            if (++_moodCheckTicks >= 120) { _moodCheckTicks = 0; CheckWatchingPawns(); }
        }

        /// <summary>
        /// Switching off releases the registration and texture at once. Switching on relies on the
        /// next tick's EnsureRegistered. The material is kept.
        /// </summary>
        private void ToggleOn()
        {
            IsOn = !IsOn;
            SoundDefOf.Click.PlayOneShotOnCamera();
            if (!IsOn) { EnsureUnregistered(); DisposeTexture(); }
        }

        /// <summary>
        /// If the current label is not listed, currentIdx stays 0, so the next source is index 1,
        /// or 0 when only one exists. With three sources and the current one at index 2, (2+1)%3
        /// wraps to 0. An empty list leaves everything unchanged.
        /// </summary>
        private void CycleSource()
        {
            BrowserFinder.InvalidateCache();
            var sources = BrowserFinder.GetSources();
            if (sources.Count == 0) return;
            int currentIdx = 0;
            for (int i = 0; i < sources.Count; i++) if (sources[i].Label == _sourceLabel) { currentIdx = i; break; }
            int nextIdx = (currentIdx + 1) % sources.Count;
            EnsureUnregistered();
            _sourceLabel = sources[nextIdx].Label.Trim();
            _sourceHandle = sources[nextIdx].Handle;
            _sourceMonitorHandle = sources[nextIdx].MonitorHandle;
            EnsureRegistered();
            SoundDefOf.Click.PlayOneShotOnCamera();
        }

        /// <summary>
        /// Frames that sample as black are skipped, so the screen keeps its last visible image. The
        /// texture is rebuilt only on a size change. RGBA32 expects w×h×4 bytes, and Apply(false)
        /// uploads without mipmaps.
        /// </summary>
        private void TryDisplayNextFrame()
        {
            if (!RimStreamFrameBuffer.TryPeek(_sourceLabel, out byte[] rgba, out int w, out int h)) return;
            if (IsBlack(rgba)) return;
            if (_tex == null || _tex.width != w || _tex.height != h)
            {
                DisposeTexture();
                _tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            }
            _tex.LoadRawTextureData(rgba);
            _tex.Apply(false);
            ScreenMat.mainTexture = _tex;
        }

        /// <summary>
        /// A step of 64 bytes is a multiple of 4, so every sample starts at a pixel's red byte
        /// (every 16th pixel). Each sample averages red, green and blue, and a mean below 8 of 255
        /// counts as black. A 1920×1080 frame has 8,294,400 bytes, giving 129,600 samples. An empty
        /// array returns false.
        /// </summary>
        private static bool IsBlack(byte[] rgba)
        {
            long sum = 0; int count = 0;
            for (int k = 0; k < rgba.Length; k += 64) { sum += rgba[k] + rgba[k + 1] + rgba[k + 2]; count++; }
            return count > 0 && (float)sum / (count * 3) < 8f;
        }

        /// <summary>
        /// Width is scale × the graphic's draw width, and height follows the aspect, which is 16:9
        /// unless both settings are positive. A draw width of 2 at scale 0.79 gives 1.58 by about
        /// 0.889. The small y lift draws the quad above the parent. offY is negated into z, so the
        /// default of -0.638 shifts the quad 0.638 toward +z.
        /// </summary>
        public override void PostDraw()
        {
            base.PostDraw();
            if (!IsPlaying() || _tex == null) return;
            var s = RimStreamMod.Settings;
            float offX = s?.offsetX ?? 0f, offY = s?.offsetY ?? -0.638f;
            float scale = s?.screenScale ?? 0.79f;
            int aw = (s != null && s.aspectW > 0) ? s.aspectW : 16;
            int ah = (s != null && s.aspectH > 0) ? s.aspectH : 9;
            float w = scale * parent.Graphic.drawSize.x, h = w * ah / aw;
            Matrix4x4 m = Matrix4x4.TRS(parent.DrawPos + new Vector3(offX, 0.0234375f, -offY), Quaternion.identity, new Vector3(w, 1f, h));
            GenDraw.DrawMeshNowOrLater(MeshPool.plane10, m, ScreenMat, false);
        }

        /// <summary>
        /// Reports the first failing condition in this order; the FPS shown comes from settings,
        /// not measurement. Labels longer than 20 characters are cut to 20 plus "...".
        /// </summary>
        public override string CompInspectStringExtra()
        {
            int fps = RimStreamMod.Settings?.fps ?? 30;
            if (!WgcNative.IsAvailable) return "RimStream: GPU capture unavailable";
            if (_power != null && !_power.PowerOn) return "RimStream: No power";
            if (!IsOn) return "RimStream: Off";
            if (parent.Rotation != Rot4.South) return "RimStream: Face south";
            string display = _sourceLabel.Length > 20 ? _sourceLabel.Substring(0, 20) + "..." : _sourceLabel;
            return "RimStream: " + fps + " FPS (GPU) | " + display;
        }

        /// <summary>
        /// Only the on flag and label are saved; handles and registration are rebuilt by
        /// EnsureRegistered after loading.
        /// </summary>
        public override void PostExposeData() { base.PostExposeData(); Scribe_Values.Look(ref IsOn, "rimStreamIsOn", true); Scribe_Values.Look(ref _sourceLabel, "rimStreamSrc", "DISPLAY1"); }
        /// <summary>
        /// Despawn keeps the material; destroy disposes it too.
        /// </summary>
        public override void PostDeSpawn(Map map, DestroyMode mode) { base.PostDeSpawn(map, mode); EnsureUnregistered(); DisposeTexture(); }
        public override void PostDestroy(DestroyMode mode, Map previousMap) { base.PostDestroy(mode, previousMap); EnsureUnregistered(); DisposeTexture(); DisposeMaterial(); }

        /// <summary>Gizmos: Toggle + Source selector</summary>
        public override IEnumerable<Gizmo> CompGetGizmosExtra()
        {
            // The source button appears only while on, and its description queries the current
            // source list each time gizmos are built.
            foreach (var g in base.CompGetGizmosExtra()) yield return g;

            // Toggle gizmo
            yield return new Command_Toggle
            {
                defaultLabel = "RimStream",
                defaultDesc = "Float > Toggle capture on/off",
                icon = RimStreamTexRefs.IconToggle,
                isActive = () => IsOn,
                toggleAction = () => ToggleOn(),
            };

            // Source picker
            if (IsOn) yield return new Command_Action
            {
                defaultLabel = "Source: " + (_sourceLabel.Length > 20 ? _sourceLabel.Substring(0, 20) + "..." : _sourceLabel),
                defaultDesc = "Select capture source:\n" + string.Join("\n", BrowserFinder.GetSources().ConvertAll(s => "  " + s.Label)),
                action = () => CycleSource(),
            };
        }
    }
}
