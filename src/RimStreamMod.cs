using UnityEngine;
using Verse;

namespace RimStream;

/// <summary>The mod's entry point; loads the settings from the mod's config file.</summary>
public class RimStreamMod : Mod
{
    public static RimStreamSettings Settings;
    public RimStreamMod(ModContentPack content) : base(content) { Settings = GetSettings<RimStreamSettings>(); }
}

public class RimStreamSettings : ModSettings
{
    public int fps = 30, aspectW = 16, aspectH = 9;
    public float offsetX = 0f, offsetY = -0.638f, screenScale = 0.79f;
    /// <summary>Seconds between frame uploads.</summary>
    public float FrameInterval => 1f / fps;

    public override void ExposeData()
    {
        Scribe_Values.Look(ref fps, "fps", 30);
        Scribe_Values.Look(ref offsetX, "offsetX", 0f);
        Scribe_Values.Look(ref offsetY, "offsetY", -0.638f);
        Scribe_Values.Look(ref screenScale, "screenScale", 0.79f);
        Scribe_Values.Look(ref aspectW, "aspectW", 16);
        Scribe_Values.Look(ref aspectH, "aspectH", 9);
    }
}

[StaticConstructorOnStartup]
public static class RimStreamTexRefs
{
    public static readonly Texture2D IconToggle = ContentFinder<Texture2D>.Get("UI/RimStreamToggle");
}
