/* Does the game's part: loads the mod and builds a television, one colonist watching it, one waiting at it. */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using System.Xml.XPath;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimStream.Example;

public class Host
{
    private readonly List<Def> _defs = new List<Def>();
    public readonly Map Map = new Map();
    public readonly Pawn Watcher = new Pawn(), Other = new Pawn();
    public ThingWithComps Tv;

    public Host()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(root + "/About/About.xml")) root = Path.GetDirectoryName(root.TrimEnd('/'));
        var mod = typeof(RimStreamMod).Assembly;
        var pack = new ModContentPack { RootDir = root, PackageId = XElement.Load(root + "/About/About.xml").Element("packageId").Value };
        LoadedModManager.RunningMods.Clear();
        LoadedModManager.RunningMods.Add(pack);
        foreach (var t in mod.GetTypes().Where(t => t.IsSubclassOf(typeof(Mod)))) Activator.CreateInstance(t, pack);
        var vanilla = XDocument.Load(root + "/stubs/RimWorld/Televisions.xml");
        foreach (var op in Files(root + "/Patches").Elements())
            foreach (var target in vanilla.XPathSelectElements((string)op.Element("xpath"))) target.Add(op.Element("value").Elements());
        foreach (var e in Files(root + "/Defs").Append(vanilla.Root).Elements())
        {
            var def = (Def)Activator.CreateInstance(typeof(Def).Assembly.GetTypes().FirstOrDefault(t => t.Name == e.Name.LocalName) ?? typeof(Def));
            def.defName = (string)e.Element("defName");
            _defs.Add(def);
            if (!(def is ThingDef thing)) continue;
            var size = e.Element("graphicData").Element("drawSize").Value.Trim('(', ')').Split(',');
            thing.drawSize = new Vector2 { x = float.Parse(size[0]), y = float.Parse(size[1]) };
            thing.comps = e.Descendants("compClass").Select(c => new CompProperties { compClass = mod.GetType(c.Value) ?? typeof(Def).Assembly.GetType("RimWorld." + c.Value) }).ToList();
        }
        foreach (var t in mod.GetTypes())
        {
            if (t.IsDefined(typeof(DefOf), false)) foreach (var f in t.GetFields()) f.SetValue(null, _defs.Find(d => d.defName == f.Name));
            if (t.IsDefined(typeof(StaticConstructorOnStartup), false)) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
        }
        Find.Selector.SelectedObjects.Clear();
        Watcher.CurJob = new Job { def = new JobDef { defName = "WatchTelevision" } };
        Other.CurJob = new Job { def = new JobDef { defName = "Wait" } };
        Map.mapPawns.FreeColonistsSpawned.AddRange(new[] { Watcher, Other });
        Watcher.CurJob.targetA = Other.CurJob.targetA = Tv = Build("FlatscreenTelevision");
    }

    private static IEnumerable<XElement> Files(string dir) => Directory.GetFiles(dir, "*.xml", SearchOption.AllDirectories).OrderBy(f => f).Select(f => XElement.Load(f));

    /// <summary>Powered, facing south, with the def's comps.</summary>
    public ThingWithComps Build(string defName)
    {
        var thing = new ThingWithComps { def = (ThingDef)_defs.Find(d => d.defName == defName), Rotation = Rot4.South, Map = Map };
        thing.InitializeComps();
        thing.GetComp<CompPowerTrader>().PowerOn = true;
        return thing;
    }

    /// <summary>60 ticks a real second; not while despawned.</summary>
    public void Tick(int n) { for (int i = 0; i < n && Tv.Map != null; i++) { Tv.AllComps.ForEach(c => c.CompTick()); Thread.Sleep(16); } }

    private List<Command> Gizmos() => Tv.AllComps.SelectMany(c => c.CompGetGizmosExtra()).OfType<Command>().ToList();

    /// <summary>Runs one command of the example and returns what it prints, or null.</summary>
    public string Run(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Append("").ToArray();
        var comps = Tv.AllComps;
        switch (a[0])
        {
            case "tick": Tick(int.Parse(a[1])); break;
            case "select": Find.Selector.SelectedObjects.Add(Tv); break;
            case "key":
                var key = a[1] == "toggle" ? RimStreamKeyBindingDefOf.RimStream_ToggleScreen : RimStreamKeyBindingDefOf.RimStream_CycleSource;
                key.KeyDownEvent = true;
                Tick(1);
                key.KeyDownEvent = false;
                break;
            case "gizmos": return string.Join("\n", Gizmos().Select((g, i) => i + ": " + g.defaultLabel + " | " + g.defaultDesc.Replace("\n", " ")));
            case "gizmo": Gizmos()[int.Parse(a[1])].ProcessInput(); break;
            case "inspect": return string.Join("\n", comps.Select(c => c.CompInspectStringExtra()).Where(s => s != null));
            case "power": Tv.GetComp<CompPowerTrader>().PowerOn = a[1] == "on"; break;
            case "rotate": return (Tv.Rotation = (Rot4)((int)(Tv.Rotation + 1) % 4)).ToString();
            case "despawn": Tv.Map = null; comps.ForEach(c => c.PostDeSpawn(Map, DestroyMode.Vanish)); break;
            case "destroy": if (Tv.Map != null) Run("despawn"); comps.ForEach(c => c.PostDestroy(DestroyMode.Vanish, Map)); break;
            case "memories": return string.Join("\n", new[] { Watcher, Other }.Select(p => string.Join(" ", p.needs.mood.thoughts.memories.Memories.Select(d => d.defName))));
            case "draw":
                GenDraw.LastMaterial = null;
                comps.ForEach(c => c.PostDraw());
                var (m, tex) = (GenDraw.LastMatrix, GenDraw.LastMaterial?.mainTexture);
                return tex == null ? "nothing drawn" : $"quad at ({m.position.x}, {m.position.y}, {m.position.z}), {m.scale.x} x {m.scale.z}, texture {tex.width}x{tex.height}";
        }
        return null;
    }
}
