/*
 * Registers the blood-pack settings on a BepInEx ConfigFile and exposes read-side properties that
 * the rest of the mod queries instead of touching the entries directly. Bind has to run first.
 * Until then every entry field is null, and the accessors fall back to fixed values: feature
 * switches report false, numbers and colours return the same defaults Bind declares, and the defer
 * switch reports true. The five feature switches also require UseBloodPack through Master, so
 * turning that one entry off disables all of them together.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace CrimsonBlood
{
    // ===== Blood pack: [8] Blood Pack ==========================================
    // With the bundle every knob in this section can be turned off again.
    //
    // The bundle (bradatro_bloodfx_v1) only provides visuals. All gameplay logic -
    // the cap, the spread, the fade, the attachment - stays in Crimson Blood.
    // Without the bundle, or with UseBloodPack off, every pack feature falls
    // back to Crimson Blood's built-in visuals.
    internal static class PackConfig
    {
        /// <summary>
        /// Every entry below is bound under this one section name, so they appear together as a
        /// single group in the config file.
        /// </summary>
        internal const string Section = "8 - Blood Pack";

        /// <summary>
        /// These entry fields stay null until Bind assigns them, which is why each accessor near
        /// the end of the class checks for null before reading Value.
        /// </summary>
        internal static ConfigEntry<bool> UseBloodPack;

        internal static ConfigEntry<bool> PackSplashes;
        internal static ConfigEntry<float> PackSplashScale;
        internal static ConfigEntry<int> MaxActivePackSplashes;

        internal static ConfigEntry<bool> PackSurfaceDecals;
        internal static ConfigEntry<bool> PackBodyMarks;

        internal static ConfigEntry<bool> PackPoolOnKill;
        internal static ConfigEntry<int> MaxSpreadingPools;

        internal static ConfigEntry<Color> PackBloodTint;
        internal static ConfigEntry<Color> PackDecalColor;

        internal static ConfigEntry<bool> EnableScreenBlood;
        internal static ConfigEntry<float> ScreenBloodIntensity;
        internal static ConfigEntry<float> ScreenBloodMinHealthLoss;
        internal static ConfigEntry<float> ScreenBloodFadeSeconds;

        internal static ConfigEntry<bool> DeferWoundMarksToDismemberment;

        internal static void Bind(ConfigFile config)
        {
            // This entry alone drives Master, which every pack feature switch checks before its
            // own entry.
            UseBloodPack = config.Bind(Section, "UseBloodPack", true,
                "Master switch for this section. Only matters when the optional blood bundle " +
                "(bradatro_bloodfx_v1) is installed; the public package does not include it. With it, impact " +
                "splashes, ground/wall splats, body marks, kill pools and screen blood use the bundle's " +
                "art. Without it (or when false) everything uses Crimson Blood's own built-in visuals.");
            PackSplashes = config.Bind(Section, "PackSplashes", true,
                "Impact bursts play the pack's particle splash prefabs instead of the flat flipbook " +
                "sprites. One splash on a medium hit, two on a heavy hit.");
            PackSplashScale = config.Bind(Section, "PackSplashScale", 1f,
                new ConfigDescription("Multiplier on the size of pack impact splashes. 1 = about 0.35 m " +
                                      "(light) to 0.9 m (heavy) across.", new AcceptableValueRange<float>(0.1f, 4f)));
            // Read through SplashCap, which clamps to the same 2 to 64 range again at read time.
            MaxActivePackSplashes = config.Bind(Section, "MaxActivePackSplashes", 12,
                new ConfigDescription("How many pack splashes may exist at once. When full, the oldest one " +
                                      "is reused.", new AcceptableValueRange<int>(2, 64)));

            PackSurfaceDecals = config.Bind(Section, "PackSurfaceDecals", true,
                "Ground and wall blood splats use the pack's normal-mapped static decals instead of the " +
                "flat PNG splats. Size, lifetime and caps are unchanged.");
            PackBodyMarks = config.Bind(Section, "PackBodyMarks", true,
                "Wound marks on creatures and the player use the pack's normal-mapped decal instead of " +
                "the PNG splats.");

            PackPoolOnKill = config.Bind(Section, "PackPoolOnKill", true,
                "A killing blow also spreads an animated blood pool on the ground under the body " +
                "(pack sprite sheet). Needs UseGroundedLethalFinish.");
            // Read through PoolCap, which applies the same 1 to 128 limits.
            MaxSpreadingPools = config.Bind(Section, "MaxSpreadingPools", 24,
                new ConfigDescription("How many kill pools may exist at once. When full, the oldest one is " +
                                      "reused. They last as long as surface splats (SurfaceSplatLifetimeInGameDays).",
                    new AcceptableValueRange<int>(1, 128)));

            PackBloodTint = config.Bind(Section, "PackBloodTint", Color.white,
                "Multiplier on the pack's own blood colour (its art is already red). White keeps the pack " +
                "look; lower values darken it. Skeletons and ghosts still get their dark blood.");

            // This default colour is repeated in the DecalColor fallback, so change both together
            // or code that reads before Bind gets a different red.
            PackDecalColor = config.Bind(Section, "PackDecalColor", new Color(0.75f, 0.12f, 0.10f, 0.98f),
                "Base colour of the pack's ground/wall splats, body marks and kill pools (multiplied with " +
                "the decal art, then PackBloodTint). The pack's own grey-brown base reads as mud in " +
                "Valheim's bright light; this deep red reads as wet blood. Applies to new splats at once.");

            EnableScreenBlood = config.Bind(Section, "EnableScreenBlood", false,
                "Blood flashes over the screen when the local player is hurt (pack screen-blood art). Off " +
                "by default. Never blocks the mouse or the HUD.");
            ScreenBloodIntensity = config.Bind(Section, "ScreenBloodIntensity", 1f,
                new ConfigDescription("Strength of the screen blood. 0 = off, 1 = default, 2 = double.",
                    new AcceptableValueRange<float>(0f, 2f)));
            ScreenBloodMinHealthLoss = config.Bind(Section, "ScreenBloodMinHealthLoss", 3f,
                new ConfigDescription("Health a single hit must take before the screen flashes. Smaller " +
                                      "hits do not flash.", new AcceptableValueRange<float>(0f, 100f)));
            ScreenBloodFadeSeconds = config.Bind(Section, "ScreenBloodFadeSeconds", 1.6f,
                new ConfigDescription("Seconds the screen blood takes to fade out.",
                    new AcceptableValueRange<float>(0.2f, 10f)));

            // Unlike the pack features, this setting is not gated by UseBloodPack, and its
            // accessor defaults to true rather than false.
            DeferWoundMarksToDismemberment = config.Bind(Section, "DeferWoundMarksToDismemberment", true,
                "When the Dismemberment mod is installed, Crimson Blood skips its own wound mark on hits " +
                "Dismemberment draws a wound for, so a creature never gets two wounds for one hit. The " +
                "player always keeps Crimson Blood's marks.");
        }

        /// <summary>
        /// Before Bind runs, UseBloodPack is null, so Master is false and every feature switch
        /// below is false as well.
        /// </summary>
        internal static bool Master { get { return UseBloodPack != null && UseBloodPack.Value; } }
        /// <summary>
        /// Each switch needs both Master and its own entry. For example, UseBloodPack true with
        /// PackSplashes false gives false, and only true and true gives true.
        /// </summary>
        internal static bool Splashes { get { return Master && PackSplashes != null && PackSplashes.Value; } }
        internal static bool SurfaceDecals { get { return Master && PackSurfaceDecals != null && PackSurfaceDecals.Value; } }
        internal static bool BodyMarks { get { return Master && PackBodyMarks != null && PackBodyMarks.Value; } }
        internal static bool PoolOnKill { get { return Master && PackPoolOnKill != null && PackPoolOnKill.Value; } }
        internal static bool ScreenBlood { get { return Master && EnableScreenBlood != null && EnableScreenBlood.Value; } }

        /// <summary>
        /// Clamps again to the declared range, so a stored 5 reads as 4 and 0.05 reads as 0.1.
        /// Before Bind it reads 1.
        /// </summary>
        internal static float SplashScale
        { get { return PackSplashScale != null ? Mathf.Clamp(PackSplashScale.Value, 0.1f, 4f) : 1f; } }

        internal static int SplashCap
        { get { return MaxActivePackSplashes != null ? Mathf.Clamp(MaxActivePackSplashes.Value, 2, 64) : 12; } }
        /// <summary>
        /// A stored 0 reads as 1 and 200 reads as 128. Before Bind this gives 24, matching the
        /// bound default.
        /// </summary>
        internal static int PoolCap
        { get { return MaxSpreadingPools != null ? Mathf.Clamp(MaxSpreadingPools.Value, 1, 128) : 24; } }

        /// <summary>
        /// White is the neutral multiplier, so pack colours are unchanged when the entry is
        /// missing.
        /// </summary>
        internal static Color Tint { get { return PackBloodTint != null ? PackBloodTint.Value : Color.white; } }
        internal static Color DecalColor
        { get { return PackDecalColor != null ? PackDecalColor.Value : new Color(0.75f, 0.12f, 0.10f, 0.98f); } }

        /// <summary>
        /// A stored 3 reads as 2, and a negative value reads as 0, which the entry's description
        /// treats as off.
        /// </summary>
        internal static float ScreenIntensity
        { get { return ScreenBloodIntensity != null ? Mathf.Clamp(ScreenBloodIntensity.Value, 0f, 2f) : 1f; } }
        /// <summary>
        /// Only the lower bound is enforced here, so a negative value reads as 0 and nothing caps
        /// the upper end. Before Bind this gives 3.
        /// </summary>
        internal static float ScreenMinLoss
        { get { return ScreenBloodMinHealthLoss != null ? Mathf.Max(0f, ScreenBloodMinHealthLoss.Value) : 3f; } }
        /// <summary>
        /// The 0.2 second floor keeps the fade duration above zero, so a value like 0 reads as 0.2.
        /// </summary>
        internal static float ScreenFadeSeconds
        { get { return ScreenBloodFadeSeconds != null ? Mathf.Clamp(ScreenBloodFadeSeconds.Value, 0.2f, 10f) : 1.6f; } }

        /// <summary>
        /// The logic is inverted compared with the feature switches: a missing entry counts as
        /// true, so deferring is the default both before Bind and after it.
        /// </summary>
        internal static bool DeferToDismemberment
        { get { return DeferWoundMarksToDismemberment == null || DeferWoundMarksToDismemberment.Value; } }
    }
}
