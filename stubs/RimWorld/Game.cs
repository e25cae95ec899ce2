/*
 * Stand-in for the game (Verse, RimWorld) and UnityEngine, which cannot run here. Nothing is
 * drawn; the last draw is kept to be read back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse
{
    public class Def { public string defName; }
    public class ThingDef : Def { public Vector2 drawSize; public List<CompProperties> comps = new(); }
    public class Graphic { public Vector2 drawSize; }
    public class JobDef : Def { }
    public class SoundDef : Def { }
    public class KeyBindingDef : Def { public bool KeyDownEvent; }
    public class CompProperties { public Type compClass; }
    public enum DestroyMode { Vanish }
    public enum Rot4 { North, East, South, West }
    public class Thing { public ThingDef def; public Rot4 Rotation; public Map Map; public Vector3 DrawPos; public Graphic Graphic => new() { drawSize = def.drawSize }; }
    public class ThingWithComps : Thing
    {
        public readonly List<ThingComp> AllComps = new();
        public T GetComp<T>() where T : ThingComp => AllComps.Find(c => c is T) as T;
        public void InitializeComps()
        {
            foreach (var p in def.comps) { var c = (ThingComp)Activator.CreateInstance(p.compClass); c.parent = this; AllComps.Add(c); c.Initialize(p); }
        }
    }
    public class Pawn : Thing { public Job CurJob; public Pawn_NeedsTracker needs = new(); }
    public class Map { public MapPawns mapPawns = new(); }
    public class MapPawns { public List<Pawn> FreeColonistsSpawned = new(); }
    public struct LocalTargetInfo { public Thing Thing; public static implicit operator LocalTargetInfo(Thing t) => new() { Thing = t }; }
    public abstract class ThingComp
    {
        public ThingWithComps parent;
        public virtual void Initialize(CompProperties props) { }
        public virtual void CompTick() { }
        public virtual void PostDraw() { }
        public virtual string CompInspectStringExtra() => null;
        public virtual void PostExposeData() { }
        public virtual void PostDeSpawn(Map map, DestroyMode mode) { }
        public virtual void PostDestroy(DestroyMode mode, Map previousMap) { }
        public virtual IEnumerable<Gizmo> CompGetGizmosExtra() { yield break; }
    }
    public abstract class Gizmo { }
    public abstract class Command : Gizmo { public string defaultLabel, defaultDesc; public Texture2D icon; public abstract void ProcessInput(); }
    public class Command_Toggle : Command { public Func<bool> isActive; public Action toggleAction; public override void ProcessInput() => toggleAction(); }
    public class Command_Action : Command { public Action action; public override void ProcessInput() => action(); }
    public static class Log { public static void Message(string text) => Console.WriteLine(text); }
    public static class Find { public static readonly Selector Selector = new(); }
    /// <summary>Loads only, from the node set by Mod.GetSettings.</summary>
    public static class Scribe_Values
    {
        public static XElement node;
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            var e = node?.Element(label);
            if (node != null) value = e == null ? defaultValue : (T)Convert.ChangeType(e.Value, typeof(T), CultureInfo.InvariantCulture);
        }
    }
    public class ModContentPack { public string RootDir, PackageId; }
    public static class LoadedModManager { public static readonly List<ModContentPack> RunningMods = new(); }
    public class ModSettings { public virtual void ExposeData() { } }
    public class Mod
    {
        public static string ConfigFolder = "Config";
        public ModContentPack Content;
        public Mod(ModContentPack content) { Content = content; }
        public T GetSettings<T>() where T : ModSettings, new()
        {
            var settings = new T();
            var file = ConfigFolder + "/Mod_" + Content.PackageId + "_" + GetType().Name + ".xml";
            if (File.Exists(file)) { Scribe_Values.node = XElement.Load(file).Element("ModSettings"); settings.ExposeData(); Scribe_Values.node = null; }
            return settings;
        }
    }
    public static class ContentFinder<T> where T : class
    {
        public static T Get(string itemPath) => LoadedModManager.RunningMods.Select(m => m.RootDir + "/Textures/" + itemPath + ".png").Where(File.Exists).Select(f => new Texture2D(0, 0, 0, false) { name = f } as T).FirstOrDefault();
    }
    public static class GenDraw
    {
        public static Matrix4x4 LastMatrix; public static Material LastMaterial;
        public static void DrawMeshNowOrLater(Mesh mesh, Matrix4x4 matrix, Material material, bool drawNow) { LastMatrix = matrix; LastMaterial = material; }
    }
    public static class MeshPool { public static readonly Mesh plane10 = new(); }
    public static class ShaderDatabase { public static readonly Shader Transparent = new(); }
    public class StaticConstructorOnStartup : Attribute { }
}

namespace Verse.AI { public class Job { public JobDef def; public LocalTargetInfo targetA; } }

namespace Verse.Sound
{
    public static class SoundStarter { public static void PlayOneShotOnCamera(this SoundDef def) => Console.WriteLine("[Sound] " + def.defName); }
}

namespace RimWorld
{
    using Verse;
    public class DefOf : Attribute { }
    public class ThoughtDef : Def { }
    public class CompPowerTrader : ThingComp { public bool PowerOn; }
    public static class SoundDefOf { public static readonly SoundDef Click = new() { defName = "Click" }; }
    public class Selector { public readonly List<object> SelectedObjects = new(); }
    public class Pawn_NeedsTracker { public Need_Mood mood = new(); }
    public class Need_Mood { public ThoughtHandler thoughts = new(); }
    public class ThoughtHandler { public MemoryThoughtHandler memories = new(); }
    public class MemoryThoughtHandler { public readonly List<ThoughtDef> Memories = new(); public void TryGainMemory(ThoughtDef def) => Memories.Add(def); }
}

namespace UnityEngine
{
    public class Object { public string name; public static void Destroy(Object obj) { } }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public class Texture2D : Object
    {
        public int width, height;
        public FilterMode filterMode;
        private byte[] _data;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void LoadRawTextureData(byte[] data) => _data = data;
        public byte[] GetRawTextureData() => _data;
        public void Apply(bool updateMipmaps) { }
    }
    public class Shader : Object { }
    public class Mesh : Object { }
    public class Material : Object { public Texture2D mainTexture; public Material(Shader shader) { } }
    public struct Vector2 { public float x, y; }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    }
    public struct Quaternion { public static Quaternion identity => default; }
    public struct Matrix4x4
    {
        public Vector3 position, scale;
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new() { position = pos, scale = s };
    }
}
