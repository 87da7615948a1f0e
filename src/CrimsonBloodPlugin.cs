/*
 * Turns real health loss on Valheim characters into local-only blood visuals: bursts, streaks,
 * ballistic droplets, surface splats, wound marks on the body and bleeding trails, along with
 * player bleed damage, bandaging and hit sounds. RecordDamage receives the target, the HitData and
 * the health before the hit. It filters by actual loss, distance and a per-target cooldown, then
 * SpawnImpact works out counts and sizes and hands them to pooled components. Droplets report back
 * through LandDropletOnSurface or LandDropletFallback. Update drives the per-frame work:
 * diagnostic keys, clearing visuals on world exit, lazily building the visual system once a local
 * player exists, bandage input, trail drips and bleed ticks. BindConfig must run before any of
 * this, because several methods read config entries without null checks, and EnsureVisualSystem
 * must build textures, the material and the pools before anything is spawned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;

namespace CrimsonBlood
{
    /// <summary>
    /// BepInEx plugin component that owns every pool, texture, material, audio clip and counter,
    /// and the static Instance that other code reaches it through.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("valheim.exe")]
    public sealed class CrimsonBloodPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "bradatro.valheim.crimsonblood";
        public const string PluginName = "Crimson Blood";
        public const string PluginVersion = "0.10.1.0";

        /// <summary>
        /// Key looked up in the BepInEx chainloader's plugin table; while a plugin with this id is
        /// loaded, CanSpawnLocalPlayerImpact returns false, so local-player impact visuals and the
        /// screen flash are skipped.
        /// </summary>
        private const string YoureInjuredGuid = "com.jalneto.youreinjured";
        /// <summary>
        /// Doubles as the zero-loss threshold (a smaller loss counts as a zero-loss event) and as
        /// the lethal test (health after the hit at or below 0.01 counts as a kill).
        /// </summary>
        private const float MinimumMeaningfulHealthLoss = 0.01f;
        /// <summary>
        /// Squared-magnitude threshold below which a vector is treated as zero, so nothing is
        /// normalised into NaN or a random direction.
        /// </summary>
        private const float MinimumDirectionMagnitude = 0.0001f;
        /// <summary>
        /// Lower and upper clamps for prewarmed pool sizes; bursts and streaks use 48 as their own
        /// ceiling instead of MaximumPoolSize.
        /// </summary>
        private const int MinimumPoolSize = 4;
        private const int MaximumPoolSize = 240;
        /// <summary>
        /// Hard ceiling for on-demand splat pool growth in GetSplat, however large
        /// MaximumPersistentSurfaceSplats is set.
        /// </summary>
        private const int MaximumPersistentSplatPoolSize = 512;
        /// <summary>Fallback day length (sec) when EnvMan isn't ready yet.</summary>
        internal const float DefaultValheimRealSecondsPerDay = 1800f;

        /// <summary>
        /// The current session's real Valheim day length, in real seconds. Reading EnvMan at
        /// mark-spawn time keeps marks aged in-game-consistent.
        /// </summary>
        internal static double WorldSecondsPerDay
        {
            // Uses the live day length only when EnvMan exists and reports a positive value;
            // otherwise it falls back to the 1800-second constant, so surface-mark lifetimes never
            // become zero or negative.
            get
            {
                EnvMan env = EnvMan.instance;
                return (env != null && env.m_dayLengthSec > 0L)
                    ? env.m_dayLengthSec
                    : DefaultValheimRealSecondsPerDay;
            }
        }

        /// <summary>Fade-out window: 1/40th of a full-duration mark's lifetime, never below 30 seconds.</summary>
        internal static float FadeWindowSeconds(double lifetimeSeconds)
        {
            // Example: two days of 1800 s give 3600 s, times 0.025 = 90 s of fade; a 600 s
            // lifetime gives 15 s, which is raised to the 30-second floor.
            return Mathf.Max(30f, (float)(lifetimeSeconds * 0.025d));
        }

        /// <summary>
        /// Clamp ranges for the VisualDistanceMetres config (creation distance from the local
        /// player) and the per-target impact cooldown.
        /// </summary>
        private const float MinimumVisualDistance = 5f;
        private const float MaximumVisualDistance = 150f;
        private const float MinimumImpactCooldown = 0.03f;
        private const float MaximumImpactCooldown = 0.75f;
        /// <summary>
        /// RGBA tints with partial alpha. IsBlackBlood separates the two by the red channel: 0.34
        /// reads as red and 0.075 as black.
        /// </summary>
        internal static readonly Color RedBloodColor = new Color(0.34f, 0.02f, 0.025f, 0.88f);
        internal static readonly Color BlackBloodColor = new Color(0.075f, 0.012f, 0.016f, 0.80f);

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this object; static
        /// helpers such as LogOnce read it.
        /// </summary>
        internal static CrimsonBloodPlugin Instance;

        /// <summary>
        /// Config handles filled by BindConfig. Property getters tolerate null and substitute
        /// defaults, but Update, RecordDamage and SpawnImpact read several of these directly, so
        /// they depend on BindConfig having run.
        /// </summary>
        private ConfigEntry<bool> enabledConfig;
        private ConfigEntry<KeyCode> diagnosticKey;
        private ConfigEntry<KeyCode> clearDiagnosticsKey;
        private ConfigEntry<float> visualDistance;
        private ConfigEntry<float> dynamicEffectRenderDistance;
        private ConfigEntry<float> surfaceSplatRenderDistance;
        private ConfigEntry<float> minimumHealthLossForVisual;
        private ConfigEntry<float> perTargetCooldown;
        private ConfigEntry<bool> useExternalAssetTextures;
        private ConfigEntry<string> assetRootFolder;
        private ConfigEntry<bool> useHighDefinitionGroundSplats;
        private ConfigEntry<int> maximumBurstTextures;
        private ConfigEntry<int> maximumTrailTextures;
        private ConfigEntry<int> maximumGroundSplatTextures;
        private ConfigEntry<int> burstPoolSize;
        private ConfigEntry<int> streakPoolSize;
        private ConfigEntry<int> dropletPoolSize;
        private ConfigEntry<int> splatPoolSize;
        private ConfigEntry<int> maximumPersistentSurfaceSplats;
        private ConfigEntry<int> maximumDropletsPerHit;
        private ConfigEntry<int> maximumStreaksPerHeavyHit;
        private ConfigEntry<int> maximumBurstsPerHeavyHit;
        private ConfigEntry<float> dropletGravity;
        private ConfigEntry<float> dropletLifetime;
        private ConfigEntry<float> streakLifetime;
        private ConfigEntry<float> burstLifetime;
        private ConfigEntry<float> surfaceSplatLifetimeInGameDays;
        private ConfigEntry<float> minimumSplatHealthLoss;
        private ConfigEntry<bool> createImmediateImpactSplats;
        private ConfigEntry<bool> allowWallMarks;
        private ConfigEntry<bool> groundOnlySurfaceMarks;
        private ConfigEntry<bool> createFallbackSplatsWhenAirborne;
        private ConfigEntry<float> surfaceOffset;
        private ConfigEntry<float> splatSettleSeconds;
        private ConfigEntry<bool> allowPlayerImpactVisuals;
        private ConfigEntry<bool> suppressPlayerImpactsWhenYoureInjuredLoaded;
        private ConfigEntry<bool> disableVanillaBloodEffects;
        private ConfigEntry<string> vanillaBloodEffectTokens;
        private ConfigEntry<bool> recordVanillaEffectRoots;
        private ConfigEntry<float> vanillaEffectWindowSeconds;
        private ConfigEntry<float> immediateWallProbeDistance;
        private ConfigEntry<float> maxImmediateSplatSize;
        private ConfigEntry<bool> useGroundedLethalFinish;
        private ConfigEntry<bool> logVisualEvents;
        private ConfigEntry<float> bluntBloodMultiplier;
        private ConfigEntry<int> bluntMaximumDropletsPerHit;
        private ConfigEntry<float> bluntBurstSizeMultiplier;
        private ConfigEntry<float> bluntSplatSizeMultiplier;
        private ConfigEntry<float> bluntLifetimeMultiplier;
        private ConfigEntry<bool> enableWoundBodyMarks;
        private ConfigEntry<float> bodyMarkLifetimeSeconds;
        private ConfigEntry<int> maxBodyMarksPerTarget;
        private ConfigEntry<bool> enableBleedingTrails;
        private ConfigEntry<float> trailMinimumHealthLoss;
        private ConfigEntry<float> trailDripDistance;
        private ConfigEntry<float> trailDripInterval;
        private ConfigEntry<float> trailDripSizeMultiplier;
        private ConfigEntry<int> maxBleedingActors;
        // Player bleed damage over time
        private ConfigEntry<bool>  enablePlayerBleedDamage;
        private ConfigEntry<float> playerBleedDamagePerTick;
        private ConfigEntry<float> playerBleedTickSeconds;
        private ConfigEntry<bool>  playerBleedCanKill;
        private ConfigEntry<float> playerBleedMinimumHealthLoss;
        /// <summary>
        /// Time.time when the next player bleed tick is due; set one tick interval ahead when a
        /// player bleed starts, so a fresh wound does not hurt at once.
        /// </summary>
        private float nextPlayerBleedDamageTime = 0f;
        /// <summary>
        /// True only while UpdatePlayerBleedDamage is inside player.Damage. If that damage comes
        /// back through RecordDamage, it is counted and dropped there instead of spawning visuals
        /// or refreshing the bleed.
        /// </summary>
        private bool  inBleedTick = false;
        /// <summary>
        /// Diagnostic counters for bleed-tick damage that was ignored and for player hits too small
        /// to start a bleed.
        /// </summary>
        private int bleedTickHitsIgnored = 0;
        private int playerBleedStartsRefused = 0;
        // Bandage keystroke + material cost + local UI audio
        private ConfigEntry<KeyCode> bandageKey;
        private ConfigEntry<bool>    requireBandageMaterial;
        private ConfigEntry<string>  bandageItemSharedName;
        private ConfigEntry<int>     bandageItemCost;
        private ConfigEntry<bool>    enableBandageAudio;
        private ConfigEntry<float>   bandageAudioVolume;
        private ConfigEntry<string>  bandageAudioFile;
        private ConfigEntry<bool>    enablePlayerHitSounds;
        private ConfigEntry<float>   playerHitSoundVolume;
        private ConfigEntry<string>  swordHitSoundFile;
        private ConfigEntry<string>  axeHitSoundFile;
        private ConfigEntry<string>  arrowHitSoundFile;

        /// <summary>
        /// Created in Awake with the plugin GUID, and used in OnDestroy to remove this plugin's
        /// patches.
        /// </summary>
        private Harmony harmony;
        /// <summary>
        /// Parent of every pooled visual. It stays null until EnsureVisualSystem runs, and
        /// RecordDamage, EmitBleedTrailDrip and CreateSurfaceSplat treat null as "system not
        /// built".
        /// </summary>
        private Transform visualRoot;
        /// <summary>
        /// The DLL's folder from Awake; asset and audio paths are combined under it.
        /// </summary>
        private string pluginDirectory;
        private string activeAssetDirectory;
        /// <summary>
        /// Active texture sets. After PrepareTexturesAndMaterials none of them is empty, because a
        /// procedural fallback is added to any empty group; dropletTextures reuses the trail
        /// textures.
        /// </summary>
        private readonly List<Texture2D> burstTextures = new List<Texture2D>();
        private readonly List<Texture2D> dropletTextures = new List<Texture2D>();
        private readonly List<Texture2D> splatTextures = new List<Texture2D>();
        private readonly List<Texture2D> trailTextures = new List<Texture2D>();
        /// <summary>
        /// Everything this plugin created and must destroy itself; DestroyVisualSystem walks both
        /// lists.
        /// </summary>
        private readonly List<Texture2D> ownedTextures = new List<Texture2D>();
        private readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// Pools of deactivated components. A getter returns the first inactive entry, grows some
        /// pools, and otherwise recycles the entry with the smallest ActivatedAt.
        /// </summary>
        private readonly List<CrimsonBloodBurst> burstPool = new List<CrimsonBloodBurst>();
        private readonly List<CrimsonBloodStreak> streakPool = new List<CrimsonBloodStreak>();
        private readonly List<CrimsonBloodDroplet> dropletPool = new List<CrimsonBloodDroplet>();
        private readonly List<CrimsonBloodSplat> splatPool = new List<CrimsonBloodSplat>();
        private readonly List<CrimsonBloodBodyMark> bodyMarkPool = new List<CrimsonBloodBodyMark>();
        /// <summary>
        /// Per-target cooldown end times keyed by Unity instance id; expired entries are removed
        /// every 20 s by TrimExpiredCooldowns.
        /// </summary>
        private readonly Dictionary<int, float> nextAllowedImpactTime = new Dictionary<int, float>();
        /// <summary>
        /// One entry per character that is currently bleeding. BleedState is a class, so its fields
        /// can be changed while the dictionary is enumerated.
        /// </summary>
        private readonly Dictionary<Character, BleedState> bleedingActors = new Dictionary<Character, BleedState>();
        /// <summary>
        /// Scratch lists that collect keys during enumeration and remove them afterwards, because a
        /// Dictionary cannot be changed while a foreach is running over it.
        /// </summary>
        private readonly List<Character> bleedingActorsToRemove = new List<Character>();
        private readonly List<Character> nullBleedKeysToRemove = new List<Character>();
        /// <summary>
        /// Live wound marks per character, used to enforce MaxBodyMarksPerTarget; entries for
        /// destroyed characters are pruned along with the cooldowns.
        /// </summary>
        private readonly Dictionary<Character, List<CrimsonBloodBodyMark>> bodyMarksByTarget = new Dictionary<Character, List<CrimsonBloodBodyMark>>();
        /// <summary>
        /// Bounded diagnostic histories: RememberEvent keeps 20 lines and RememberVanillaEffectRoot
        /// keeps 24.
        /// </summary>
        private readonly Queue<string> recentEvents = new Queue<string>();
        private readonly Queue<string> recentVanillaEffectRoots = new Queue<string>();
        /// <summary>
        /// Prefab names expected from the current hit's vanilla effects. The set is cleared only
        /// when a new window opens after the previous one has expired, so overlapping hits add to
        /// it.
        /// </summary>
        private readonly HashSet<string> windowEffectNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Cache of VanillaBloodEffectNames results keyed by prefab name, so each creature type's
        /// effect lists are walked once.
        /// </summary>
        private readonly Dictionary<string, string[]> vanillaEffectNamesByCreature =
            new Dictionary<string, string[]>(StringComparer.Ordinal);
        /// <summary>
        /// Shared buffer for RaycastNonAlloc; any hits beyond 16 on one ray are not reported.
        /// </summary>
        private readonly RaycastHit[] immediateSurfaceHits = new RaycastHit[16];
        private Material quadMaterial;
        private Texture2D fallbackDropletTexture;
        private Texture2D fallbackBurstTexture;
        private Texture2D fallbackSplatTexture;
        private Texture2D fallbackTrailTexture;
        private string assetLoadSummary = "Not loaded yet";
        private string lastEvent = "none";
        /// <summary>
        /// Last camera found; RenderCamera searches for it again at most twice a second while it is
        /// missing or inactive.
        /// </summary>
        private Camera cachedMainCamera;
        // Bandage audio source + clip (lazy-loaded)
        private AudioSource localAudioSource;
        /// <summary>
        /// Clips loaded from disk by coroutines. A null clip means that sound is silently skipped.
        /// </summary>
        private AudioClip bandageAudioClip;
        private AudioClip swordHitAudioClip;
        private AudioClip axeHitAudioClip;
        private AudioClip arrowHitAudioClip;
        private string loadedBandageAudioPath;
        /// <summary>
        /// Throttle timestamps: the camera search and the hit sound use unscaled time, the cooldown
        /// trim and the trail pass use Time.time.
        /// </summary>
        private float nextCameraSearchTime;
        private float nextCooldownTrimTime;
        private float nextBleedUpdateTime;
        private float nextPlayerHitSoundTime;
        /// <summary>
        /// Load flags stop a second coroutine from starting while one is running or after one
        /// attempt; DestroyVisualSystem resets them.
        /// </summary>
        private bool bandageAudioLoadAttempted;
        private bool bandageAudioLoadInProgress;
        private bool playerHitAudioLoadAttempted;
        private bool playerHitAudioLoadInProgress;
        /// <summary>
        /// Counters that exist only to be printed by WriteDiagnostics.
        /// </summary>
        private int applyDamageHookCalls;
        private int observedDamageCalls;
        private int realHealthLossEvents;
        private int zeroHealthLossEvents;
        private int visualEvents;
        private int burstsSpawned;
        private int streaksSpawned;
        private int dropletsSpawned;
        private int splatsSpawned;
        private int recycledBursts;
        private int recycledStreaks;
        private int recycledDroplets;
        private int recycledSplats;
        private int suppressedPlayerImpactEvents;
        private int cooldownSkippedEvents;
        private int distanceSkippedEvents;
        private int surfaceLandingEvents;
        private int fallbackLandingEvents;
        private int fallbackSplatsDiscarded;
        private int characterSurfaceSkips;
        private int rigidbodySurfaceSkips;
        private int invalidSurfaceSkips;
        private int suppressedVanillaBloodEffects;
        private int observedVanillaEffectRoots;
        private int unmatchedVanillaEffectRoots;
        private int mutedVanillaRenderers;
        private int groundedLethalFinishes;
        private int destroyedPoolEntriesRecovered;
        private int bodyMarksSpawned;
        private int bodyMarksOnSkin;
        private int bodyMarksFlatFallback;
        private int bodyMarksSkippedNonPhysical;
        private int bodyMarksDeferredToDismemberment;
        private int worldExitCleanups;
        private int trailDripsSpawned;
        private int bleedingActorsStarted;
        private int bleedingActorsPruned;
        private int bandagesApplied;
        private int playerBleedDamageTicks;
        private int bandageAttemptsFailed;
        private int playerHitSoundsPlayed;
        private int playerHitSoundsSkipped;
        /// <summary>
        /// End time and centre of the window in which newly created vanilla effects are checked for
        /// muting.
        /// </summary>
        private float vanillaEffectWindowUntil;
        private Vector3 vanillaEffectWindowCenter;
        /// <summary>
        /// True when at least one texture group came from disk, even if other groups fell back to
        /// procedural textures.
        /// </summary>
        private bool externalAssetsLoaded;
        private CrimsonPackFx packFx;
        /// <summary>
        /// Static, so it survives DestroyVisualSystem and every pooled quad across worlds shares
        /// one mesh.
        /// </summary>
        private static Mesh sharedQuadMesh;
        /// <summary>
        /// When the transform-name cache reaches this size it is cleared completely rather than
        /// trimmed.
        /// </summary>
        private const int ModOwnedNameCacheLimit = 8192;
        /// <summary>
        /// Metres within which a skinned mesh must lie from the hit. Squared (0.36) it is the first
        /// cut-off for renderer bounds and nearest vertices, and it also scales the patch depth in
        /// BuildSkinMarkMesh.
        /// </summary>
        private const float SkinSearchRadius = 0.6f;
        /// <summary>
        /// Cap on triangles copied into one wound patch.
        /// </summary>
        private const int MaxSkinMarkTriangles = 600;
        /// <summary>
        /// Scratch collections reused between calls to avoid allocating each hit.
        /// PrepareSkinSurface fills the skin* buffers and BuildSkinMarkMesh reads them; the patch*
        /// buffers hold one mark's mesh while it is being built.
        /// </summary>
        private readonly List<Transform> modOwnedSubtrees = new List<Transform>();
        private readonly List<Transform> bodyMarkParentScratch = new List<Transform>();
        private readonly Dictionary<int, bool> modOwnedNameCache = new Dictionary<int, bool>();
        private readonly List<SkinnedMeshRenderer> skinRendererScratch = new List<SkinnedMeshRenderer>();
        private readonly List<Vector3> skinBakeVertices = new List<Vector3>();
        private readonly List<Vector3> skinBakeNormals = new List<Vector3>();
        private readonly List<int> skinSubmeshTriangles = new List<int>();
        private Mesh skinBakeMesh;
        private SkinnedMeshRenderer skinRenderer;
        private readonly List<Vector3> skinVertices = new List<Vector3>();
        private readonly List<Vector3> skinNormals = new List<Vector3>();
        private readonly List<int> skinTriangles = new List<int>();
        private readonly List<Transform> skinBones = new List<Transform>();
        private readonly HashSet<Transform> skinBoneSet = new HashSet<Transform>();
        /// <summary>
        /// Meshes whose bake failed or came back empty; they are skipped from then on, so the
        /// failure is logged once per mesh.
        /// </summary>
        private readonly HashSet<Mesh> unbakeableSkinMeshes = new HashSet<Mesh>();
        private readonly Dictionary<int, int> patchVertexMap = new Dictionary<int, int>();
        private readonly List<Vector3> patchVertices = new List<Vector3>();
        private readonly List<Vector3> patchNormals = new List<Vector3>();
        private readonly List<Vector2> patchUvs = new List<Vector2>();
        private readonly List<Color32> patchColors = new List<Color32>();
        private readonly List<int> patchTriangles = new List<int>();
        /// <summary>
        /// Static, so a key logged once stays suppressed for the whole process, across plugin
        /// instances.
        /// </summary>
        private static readonly HashSet<string> LoggedOnceKeys = new HashSet<string>();

        internal static void LogOnce(string key, string message)
        {
            // The key is recorded before the Instance check, so a message dropped while Instance
            // is null is never retried.
            if (!LoggedOnceKeys.Add(key)) return;
            var instance = Instance;
            if (instance != null) instance.Logger.LogWarning("Crimson Blood: " + message);
        }
        /// <summary>
        /// Classifies a tint by red channel alone: anything under 0.20 counts as black blood.
        /// </summary>
        internal static bool IsBlackBlood(Color color) => color.r < 0.20f;

        /// <summary>
        /// Clamped config accessors with built-in defaults, so callers get a sane value even before
        /// BindConfig.
        /// </summary>
        internal float DropletGravityMultiplier => dropletGravity == null ? 1f : Mathf.Clamp(dropletGravity.Value, 0.10f, 6.0f);
        internal float SurfaceOffset => surfaceOffset == null ? 0.006f : Mathf.Clamp(surfaceOffset.Value, 0.001f, 0.05f);
        internal float SplatSettleSeconds => splatSettleSeconds == null ? 0.14f : Mathf.Clamp(splatSettleSeconds.Value, 0.05f, 0.50f);

        internal float SurfaceSplatLifetimeInGameDays =>
            surfaceSplatLifetimeInGameDays == null ? 2.0f : Mathf.Clamp(surfaceSplatLifetimeInGameDays.Value, 0.05f, 7.0f);

        /// <summary>
        /// Stable in-game "now" for aging marks. Off-world it returns false.
        /// </summary>
        internal bool TryGetWorldTimeSeconds(out double worldTimeSeconds)
        {
            // Reports false when there is no ZNet, when the clock is NaN, infinite or negative, or
            // when the call throws, so marks never age against a bad clock.
            worldTimeSeconds = 0d;
            try
            {
                if (ZNet.instance == null) return false;
                double t = ZNet.instance.GetTimeSeconds();
                if (double.IsNaN(t) || double.IsInfinity(t) || t < 0d) return false;
                worldTimeSeconds = t;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The defaults differ: a missing UseGroundedLethalFinish entry counts as on, while a
        /// missing HideVanillaBlood entry counts as off.
        /// </summary>
        internal float DynamicEffectRenderDistance => dynamicEffectRenderDistance == null ? 24f : Mathf.Clamp(dynamicEffectRenderDistance.Value, 6f, 60f);
        internal float SurfaceSplatRenderDistance => surfaceSplatRenderDistance == null ? 18f : Mathf.Clamp(surfaceSplatRenderDistance.Value, 4f, 50f);
        internal bool DisableVanillaBloodEffects => disableVanillaBloodEffects != null && disableVanillaBloodEffects.Value;
        internal bool UseGroundedLethalFinish => useGroundedLethalFinish == null || useGroundedLethalFinish.Value;

        internal bool IsCharacterSurface(Collider collider)
        {
            // A collider belongs to a character if any ancestor carries a Character component.
            return collider != null && collider.GetComponentInParent<Character>() != null;
        }

        internal bool IsRejectedBloodSurface(Collider collider)
        {
            // Checks run in order and stop at the first match, so only one skip counter rises per
            // collider: character, then rigidbody, then name.
            if (collider == null) return true;
            if (IsCharacterSurface(collider)) { characterSurfaceSkips++; return true; }
            if (collider.attachedRigidbody != null) { rigidbodySurfaceSkips++; return true; }
            // Walks the collider's transform and up to seven ancestors; any name containing
            // ragdoll, corpse or character (case-insensitive) rejects the surface even without a
            // Character component.
            Transform cursor = collider.transform;
            for (int depth = 0; cursor != null && depth < 8; depth++, cursor = cursor.parent)
            {
                string name = cursor.name ?? string.Empty;
                if (name.IndexOf("ragdoll", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("corpse", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("character", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    invalidSurfaceSkips++;
                    return true;
                }
            }
            return false;
        }

        internal bool IsValidBloodSurfaceNormal(Vector3 normal)
        {
            // Without wall marks only surfaces with normal.y of at least 0.55 (about 57 degrees of
            // slope or less) qualify; with them, anything down to -0.35 qualifies, including
            // vertical walls and slight overhangs.
            if (!AllowWallMarks) return normal.y >= 0.55f;
            return normal.y >= -0.35f;
        }

        internal void RecordCharacterSurfaceSkip() { characterSurfaceSkips++; }

        internal void RecordAirborneFallbackDiscarded()
        {
            fallbackSplatsDiscarded++;
        }

        /// <summary>
        /// Off by default: droplets that expire in the air just fade instead of placing a late
        /// splat.
        /// </summary>
        internal bool CreateFallbackSplatsWhenAirborne =>
            createFallbackSplatsWhenAirborne != null && createFallbackSplatsWhenAirborne.Value;

        internal bool AllowWallMarks => allowWallMarks != null && allowWallMarks.Value;

        internal void BeginVanillaEffectWindow(Character target)
        {
            // Only runs while vanilla blood is being hidden. It recentres the window on the target
            // and extends its end time, never shortening it. Example: a window ending at 10.0 and
            // a new hit at 9.5 with 1.25 s gives 10.75, and the earlier names stay in the set.
            if (!DisableVanillaBloodEffects || target == null) return;
            vanillaEffectWindowCenter = target.GetCenterPoint();
            float duration = vanillaEffectWindowSeconds == null ? 1.25f : Mathf.Clamp(vanillaEffectWindowSeconds.Value, 0.25f, 3f);
            if (Time.time > vanillaEffectWindowUntil) windowEffectNames.Clear();
            vanillaEffectWindowUntil = Mathf.Max(vanillaEffectWindowUntil, Time.time + duration);
            string[] names = VanillaBloodEffectNames(target);
            for (int i = 0; i < names.Length; i++) windowEffectNames.Add(names[i]);
        }

        private string[] VanillaBloodEffectNames(Character target)
        {
            // Cache key is the prefab name. Hit effects are always scanned; death effects are
            // scanned only when one of them spawns a ragdoll.
            string key = Utils.GetPrefabName(target.gameObject);
            string[] cached;
            if (vanillaEffectNamesByCreature.TryGetValue(key, out cached)) return cached;
            List<string> names = new List<string>();
            AddVisualEffectNames(target.m_hitEffects, names);
            if (EffectListHasRagdoll(target.m_deathEffects)) AddVisualEffectNames(target.m_deathEffects, names);
            cached = names.ToArray();
            vanillaEffectNamesByCreature[key] = cached;
            return cached;
        }

        private static void AddVisualEffectNames(EffectList effects, List<string> into)
        {
            // Keeps only enabled prefabs that have a renderer somewhere (inactive children
            // included) and are not ragdolls or characters; each name is added once.
            if (effects == null || effects.m_effectPrefabs == null) return;
            for (int i = 0; i < effects.m_effectPrefabs.Length; i++)
            {
                EffectList.EffectData data = effects.m_effectPrefabs[i];
                GameObject prefab = data != null ? data.m_prefab : null;
                if (prefab == null || !data.m_enabled || prefab.GetComponent<Ragdoll>() != null
                    || prefab.GetComponent<Character>() != null || prefab.GetComponentInChildren<Renderer>(true) == null) continue;
                if (!into.Contains(prefab.name)) into.Add(prefab.name);
            }
        }

        private static bool EffectListHasRagdoll(EffectList effects)
        {
            // True when any enabled entry's prefab has a Ragdoll component.
            if (effects == null || effects.m_effectPrefabs == null) return false;
            for (int i = 0; i < effects.m_effectPrefabs.Length; i++)
            {
                EffectList.EffectData data = effects.m_effectPrefabs[i];
                if (data != null && data.m_enabled && data.m_prefab != null
                    && data.m_prefab.GetComponent<Ragdoll>() != null) return true;
            }
            return false;
        }

        private static string StripClone(string objectName)
        {
            // Instantiated objects carry a "(Clone)" suffix. Removing it lets a live effect's name
            // match the prefab names in windowEffectNames.
            if (objectName == null || !objectName.EndsWith("(Clone)", StringComparison.Ordinal)) return objectName;
            return objectName.Substring(0, objectName.Length - "(Clone)".Length);
        }

        internal void OnVanillaEffectsCreated(GameObject[] createdEffects)
        {
            // Skips everything outside the window. Each created root must lie within 25 m of the
            // window centre (625 is 25 squared) and must not be this plugin's own object, a
            // ragdoll or a character.
            if (!DisableVanillaBloodEffects || createdEffects == null || createdEffects.Length == 0 || Time.time > vanillaEffectWindowUntil) return;
            for (int i = 0; i < createdEffects.Length; i++)
            {
                var createdEffect = createdEffects[i];
                if (createdEffect == null || (createdEffect.transform.position - vanillaEffectWindowCenter).sqrMagnitude > 625f) continue;
                string name = createdEffect.name;
                if (IsModOwnedVisualName(name) || createdEffect.GetComponent<Ragdoll>() != null || createdEffect.GetComponent<Character>() != null) continue;
                string signature = BuildVanillaEffectSignature(createdEffect);
                observedVanillaEffectRoots++;
                // A root is muted if its prefab name was expected for this hit, or if any
                // configured token appears in its name signature; otherwise it is counted as
                // unmatched and optionally recorded for F11.
                if (windowEffectNames.Contains(StripClone(name)) || EffectSignatureMatchesVanillaBlood(signature))
                {
                    MuteVanillaBloodVisuals(createdEffect);
                    suppressedVanillaBloodEffects++;
                    RememberVanillaEffectRoot("MUTED " + signature);
                }
                else
                {
                    unmatchedVanillaEffectRoots++;
                    if (recordVanillaEffectRoots != null && recordVanillaEffectRoots.Value)
                        RememberVanillaEffectRoot("OBSERVED " + signature);
                }
            }
        }

        internal static bool IsModOwnedVisualName(string objectName)
        {
            // Case-sensitive prefix test; such objects are left alone by the vanilla muting and
            // ignored when picking body-mark parents.
            return !string.IsNullOrEmpty(objectName)
                && (objectName.StartsWith("CrimsonBlood_", StringComparison.Ordinal)
                    || objectName.StartsWith("Dismemberment_", StringComparison.Ordinal)
                    || objectName.StartsWith("MBF_", StringComparison.Ordinal));
        }

        private void MuteVanillaBloodVisuals(GameObject root)
        {
            if (root == null) return;
            // Mute the visuals only; leave the root alive so particle components and references remain intact.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            // Inactive renderers are included, so children activated later stay hidden too; a
            // renderer that throws is skipped and not counted.
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null) continue;
                try { renderer.enabled = false; mutedVanillaRenderers++; }
                catch { }
            }
        }

        private bool EffectSignatureMatchesVanillaBlood(string signature)
        {
            if (string.IsNullOrEmpty(signature)) return false;
            // The token list is re-read and re-split on every call, so config edits apply at once.
            // Matching is case-insensitive substring: a signature containing "Blood_Spray" matches
            // the token "blood".
            string[] tokens = (vanillaBloodEffectTokens != null ? vanillaBloodEffectTokens.Value : "blood,bleed,gore,splatter")
                .Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string haystack = signature.ToLowerInvariant();
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim().ToLowerInvariant();
                if (!string.IsNullOrEmpty(token) && haystack.Contains(token)) return true;
            }
            return false;
        }

        private static string BuildVanillaEffectSignature(GameObject root)
        {
            // Builds the root name followed by up to 24 children and up to 6 grandchildren of
            // each, joined with " / ", so tokens can match a blood child under a neutrally named
            // root.
            if (root == null) return "<destroyed>";
            string signature = root.name ?? "unnamed";
            Transform tf = root.transform;
            for (int i = 0; i < tf.childCount && i < 24; i++)
            {
                Transform child = tf.GetChild(i);
                if (child == null) continue;
                signature += " / " + child.name;
                for (int j = 0; j < child.childCount && j < 6; j++)
                {
                    Transform grandChild = child.GetChild(j);
                    if (grandChild != null) signature += " / " + grandChild.name;
                }
            }
            return signature;
        }

        private void RememberVanillaEffectRoot(string line)
        {
            while (recentVanillaEffectRoots.Count >= 24) recentVanillaEffectRoots.Dequeue();
            recentVanillaEffectRoots.Enqueue(line);
        }

        internal Camera RenderCamera
        {
            get
            {
                // A cached camera that is active is returned straight away. Otherwise Camera.main
                // is queried again at most every 0.5 s of unscaled time, so a missing camera does
                // not cost a lookup each frame.
                if (cachedMainCamera != null && cachedMainCamera.isActiveAndEnabled) return cachedMainCamera;
                if (Time.unscaledTime >= nextCameraSearchTime)
                {
                    nextCameraSearchTime = Time.unscaledTime + 0.5f;
                    cachedMainCamera = Camera.main;
                }
                return cachedMainCamera;
            }
        }

        internal bool ShouldRenderEffectAt(Vector3 worldPosition, bool isSurfaceMark)
        {
            // Distance reference falls back from camera to local player to the world origin.
            // Squared distances are compared: the default dynamic limit of 24 m means 576.
            Camera camera = RenderCamera;
            Vector3 reference = camera != null ? camera.transform.position
                : (Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
            float limit = isSurfaceMark ? SurfaceSplatRenderDistance : DynamicEffectRenderDistance;
            return (worldPosition - reference).sqrMagnitude <= limit * limit;
        }

        private void Awake()
        {
            // Instance is set before config binding and patching, so any patched method or static
            // helper that runs early can already reach this object.
            Instance = this;
            // Assets and audio are resolved relative to this DLL's folder, not the game's working
            // directory.
            pluginDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            BindConfig();
            harmony = new Harmony(PluginGuid);
            // Applies every Harmony patch class in this assembly; these are what call into
            // RecordDamage and the other internal hooks.
            harmony.PatchAll(typeof(CrimsonBloodPlugin).Assembly);
            Logger.LogInfo(PluginName + " " + PluginVersion
                + " loaded. F11 writes diagnostics; F12 clears recent events. Blood pack: "
                + (PackConfig.Master ? "on (bundle bradatro_bloodfx_v1 loads when the first world starts)"
                                     : "off (UseBloodPack = false)") + ".");
            Logger.LogInfo("Asset-driven mode expects an assets folder beside CrimsonBlood.dll. "
                + "If it is missing, safe procedural fallback textures are used.");
        }

        private void OnDestroy()
        {
            // Patches are removed before the visuals are destroyed, so no hook can reach
            // half-torn-down pools.
            if (harmony != null) { harmony.UnpatchSelf(); harmony = null; }
            DestroyVisualSystem();
            nextAllowedImpactTime.Clear();
            bleedingActors.Clear();
            bleedingActorsToRemove.Clear();
            bodyMarksByTarget.Clear();
            recentEvents.Clear();
            recentVanillaEffectRoots.Clear();
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // Hotkeys are ignored while chat, console, text input, menu or inventory is open, so
            // typing F11, F12 or the bandage key in chat does nothing.
            bool gameInputBlocked = IsGameInputBlocked();
            if (!gameInputBlocked && Input.GetKeyDown(diagnosticKey.Value)) WriteDiagnostics();
            if (!gameInputBlocked && Input.GetKeyDown(clearDiagnosticsKey.Value))
            {
                recentEvents.Clear();
                recentVanillaEffectRoots.Clear();
                lastEvent = "none";
                Logger.LogInfo("Crimson Blood: cleared recent event diagnostics.");
            }

            // World-exit cleanup: leaving a world (ZNet instance gone) wipes every pooled visual.
            CheckWorldExit();

            // The visual system is built lazily the first time a local player exists, and stays
            // built across worlds.
            if (Player.m_localPlayer != null) EnsureVisualSystem();
            HandleBandageInput(gameInputBlocked);
            UpdateBleedingTrails();
            UpdatePlayerBleedDamage();
            if (packFx != null) packFx.Update();

            // Every 20 s, cooldown entries already in the past and body-mark lists of destroyed
            // characters are pruned.
            if (Time.time >= nextCooldownTrimTime)
            {
                nextCooldownTrimTime = Time.time + 20f;
                TrimExpiredCooldowns();
            }
        }

        // Track ZNet presence so a world transition clears leftover visuals.
        private bool hadNetworkSession;

        private static bool IsGameInputBlocked()
        {
            // Any exception from these UI checks is swallowed and input counts as not blocked.
            try
            {
                if (Chat.instance != null && Chat.instance.HasFocus()) return true;
                if (Console.IsVisible()) return true;
                if (TextInput.IsVisible()) return true;
                if (Menu.IsVisible()) return true;
                if (InventoryGui.IsVisible()) return true;
            }
            catch (Exception)
            {
                // Keep original input behaviour if a game UI API is unavailable while loading.
            }
            return false;
        }

        private void CheckWorldExit()
        {
            // Acts only on the edge from "had a ZNet" to "no ZNet"; hadNetworkSession carries the
            // previous frame's state.
            bool hasSession = ZNet.instance != null;
            if (hadNetworkSession && !hasSession) DeactivateAllVisuals();
            hadNetworkSession = hasSession;
        }

        private void DeactivateAllVisuals()
        {
            // Pools and textures are kept for the next world; only active entries are deactivated.
            // All per-target dictionaries and the name cache are cleared, because their Character
            // and instance-id keys belong to the world that was left.
            worldExitCleanups++;
            for (int i = 0; i < burstPool.Count; i++) if (burstPool[i] != null && burstPool[i].gameObject.activeSelf) burstPool[i].Deactivate();
            for (int i = 0; i < streakPool.Count; i++) if (streakPool[i] != null && streakPool[i].gameObject.activeSelf) streakPool[i].Deactivate();
            for (int i = 0; i < dropletPool.Count; i++) if (dropletPool[i] != null && dropletPool[i].gameObject.activeSelf) dropletPool[i].Deactivate();
            for (int i = 0; i < splatPool.Count; i++) if (splatPool[i] != null && splatPool[i].gameObject.activeSelf) splatPool[i].Deactivate();
            for (int i = 0; i < bodyMarkPool.Count; i++) if (bodyMarkPool[i] != null && bodyMarkPool[i].gameObject.activeSelf) bodyMarkPool[i].Deactivate();
            if (packFx != null) packFx.DeactivateAll();
            bleedingActors.Clear();
            bleedingActorsToRemove.Clear();
            bodyMarksByTarget.Clear();
            nextAllowedImpactTime.Clear();
            modOwnedNameCache.Clear();
            // Resets the re-entry guard so a tick interrupted during world exit cannot leave later
            // damage ignored.
            inBleedTick = false;
            Logger.LogInfo("Crimson Blood: left the world; all blood visuals cleared.");
        }

        private void BindConfig()
        {
            // Section prefixes ("0 - Master" and so on) order the groups in the config file.
            // Values are read live through the ConfigEntry handles, though pool sizes and texture
            // limits only take effect when the visual system is built.
            enabledConfig = Config.Bind("0 - Master", "Enabled", true,
                "Turns Crimson Blood's local visual layer on or off. It never changes combat balance.");
            diagnosticKey = Config.Bind("0 - Master", "DiagnosticKey", KeyCode.F11,
                "Writes Crimson Blood diagnostic information to BepInEx/LogOutput.log.");
            clearDiagnosticsKey = Config.Bind("0 - Master", "ClearDiagnosticsKey", KeyCode.F12,
                "Clears Crimson Blood's recent diagnostic event list.");
            visualDistance = Config.Bind("1 - Safety", "VisualDistanceMetres", 80f,
                "Maximum distance from the local player at which combat blood visuals are created.");
            dynamicEffectRenderDistance = Config.Bind(
                "1 - Safety", "DynamicEffectRenderDistanceMetres", 24f,
                "Maximum distance from the camera at which airborne bursts, streaks, and droplets remain visible.");
            surfaceSplatRenderDistance = Config.Bind(
                "1 - Safety", "SurfaceSplatRenderDistanceMetres", 18f,
                "Maximum distance from the camera at which surface blood marks remain visible.");
            minimumHealthLossForVisual = Config.Bind("1 - Safety", "MinimumActualHealthLoss", 0.1f,
                "Actual health lost after armour, blocking and resistances required before a visual may spawn.");
            perTargetCooldown = Config.Bind("1 - Safety", "PerTargetImpactCooldownSeconds", 0.06f,
                "Stops rapid repeated damage ticks from producing excessive visual bursts.");
            useExternalAssetTextures = Config.Bind("2 - Asset Loading", "UseExternalAssetTextures", true,
                "Loads supplied transparent PNG effects from the assets folder beside CrimsonBlood.dll.");
            assetRootFolder = Config.Bind("2 - Asset Loading", "AssetRootFolder", "assets",
                "Folder beside CrimsonBlood.dll that contains sprays, trails, and ground_splats.");
            useHighDefinitionGroundSplats = Config.Bind(
                "2 - Asset Loading", "UseHighDefinitionGroundSplats", false,
                "Uses assets/ground_splats/kenney_512 if you copied it beside the DLL. This uses more video memory than the default 256px set.");
            maximumBurstTextures = Config.Bind("2 - Asset Loading", "MaximumBurstTextures", 6,
                "Maximum number of splash-frame textures loaded from assets/sprays/blood_splash_frames.");
            maximumTrailTextures = Config.Bind("2 - Asset Loading", "MaximumTrailTextures", 8,
                "Maximum number of trail/droplet textures loaded from assets/trails.");
            maximumGroundSplatTextures = Config.Bind("2 - Asset Loading", "MaximumGroundSplatTextures", 36,
                "Maximum number of ground-splat textures loaded. 36 default 256px textures are safe for this first asset build.");
            burstPoolSize = Config.Bind("3 - Safety Pools", "ImpactBurstPoolSize", 20,
                "Pre-warmed maximum number of animated impact burst sprites.");
            streakPoolSize = Config.Bind("3 - Safety Pools", "PressureStreakPoolSize", 22,
                "Pre-warmed maximum number of pressure spray streaks.");
            dropletPoolSize = Config.Bind("3 - Safety Pools", "DropletPoolSize", 150,
                "Pre-warmed maximum number of moving droplets.");
            splatPoolSize = Config.Bind("3 - Safety Pools", "SurfaceSplatPoolSize", 160,
                "Pre-warmed number of temporary blood splats. The pool can grow safely while two-day marks are still active.");
            maximumPersistentSurfaceSplats = Config.Bind(
                "3 - Safety Pools", "MaximumPersistentSurfaceSplats", 480,
                "Maximum number of surface blood marks that may coexist before the oldest mark is reused. Higher values preserve more two-day blood trails but use more performance.");
            maximumDropletsPerHit = Config.Bind("4 - Look", "MaximumDropletsPerHit", 26,
                "Upper safety cap for liquid droplets created by one strong hit.");
            maximumStreaksPerHeavyHit = Config.Bind("4 - Look", "MaximumPressureStreaksPerHeavyHit", 6,
                "Upper safety cap for streaks on stronger hits.");
            maximumBurstsPerHeavyHit = Config.Bind("4 - Look", "MaximumAnimatedBurstsPerHeavyHit", 3,
                "Upper safety cap for animated splash bursts on stronger hits.");
            dropletGravity = Config.Bind("4 - Look", "DropletGravityMultiplier", 1.85f,
                "Gravity multiplier for airborne droplets. Higher values make them fall and hit surfaces sooner.");
            dropletLifetime = Config.Bind("4 - Look", "DropletLifetimeSeconds", 1.2f,
                "Maximum airborne lifetime before a droplet fades or tries a final nearby splat.");
            streakLifetime = Config.Bind("4 - Look", "PressureStreakLifetimeSeconds", 0.18f,
                "Lifetime of directional pressure spray streaks.");
            burstLifetime = Config.Bind("4 - Look", "ImpactBurstLifetimeSeconds", 0.16f,
                "Lifetime of animated impact burst sprites.");
            surfaceSplatLifetimeInGameDays = Config.Bind("4 - Look", "SurfaceSplatLifetimeInGameDays", 2.0f,
                "How many full Valheim in-game days ground and structure blood remains before it fades. Default: 2 days.");
            minimumSplatHealthLoss = Config.Bind("4 - Look", "MinimumHealthLossForImmediateImpactSplat", 0.85f,
                "Health loss required before an immediate blood mark may appear below/near the impact.");
            createImmediateImpactSplats = Config.Bind("4 - Look", "CreateImmediateImpactSplats", true,
                "Places one small wet mark near a meaningful hit where a suitable surface exists.");
            allowWallMarks = Config.Bind("4 - Look", "AllowWallAndSteepSurfaceBloodMarks", true,
                "Allows blood marks on static walls, wooden structures, steep rocks, floors, and terrain.");
            groundOnlySurfaceMarks = Config.Bind("4 - Look", "GroundOnlySurfaceMarks", false,
                "Legacy compatibility setting. v0.7.5 ignores this value so wall and steep-surface marks work when AllowWallAndSteepSurfaceBloodMarks is true.");
            immediateWallProbeDistance = Config.Bind("4 - Look", "ImmediateWallProbeDistanceMetres", 1.35f,
                "How far a fresh hit checks behind and around the wound for a nearby static wall or steep rock to receive blood.");
            maxImmediateSplatSize = Config.Bind("4 - Look", "MaxImmediateSplatSize", 0.45f,
                "Hard cap on the size of an immediate impact/ground/wall blood mark. Lower this if kill blood looks like a giant slab. Range 0.10-0.80.");
            createFallbackSplatsWhenAirborne = Config.Bind("4 - Look", "CreateFallbackSplatsWhenAirborne", false,
                "When false, droplets that never reach a valid ground surface simply fade instead of creating a late fallback blood mark in the air.");
            surfaceOffset = Config.Bind("4 - Look", "SurfaceOffset", 0.006f,
                "Small offset that keeps a blood mark just above its surface and avoids flickering.");
            splatSettleSeconds = Config.Bind("4 - Look", "SurfaceSplatSettleSeconds", 0.14f,
                "Real-time seconds a new blood mark takes to spread to its final size. This is independent of splat lifetime.");
            bluntBloodMultiplier = Config.Bind("4 - Look", "BluntHeavyHitBloodMultiplier", 1.85f,
                "Extra amount of blood created by strong blunt hits such as maces and clubs. Affects heavy hits only.");
            bluntMaximumDropletsPerHit = Config.Bind("4 - Look", "MaximumDropletsPerHeavyBluntHit", 30,
                "Safety cap used only for strong blunt hits. Lets mace and club impacts be fuller without raising every weapon type.");
            bluntBurstSizeMultiplier = Config.Bind("4 - Look", "BluntHeavyHitBurstSizeMultiplier", 1.60f,
                "Size multiplier for animated impact bursts created by strong blunt hits.");
            bluntSplatSizeMultiplier = Config.Bind("4 - Look", "BluntHeavyHitSplatSizeMultiplier", 1.45f,
                "Size multiplier for blood marks created by strong blunt hits.");
            bluntLifetimeMultiplier = Config.Bind("4 - Look", "BluntHeavyHitLifetimeMultiplier", 1.38f,
                "Makes blunt-hit bursts, droplets, and streaks stay visible slightly longer.");
            allowPlayerImpactVisuals = Config.Bind("5 - Player Compatibility", "AllowPlayerImpactVisuals", true,
                "Allows Crimson Blood to create impact visuals when the local player takes real damage.");
            suppressPlayerImpactsWhenYoureInjuredLoaded = Config.Bind(
                "5 - Player Compatibility", "PreventDuplicatePlayerHitBloodWhenYoureInjuredLoaded", true,
                "Compatibility setting retained for existing configs. When You're Injured is installed, Crimson Blood now automatically leaves local-player blood to that mod so only one player blood visual system can run.");
            disableVanillaBloodEffects = Config.Bind("5 - Player Compatibility", "HideVanillaBlood", true,
                "On by default: Valheim's own blood effects near a hit are hidden, so only Crimson Blood's blood shows. The effect objects are left to the game; only their renderers are switched off, and the check runs only for a moment after each hit. Turn off to see vanilla blood as well. (Replaces DisableVanillaBloodEffects from 0.8.x.)");
            vanillaBloodEffectTokens = Config.Bind(
                "5 - Player Compatibility", "VanillaBloodEffectTokens",
                "blood,bleed,gore,splatter",
                "Name fragments used to identify actual vanilla effect GameObjects created during a hit. Unmatched roots appear in F11 diagnostics.");
            recordVanillaEffectRoots = Config.Bind("5 - Player Compatibility",
                "RecordVanillaEffectRootsAroundHits", true,
                "Records EffectList-created root names near a real hit. Use F11 results to identify any remaining vanilla blood effect exactly.");
            vanillaEffectWindowSeconds = Config.Bind("5 - Player Compatibility",
                "VanillaEffectWindowSeconds", 1.25f,
                "Seconds after a damage event that newly created EffectList roots are inspected for vanilla blood suppression.");
            useGroundedLethalFinish = Config.Bind("5 - Player Compatibility", "UseGroundedLethalFinish", true,
                "On a lethal hit, replaces the hanging animated impact burst with a grounded death spill and falling droplets.");
            enableWoundBodyMarks = Config.Bind("6 - Hit Blood, Trails & Bandage", "EnableWoundBodyMarks", true,
                "Attach short-lived blood marks to the creature/player at the exact hit point.");
            bodyMarkLifetimeSeconds = Config.Bind("6 - Hit Blood, Trails & Bandage", "BodyMarkLifetimeSeconds", 180f,
                "Real-time seconds body marks remain attached before fading. They also disappear if the target despawns.");
            maxBodyMarksPerTarget = Config.Bind("6 - Hit Blood, Trails & Bandage", "MaxBodyMarksPerTarget", 6,
                "Maximum attached wound marks per creature/player before the oldest mark is recycled.");
            enableBleedingTrails = Config.Bind("6 - Hit Blood, Trails & Bandage", "EnableBleedingTrails", true,
                "Wounded creatures bleed until death/despawn. The local player bleeds until bandaged.");
            trailMinimumHealthLoss = Config.Bind("6 - Hit Blood, Trails & Bandage", "TrailMinimumHealthLoss", 2.0f,
                "Actual health loss required before a target starts leaving a bleeding trail.");
            trailDripDistance = Config.Bind("6 - Hit Blood, Trails & Bandage", "TrailDripDistance", 1.2f,
                "Meters a bleeding actor must move before another trail drip is emitted.");
            trailDripInterval = Config.Bind("6 - Hit Blood, Trails & Bandage", "TrailDripInterval", 0.6f,
                "Maximum seconds between trail-drip checks while a bleeding actor is visible.");
            trailDripSizeMultiplier = Config.Bind("6 - Hit Blood, Trails & Bandage", "TrailDripSizeMultiplier", 0.55f,
                "Size multiplier for trail drips relative to impact splats.");
            maxBleedingActors = Config.Bind("6 - Hit Blood, Trails & Bandage", "MaxBleedingActors", 32,
                "Maximum simultaneously tracked bleeding actors. Existing bleed states continue when the cap is reached.");
            enablePlayerBleedDamage = Config.Bind("6 - Hit Blood, Trails & Bandage", "EnablePlayerBleedDamage", true,
                "When true, the local player loses health over time while bleeding (until bandaged). Gives bandages a real purpose. Cosmetic-only for creatures; this affects ONLY the local player.");
            playerBleedDamagePerTick = Config.Bind("6 - Hit Blood, Trails & Bandage", "PlayerBleedDamagePerTick", 0.5f,
                "Health points removed from the local player each bleed tick. Default 0.5.");
            playerBleedTickSeconds = Config.Bind("6 - Hit Blood, Trails & Bandage", "PlayerBleedTickSeconds", 2.0f,
                "Seconds between player bleed-damage ticks. Default 2.0 (so 0.5 HP every 2s = 0.25 HP/sec).");
            playerBleedCanKill = Config.Bind("6 - Hit Blood, Trails & Bandage", "PlayerBleedCanKill", true,
                "When true, bleeding can reduce the player to 0 and kill them if never bandaged. When false, bleed damage stops at 1 HP (never lethal on its own).");
            // The only entry here with an AcceptableValueRange, so BepInEx keeps it within 0 to
            // 200; StartOrRefreshBleeding clamps it again.
            playerBleedMinimumHealthLoss = Config.Bind("6 - Hit Blood, Trails & Bandage",
                "PlayerBleedMinimumHealthLoss", 15f,
                new ConfigDescription(
                    "The local player only STARTS bleeding when a single hit takes more than this much health. Smaller hits (a stumble off a bump, a scratch) never start a bleed. Creatures keep using TrailMinimumHealthLoss.",
                    new AcceptableValueRange<float>(0f, 200f)));
            bandageKey = Config.Bind("6 - Hit Blood, Trails & Bandage", "BandageKey", KeyCode.G,
                "Key the local player presses to bandage and stop their cosmetic bleeding trail.");
            requireBandageMaterial = Config.Bind("6 - Hit Blood, Trails & Bandage", "RequireBandageMaterial", true,
                "When true, bandaging consumes the configured inventory item.");
            bandageItemSharedName = Config.Bind("6 - Hit Blood, Trails & Bandage", "BandageItemSharedName",
                "$item_leatherscraps",
                "Shared item name consumed when bandaging. Default is Leather Scraps.");
            bandageItemCost = Config.Bind("6 - Hit Blood, Trails & Bandage", "BandageItemCost", 1,
                "Number of configured items consumed when bandaging.");
            enableBandageAudio = Config.Bind("6 - Hit Blood, Trails & Bandage", "EnableBandageAudio", true,
                "Play a local UI-style bandage sound when bleeding stops.");
            bandageAudioVolume = Config.Bind("6 - Hit Blood, Trails & Bandage", "BandageAudioVolume", 0.9f,
                "Volume for the local bandage sound.");
            bandageAudioFile = Config.Bind("6 - Hit Blood, Trails & Bandage", "BandageAudioFile",
                "bandage.mp3",
                "Audio file under assets/audio beside the plugin DLL.");
            enablePlayerHitSounds = Config.Bind("6 - Hit Blood, Trails & Bandage", "EnablePlayerHitSounds", true,
                "Play local weapon-specific impact sounds only when the local player is hit by a sword, axe, or arrow.");
            playerHitSoundVolume = Config.Bind("6 - Hit Blood, Trails & Bandage", "PlayerHitSoundVolume", 0.9f,
                "Volume for local player-only weapon hit sounds.");
            swordHitSoundFile = Config.Bind("6 - Hit Blood, Trails & Bandage", "SwordHitSoundFile",
                "sword_hit.mp3",
                "Sword impact audio file under assets/audio beside the plugin DLL.");
            axeHitSoundFile = Config.Bind("6 - Hit Blood, Trails & Bandage", "AxeHitSoundFile",
                "axe_hit.mp3",
                "Axe impact audio file under assets/audio beside the plugin DLL.");
            arrowHitSoundFile = Config.Bind("6 - Hit Blood, Trails & Bandage", "ArrowHitSoundFile",
                "arrow_hit.mp3",
                "Arrow impact audio file under assets/audio beside the plugin DLL.");
            logVisualEvents = Config.Bind("7 - Debug", "LogVisualEvents", false,
                "Writes every spawned visual event to LogOutput.log and lists them in the F11 recent events. Leave false outside testing (when false the event text is not even built).");
            // Pack settings are bound into the same config file, after this plugin's own entries.
            PackConfig.Bind(Config);
        }

        internal void RecordHookCall() { applyDamageHookCalls++; }
        /// <summary>
        /// The local player is always observed whatever the distance; other characters only within
        /// the clamped 5 to 150 m of the local player, and nothing is observed without a local
        /// player.
        /// </summary>
        internal bool ShouldObserve(Character target)
        {
            if (!enabledConfig.Value || target == null) return false;
            Player localPlayer = Player.m_localPlayer;
            if (target == localPlayer) return true;
            if (localPlayer == null) return false;
            float permittedDistance = Mathf.Clamp(visualDistance.Value, MinimumVisualDistance, MaximumVisualDistance);
            return (target.transform.position - localPlayer.transform.position).sqrMagnitude <= permittedDistance * permittedDistance;
        }

        internal void RecordDamage(Character target, HitData hit, float healthBefore)
        {
            // Bleed-tick damage is filtered before observedDamageCalls rises, so bleed ticks never
            // appear as observed damage.
            if (!enabledConfig.Value || target == null) return;
            if (inBleedTick) { bleedTickHitsIgnored++; return; }
            observedDamageCalls++;
            float healthAfter = target.GetHealth();
            // Loss is taken from the health actually read afterwards, so armour, blocking and
            // resistance are already applied. A heal between the two reads clamps to zero.
            float actualLoss = Mathf.Max(0f, healthBefore - healthAfter);
            if (actualLoss < MinimumMeaningfulHealthLoss)
            {
                zeroHealthLossEvents++;
                return;
            }
            realHealthLossEvents++;
            // The hit sound is chosen before the visual threshold, so a player hit can make a
            // sound even when it is too small for blood.
            if (target == Player.m_localPlayer) TryPlayPlayerHitSound(hit);
            // The configured minimum cannot drop below 0.01. With the default 0.1, a 0.05 loss is
            // counted as a real loss but skipped here.
            if (actualLoss < Mathf.Max(MinimumMeaningfulHealthLoss, minimumHealthLossForVisual.Value))
            {
                if (logVisualEvents.Value)
                    RememberEvent("SKIP threshold target=" + GetTargetName(target) + " loss=" + actualLoss.ToString("0.##"));
                return;
            }
            if (!IsWithinVisualRange(target)) { distanceSkippedEvents++; return; }
            // Local-player visuals can be turned off by config, and are also dropped while the
            // plugin keyed by YoureInjuredGuid is loaded.
            if (target == Player.m_localPlayer && !CanSpawnLocalPlayerImpact())
            {
                suppressedPlayerImpactEvents++;
                if (logVisualEvents.Value) RememberEvent("SKIP player-compatibility loss=" + actualLoss.ToString("0.##"));
                return;
            }
            // Builds the system on demand, covering hits that arrive before Update has seen a
            // local player.
            EnsureVisualSystem();
            if (visualRoot == null)
            {
                if (logVisualEvents.Value) RememberEvent("SKIP visual-root-unavailable target=" + GetTargetName(target));
                return;
            }
            DamageCategory category = ResolveDamageCategory(hit);
            Vector3 impactPoint = ResolveImpactPoint(target, hit);
            Color bloodColor = ResolveBloodColor(target, category);
            // Maps loss onto 0..1. Example: 100 down to 88 is a 12 loss, so (12 - 0.35) / 14 =
            // 0.832; a loss of 14.35 or more saturates at 1.
            float severity = Mathf.Clamp01((actualLoss - 0.35f) / 14f);
            // Bleeding is started or refreshed before the cooldown check, so rapid hits still
            // raise bleed intensity even when their visuals are suppressed.
            StartOrRefreshBleeding(target, impactPoint, actualLoss, severity, bloodColor);
            int id = target.GetInstanceID();
            float nextAllowed;
            if (nextAllowedImpactTime.TryGetValue(id, out nextAllowed) && Time.time < nextAllowed)
            {
                cooldownSkippedEvents++;
                return;
            }
            // Example: the default 0.06 s stays inside 0.03..0.75, so the same target cannot spawn
            // another impact for 60 ms.
            nextAllowedImpactTime[id] = Time.time + Mathf.Clamp(perTargetCooldown.Value, MinimumImpactCooldown, MaximumImpactCooldown);
            Vector3 spray = ResolveOutwardSprayDirection(target, hit, impactPoint);
            // Lethal is judged by health after the hit, so a killing blow turns on the grounded
            // finish and turns off body marks.
            bool lethal = healthAfter <= MinimumMeaningfulHealthLoss;
            if (target == Player.m_localPlayer && packFx != null && CanSpawnLocalPlayerImpact())
                packFx.FlashScreen(actualLoss, target.GetMaxHealth());
            SpawnImpact(target, hit, impactPoint, spray, actualLoss, severity, category, bloodColor, lethal);
        }

        private bool IsWithinVisualRange(Character target)
        {
            // Unlike ShouldObserve, this applies the distance limit to the local player as well;
            // the player's distance to itself is zero, so it always passes.
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null) return false;
            float permittedDistance = Mathf.Clamp(visualDistance.Value, MinimumVisualDistance, MaximumVisualDistance);
            return (target.transform.position - localPlayer.transform.position).sqrMagnitude <= permittedDistance * permittedDistance;
        }

        private bool CanSpawnLocalPlayerImpact()
        {
            if (allowPlayerImpactVisuals == null || !allowPlayerImpactVisuals.Value) return false;
            return !IsYoureInjuredLoaded();
        }

        private static bool IsYoureInjuredLoaded()
        {
            // If the chainloader lookup throws, the other plugin counts as absent and player
            // visuals stay allowed.
            try { return Chainloader.PluginInfos != null && Chainloader.PluginInfos.ContainsKey(YoureInjuredGuid); }
            catch(Exception) { return false; }
        }

        private void EnsureVisualSystem()
        {
            // visualRoot doubles as the built flag; everything below runs once until
            // DestroyVisualSystem clears it.
            if (visualRoot != null) return;
            visualRoot = new GameObject("CrimsonBlood_LocalVisuals").transform;
            visualRoot.SetParent(transform, false);
            // HideAndDontSave keeps the root out of the hierarchy view and out of scene saves and
            // unloads.
            visualRoot.gameObject.hideFlags = HideFlags.HideAndDontSave;
            // Textures and the shared material must exist before the pools are filled, because
            // each pool object is given quadMaterial when it is created.
            PrepareTexturesAndMaterials();
            PrewarmPools();
            EnsureLocalAudioSource();
            BeginLoadBandageAudioIfNeeded();
            BeginLoadPlayerHitAudioIfNeeded();
            // Created after the root, so Initialize can parent its own objects under it.
            packFx = new CrimsonPackFx(this, Logger);
            packFx.Initialize(visualRoot);
            Logger.LogInfo("Crimson Blood: " + assetLoadSummary);
            Logger.LogInfo("Crimson Blood: blood pack: " + packFx.Summary
                + " | procedural quad shader=" + (quadMaterial != null && quadMaterial.shader != null ? quadMaterial.shader.name : "none"));
            Logger.LogInfo("Crimson Blood: visual pools ready: bursts=" + burstPool.Count
                + ", streaks=" + streakPool.Count
                + ", droplets=" + dropletPool.Count
                + ", splats=" + splatPool.Count
                + ", bodyMarks=" + bodyMarkPool.Count + ".");
        }

        private void PrepareTexturesAndMaterials()
        {
            // Lists and flags are reset first, so a rebuild never mixes textures from an earlier
            // load.
            ClearLoadedAssetLists();
            externalAssetsLoaded = false;
            activeAssetDirectory = string.Empty;

            bool loadedExternalSet = false;
            if (useExternalAssetTextures.Value)
            {
                string root = string.IsNullOrWhiteSpace(assetRootFolder.Value) ? "assets" : assetRootFolder.Value.Trim();
                activeAssetDirectory = Path.Combine(pluginDirectory ?? string.Empty, root);
                loadedExternalSet = TryLoadExternalTextureSet(activeAssetDirectory);
            }

            int externalBurstCount = burstTextures.Count;
            int externalTrailCount = trailTextures.Count;
            int externalSplatCount = splatTextures.Count;
            // Counted before fallbacks are added, so these numbers reflect only files loaded from
            // disk.
            externalAssetsLoaded = externalBurstCount > 0 || externalTrailCount > 0 || externalSplatCount > 0;

            CreateFallbackTexturesIfNeeded();
            if (burstTextures.Count == 0) burstTextures.Add(fallbackBurstTexture);
            if (dropletTextures.Count == 0) dropletTextures.Add(fallbackDropletTexture);
            if (splatTextures.Count == 0) splatTextures.Add(fallbackSplatTexture);
            // One transparent material is shared by all pool objects; the fallback splat is only
            // its initial texture.
            quadMaterial = CreateTransparentMaterial("CrimsonBlood_AssetQuadMaterial", fallbackSplatTexture);
            ownedMaterials.Add(quadMaterial);
            if (trailTextures.Count == 0) trailTextures.Add(fallbackTrailTexture);

            // EXTERNAL needs all three disk groups, PARTIAL means at least one group loaded, and
            // FALLBACK means none. Example: sprays and splats present but trails empty gives
            // PARTIAL, with the procedural trail texture filling the gap.
            string mode = loadedExternalSet ? "EXTERNAL" : externalAssetsLoaded ? "PARTIAL" : "FALLBACK";
            assetLoadSummary = "assetMode=" + mode
                + " | root=" + (string.IsNullOrEmpty(activeAssetDirectory) ? "not-requested" : activeAssetDirectory)
                + " | externalBurst=" + externalBurstCount
                + " | externalTrail=" + externalTrailCount
                + " | externalSplat=" + externalSplatCount
                + " | activeBurst=" + burstTextures.Count
                + " | activeTrail=" + trailTextures.Count
                + " | activeSplat=" + splatTextures.Count;
        }

        private bool TryLoadExternalTextureSet(string assetRoot)
        {
            // A missing root folder is reported in the load summary and returns without touching
            // the lists, so every group falls back.
            if (string.IsNullOrEmpty(assetRoot) || !Directory.Exists(assetRoot))
            {
                assetLoadSummary = "assets folder missing: " + assetRoot;
                Logger.LogWarning("Crimson Blood: " + assetLoadSummary);
                return false;
            }

            string sprayFolder = Path.Combine(assetRoot, "sprays", "blood_splash_frames");
            string trailFolder = Path.Combine(assetRoot, "trails");
            string splatFolder = Path.Combine(assetRoot, "ground_splats", "kenney_256");
            // The high-definition folder is used only if it exists on disk; otherwise the default
            // splat folder is kept and the choice is logged.
            if (useHighDefinitionGroundSplats.Value)
            {
                string hdFolder = Path.Combine(assetRoot, "ground_splats", "kenney_512");
                if (Directory.Exists(hdFolder)) splatFolder = hdFolder;
                else Logger.LogInfo("Crimson Blood: UseHighDefinitionGroundSplats is on but " + hdFolder
                    + " does not exist; using the kenney_256 splats instead.");
            }

            // Each group's configured limit is clamped: bursts and trails to 1..16, splats to
            // 1..48.
            int burstCount = LoadPngFolder(sprayFolder, Mathf.Clamp(maximumBurstTextures.Value, 1, 16), burstTextures, "burst");
            int trailCount = LoadPngFolder(trailFolder, Mathf.Clamp(maximumTrailTextures.Value, 1, 16), trailTextures, "trail");
            int splatCount = LoadPngFolder(splatFolder, Mathf.Clamp(maximumGroundSplatTextures.Value, 1, 48), splatTextures, "splat");

            // Droplets reuse the trail textures instead of having their own folder.
            for (int i = 0; i < trailTextures.Count; i++)
            {
                if (trailTextures[i] != null) dropletTextures.Add(trailTextures[i]);
            }

            // Usable only when all three groups loaded something; a false result still keeps
            // whatever did load.
            bool usable = burstCount > 0 && trailCount > 0 && splatCount > 0;
            if (!usable)
            {
                Logger.LogWarning("Crimson Blood: asset folders were found but one or more required texture groups were empty. Falling back only for missing groups.");
            }
            return usable;
        }

        private int LoadPngFolder(string folder, int maximumTextures, List<Texture2D> destination, string groupName)
        {
            // A missing folder returns 0 and the caller falls back for that group only.
            if (!Directory.Exists(folder))
            {
                Logger.LogWarning("Crimson Blood: missing " + groupName + " asset folder: " + folder);
                return 0;
            }

            string[] files;
            try
            {
                files = Directory.GetFiles(folder, "*.png", SearchOption.TopDirectoryOnly);
                // Sorted case-insensitively, so the textures chosen under the limit are the same
                // on every run.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Crimson Blood: could not enumerate " + groupName + " textures. " + ex.Message);
                return 0;
            }

            int loaded = 0;
            // The limit counts successful loads, not files tried. Example: a limit of 6 over ten
            // files with the second one failing loads files 1 and 3 through 7.
            for (int i = 0; i < files.Length && loaded < maximumTextures; i++)
            {
                Texture2D texture;
                string message;
                if (!CrimsonAssetLoader.TryLoadAlphaMaskPng(files[i], out texture, out message))
                {
                    Logger.LogWarning("Crimson Blood: skipped " + groupName + " texture '" + Path.GetFileName(files[i]) + "'. " + message);
                    continue;
                }

                // The prefix marks these textures as this plugin's own, and ownedTextures makes
                // DestroyVisualSystem free them.
                texture.name = "CrimsonBlood_" + groupName + "_" + Path.GetFileNameWithoutExtension(files[i]);
                destination.Add(texture);
                ownedTextures.Add(texture);
                loaded++;
            }

            return loaded;
        }

        private void CreateFallbackTexturesIfNeeded()
        {
            // Each procedural texture is created only when missing and is kept until
            // DestroyVisualSystem clears it, so a rebuild reuses none of the old ones.
            if (fallbackDropletTexture == null)
            {
                fallbackDropletTexture = CrimsonAssetLoader.CreateSoftCircleTexture("CrimsonBlood_FallbackDroplet", 64, 0.88f);
                ownedTextures.Add(fallbackDropletTexture);
            }
            if (fallbackBurstTexture == null)
            {
                fallbackBurstTexture = CrimsonAssetLoader.CreateBurstTexture("CrimsonBlood_FallbackBurst", 128);
                ownedTextures.Add(fallbackBurstTexture);
            }
            if (fallbackSplatTexture == null)
            {
                fallbackSplatTexture = CrimsonAssetLoader.CreateIrregularSplatTexture("CrimsonBlood_FallbackSplat", 128);
                ownedTextures.Add(fallbackSplatTexture);
            }
            if (fallbackTrailTexture == null)
            {
                fallbackTrailTexture = CrimsonAssetLoader.CreateTrailTexture("CrimsonBlood_FallbackTrail", 32, 128);
                ownedTextures.Add(fallbackTrailTexture);
            }
        }

        private Material CreateTransparentMaterial(string materialName, Texture2D texture)
        {
            // Takes the first shader Shader.Find can locate from this list, then sets each
            // blending and surface property only when the chosen shader declares it, so one
            // routine works for all of them.
            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Transparent/Specular");
            if (shader == null) shader = Shader.Find("Particles/Alpha Blended");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            if (shader == null) shader = Shader.Find("Sprites/Default");

            Material material = new Material(shader);
            material.name = materialName;
            material.hideFlags = HideFlags.HideAndDontSave;
            material.color = Color.white;
            // Queue 3000 is Unity's transparent range, so these quads draw after opaque geometry.
            material.renderQueue = 3000;
            if (texture != null)
            {
                if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", texture);
                if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", texture);
            }
            if (material.HasProperty("_Mode")) material.SetFloat("_Mode", 3.0f);
            if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1.0f);
            if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0.0f);
            if (material.HasProperty("_SrcBlend")) material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            if (material.HasProperty("_DstBlend")) material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Depth writes off and culling off: overlapping marks blend instead of hiding each
            // other, and a quad is visible from either side.
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
            if (material.HasProperty("_Cull")) material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.82f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.82f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.0f);
            if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", new Color(0.22f, 0.08f, 0.08f, 1f));
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
            // The tag and keywords select alpha blending for shaders that branch on them, such as
            // Standard in its transparent mode.
            material.SetOverrideTag("RenderType", "Transparent");
            material.DisableKeyword("_ALPHATEST_ON");
            material.EnableKeyword("_ALPHABLEND_ON");
            material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            return material;
        }

        private void PrewarmPools()
        {
            // Example with defaults: bursts 20, streaks 22, droplets 150; splats use the smaller
            // of 160 and 480, which is 160; body marks use 6 * 8 = 48, inside 4..96.
            int burstCount = Mathf.Clamp(burstPoolSize.Value, MinimumPoolSize, 48);
            int streakCount = Mathf.Clamp(streakPoolSize.Value, MinimumPoolSize, 48);
            int dropletCount = Mathf.Clamp(dropletPoolSize.Value, MinimumPoolSize, MaximumPoolSize);
            int splatCount = Mathf.Clamp(Mathf.Min(splatPoolSize.Value, maximumPersistentSurfaceSplats.Value), MinimumPoolSize, MaximumPoolSize);
            int bodyMarkCount = Mathf.Clamp(maxBodyMarksPerTarget.Value * 8, MinimumPoolSize, 96);
            for (int i = 0; i < burstCount; i++) CreateBurstPoolObject(i);
            for (int i = 0; i < streakCount; i++) CreateStreakPoolObject(i);
            for (int i = 0; i < dropletCount; i++) CreateDropletPoolObject(i);
            for (int i = 0; i < splatCount; i++) CreateSplatPoolObject(i);
            for (int i = 0; i < bodyMarkCount; i++) CreateBodyMarkPoolObject(i);
        }

        private void CreateBurstPoolObject(int index)
        {
            // Each pool object is a shared-mesh quad under visualRoot, hidden from the editor,
            // given the shared material and left inactive; an inactive object is what the pool
            // getters treat as free.
            GameObject obj = CreateQuadObject();
            obj.name = "CrimsonBlood_ImpactBurst_" + index.ToString();
            obj.transform.SetParent(visualRoot, false);
            obj.hideFlags = HideFlags.HideAndDontSave;
            Renderer renderer = obj.GetComponent<Renderer>();
            ConfigureRenderer(renderer, quadMaterial);
            CrimsonBloodBurst burst = obj.AddComponent<CrimsonBloodBurst>();
            burst.Initialize(this, renderer);
            obj.SetActive(false);
            burstPool.Add(burst);
        }

        private void CreateDropletPoolObject(int index)
        {
            GameObject obj = CreateQuadObject();
            obj.name = "CrimsonBlood_Droplet_" + index.ToString();
            obj.transform.SetParent(visualRoot, false);
            obj.hideFlags = HideFlags.HideAndDontSave;
            Renderer renderer = obj.GetComponent<Renderer>();
            ConfigureRenderer(renderer, quadMaterial);
            CrimsonBloodDroplet droplet = obj.AddComponent<CrimsonBloodDroplet>();
            droplet.Initialize(this, renderer);
            obj.SetActive(false);
            dropletPool.Add(droplet);
        }

        private void CreateStreakPoolObject(int index)
        {
            GameObject obj = CreateQuadObject();
            obj.name = "CrimsonBlood_Streak_" + index.ToString();
            obj.transform.SetParent(visualRoot, false);
            obj.hideFlags = HideFlags.HideAndDontSave;
            Renderer renderer = obj.GetComponent<Renderer>();
            ConfigureRenderer(renderer, quadMaterial);
            CrimsonBloodStreak streak = obj.AddComponent<CrimsonBloodStreak>();
            streak.Initialize(this, renderer);
            obj.SetActive(false);
            streakPool.Add(streak);
        }

        private void CreateSplatPoolObject(int index)
        {
            GameObject obj = CreateQuadObject();
            obj.name = "CrimsonBlood_Splat_" + index.ToString();
            obj.transform.SetParent(visualRoot, false);
            obj.hideFlags = HideFlags.HideAndDontSave;
            MeshRenderer renderer = obj.GetComponent<MeshRenderer>();
            ConfigureRenderer(renderer, quadMaterial);
            CrimsonBloodSplat splat = obj.AddComponent<CrimsonBloodSplat>();
            splat.Initialize(this, renderer);
            obj.SetActive(false);
            splatPool.Add(splat);
        }

        private void CreateBodyMarkPoolObject(int index)
        {
            GameObject obj = CreateQuadObject();
            obj.name = "CrimsonBlood_BodyMark_" + index.ToString();
            obj.transform.SetParent(visualRoot, false);
            obj.hideFlags = HideFlags.HideAndDontSave;
            MeshRenderer renderer = obj.GetComponent<MeshRenderer>();
            ConfigureRenderer(renderer, quadMaterial);
            CrimsonBloodBodyMark mark = obj.AddComponent<CrimsonBloodBodyMark>();
            mark.Initialize(this, renderer);
            obj.SetActive(false);
            bodyMarkPool.Add(mark);
        }

        private void EnsureLocalAudioSource()
        {
            // Reuses or adds an AudioSource on the plugin object; spatialBlend 0 makes it a flat
            // 2D sound heard the same wherever the camera is.
            if (localAudioSource != null) return;
            localAudioSource = gameObject.GetComponent<AudioSource>();
            if (localAudioSource == null) localAudioSource = gameObject.AddComponent<AudioSource>();
            localAudioSource.playOnAwake = false;
            localAudioSource.loop = false;
            localAudioSource.spatialBlend = 0f;
        }

        private static GameObject CreateQuadObject()
        {
            // Every quad shares SharedQuadMesh, so the pools add no mesh memory per object.
            GameObject obj = new GameObject("CrimsonBlood_Quad");
            MeshFilter filter = obj.AddComponent<MeshFilter>();
            filter.sharedMesh = SharedQuadMesh();
            obj.AddComponent<MeshRenderer>();
            return obj;
        }

        // One quad mesh shared by every blood object instead of a brand-new Unity mesh per object.
        // It is static and reused across worlds.
        private static Mesh SharedQuadMesh()
        {
            // Builds a one-metre quad centred on the origin in the XY plane, with UVs covering the
            // whole texture and normals pointing toward -Z. Pool objects scale and orient it at
            // activation.
            if (sharedQuadMesh != null) return sharedQuadMesh;
            sharedQuadMesh = new Mesh();
            sharedQuadMesh.name = "CrimsonBlood_Quad";
            sharedQuadMesh.hideFlags = HideFlags.HideAndDontSave;
            sharedQuadMesh.vertices = new Vector3[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f)
            };
            sharedQuadMesh.uv = new Vector2[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f)
            };
            sharedQuadMesh.normals = new Vector3[]
            {
                Vector3.back,
                Vector3.back,
                Vector3.back,
                Vector3.back
            };
            Vector4 tangent = new Vector4(1f, 0f, 0f, -1f);
            sharedQuadMesh.tangents = new Vector4[] { tangent, tangent, tangent, tangent };
            // The two triangles together cover all four corners.
            sharedQuadMesh.triangles = new int[] { 0, 3, 1, 3, 0, 2 };
            sharedQuadMesh.RecalculateBounds();
            return sharedQuadMesh;
        }

        private static void ConfigureRenderer(Renderer renderer, Material material)
        {
            if (renderer == null) return;
            // Shadows are turned off both ways, so thin blood quads neither cast nor receive
            // shadows.
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        private void SpawnImpact(Character target, HitData hit, Vector3 impactPoint, Vector3 sprayDirection,
            float healthLoss, float severity, DamageCategory category, Color bloodColor, bool lethalHit)
        {
            // The emitter sits 3.5 cm out along the spray and 3.5 cm up, so particles start just
            // off the skin instead of inside it.
            Vector3 emitter = impactPoint + sprayDirection * 0.035f + Vector3.up * 0.035f;
            // Three tiers, each reached by raw loss or by severity. Example: a 12 loss with
            // severity 0.832 is heavy, very heavy and massive.
            bool heavyHit = healthLoss >= 2.5f || severity >= 0.15f;
            bool veryHeavyHit = healthLoss >= 5.5f || severity >= 0.38f;
            bool massiveHit = healthLoss >= 10.0f || severity >= 0.68f;

            // Falls get body marks and one ground splat only, sized between 0.20 and 0.70 by
            // severity, with no spray.
            if (category == DamageCategory.Fall)
            {
                SpawnBodyMarks(target, hit, category, impactPoint, sprayDirection, severity, bloodColor, lethalHit);
                TryCreateImmediateImpactSplat(target.transform, emitter, Mathf.Lerp(0.20f, 0.7f, severity), bloodColor, Vector3.zero);
                visualEvents++;
                if (logVisualEvents.Value)
                {
                    string fallEvent = "SPAWN target=" + GetTargetName(target) + " loss=" + healthLoss.ToString("0.##") + " category=Fall splat-only";
                    RememberEvent(fallEvent);
                    Logger.LogInfo("Crimson Blood " + fallEvent);
                }
                return;
            }

            int dropletMaximum = Mathf.Clamp(maximumDropletsPerHit.Value, 2, 30);
            if (category == DamageCategory.Blunt && veryHeavyHit)
                dropletMaximum = Mathf.Clamp(bluntMaximumDropletsPerHit.Value, 4, 30);
            // Example with the default cap of 26 and severity 0.832: Lerp(2, 23, 0.832) rounds to
            // 19, plus 3 gives 22.
            int dropletCount = Mathf.Clamp(3 + Mathf.RoundToInt(Mathf.Lerp(2f, dropletMaximum - 3f, severity)), 2, dropletMaximum);
            // Streaks only on heavy hits. Example with the default cap of 6: Lerp(0, 5, 0.832)
            // rounds to 4, plus 1 gives 5.
            int streakCount = heavyHit ? Mathf.Clamp(1 + Mathf.RoundToInt(Mathf.Lerp(0f, maximumStreaksPerHeavyHit.Value - 1, severity)), 1, Mathf.Max(1, maximumStreaksPerHeavyHit.Value)) : 0;
            int burstCount = heavyHit ? 1 : 0;
            // A very heavy hit takes the configured burst cap (default 3) instead of a single
            // burst.
            if (veryHeavyHit) burstCount = Mathf.Clamp(maximumBurstsPerHeavyHit.Value, 1, 3);
            switch (category)
            {
                case DamageCategory.Slash:
                case DamageCategory.Chop:
                    dropletCount += 2;
                    break;
                case DamageCategory.Pierce:
                    dropletCount += 1;
                    streakCount = Mathf.Max(streakCount, 1);
                    break;
                case DamageCategory.Blunt:
                    if (veryHeavyHit)
                    {
                        // Example: 22 droplets times 1.85 rounds to 41, plus 2 gives 43, which the
                        // clamp below reduces to the blunt cap of 30.
                        float multiplier = Mathf.Clamp(bluntBloodMultiplier.Value, 1f, 3f);
                        dropletCount = Mathf.RoundToInt(dropletCount * multiplier) + 2;
                        streakCount = Mathf.Max(streakCount, 4);
                        burstCount = Mathf.Max(burstCount, 3);
                    }
                    else dropletCount += 1;
                    break;
                // Fire and poison keep only a small drip and no spray.
                case DamageCategory.Fire:
                    dropletCount = Mathf.Max(1, dropletCount - 6);
                    streakCount = 0;
                    burstCount = 0;
                    break;
                case DamageCategory.Poison:
                    dropletCount = Mathf.Max(1, dropletCount - 7);
                    streakCount = 0;
                    burstCount = 0;
                    break;
                case DamageCategory.BiteOrMonsterHit:
                    dropletCount += 2;
                    break;
            }
            // The category bonuses are clamped back under the cap, then most categories get two
            // more, which may exceed the cap by 2. Example: slash 22 + 2 = 24, then Min(28, 26) =
            // 26.
            dropletCount = Mathf.Clamp(dropletCount, 1, dropletMaximum);
            if (category != DamageCategory.Fire && category != DamageCategory.Poison && !(category == DamageCategory.Blunt && veryHeavyHit))
                dropletCount = Mathf.Min(dropletMaximum + 2, dropletCount + 2);

            // Final caps: streaks at most the configured value, itself held to 0..8; bursts at
            // most one more than the configured cap, held to 0..4.
            streakCount = Mathf.Clamp(streakCount, 0, Mathf.Clamp(maximumStreaksPerHeavyHit.Value, 0, 8));
            burstCount = Mathf.Clamp(burstCount, 0, Mathf.Clamp(maximumBurstsPerHeavyHit.Value + 1, 0, 4));
            if (createImmediateImpactSplats.Value && healthLoss >= Mathf.Max(0f, minimumSplatHealthLoss.Value))
            {
                // Example at severity 0.832 on a massive hit: Lerp(0.15, 0.58, 0.832) is about
                // 0.51, which TryCreateImmediateImpactSplat then caps at the default 0.45.
                float splatSize = Mathf.Lerp(0.15f, massiveHit ? 0.58f : 0.42f, severity);
                if (category == DamageCategory.Blunt && veryHeavyHit)
                    splatSize *= Mathf.Clamp(bluntSplatSizeMultiplier.Value, 1f, 2.5f);
                TryCreateImmediateImpactSplat(target.transform, emitter + sprayDirection * 0.15f, splatSize, bloodColor, sprayDirection);
            }

            // On a kill the hanging bursts and streaks are dropped, droplets are capped at 12, and
            // a larger splat lands at the impact point; physical kills also request a kill pool.
            bool groundedLethalFinish = lethalHit && UseGroundedLethalFinish;
            // Called before the lethal branch, though SpawnBodyMarks itself returns early for
            // lethal hits.
            SpawnBodyMarks(target, hit, category, impactPoint, sprayDirection, severity, bloodColor, lethalHit);
            if (groundedLethalFinish)
            {
                groundedLethalFinishes++;
                burstCount = 0;
                streakCount = 0;
                dropletCount = Mathf.Min(dropletCount, 12);
                TryCreateImmediateImpactSplat(target.transform, impactPoint, Mathf.Clamp(0.34f + severity * 0.48f, 0.34f, 0.78f), bloodColor, sprayDirection);
                if (IsPhysicalCategory(category)) TrySpawnKillPool(target, bloodColor);
            }
            if (!groundedLethalFinish)
                SpawnAnimatedBursts(target.transform, emitter, sprayDirection, burstCount, severity, category, bloodColor, veryHeavyHit);
            SpawnPressureStreaks(target.transform, emitter, sprayDirection, streakCount, severity, category, bloodColor);
            SpawnBallisticDroplets(target.transform, emitter, sprayDirection, dropletCount, severity, category, bloodColor, veryHeavyHit, groundedLethalFinish);
            visualEvents++;
            if (logVisualEvents.Value)
            {
                string spawnEvent = "SPAWN target=" + GetTargetName(target)
                    + " loss=" + healthLoss.ToString("0.##")
                    + " category=" + category.ToString()
                    + " lethal=" + lethalHit.ToString()
                    + " burst=" + burstCount
                    + " streaks=" + streakCount
                    + " droplets=" + dropletCount
                    + " direction=" + FormatVector(sprayDirection);
                RememberEvent(spawnEvent);
                Logger.LogInfo("Crimson Blood " + spawnEvent);
            }
        }

        // One kill pool on the floor beneath a lethal physical hit.
        private void TrySpawnKillPool(Character target, Color bloodColor)
        {
            // Needs the pack's kill pools to be active. The ray starts 0.6 m above the centre and
            // reaches 4.5 m down, and only floor-like surfaces (normal.y of 0.55 or more) get a
            // pool.
            if (packFx == null || target == null || !packFx.KillPoolsActive) return;
            Vector3 origin = target.GetCenterPoint() + Vector3.up * 0.6f;
            RaycastHit hit;
            if (!TryFindSurface(target.transform, origin, Vector3.down, 4.5f, out hit)) return;
            if (hit.normal.y < 0.55f) return; // floors and slopes only
            float radius = 0.5f;
            // If GetRadius throws, the pool keeps the default 0.5 m radius.
            try { radius = target.GetRadius(); } catch { /* keep default */ }
            packFx.SpawnKillPool(hit.point, hit.normal, radius, bloodColor);
        }

        // Physical blows and falls — fire and poison leave no wound marks.
        private static bool IsPhysicalCategory(DamageCategory category)
        {
            // Unknown, Fire and Poison fall through to false.
            switch (category)
            {
                case DamageCategory.Slash:
                case DamageCategory.Chop:
                case DamageCategory.Pierce:
                case DamageCategory.Blunt:
                case DamageCategory.BiteOrMonsterHit:
                case DamageCategory.Fall:
                    return true;
                default:
                    return false;
            }
        }

        private void SpawnBodyMarks(Character target, HitData hit, DamageCategory category, Vector3 impactPoint, Vector3 sprayDirection, float severity, Color color, bool lethalHit)
        {
            // No marks on lethal hits, when the feature is off, or for non-physical damage.
            if (target == null || lethalHit || enableWoundBodyMarks == null || !enableWoundBodyMarks.Value) return;
            if (!IsPhysicalCategory(category)) { bodyMarksSkippedNonPhysical++; return; }
            // When Dismemberment owns the wounds for this hit, skip ours.
            if (PackConfig.DeferToDismemberment && target != Player.m_localPlayer
                && DismembermentBridge.IsLoaded() && DismembermentBridge.OwnsWoundsFor(target, hit, category, Logger))
            { bodyMarksDeferredToDismemberment++; return; }
            // Oldest marks by ActivatedAt are deactivated and removed until there is room. Dead
            // entries are cleaned first, so marks that already faded do not count against the cap.
            int maximum = Mathf.Clamp(maxBodyMarksPerTarget == null ? 6 : maxBodyMarksPerTarget.Value, 1, 24);
            List<CrimsonBloodBodyMark> marks;
            if (!bodyMarksByTarget.TryGetValue(target, out marks))
            {
                marks = new List<CrimsonBloodBodyMark>();
                bodyMarksByTarget[target] = marks;
            }
            CleanupBodyMarkList(marks);
            while (marks.Count >= maximum)
            {
                CrimsonBloodBodyMark oldest = marks[0];
                for (int i = 1; i < marks.Count; i++)
                    if (marks[i] != null && marks[i].ActivatedAt < oldest.ActivatedAt) oldest = marks[i];
                if (oldest != null) oldest.Deactivate();
                CleanupBodyMarkList(marks);
                marks.Remove(oldest);
            }
            // Bakes the nearest skinned mesh once per hit; each mark below then tries the skin
            // patch before falling back to a flat quad.
            bool hasSkinSurface = PrepareSkinSurface(target, impactPoint);
            // Severity of 0.55 or more gives two marks, which can push the target over its cap
            // until the next hit.
            int count = severity >= 0.55f ? 2 : 1;
            for (int i = 0; i < count; i++)
            {
                CrimsonBloodBodyMark mark = GetBodyMark();
                if (mark == null) return;
                // Size grows from 0.105 to 0.235 with severity, then varies randomly by -18% to
                // +24%; severity 0.5 gives 0.17 before that variation.
                float size = Mathf.Lerp(0.105f, 0.235f, Mathf.Clamp01(severity)) * UnityEngine.Random.Range(0.82f, 1.24f);
                float lifetime = Mathf.Clamp(bodyMarkLifetimeSeconds == null ? 180f : bodyMarkLifetimeSeconds.Value, 10f, 900f);
                float rotation = UnityEngine.Random.Range(0f, 360f);
                Texture2D texture = GetRandomSplatTexture();
                Color tint = color;
                // Alpha is scaled by 0.92 and held between 0.45 and 0.95, so marks never vanish or
                // go fully opaque.
                tint.a = Mathf.Clamp(tint.a * 0.92f, 0.45f, 0.95f);
                Material decal = packFx != null ? packFx.PickBodyMarkDecal() : null;
                if (decal != null) tint = packFx.DecalTint(decal, tint);
                Transform skinBone;
                if (hasSkinSurface && BuildSkinMarkMesh(mark.SkinMesh, impactPoint, size, rotation, out skinBone))
                {
                    // A wound patch cut from the real skinned surface and parented to the nearest bone.
                    mark.ActivateOnSkin(skinBone, lifetime, tint, texture, decal);
                    bodyMarksOnSkin++;
                }
                else
                {
                    Transform parent = FindBestBodyMarkParent(target, impactPoint);
                    // The flat fallback faces outward from the character centre. If the hit is at
                    // the centre it uses the spray direction, then the character's forward.
                    Vector3 normal = impactPoint - target.GetCenterPoint();
                    if (normal.sqrMagnitude < MinimumDirectionMagnitude) normal = sprayDirection.sqrMagnitude > MinimumDirectionMagnitude ? sprayDirection : target.transform.forward;
                    normal.Normalize();
                    // Builds a tangent basis around the normal for the random in-plane offset of
                    // up to 4.5 cm; a normal pointing straight up uses the character's right as
                    // the across axis.
                    Vector3 across = Vector3.Cross(Vector3.up, normal);
                    if (across.sqrMagnitude < MinimumDirectionMagnitude) across = target.transform.right;
                    across.Normalize();
                    Vector3 up = Vector3.Cross(normal, across).normalized;
                    Vector3 offset = across * UnityEngine.Random.Range(-0.045f, 0.045f) + up * UnityEngine.Random.Range(-0.045f, 0.045f);
                    mark.Activate(parent, impactPoint + offset, normal, size, lifetime, tint, texture, rotation, decal);
                    bodyMarksFlatFallback++;
                }
                marks.Add(mark);
                bodyMarksSpawned++;
            }
        }

        private static void CleanupBodyMarkList(List<CrimsonBloodBodyMark> marks)
        {
            // Iterates backwards so RemoveAt does not skip entries; marks that were destroyed or
            // deactivated drop out.
            for (int i = marks.Count - 1; i >= 0; i--)
            {
                CrimsonBloodBodyMark mark = marks[i];
                if (mark == null || !mark.gameObject.activeSelf) marks.RemoveAt(i);
            }
        }

        private Transform FindBestBodyMarkParent(Character target, Vector3 impactPoint)
        {
            if (target == null) return visualRoot;
            // Picks the active transform nearest the impact as the parent, so a flat mark follows
            // the nearest bone or child. It starts from the root in case nothing qualifies.
            Transform best = target.transform;
            float bestDistance = float.MaxValue;
            GameObject visual = target.GetVisual();
            Transform visualTransform = visual != null ? visual.transform : target.transform;
            bodyMarkParentScratch.Clear();
            visualTransform.GetComponentsInChildren<Transform>(false, bodyMarkParentScratch);
            modOwnedSubtrees.Clear();
            for (int i = 0; i < bodyMarkParentScratch.Count; i++)
            {
                Transform candidate = bodyMarkParentScratch[i];
                // Existing wound marks and transforms with mod-owned names are never used as
                // parents; a mod-owned transform's subtree is recorded so its descendants met
                // later in the list are skipped too.
                if (candidate == null || candidate.GetComponent<CrimsonBloodBodyMark>() != null) continue;
                if (IsModOwnedTransform(candidate))
                {
                    modOwnedSubtrees.Add(candidate);
                    continue;
                }
                if (IsInsideModOwnedSubtree(candidate)) continue;
                float distance = (candidate.position - impactPoint).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = candidate; }
            }
            modOwnedSubtrees.Clear();
            bodyMarkParentScratch.Clear();
            return best;
        }

        private bool IsModOwnedTransform(Transform candidate)
        {
            // Cached by instance id, so a transform renamed after being cached keeps its old
            // answer until the cache is cleared on world exit or at the size limit.
            int id = candidate.GetInstanceID();
            bool cached;
            if (modOwnedNameCache.TryGetValue(id, out cached)) return cached;
            if (modOwnedNameCache.Count >= ModOwnedNameCacheLimit) modOwnedNameCache.Clear();
            cached = IsModOwnedVisualName(candidate.name);
            modOwnedNameCache[id] = cached;
            return cached;
        }

        private bool IsInsideModOwnedSubtree(Transform candidate)
        {
            // IsChildOf also counts the transform itself, so it is checked alongside its
            // descendants.
            for (int i = 0; i < modOwnedSubtrees.Count; i++)
                if (modOwnedSubtrees[i] != null && candidate.IsChildOf(modOwnedSubtrees[i])) return true;
            return false;
        }

        // Finds the skinned mesh nearest the hit and keeps a world-space baked copy of its vertices, normals,
        // triangles and bones, so a wound patch can be cut from the real surface. If nothing usable is near,
        // the caller falls back to a flat mark.
        private bool PrepareSkinSurface(Character target, Vector3 impactPoint)
        {
            // All skin buffers are cleared first, so a failed search leaves no data from the
            // previous hit for BuildSkinMarkMesh.
            skinRenderer = null;
            skinVertices.Clear();
            skinNormals.Clear();
            skinTriangles.Clear();
            skinBones.Clear();
            skinBoneSet.Clear();
            if (target == null) return false;
            GameObject visual = target.GetVisual();
            Transform visualTransform = visual != null ? visual.transform : target.transform;
            visualTransform.GetComponentsInChildren<SkinnedMeshRenderer>(false, skinRendererScratch);
            if (skinBakeMesh == null)
            {
                skinBakeMesh = new Mesh();
                skinBakeMesh.name = "CrimsonBlood_SkinBake";
                skinBakeMesh.hideFlags = HideFlags.HideAndDontSave;
            }
            // The acceptance threshold starts at 0.36 (0.6 m squared) and shrinks to the best
            // distance found, so a later renderer must be strictly closer to replace an earlier
            // one.
            float nearest = SkinSearchRadius * SkinSearchRadius;
            for (int pass = 0; pass < 2 && skinRenderer == null; pass++)
            {
                // On-screen skinned meshes first, then off-screen ones.
                for (int r = 0; r < skinRendererScratch.Count; r++)
                {
                    // This comparison parses as (pass == 0) != isVisible: pass 0 keeps only
                    // visible renderers and pass 1 only hidden ones, and pass 1 runs only if pass
                    // 0 found nothing.
                    SkinnedMeshRenderer renderer = skinRendererScratch[r];
                    if (renderer == null || !renderer.enabled || renderer.sharedMesh == null || pass == 0 != renderer.isVisible) continue;
                    if (unbakeableSkinMeshes.Contains(renderer.sharedMesh)) continue;
                    if (renderer.bounds.SqrDistance(impactPoint) > nearest) continue; // cheap reject before paying for a bake
                    if (!BakeSkin(renderer)) continue;
                    Transform transform = renderer.transform;
                    Matrix4x4 best = transform.localToWorldMatrix;
                    float distanceAtBest = NearestVertexSqrDistance(skinBakeVertices, best, impactPoint);
                    // For a renderer whose scale is not one, the baked vertices are also placed
                    // with a unit-scale matrix, and whichever placement lands nearer the hit is
                    // kept.
                    if ((transform.lossyScale - Vector3.one).sqrMagnitude > 0.0004f)
                    {
                        Matrix4x4 trs = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
                        float distanceTrs = NearestVertexSqrDistance(skinBakeVertices, trs, impactPoint);
                        if (distanceTrs < distanceAtBest) { distanceAtBest = distanceTrs; best = trs; }
                    }
                    if (distanceAtBest >= nearest) continue;
                    nearest = distanceAtBest;
                    skinRenderer = renderer;
                    CopyBakedSkin(best);
                }
            }
            skinRendererScratch.Clear();
            // A renderer with no triangle topology counts as no surface, so the caller uses a flat
            // mark.
            if (skinRenderer == null || skinTriangles.Count == 0) { skinRenderer = null; return false; }
            // Bone transforms are collected once each, skipping null slots; FindSkinBone searches
            // only these.
            Transform[] skinBindBones = skinRenderer.bones;
            if (skinBindBones != null)
                for (int i = 0; i < skinBindBones.Length; i++)
                    if (skinBindBones[i] != null && skinBoneSet.Add(skinBindBones[i])) skinBones.Add(skinBindBones[i]);
            return true;
        }

        private bool BakeSkin(SkinnedMeshRenderer candidate)
        {
            try
            {
                candidate.BakeMesh(skinBakeMesh);
                // An empty bake or an exception puts the mesh on the unbakeable list, so the cost
                // is not paid again on later hits.
                if (skinBakeMesh.vertexCount == 0) { MarkUnbakeable(candidate, "baked mesh was empty"); return false; }
                skinBakeMesh.GetVertices(skinBakeVertices);
                skinBakeMesh.GetNormals(skinBakeNormals);
                return skinBakeVertices.Count > 0;
            }
            catch (Exception ex)
            {
                MarkUnbakeable(candidate, ex.Message);
                return false;
            }
        }

        private void MarkUnbakeable(SkinnedMeshRenderer candidate, string reason)
        {
            // HashSet.Add returns false for a mesh already listed, so each bad mesh is logged
            // once.
            if (!unbakeableSkinMeshes.Add(candidate.sharedMesh)) return;
            Logger.LogWarning("Crimson Blood: cannot read skinned mesh '" + candidate.sharedMesh.name
                + "' (" + reason + "); wound marks on it use flat quads.");
        }

        private void CopyBakedSkin(Matrix4x4 toWorld)
        {
            skinVertices.Clear();
            skinNormals.Clear();
            skinTriangles.Clear();
            // Normals are used only when there is one per vertex; otherwise zero normals are
            // stored and later code falls back to other directions.
            bool hasNormals = skinBakeNormals.Count == skinBakeVertices.Count;
            for (int i = 0; i < skinBakeVertices.Count; i++)
            {
                skinVertices.Add(toWorld.MultiplyPoint3x4(skinBakeVertices[i]));
                skinNormals.Add(hasNormals ? toWorld.MultiplyVector(skinBakeNormals[i]).normalized : Vector3.zero);
            }
            // Only triangle submeshes are copied; indices stay valid because every submesh indexes
            // the same vertex array.
            for (int sub = 0; sub < skinBakeMesh.subMeshCount; sub++)
            {
                if (skinBakeMesh.GetTopology(sub) != MeshTopology.Triangles) continue;
                skinBakeMesh.GetTriangles(skinSubmeshTriangles, sub);
                skinTriangles.AddRange(skinSubmeshTriangles);
            }
        }

        private static float NearestVertexSqrDistance(List<Vector3> vertices, Matrix4x4 toWorld, Vector3 point)
        {
            // Brute-force scan over all vertices; returns float.MaxValue for an empty list, which
            // never passes the threshold check.
            float nearest = float.MaxValue;
            for (int i = 0; i < vertices.Count; i++)
            {
                float distance = (toWorld.MultiplyPoint3x4(vertices[i]) - point).sqrMagnitude;
                if (distance < nearest) nearest = distance;
            }
            return nearest;
        }

        private bool BuildSkinMarkMesh(Mesh mesh, Vector3 impactPoint, float size, float rotationDegrees, out Transform bone)
        {
            bone = null;
            if (mesh == null || skinRenderer == null || skinVertices.Count == 0) return false;
            int nearest = -1;
            float nearestDistance = float.MaxValue;
            // Anchors the patch on the baked vertex closest to the impact.
            for (int i = 0; i < skinVertices.Count; i++)
            {
                float distance = (skinVertices[i] - impactPoint).sqrMagnitude;
                if (distance < nearestDistance) { nearestDistance = distance; nearest = i; }
            }
            if (nearest < 0) return false;
            Vector3 point = skinVertices[nearest];
            Vector3 normal = skinNormals[nearest];
            // A zero normal on that vertex is replaced by the direction from vertex to impact; if
            // that is zero too, the mark falls back to flat.
            if (normal.sqrMagnitude < MinimumDirectionMagnitude) normal = impactPoint - point;
            if (normal.sqrMagnitude < MinimumDirectionMagnitude) return false;
            normal.Normalize();
            // Builds the tangent axes, avoiding Vector3.up when the normal is nearly vertical,
            // then rotates them by the random angle so the decal spins on the surface.
            Vector3 across = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.95f ? Vector3.up : Vector3.right).normalized;
            across = Quaternion.AngleAxis(rotationDegrees, normal) * across;
            Vector3 down = Vector3.Cross(normal, across);
            // Projects the impact onto the plane through the nearest vertex, then offsets it by up
            // to 4.5 cm along both tangents.
            Vector3 contact = impactPoint - normal * Vector3.Dot(impactPoint - point, normal);
            contact += across * UnityEngine.Random.Range(-0.045f, 0.045f) + down * UnityEngine.Random.Range(-0.045f, 0.045f);
            bone = FindSkinBone(contact);
            if (bone == null) return false;
            // Example for size 0.2: inverseSize is 5, so a vertex 0.1 m along the across axis gets
            // u = 0.1 * 5 + 0.5 = 1.0; maximumDistance is 0.2 * 0.6 + 0.02 = 0.14 m.
            float inverseSize = 1f / Mathf.Max(0.02f, size);
            float maximumDistance = size * SkinSearchRadius + 0.02f;
            // The lift along each vertex normal is held between 2 and 6 mm whatever SurfaceOffset
            // is set to.
            float lift = Mathf.Clamp(SurfaceOffset, 0.002f, 0.006f);
            patchVertexMap.Clear();
            patchVertices.Clear();
            patchNormals.Clear();
            patchUvs.Clear();
            patchTriangles.Clear();
            for (int i = 0; i + 2 < skinTriangles.Count; i += 3)
            {
                int a = skinTriangles[i], b = skinTriangles[i + 1], c = skinTriangles[i + 2];
                Vector3 pa = skinVertices[a] - contact, pb = skinVertices[b] - contact, pc = skinVertices[c] - contact;
                // A triangle is dropped if any corner lies more than maximumDistance in front of
                // or behind the tangent plane, which keeps the far side of a limb out of the
                // patch.
                if (Mathf.Abs(Vector3.Dot(pa, normal)) > maximumDistance || Mathf.Abs(Vector3.Dot(pb, normal)) > maximumDistance
                    || Mathf.Abs(Vector3.Dot(pc, normal)) > maximumDistance) continue;
                Vector3 triangleNormal = skinNormals[a] + skinNormals[b] + skinNormals[c];
                if (triangleNormal.sqrMagnitude < MinimumDirectionMagnitude) triangleNormal = Vector3.Cross(pb - pa, pc - pa);
                // Triangles facing more than about 78 degrees away from the patch normal (dot
                // under 0.2) are skipped, so edges seen side-on and back faces are not painted.
                if (Vector3.Dot(triangleNormal.normalized, normal) < 0.2f) continue;
                Vector2 uva = new Vector2(Vector3.Dot(pa, across) * inverseSize + 0.5f, Vector3.Dot(pa, down) * inverseSize + 0.5f);
                Vector2 uvb = new Vector2(Vector3.Dot(pb, across) * inverseSize + 0.5f, Vector3.Dot(pb, down) * inverseSize + 0.5f);
                Vector2 uvc = new Vector2(Vector3.Dot(pc, across) * inverseSize + 0.5f, Vector3.Dot(pc, down) * inverseSize + 0.5f);
                // A triangle is dropped only when all three UVs fall beyond the same edge of the
                // 0..1 square; triangles that straddle an edge are kept and clipped by the
                // texture.
                if (Mathf.Max(uva.x, Mathf.Max(uvb.x, uvc.x)) < 0f || Mathf.Min(uva.x, Mathf.Min(uvb.x, uvc.x)) > 1f
                    || Mathf.Max(uva.y, Mathf.Max(uvb.y, uvc.y)) < 0f || Mathf.Min(uva.y, Mathf.Min(uvb.y, uvc.y)) > 1f) continue;
                patchTriangles.Add(AddPatchVertex(a, uva, bone, normal, lift));
                patchTriangles.Add(AddPatchVertex(b, uvb, bone, normal, lift));
                patchTriangles.Add(AddPatchVertex(c, uvc, bone, normal, lift));
                // Stops early once 600 triangles have been collected.
                if (patchTriangles.Count >= MaxSkinMarkTriangles * 3) break; // a mark covers a few centimetres; it never needs a whole character
            }
            if (patchTriangles.Count == 0) { bone = null; return false; }
            mesh.Clear();
            mesh.SetVertices(patchVertices);
            mesh.SetNormals(patchNormals);
            mesh.SetUVs(0, patchUvs);
            patchColors.Clear();
            // Every vertex colour is opaque white, so tint comes from the mark itself, not from
            // the mesh.
            for (int i = 0; i < patchVertices.Count; i++) patchColors.Add(new Color32(255, 255, 255, 255));
            mesh.SetColors(patchColors);
            // Tangents are recalculated after the normals and UVs are set, since they are derived
            // from both.
            mesh.SetTriangles(patchTriangles, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return true;
        }

        private int AddPatchVertex(int skinIndex, Vector2 uv, Transform bone, Vector3 fallbackNormal, float lift)
        {
            int existing;
            // The map turns a skin vertex index into a patch index, so vertices shared between
            // triangles are stored once.
            if (patchVertexMap.TryGetValue(skinIndex, out existing)) return existing;
            Vector3 normal = skinNormals[skinIndex].sqrMagnitude > MinimumDirectionMagnitude ? skinNormals[skinIndex] : fallbackNormal;
            int added = patchVertices.Count;
            // Lifted along the normal and stored in the bone's local space, so the patch moves
            // with that bone.
            patchVertices.Add(bone.InverseTransformPoint(skinVertices[skinIndex] + normal * lift));
            patchNormals.Add(bone.InverseTransformDirection(normal));
            patchUvs.Add(uv);
            patchVertexMap[skinIndex] = added;
            return added;
        }

        // The skinned bone whose position (or bone->child segment) is closest to the point; the mark is
        // parented to it so it keeps following that bone.
        private Transform FindSkinBone(Vector3 point)
        {
            // Distance to each bone is the smaller of its distance to the bone position and its
            // distance to every segment from that bone to a child that is also a bone. If no bone
            // qualifies, the root bone or the renderer transform is used.
            Transform best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < skinBones.Count; i++)
            {
                Transform bone = skinBones[i];
                if (bone == null) continue;
                Vector3 start = bone.position;
                float distance = (point - start).sqrMagnitude;
                for (int c = 0; c < bone.childCount; c++)
                {
                    Transform child = bone.GetChild(c);
                    if (!skinBoneSet.Contains(child)) continue;
                    distance = Mathf.Min(distance, SqrDistanceToSegment(point, start, child.position));
                }
                if (distance < bestDistance) { bestDistance = distance; best = bone; }
            }
            if (best == null && skinRenderer != null)
                best = skinRenderer.rootBone != null ? skinRenderer.rootBone : skinRenderer.transform;
            return best;
        }

        private static float SqrDistanceToSegment(Vector3 point, Vector3 start, Vector3 end)
        {
            // Projects the point onto the segment and clamps to its ends. Example: segment (0,0,0)
            // to (0,1,0) and point (1,2,0) clamps to the end, giving 1 + 1 = 2; a near-zero-length
            // segment measures from the start.
            Vector3 segment = end - start;
            float lengthSquared = segment.sqrMagnitude;
            float along = lengthSquared > MinimumDirectionMagnitude ? Mathf.Clamp01(Vector3.Dot(point - start, segment) / lengthSquared) : 0f;
            return (point - (start + segment * along)).sqrMagnitude;
        }

        private void StartOrRefreshBleeding(Character target, Vector3 impactPoint, float healthLoss, float severity, Color bloodColor)
        {
            // Creatures and the player both need at least TrailMinimumHealthLoss; the player's own
            // start threshold is checked only for new bleeds.
            if (target == null || enableBleedingTrails == null || !enableBleedingTrails.Value) return;
            float minimumLoss = trailMinimumHealthLoss == null ? 2.0f : Mathf.Max(0f, trailMinimumHealthLoss.Value);
            if (healthLoss < minimumLoss) return;
            bool isPlayer = (target == Player.m_localPlayer);
            BleedState state;
            if (!bleedingActors.TryGetValue(target, out state))
            {
                // Player bleeding only starts on hits heavy enough to matter (armour included).
                if (isPlayer)
                {
                    float threshold = playerBleedMinimumHealthLoss == null ? 15f
                        : Mathf.Clamp(playerBleedMinimumHealthLoss.Value, 0f, 200f);
                    // The player starts bleeding only when the loss is strictly above the
                    // threshold: a loss of exactly 15 with the default is refused.
                    if (healthLoss <= threshold)
                    {
                        playerBleedStartsRefused++;
                        if (logVisualEvents.Value)
                            RememberEvent("BLEED refused player loss=" + healthLoss.ToString("0.##")
                                + " <= " + threshold.ToString("0.##"));
                        return;
                    }
                }
                int maximumActors = maxBleedingActors == null ? 32 : Mathf.Clamp(maxBleedingActors.Value, 1, 128);
                // At the cap, new actors are refused while existing bleeds carry on.
                if (bleedingActors.Count >= maximumActors)
                {
                    if (logVisualEvents.Value) RememberEvent("SKIP bleed-cap target=" + GetTargetName(target));
                    return;
                }
                // Intensity 0.55 + severity * 1.15, held to 0.55..1.70. Example: severity 0.832
                // gives about 1.51; LastDripPosition starts at the impact so the first trail drip
                // waits for movement or for the interval.
                state = new BleedState
                {
                    Target = target,
                    LastDripPosition = impactPoint,
                    LastDripTime = Time.time,
                    IsPlayer = isPlayer,
                    Intensity = Mathf.Clamp(0.55f + severity * 1.15f, 0.55f, 1.70f),
                    Color = bloodColor
                };
                bleedingActors[target] = state;
                bleedingActorsStarted++;
                if (logVisualEvents.Value) RememberEvent("BLEED start target=" + GetTargetName(target) + " player=" + isPlayer);
                if (isPlayer)
                {
                    // Delay the first bleed-damage tick so a fresh wound is not immediately damaging.
                    float tickSeconds = playerBleedTickSeconds == null ? 2.0f : Mathf.Clamp(playerBleedTickSeconds.Value, 0.25f, 30f);
                    nextPlayerBleedDamageTime = Time.time + tickSeconds;
                }
            }
            else
            {
                // A refresh keeps the highest intensity seen but takes the latest colour. Any hit
                // above the trail minimum refreshes an existing player bleed, even one below the
                // player start threshold.
                state.Intensity = Mathf.Max(state.Intensity, Mathf.Clamp(0.55f + severity * 1.15f, 0.55f, 1.70f));
                state.Color = bloodColor;
                state.IsPlayer |= isPlayer;
            }
        }

        private void UpdatePlayerBleedDamage()
        {
            // Ticks need the option on, a live local player, an active bleed entry and no god
            // mode.
            if (enablePlayerBleedDamage == null || !enablePlayerBleedDamage.Value) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            if (!bleedingActors.ContainsKey(player)) return;
            if (IsPlayerDamageProtected(player)) return;
            float tickSeconds = playerBleedTickSeconds == null ? 2.0f : Mathf.Clamp(playerBleedTickSeconds.Value, 0.25f, 30f);
            if (Time.time < nextPlayerBleedDamageTime) return;
            // The next tick time advances before the damage is worked out, so a tick cancelled by
            // the no-kill headroom still waits a full interval.
            nextPlayerBleedDamageTime = Time.time + tickSeconds;
            float damagePerTick = playerBleedDamagePerTick == null ? 0.5f : Mathf.Max(0f, playerBleedDamagePerTick.Value);
            if (damagePerTick <= 0f) return;
            bool canKill = playerBleedCanKill == null || playerBleedCanKill.Value;
            float health = player.GetHealth();
            // Without kill permission the damage is capped to leave 1 HP. Example: health 1.3 and
            // 0.5 per tick deals 0.3; at health 1.0 the headroom is 0 and no damage is dealt.
            if (!canKill)
            {
                float headroom = Mathf.Max(0f, health - 1f);
                damagePerTick = Mathf.Min(damagePerTick, headroom);
                if (damagePerTick <= 0f) return;
            }
            HitData bleedHit = new HitData();
            bleedHit.m_damage.m_damage = damagePerTick;
            bleedHit.m_point = player.transform.position;
            bleedHit.m_dir = Vector3.up;
            bleedHit.m_hitType = HitData.HitType.Undefined;
            // The flag is cleared in finally, so an exception from Damage cannot leave later hits
            // ignored.
            inBleedTick = true;
            try
            {
                player.Damage(bleedHit);
            }
            finally
            {
                inBleedTick = false;
            }
            playerBleedDamageTicks++;
        }

        private bool IsPlayerDamageProtected(Player player)
        {
            try
            {
                // An exception from the god-mode query counts as unprotected.
                if (player.InGodMode()) return true;
            }
            catch (Exception) { /* best-effort; do not crash if the API changes */ }
            return false;
        }

        private void UpdateBleedingTrails()
        {
            // Runs at most every 0.12 s however high the frame rate.
            if (enableBleedingTrails == null || !enableBleedingTrails.Value || bleedingActors.Count == 0) return;
            if (Time.time < nextBleedUpdateTime) return;
            nextBleedUpdateTime = Time.time + 0.12f;
            bleedingActorsToRemove.Clear();

            foreach (KeyValuePair<Character, BleedState> pair in bleedingActors)
            {
                Character target = pair.Key;
                BleedState state = pair.Value;
                // Dead or destroyed actors are queued for removal after the loop, because the
                // dictionary cannot change during enumeration.
                if (target == null || target.gameObject == null || target.IsDead())
                {
                    bleedingActorsToRemove.Add(target);
                    continue;
                }
                if (!state.IsPlayer && target == Player.m_localPlayer)
                {
                    state.IsPlayer = true;
                }
                // Actors outside SurfaceSplatRenderDistance from the local player keep their state
                // but emit nothing.
                if (!ShouldEmitTrailFor(target)) continue;
                Vector3 currentPosition = target.transform.position;
                float dripDistance = trailDripDistance == null ? 1.2f : Mathf.Clamp(trailDripDistance.Value, 0.35f, 4.0f);
                float interval = trailDripInterval == null ? 0.6f : Mathf.Clamp(trailDripInterval.Value, 0.15f, 5.0f);
                // A drip is due after moving the drip distance or after the interval. Example:
                // defaults of 1.2 m and 0.6 s drip at least every 0.6 s while visible, even when
                // standing still.
                bool movedEnough = (currentPosition - state.LastDripPosition).sqrMagnitude >= dripDistance * dripDistance;
                bool timeIsDue = (Time.time - state.LastDripTime) >= interval;
                if (!movedEnough && !timeIsDue) continue;
                // Position and time update only when a drip was placed, so a failed surface search
                // is retried on the next pass.
                if (EmitBleedTrailDrip(target, state))
                {
                    state.LastDripPosition = currentPosition;
                    state.LastDripTime = Time.time;
                }
            }

            for (int i = 0; i < bleedingActorsToRemove.Count; i++)
            {
                Character removingTarget = bleedingActorsToRemove[i];
                // A key that has become null cannot be removed directly, so all null keys are
                // swept out instead.
                if (removingTarget != null) bleedingActors.Remove(removingTarget);
                else PruneNullBleedKeys();
                bleedingActorsPruned++;
            }
        }

        private bool ShouldEmitTrailFor(Character target)
        {
            Player localPlayer = Player.m_localPlayer;
            if (localPlayer == null || target == null) return false;
            // Uses the surface-mark render distance, measured from the local player.
            float permittedDistance = SurfaceSplatRenderDistance;
            Vector3 localPosition = localPlayer.transform.position;
            return (target.transform.position - localPosition).sqrMagnitude <= permittedDistance * permittedDistance;
        }

        private bool EmitBleedTrailDrip(Character target, BleedState state)
        {
            if (target == null || visualRoot == null) return false;
            // First probe: 1.4 m above the feet, 4.6 m down. If that finds nothing, a second probe
            // runs from 0.55 m above the centre, 6.4 m down.
            Vector3 origin = target.transform.position + Vector3.up * 1.4f;
            RaycastHit hit;
            if (!TryFindSurface(target.transform, origin, Vector3.down, 4.6f, out hit))
            {
                origin = target.GetCenterPoint() + Vector3.up * 0.55f;
                if (!TryFindSurface(target.transform, origin, Vector3.down, 6.4f, out hit)) return false;
            }
            float scale = trailDripSizeMultiplier == null ? 0.55f : Mathf.Clamp(trailDripSizeMultiplier.Value, 0.15f, 1.25f);
            // Example: random 0.2 * 0.55 * intensity 1.5 = 0.165, inside 0.045..0.34.
            float size = Mathf.Clamp(UnityEngine.Random.Range(0.13f, 0.32f) * scale * Mathf.Clamp(state.Intensity, 0.45f, 1.80f), 0.045f, 0.34f);
            Color trailColor = state.Color;
            trailColor.a = Mathf.Clamp(trailColor.a * UnityEngine.Random.Range(0.62f, 0.9f), 0.34f, 0.92f);
            // A null parent makes the splat hang under visualRoot instead of following the
            // surface.
            CreateSurfaceSplat(hit.point, hit.normal, size, trailColor, null);
            trailDripsSpawned++;
            return true;
        }

        private void PruneNullBleedKeys()
        {
            nullBleedKeysToRemove.Clear();
            // Collects keys first and removes them afterwards, because the dictionary cannot
            // change while it is enumerated.
            foreach (KeyValuePair<Character, BleedState> pair in bleedingActors)
            {
                if (pair.Key == null) nullBleedKeysToRemove.Add(pair.Key);
            }
            for (int i = 0; i < nullBleedKeysToRemove.Count; i++) bleedingActors.Remove(nullBleedKeysToRemove[i]);
        }

        private void HandleBandageInput(bool inputBlocked)
        {
            // Acts on the key press only when no game UI has input focus.
            if (inputBlocked || bandageKey == null || !Input.GetKeyDown(bandageKey.Value)) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (!bleedingActors.ContainsKey(player))
            {
                RememberEvent("BANDAGE none");
                return;
            }
            // When material is required and missing, the bleed continues and the player is told
            // the item count and name needed.
            if (requireBandageMaterial != null && requireBandageMaterial.Value && !TryConsumeBandageMaterial(player))
            {
                bandageAttemptsFailed++;
                TryShowPlayerMessage(player, "Need " + GetBandageCost().ToString() + "x " + GetBandageItemName() + " to bandage.");
                return;
            }
            // Removing the dictionary entry both stops the trail and stops bleed damage.
            bleedingActors.Remove(player);
            bandagesApplied++;
            TryShowPlayerMessage(player, "Bleeding treated.");
            PlayBandageAudio();
            RememberEvent("BANDAGE applied");
        }

        private bool TryConsumeBandageMaterial(Player player)
        {
            if (player == null) return false;
            int cost = GetBandageCost();
            // A cost of 0 bandages for free without touching the inventory.
            if (cost <= 0) return true;
            Inventory inventory = player.GetInventory();
            if (inventory == null) return false;
            string requiredItemName = GetBandageItemName();
            // Counts first and removes only when enough exist, so a failed attempt consumes
            // nothing; the inventory-change callback is found by name through reflection.
            if (inventory.CountItems(requiredItemName, -1, true) < cost) return false;
            inventory.RemoveItem(requiredItemName, cost, -1, true);
            TryInvokeNoArg(player, "OnInventoryChanged");
            return true;
        }

        private int GetBandageCost()
        {
            // Held to 0..20, so a negative value means free bandaging instead of a gain.
            if (bandageItemCost != null) return Mathf.Clamp(bandageItemCost.Value, 0, 20);
            return 1;
        }

        private string GetBandageItemName()
        {
            string configured = bandageItemSharedName == null ? "$item_leatherscraps" : bandageItemSharedName.Value;
            // A blank setting falls back to the leather scraps shared name; the value is trimmed.
            if (!string.IsNullOrWhiteSpace(configured)) return configured.Trim();
            return "$item_leatherscraps";
        }

        private static void TryShowPlayerMessage(Player player, string message)
        {
            if (player == null || string.IsNullOrEmpty(message)) return;
            try
            {
                // Any exception from the message call is swallowed, so bandaging still completes.
                player.Message(MessageHud.MessageType.Center, message, 0, null, false);
            }
            catch (Exception) { /* never fail combat/input because a UI message helper changed */ }
        }

        private void BeginLoadBandageAudioIfNeeded()
        {
            // A missing file sets the attempted flag, so it is not looked for again until
            // DestroyVisualSystem resets the flags.
            if (bandageAudioLoadAttempted || bandageAudioLoadInProgress) return;
            if (enableBandageAudio == null || !enableBandageAudio.Value) return;
            string path = ResolveBandageAudioPath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                bandageAudioLoadAttempted = true;
                Logger.LogWarning("Crimson Blood: bandage audio not found at " + path);
                return;
            }
            bandageAudioLoadInProgress = true;
            loadedBandageAudioPath = path;
            StartCoroutine(LoadBandageAudioCoroutine(path));
        }

        private string ResolveBandageAudioPath()
        {
            return ResolveAudioPath(bandageAudioFile == null ? null : bandageAudioFile.Value, "bandage.mp3");
        }

        private string ResolveAudioPath(string configuredFileName, string defaultFileName)
        {
            string fileName = configuredFileName;
            if (string.IsNullOrWhiteSpace(fileName)) fileName = defaultFileName;
            // Example with defaults: the DLL folder, then assets, then audio, then bandage.mp3; a
            // blank setting uses the default name.
            string root = assetRootFolder == null || string.IsNullOrWhiteSpace(assetRootFolder.Value) ? "assets" : assetRootFolder.Value.Trim();
            return Path.Combine(pluginDirectory ?? string.Empty, root, "audio", fileName.Trim());
        }

        private IEnumerator LoadBandageAudioCoroutine(string path)
        {
            // Attempted is set when the coroutine starts, so a failed load is not retried until
            // DestroyVisualSystem resets the flags.
            bandageAudioLoadAttempted = true;
            yield return LoadAudioClipCoroutine(path, "CrimsonBlood_Bandage", delegate (AudioClip clip) { bandageAudioClip = clip; });
            bandageAudioLoadInProgress = false;
        }

        private void BeginLoadPlayerHitAudioIfNeeded()
        {
            if (playerHitAudioLoadAttempted || playerHitAudioLoadInProgress) return;
            if (enablePlayerHitSounds == null || !enablePlayerHitSounds.Value) return;
            // The in-progress flag prevents a second coroutine while the three clips load.
            playerHitAudioLoadInProgress = true;
            StartCoroutine(LoadPlayerHitAudioCoroutine());
        }

        private IEnumerator LoadPlayerHitAudioCoroutine()
        {
            playerHitAudioLoadAttempted = true;
            // The clips load one after another; a missing or failed file only leaves its own clip
            // null.
            yield return LoadAudioClipCoroutine(ResolveAudioPath(swordHitSoundFile == null ? null : swordHitSoundFile.Value, "sword_hit.mp3"), "CrimsonBlood_SwordHit", delegate (AudioClip clip) { swordHitAudioClip = clip; });
            yield return LoadAudioClipCoroutine(ResolveAudioPath(axeHitSoundFile == null ? null : axeHitSoundFile.Value, "axe_hit.mp3"), "CrimsonBlood_AxeHit", delegate (AudioClip clip) { axeHitAudioClip = clip; });
            yield return LoadAudioClipCoroutine(ResolveAudioPath(arrowHitSoundFile == null ? null : arrowHitSoundFile.Value, "arrow_hit.mp3"), "CrimsonBlood_ArrowHit", delegate (AudioClip clip) { arrowHitAudioClip = clip; });
            playerHitAudioLoadInProgress = false;
        }

        private IEnumerator LoadAudioClipCoroutine(string path, string clipName, Action<AudioClip> assignClip)
        {
            // Failures log a warning and end the coroutine, leaving the callback uncalled and the
            // clip null.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Logger.LogWarning("Crimson Blood: audio file not found at " + path);
                yield break;
            }
            // A file URI lets UnityWebRequest read a local file; AudioType.MPEG decodes it as MP3
            // whatever the extension.
            string uri = new Uri(path).AbsoluteUri;
            // The using block disposes the request after the clip is pulled out or after a
            // failure.
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(uri, AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    Logger.LogWarning("Crimson Blood: failed to load audio " + path + ": " + request.error);
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                if (clip != null)
                {
                    clip.name = clipName;
                    if (assignClip != null) assignClip(clip);
                    Logger.LogInfo("Crimson Blood: loaded audio " + path);
                }
                else Logger.LogWarning("Crimson Blood: audio request succeeded but returned no clip: " + path);
            }
        }

        private void PlayBandageAudio()
        {
            if (enableBandageAudio == null || !enableBandageAudio.Value) return;
            EnsureLocalAudioSource();
            // The first call may only start the load, and the clip stays null until it finishes,
            // so an early bandage can be silent.
            BeginLoadBandageAudioIfNeeded();
            if (localAudioSource == null || bandageAudioClip == null) return;
            localAudioSource.PlayOneShot(bandageAudioClip, Mathf.Clamp01(bandageAudioVolume == null ? 0.9f : bandageAudioVolume.Value));
        }

        private void TryPlayPlayerHitSound(HitData hit)
        {
            if (enablePlayerHitSounds == null || !enablePlayerHitSounds.Value) return;
            PlayerHitSoundKind kind = ResolvePlayerHitSoundKind(hit);
            if (kind == PlayerHitSoundKind.None) return;
            // Played sounds are spaced at least 0.16 s apart in unscaled time; the gap is set only
            // when a clip actually plays.
            if (Time.unscaledTime < nextPlayerHitSoundTime)
            {
                playerHitSoundsSkipped++;
                return;
            }
            EnsureLocalAudioSource();
            BeginLoadPlayerHitAudioIfNeeded();
            AudioClip clip = GetPlayerHitAudioClip(kind);
            if (localAudioSource == null || clip == null)
            {
                playerHitSoundsSkipped++;
                return;
            }
            nextPlayerHitSoundTime = Time.unscaledTime + 0.16f;
            localAudioSource.PlayOneShot(clip, Mathf.Clamp01(playerHitSoundVolume == null ? 0.9f : playerHitSoundVolume.Value));
            playerHitSoundsPlayed++;
        }

        private AudioClip GetPlayerHitAudioClip(PlayerHitSoundKind kind)
        {
            // Each kind maps to its own clip field; None or an unloaded clip returns null.
            switch (kind)
            {
                case PlayerHitSoundKind.Sword: return swordHitAudioClip;
                case PlayerHitSoundKind.Axe: return axeHitAudioClip;
                case PlayerHitSoundKind.Arrow: return arrowHitAudioClip;
                default: return null;
            }
        }

        private PlayerHitSoundKind ResolvePlayerHitSoundKind(HitData hit)
        {
            // The hit's skill is checked first, then source names from the hit fields and the
            // attacker's weapon and ammo. Checks stop at the first match, so a name containing
            // both "sword" and "axe" counts as Sword.
            if (hit == null) return PlayerHitSoundKind.None;
            string skillName = TryGetHitSkillName(hit);
            if (NameContains(skillName, "sword")) return PlayerHitSoundKind.Sword;
            if (NameContains(skillName, "axe")) return PlayerHitSoundKind.Axe;
            if (NameContains(skillName, "bow") || NameContains(skillName, "crossbow")) return PlayerHitSoundKind.Arrow;
            string sourceName = ResolveHitSourceName(hit);
            if (NameContains(sourceName, "sword")) return PlayerHitSoundKind.Sword;
            if (NameContains(sourceName, "axe")) return PlayerHitSoundKind.Axe;
            if (NameContains(sourceName, "arrow") || NameContains(sourceName, "bow") || NameContains(sourceName, "bolt")) return PlayerHitSoundKind.Arrow;
            return PlayerHitSoundKind.None;
        }

        private static string TryGetHitSkillName(HitData hit)
        {
            if (hit == null) return string.Empty;
            try
            {
                // Reads m_skill through reflection and uses its ToString text; a missing field or
                // an exception returns an empty string.
                FieldInfo skillField = typeof(HitData).GetField("m_skill", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object skill = skillField != null ? skillField.GetValue(hit) : null;
                return skill == null ? string.Empty : skill.ToString();
            }
            catch (Exception) { return string.Empty; }
        }

        private static string ResolveHitSourceName(HitData hit)
        {
            string sourceName = string.Empty;
            if (hit == null) return sourceName;
            try
            {
                // Scans every instance field whose lowercase name contains item, weapon, ammo or
                // projectile, and adds any names found on its value.
                FieldInfo[] fields = typeof(HitData).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo field = fields[i];
                    string fieldName = field.Name.ToLowerInvariant();
                    if (!(fieldName.Contains("item") || fieldName.Contains("weapon") || fieldName.Contains("ammo") || fieldName.Contains("projectile"))) continue;
                    AppendPossibleSourceName(field.GetValue(hit), ref sourceName);
                }
            }
            catch (Exception) { }
            // The attacker's current weapon and ammo are added through parameterless methods found
            // by name.
            Character attacker = TryGetHitAttacker(hit);
            if (attacker != null)
            {
                AppendPossibleSourceName(TryInvokeNoArg(attacker, "GetCurrentWeapon"), ref sourceName);
                AppendPossibleSourceName(TryInvokeNoArg(attacker, "GetAmmoItem"), ref sourceName);
            }
            return sourceName;
        }

        private static Character TryGetHitAttacker(HitData hit)
        {
            if (hit == null) return null;
            try
            {
                // GetAttacker is found by reflection; if it is missing, throws, or returns a
                // non-Character, the result is null.
                MethodInfo method = typeof(HitData).GetMethod("GetAttacker", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return method == null ? null : method.Invoke(hit, null) as Character;
            }
            catch (Exception) { return null; }
        }

        private static object TryInvokeNoArg(object instance, string methodName)
        {
            if (instance == null || string.IsNullOrEmpty(methodName)) return null;
            try
            {
                // Only a parameterless instance method matches; any exception from lookup or call
                // returns null.
                MethodInfo method = instance.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                return method == null ? null : method.Invoke(instance, null);
            }
            catch (Exception) { return null; }
        }

        private static void AppendPossibleSourceName(object value, ref string sourceName)
        {
            if (value == null) return;
            // Collects every usable name: a string value itself, a Unity object's and its
            // GameObject's names, m_name or name fields, and the same fields on an m_shared
            // member.
            string text = value as string;
            if (!string.IsNullOrWhiteSpace(text)) { AppendSourceName(text, ref sourceName); return; }
            UnityEngine.Object unityObject = value as UnityEngine.Object;
            if (unityObject != null)
            {
                AppendSourceName(unityObject.name, ref sourceName);
                Component component = unityObject as Component;
                if (component != null && component.gameObject != null) AppendSourceName(component.gameObject.name, ref sourceName);
            }
            Type type = value.GetType();
            AppendStringField(value, type, "m_name", ref sourceName);
            AppendStringField(value, type, "name", ref sourceName);
            try
            {
                FieldInfo sharedField = type.GetField("m_shared", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                object shared = sharedField != null ? sharedField.GetValue(value) : null;
                if (shared != null)
                {
                    Type sharedType = shared.GetType();
                    AppendStringField(shared, sharedType, "m_name", ref sourceName);
                    AppendStringField(shared, sharedType, "name", ref sourceName);
                }
            }
            catch (Exception) { }
        }

        private static void AppendStringField(object instance, Type type, string fieldName, ref string sourceName)
        {
            // A missing field or a non-string value adds nothing; exceptions are swallowed.
            if (instance == null || type == null || string.IsNullOrEmpty(fieldName)) return;
            try
            {
                FieldInfo field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                AppendSourceName(field != null ? field.GetValue(instance) as string : null, ref sourceName);
            }
            catch (Exception) { }
        }

        private static void AppendSourceName(string value, ref string sourceName)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            // Names are joined with spaces into one text for NameContains to search.
            if (sourceName.Length > 0) sourceName += " ";
            sourceName += value;
        }

        private static bool NameContains(string value, string token)
        {
            // Case-insensitive substring test; an empty value or token is a non-match.
            return !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(token) && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void SpawnAnimatedBursts(Transform owner, Vector3 source, Vector3 sprayDirection, int burstCount, float severity, DamageCategory category, Color color, bool heavyImpact)
        {
            if (burstCount <= 0) return;
            // Pack splashes come first; the pooled quad bursts run only when the pack is inactive
            // or placed none.
            if (packFx != null && packFx.SplashesActive)
            {
                int frames = heavyImpact ? 2 : 1;
                float size = Mathf.Lerp(0.35f, 0.9f, severity);
                if (category == DamageCategory.Pierce) size *= 0.82f;
                else if (category == DamageCategory.Blunt) size *= Mathf.Clamp(bluntBurstSizeMultiplier.Value, 1f, 2.5f);
                int placed = packFx.PlaySplashes(source, sprayDirection, frames, size, color);
                burstsSpawned += placed;
                if (placed > 0) return;
            }
            if (burstPool.Count == 0) return;
            // The across axis is horizontal, perpendicular to the spray; straight-up sprays use
            // world right.
            Vector3 across = Vector3.Cross(Vector3.up, sprayDirection);
            if (across.sqrMagnitude < MinimumDirectionMagnitude) across = Vector3.right;
            across.Normalize();
            // Base size grows from 0.52 to 1.20 with severity; each burst varies from -15% to +18%
            // and gets its own lifetime and velocity.
            float baseSize = Mathf.Lerp(0.52f, 1.20f, severity);
            for (int i = 0; i < burstCount; i++)
            {
                float widthJitter = UnityEngine.Random.Range(-0.20f, 0.20f);
                float upJitter = UnityEngine.Random.Range(-0.06f, 0.16f);
                Vector3 jitteredDirection = (sprayDirection + across * widthJitter + Vector3.up * upJitter).normalized;
                float size = baseSize * UnityEngine.Random.Range(0.85f, 1.18f);
                float lifetime = Mathf.Max(0.06f, burstLifetime.Value) * UnityEngine.Random.Range(0.90f, 1.12f);
                Vector3 velocity = jitteredDirection * UnityEngine.Random.Range(0.45f, 1.35f) + Vector3.up * UnityEngine.Random.Range(0.05f, 0.45f);
                // Pierce bursts are smaller and faster; blunt bursts take the configured size and
                // lifetime multipliers and 10% more speed.
                if (category == DamageCategory.Pierce) { size *= 0.82f; velocity *= 1.30f; }
                else if (category == DamageCategory.Blunt)
                {
                    float burstMultiplier = Mathf.Clamp(bluntBurstSizeMultiplier.Value, 1f, 2.5f);
                    size *= burstMultiplier;
                    lifetime *= Mathf.Clamp(bluntLifetimeMultiplier.Value, 1f, 2.5f);
                    velocity *= 1.10f;
                }
                GetBurst().Activate(owner, source + jitteredDirection * 0.02f, velocity, size, lifetime, color, burstTextures, UnityEngine.Random.Range(0f, 360f));
                burstsSpawned++;
            }
        }

        private void SpawnPressureStreaks(Transform owner, Vector3 source, Vector3 sprayDirection, int streakCount, float severity, DamageCategory category, Color color)
        {
            // Nothing is spawned when the count is zero or the pool is empty.
            if (streakCount <= 0 || streakPool.Count == 0) return;
            Vector3 across = Vector3.Cross(Vector3.up, sprayDirection);
            if (across.sqrMagnitude < MinimumDirectionMagnitude) across = Vector3.right;
            across.Normalize();
            // Speed grows from 5.5 to 12 m/s with severity, plus an upward kick of 0.75 to 2.25.
            float speed = Mathf.Lerp(5.5f, 12.0f, severity);
            float verticalGravity = Mathf.Lerp(0.75f, 2.25f, severity);
            for (int i = 0; i < streakCount; i++)
            {
                // Blunt streaks fan out wider (±0.78 across) than other categories (±0.44).
                float widthJitter = UnityEngine.Random.Range(category == DamageCategory.Blunt ? -0.78f : -0.44f, category == DamageCategory.Blunt ? 0.78f : 0.44f);
                float upJitter = UnityEngine.Random.Range(-0.06f, 0.30f);
                Vector3 direction = (sprayDirection + across * widthJitter + Vector3.up * upJitter).normalized;
                float streakSpeed = speed * UnityEngine.Random.Range(0.84f, 1.24f);
                float thickness = Mathf.Lerp(0.028f, 0.078f, severity) * UnityEngine.Random.Range(0.85f, 1.18f);
                float lifetime = Mathf.Max(0.06f, streakLifetime.Value) * UnityEngine.Random.Range(0.88f, 1.15f);
                Vector3 velocity = direction * streakSpeed + Vector3.up * verticalGravity;
                // Per-category changes: pierce faster and thinner, blunt thicker and longer-lived,
                // bites get random sideways velocity.
                if (category == DamageCategory.Pierce) { velocity *= 1.16f; thickness *= 0.84f; }
                else if (category == DamageCategory.Blunt)
                {
                    velocity *= 1.05f;
                    thickness *= 1.65f;
                    lifetime *= Mathf.Clamp(bluntLifetimeMultiplier.Value, 1f, 2.5f);
                }
                else if (category == DamageCategory.BiteOrMonsterHit) velocity += across * UnityEngine.Random.Range(-1.0f, 1.0f);
                GetStreak().Activate(owner, source, velocity, thickness, lifetime, color, GetRandomTrailTexture(), UnityEngine.Random.Range(0f, 360f));
                streaksSpawned++;
            }
        }

        private void SpawnBallisticDroplets(Transform owner, Vector3 source, Vector3 sprayDirection, int dropletCount, float severity, DamageCategory category, Color color, bool heavyImpact, bool groundedLethal)
        {
            Vector3 across = Vector3.Cross(Vector3.up, sprayDirection);
            if (across.sqrMagnitude < MinimumDirectionMagnitude) across = Vector3.right;
            across.Normalize();
            // Central speed grows from 3.0 to 9.8 m/s with severity. A grounded lethal finish
            // lowers speed to 68% and upward kick to 0.15, and later caps upward velocity at 0.32
            // and lifetime at 0.62 s, so blood falls close to the body.
            float centralSpeed = Mathf.Lerp(3.0f, 9.8f, severity);
            float verticalGravity = heavyImpact ? 1.65f : 1.05f;
            if (groundedLethal)
            {
                centralSpeed *= 0.68f;
                verticalGravity = 0.15f;
            }
            for (int i = 0; i < dropletCount; i++)
            {
                // Blunt droplets spread wider (±1.55, halved when applied) than the others
                // (±1.10).
                float widthJitter = UnityEngine.Random.Range(category == DamageCategory.Blunt ? -1.55f : -1.10f, category == DamageCategory.Blunt ? 1.55f : 1.10f);
                float upJitter = UnityEngine.Random.Range(-0.12f, 0.70f);
                Vector3 randomSpread = UnityEngine.Random.insideUnitSphere * 0.13f;
                // Random spread never points downward and its vertical part is damped to 35%.
                randomSpread.y = Mathf.Abs(randomSpread.y) * 0.35f;
                Vector3 direction = (sprayDirection + across * widthJitter * 0.5f + Vector3.up * upJitter + randomSpread).normalized;
                float speed = centralSpeed * UnityEngine.Random.Range(0.6f, 1.30f);
                Vector3 velocity = direction * speed + Vector3.up * (verticalGravity * UnityEngine.Random.Range(0.28f, 1.25f));
                if (groundedLethal)
                {
                    velocity.y = Mathf.Min(velocity.y, 0.32f);
                }
                if (category == DamageCategory.Pierce) velocity *= 1.15f;
                else if (category == DamageCategory.Blunt) velocity *= 1.10f;
                else if (category == DamageCategory.Fire || category == DamageCategory.Poison) velocity *= 0.72f;
                // Example at severity 0.5: Lerp(0.03, 0.105, 0.5) = 0.0675, times random
                // 0.70..1.30 and 1.12, gives roughly 0.053 to 0.098.
                float dropletScale = Mathf.Lerp(0.03f, 0.105f, severity) * UnityEngine.Random.Range(0.70f, 1.30f) * 1.12f;
                float lifetime = Mathf.Max(0.22f, dropletLifetime.Value) * UnityEngine.Random.Range(0.74f, 1.18f) * 1.10f;
                if (groundedLethal) lifetime = Mathf.Min(lifetime, 0.62f);
                // landingScale is handed to the droplet and comes back through the landing
                // callbacks, where it sets the splat size.
                float landingScale = Mathf.Lerp(0.75f, heavyImpact ? 1.55f : 1.18f, severity) * UnityEngine.Random.Range(0.82f, 1.20f);
                if (category == DamageCategory.Blunt && heavyImpact)
                {
                    float burstMultiplier = Mathf.Clamp(bluntBurstSizeMultiplier.Value, 1f, 2.5f);
                    float splatMultiplier = Mathf.Clamp(bluntSplatSizeMultiplier.Value, 1f, 2.5f);
                    dropletScale *= Mathf.Lerp(1.05f, burstMultiplier, 0.52f);
                    lifetime *= Mathf.Clamp(bluntLifetimeMultiplier.Value, 1f, 2.5f);
                    landingScale *= splatMultiplier;
                }
                GetDroplet().Activate(owner, source, velocity, dropletScale, lifetime, landingScale, color, GetRandomDropletTexture(), UnityEngine.Random.Range(0f, 360f));
                dropletsSpawned++;
            }
        }

        private void TryCreateImmediateImpactSplat(Transform owner, Vector3 sourcePosition, float size, Color color, Vector3 preferredWallDirection)
        {
            // Keep fresh ground marks small; a nearby wall or steep surface may receive one mark as well.
            float maxImmediateSize = maxImmediateSplatSize == null ? 0.45f : Mathf.Clamp(maxImmediateSplatSize.Value, 0.10f, 0.80f);
            // Size is capped first (default 0.45). One ground mark is placed from a ray starting
            // 1.15 m above the source and reaching 3.2 m down, accepting only floor-like normals.
            size = Mathf.Min(size, maxImmediateSize);
            Vector3 origin = sourcePosition + Vector3.up * 1.15f;
            RaycastHit hit;
            if (TryFindSurface(owner, origin, Vector3.down, 3.2f, out hit) && hit.normal.y >= 0.55f)
            {
                CreateSurfaceSplat(hit.point, hit.normal, size, color, null);
            }
            // Without wall marks only the ground probe runs.
            if (!AllowWallMarks) return;

            float wallProbeDistance = immediateWallProbeDistance == null ? 1.35f : Mathf.Clamp(immediateWallProbeDistance.Value, 0.25f, 3.0f);
            // Probes follow the spray flattened to horizontal; a vertical or zero spray uses the
            // owner's forward.
            Vector3 horizontalDirection = preferredWallDirection;
            horizontalDirection.y = 0f;
            if (horizontalDirection.sqrMagnitude < MinimumDirectionMagnitude)
            {
                horizontalDirection = owner != null ? owner.forward : Vector3.forward;
                horizontalDirection.y = 0f;
            }
            horizontalDirection.Normalize();
            Vector3 across = Vector3.Cross(Vector3.up, horizontalDirection).normalized;
            // Four probes: straight ahead, two about 21 degrees to either side, and straight back.
            Vector3[] wallProbes = new Vector3[]
            {
                horizontalDirection,
                (horizontalDirection + across * 0.38f).normalized,
                (horizontalDirection - across * 0.38f).normalized,
                -horizontalDirection
            };
            Vector3 probeOrigin = sourcePosition + Vector3.up * 0.06f;
            for (int i = 0; i < wallProbes.Length; i++)
            {
                RaycastHit wallHit;
                if (!TryFindSurface(owner, probeOrigin, wallProbes[i], wallProbeDistance, out wallHit)) continue;
                // A probe hit counts as a wall only when its normal.y is 0.54 or less, and not on
                // a character; the first such hit gets one mark at 82% size and the loop ends.
                if (wallHit.normal.y > 0.54f) continue;
                if (IsCharacterSurface(wallHit.collider)) continue;
                CreateSurfaceSplat(wallHit.point, wallHit.normal, size * 0.82f, color, null);
                break;
            }
        }

        internal void LandDropletOnSurface(Transform owner, Vector3 point, Vector3 normal, Transform parent, float dropletScale, float landingScale, Color color)
        {
            surfaceLandingEvents++;
            // Example: scale 0.08 * 4.2 * landingScale 1.2 = 0.403, inside 0.07..0.64;
            // CreateSurfaceSplat then clamps again to 0.58.
            float landingSize = Mathf.Clamp(dropletScale * 4.2f * landingScale, 0.07f, 0.64f);
            CreateSurfaceSplat(point, normal, landingSize, color, parent);
        }

        internal void LandDropletFallback(Transform owner, Vector3 position, float dropletScale, float landingScale, Color color)
        {
            fallbackLandingEvents++;
            // With the setting off, an airborne expiry is only counted; when it is on, the droplet
            // position goes through the normal ground-and-wall probes.
            if (!CreateFallbackSplatsWhenAirborne)
            {
                RecordAirborneFallbackDiscarded();
                return;
            }
            TryCreateImmediateImpactSplat(owner, position, Mathf.Clamp(dropletScale * 3.5f * landingScale, 0.07f, 0.46f), color, Vector3.zero);
        }

        private void CreateSurfaceSplat(Vector3 worldPosition, Vector3 normal, float size, Color color, Transform surfaceParent)
        {
            if (visualRoot == null) return;
            // The normal rule is enforced here too, so every surface splat path obeys the
            // wall-mark setting.
            if (!IsValidBloodSurfaceNormal(normal)) return;
            size = Mathf.Clamp(size, 0.04f, 0.58f);
            CrimsonBloodSplat splat = GetSplat();
            if (splat == null) return;
            Material decal = packFx != null ? packFx.PickSurfaceDecal() : null;
            // A pack decal adjusts the tint for its material; without one, the pooled texture is
            // used.
            if (decal != null) color = packFx.DecalTint(decal, color);
            float lifetime = SurfaceSplatLifetimeInGameDays;
            // A fixed real-second lifetime for when the world clock can't be read; aging itself stays in-game driven.
            float fallbackLifetimeSeconds = Mathf.Max(8f, lifetime * DefaultValheimRealSecondsPerDay);
            // Example: 2 days times the current day length of 1800 s gives 3600 world seconds;
            // fallbackLifetimeSeconds uses the fixed 1800 constant and never goes below 8 s.
            double lifetimeWorldSeconds = lifetime * WorldSecondsPerDay;
            double worldNow;
            if (!TryGetWorldTimeSeconds(out worldNow))
            {
                // No stable in-session clock: the mark would age unreliably, so it
                // lives its full real-second lifetime instead.
                worldNow = -1d;
                // -1 and 0 are what the splat receives when no world clock could be read.
                lifetimeWorldSeconds = 0d;
            }
            splat.Activate(visualRoot, worldPosition, normal, size, fallbackLifetimeSeconds, worldNow, lifetimeWorldSeconds,
                color, GetRandomSplatTexture(), UnityEngine.Random.Range(0f, 360f), decal);
            splatsSpawned++;
        }

        private bool TryFindSurface(Transform owner, Vector3 origin, Vector3 direction, float distance, out RaycastHit bestHit)
        {
            bestHit = new RaycastHit();
            // All layers are queried and triggers ignored. Results are unordered, so the loop
            // picks the nearest hit that passes every filter.
            int count = Physics.RaycastNonAlloc(origin, direction, immediateSurfaceHits, distance, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            bool found = false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = immediateSurfaceHits[i].collider;
                if (collider == null) continue;
                // Hits on the owner, the local player, rejected surfaces or disallowed normals are
                // skipped, so blood never lands on the bodies involved.
                if (owner != null && collider.transform.IsChildOf(owner)) continue;
                if (Player.m_localPlayer != null && collider.transform.IsChildOf(Player.m_localPlayer.transform)) continue;
                if (IsRejectedBloodSurface(collider)) continue;
                if (!IsValidBloodSurfaceNormal(immediateSurfaceHits[i].normal)) continue;
                if (immediateSurfaceHits[i].distance >= bestDistance) continue;
                bestDistance = immediateSurfaceHits[i].distance;
                bestHit = immediateSurfaceHits[i];
                found = true;
            }
            return found;
        }

        private CrimsonBloodBurst GetBurst()
        {
            // Pool getters share one pattern: drop destroyed entries, recreate one if empty,
            // return the first inactive entry, and otherwise deactivate and reuse the oldest by
            // ActivatedAt.
            RemoveDestroyedPoolEntries(burstPool);
            if (burstPool.Count == 0) CreateBurstPoolObject(0);
            for (int i = 0; i < burstPool.Count; i++)
            {
                CrimsonBloodBurst burst = burstPool[i];
                if (burst != null && !burst.gameObject.activeSelf) return burst;
            }
            CrimsonBloodBurst oldest = burstPool[0];
            for (int i = 1; i < burstPool.Count; i++)
                if (burstPool[i] != null && burstPool[i].ActivatedAt < oldest.ActivatedAt) oldest = burstPool[i];
            recycledBursts++;
            oldest.Deactivate();
            return oldest;
        }

        private CrimsonBloodStreak GetStreak()
        {
            RemoveDestroyedPoolEntries(streakPool);
            if (streakPool.Count == 0) CreateStreakPoolObject(0);
            for (int i = 0; i < streakPool.Count; i++)
            {
                CrimsonBloodStreak streak = streakPool[i];
                if (streak != null && !streak.gameObject.activeSelf) return streak;
            }
            CrimsonBloodStreak oldest = streakPool[0];
            for (int i = 1; i < streakPool.Count; i++)
                if (streakPool[i] != null && streakPool[i].ActivatedAt < oldest.ActivatedAt) oldest = streakPool[i];
            recycledStreaks++;
            oldest.Deactivate();
            return oldest;
        }

        private CrimsonBloodDroplet GetDroplet()
        {
            RemoveDestroyedPoolEntries(dropletPool);
            if (dropletPool.Count == 0) CreateDropletPoolObject(0);
            for (int i = 0; i < dropletPool.Count; i++)
            {
                CrimsonBloodDroplet droplet = dropletPool[i];
                if (droplet != null && !droplet.gameObject.activeSelf) return droplet;
            }
            CrimsonBloodDroplet oldest = dropletPool[0];
            for (int i = 1; i < dropletPool.Count; i++)
                if (dropletPool[i] != null && dropletPool[i].ActivatedAt < oldest.ActivatedAt) oldest = dropletPool[i];
            recycledDroplets++;
            oldest.Deactivate();
            return oldest;
        }

        private CrimsonBloodSplat GetSplat()
        {
            RemoveDestroyedPoolEntries(splatPool);
            if (splatPool.Count == 0) CreateSplatPoolObject(0);
            for (int i = 0; i < splatPool.Count; i++)
            {
                CrimsonBloodSplat splat = splatPool[i];
                if (splat != null && !splat.gameObject.activeSelf) return splat;
            }
            // Splats can grow past the prewarmed count up to the persistent cap (default 480,
            // ceiling 512) before the oldest mark is reused; 360 is assumed when the entry is
            // missing.
            int permittedPersistentSplats = maximumPersistentSurfaceSplats == null ? 360 : Mathf.Clamp(maximumPersistentSurfaceSplats.Value, MinimumPoolSize, MaximumPersistentSplatPoolSize);
            if (splatPool.Count < permittedPersistentSplats)
            {
                CreateSplatPoolObject(splatPool.Count);
                return splatPool[splatPool.Count - 1];
            }
            CrimsonBloodSplat oldest = splatPool[0];
            for (int i = 1; i < splatPool.Count; i++)
                if (splatPool[i] != null && splatPool[i].ActivatedAt < oldest.ActivatedAt) oldest = splatPool[i];
            recycledSplats++;
            oldest.Deactivate();
            return oldest;
        }

        private CrimsonBloodBodyMark GetBodyMark()
        {
            RemoveDestroyedPoolEntries(bodyMarkPool);
            if (bodyMarkPool.Count == 0) CreateBodyMarkPoolObject(0);
            for (int i = 0; i < bodyMarkPool.Count; i++)
            {
                CrimsonBloodBodyMark mark = bodyMarkPool[i];
                if (mark != null && !mark.gameObject.activeSelf) return mark;
            }
            // Body marks grow to 160 objects before the oldest is reused, more than PrewarmPools'
            // 96 cap.
            if (bodyMarkPool.Count < 160)
            {
                CreateBodyMarkPoolObject(bodyMarkPool.Count);
                return bodyMarkPool[bodyMarkPool.Count - 1];
            }
            CrimsonBloodBodyMark oldest = bodyMarkPool[0];
            for (int i = 1; i < bodyMarkPool.Count; i++)
                if (bodyMarkPool[i] != null && bodyMarkPool[i].ActivatedAt < oldest.ActivatedAt) oldest = bodyMarkPool[i];
            oldest.Deactivate();
            return oldest;
        }

        private void RemoveDestroyedPoolEntries<T>(List<T> pool) where T : MonoBehaviour
        {
            // Unity's overloaded == is true for destroyed components, so entries destroyed outside
            // the pool are found and removed, walking backwards so RemoveAt skips nothing.
            for (int i = pool.Count - 1; i >= 0; i--)
            {
                if (pool[i] == null)
                {
                    pool.RemoveAt(i);
                    destroyedPoolEntriesRecovered++;
                }
            }
        }

        private Texture2D GetRandomDropletTexture()
        {
            if (dropletTextures.Count == 0) return fallbackDropletTexture;
            // Unity's integer Random.Range excludes its upper bound, so every index is valid.
            return dropletTextures[UnityEngine.Random.Range(0, dropletTextures.Count)];
        }

        private Texture2D GetRandomSplatTexture()
        {
            if (splatTextures.Count == 0) return fallbackSplatTexture;
            return splatTextures[UnityEngine.Random.Range(0, splatTextures.Count)];
        }

        private Texture2D GetRandomTrailTexture()
        {
            if (trailTextures.Count == 0) return fallbackTrailTexture;
            return trailTextures[UnityEngine.Random.Range(0, trailTextures.Count)];
        }

        private DamageCategory ResolveDamageCategory(HitData hit)
        {
            if (hit == null) return DamageCategory.Unknown;
            // Fall hits are categorised before any damage type is looked at.
            if (hit.m_hitType == HitData.HitType.Fall) return DamageCategory.Fall;
            HitData.DamageTypes damage = hit.m_damage;
            float fire = Mathf.Max(0f, damage.m_fire);
            float poison = Mathf.Max(0f, damage.m_poison);
            float slash = Mathf.Max(0f, damage.m_slash);
            float pierce = Mathf.Max(0f, damage.m_pierce);
            float chop = Mathf.Max(0f, damage.m_chop);
            float blunt = Mathf.Max(0f, damage.m_blunt);
            // Picks the largest damage type with ties going to the earlier check: fire, then
            // poison, pierce, slash, chop, blunt. Example: slash 10 and pierce 10 gives Pierce.
            if (fire > 0.001f && fire >= poison && fire >= slash && fire >= pierce && fire >= chop && fire >= blunt) return DamageCategory.Fire;
            if (poison > 0.001f && poison >= slash && poison >= pierce && poison >= chop && poison >= blunt) return DamageCategory.Poison;
            if (pierce > 0.001f && pierce >= slash && pierce >= chop && pierce >= blunt) return DamageCategory.Pierce;
            if (slash > 0.001f && slash >= chop && slash >= blunt) return DamageCategory.Slash;
            if (chop > 0.001f && chop >= blunt) return DamageCategory.Chop;
            // Blunt damage from an EnemyHit is treated as a bite or monster hit; a hit with no
            // type above 0.001 is Unknown.
            if (blunt > 0.001f) return hit.m_hitType == HitData.HitType.EnemyHit ? DamageCategory.BiteOrMonsterHit : DamageCategory.Blunt;
            return DamageCategory.Unknown;
        }

        private static Vector3 ResolveImpactPoint(Character target, HitData hit)
        {
            Vector3 point = hit != null ? hit.m_point : Vector3.zero;
            Vector3 targetCenter = target.GetCenterPoint();
            // A point at the world origin, or any NaN or infinity, is replaced by the character
            // centre.
            if (point.sqrMagnitude < MinimumDirectionMagnitude || !IsFiniteVector(point)) point = targetCenter;
            return point;
        }

        private static bool IsFiniteVector(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z)
                && !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }

        private static Vector3 ResolveOutwardSprayDirection(Character target, HitData hit, Vector3 impactPoint)
        {
            // Blends 78% of the hit direction with 32% of the outward direction from the centre
            // (vertical part halved) and a small upward lift. The outward part is flipped if it
            // opposes the hit.
            Vector3 damageDirection = hit != null ? hit.m_dir : Vector3.zero;
            if (damageDirection.sqrMagnitude < MinimumDirectionMagnitude) damageDirection = target.transform.forward;
            damageDirection = damageDirection.normalized;
            Vector3 targetCenter = target.GetCenterPoint();
            Vector3 outward = impactPoint - targetCenter;
            outward.y *= 0.55f;
            if (outward.sqrMagnitude < MinimumDirectionMagnitude) outward = damageDirection;
            else
            {
                outward.Normalize();
                if (Vector3.Dot(outward, damageDirection) < 0f) outward = -outward;
            }
            // Example: hit direction (0,0,1) and the same outward gives (0, 0.06, 1.10), which
            // normalises to about (0, 0.054, 0.998).
            Vector3 spray = damageDirection * 0.78f + outward * 0.32f + Vector3.up * 0.06f;
            if (spray.sqrMagnitude < MinimumDirectionMagnitude) spray = damageDirection;
            // The vertical part is held between -0.12 and 0.42 before normalising, so sprays never
            // go steeply up or down.
            spray.y = Mathf.Clamp(spray.y, -0.12f, 0.42f);
            return spray.normalized;
        }

        private static string GetTargetName(Character target)
        {
            if (target == null) return "unknown";
            try
            {
                // Returns the GameObject name without the clone suffix; an exception or empty name
                // falls back to the component's type name.
                string goName = target.gameObject != null ? target.gameObject.name : string.Empty;
                if (!string.IsNullOrEmpty(goName)) return goName.Replace("(Clone)", string.Empty).Trim();
            }
            catch(Exception) { }
            return target.GetType().Name;
        }

        private static Color ResolveBloodColor(Character target, DamageCategory category)
        {
            // Names containing skeleton or ghost bleed black; all other names bleed red.
            string name = GetTargetName(target).ToLowerInvariant();
            if (name.Contains("skeleton") || name.Contains("ghost")) return BlackBloodColor;
            // Every other impact, poison included, gets red blood.
            return RedBloodColor;
        }

        private void RememberEvent(string eventText)
        {
            // Also sets lastEvent; the queue holds at most 20 lines.
            lastEvent = eventText;
            while (recentEvents.Count >= 20) recentEvents.Dequeue();
            recentEvents.Enqueue(eventText);
        }

        private void TrimExpiredCooldowns()
        {
            // Body-mark targets are pruned on the same 20-second schedule as cooldowns.
            PruneDestroyedBodyMarkTargets();
            if (nextAllowedImpactTime.Count == 0) return;
            List<int> expired = null;
            // Expired keys are gathered into a list allocated only if needed, then removed after
            // the loop.
            foreach (KeyValuePair<int, float> pair in nextAllowedImpactTime)
            {
                if (pair.Value >= Time.time) continue;
                if (expired == null) expired = new List<int>();
                expired.Add(pair.Key);
            }
            if (expired == null) return;
            for (int i = 0; i < expired.Count; i++) nextAllowedImpactTime.Remove(expired[i]);
        }

        private void PruneDestroyedBodyMarkTargets()
        {
            if (bodyMarksByTarget.Count == 0) return;
            List<Character> destroyedTargets = null;
            foreach (KeyValuePair<Character, List<CrimsonBloodBodyMark>> pair in bodyMarksByTarget)
            {
                // Keys for destroyed characters are gathered and removed after the loop, so live
                // marks stay tracked.
                if (pair.Key != null) continue;
                if (destroyedTargets == null) destroyedTargets = new List<Character>();
                destroyedTargets.Add(pair.Key);
            }
            if (destroyedTargets == null) return;
            for (int i = 0; i < destroyedTargets.Count; i++) bodyMarksByTarget.Remove(destroyedTargets[i]);
        }

        private void ClearLoadedAssetLists()
        {
            burstTextures.Clear();
            dropletTextures.Clear();
            splatTextures.Clear();
            trailTextures.Clear();
        }

        private void DestroyVisualSystem()
        {
            // The pack is disposed before the root is destroyed, so its own objects are cleaned up
            // first.
            if (packFx != null)
            {
                packFx.Dispose();
                packFx = null;
            }
            if (visualRoot != null)
            {
                Destroy(visualRoot.gameObject);
                visualRoot = null;
            }
            // Owned materials and textures are destroyed explicitly, because HideAndDontSave
            // objects are not cleaned up by scene unloads.
            for (int i = 0; i < ownedMaterials.Count; i++) if (ownedMaterials[i] != null) Destroy(ownedMaterials[i]);
            for (int i = 0; i < ownedTextures.Count; i++) if (ownedTextures[i] != null) Destroy(ownedTextures[i]);
            ownedMaterials.Clear();
            ownedTextures.Clear();
            if (skinBakeMesh != null) { Destroy(skinBakeMesh); skinBakeMesh = null; }
            skinRenderer = null;
            unbakeableSkinMeshes.Clear();
            burstPool.Clear();
            streakPool.Clear();
            dropletPool.Clear();
            splatPool.Clear();
            bodyMarkPool.Clear();
            bleedingActors.Clear();
            bleedingActorsToRemove.Clear();
            bodyMarksByTarget.Clear();
            ClearLoadedAssetLists();
            quadMaterial = null;
            fallbackDropletTexture = null;
            fallbackBurstTexture = null;
            fallbackSplatTexture = null;
            fallbackTrailTexture = null;
            // Clips are destroyed and load flags reset, so the next EnsureVisualSystem reloads the
            // audio.
            if (bandageAudioClip != null) { Destroy(bandageAudioClip); bandageAudioClip = null; }
            if (swordHitAudioClip != null) { Destroy(swordHitAudioClip); swordHitAudioClip = null; }
            if (axeHitAudioClip != null) { Destroy(axeHitAudioClip); axeHitAudioClip = null; }
            if (arrowHitAudioClip != null) { Destroy(arrowHitAudioClip); arrowHitAudioClip = null; }
            bandageAudioLoadAttempted = false;
            bandageAudioLoadInProgress = false;
            playerHitAudioLoadAttempted = false;
            playerHitAudioLoadInProgress = false;
            loadedBandageAudioPath = null;
        }

        private void WriteDiagnostics()
        {
            // Writes one snapshot of counters, settings, pool sizes and the recent-event queues to
            // the BepInEx log.
            Logger.LogInfo("Crimson Blood " + PluginVersion + " Safe Vanilla Mute / Falling Blood status:");
            Logger.LogInfo("  Enabled=" + enabledConfig.Value + " | Local-only visuals | YoureInjuredLoaded=" + IsYoureInjuredLoaded());
            Logger.LogInfo("  AssetLoad=" + assetLoadSummary);
            Logger.LogInfo("  Shaders: proceduralQuad=" + (quadMaterial != null && quadMaterial.shader != null ? quadMaterial.shader.name : "none")
                + " | pack=" + (packFx != null ? packFx.ShaderName : "n/a"));
            Logger.LogInfo("  BloodPack: " + (packFx != null ? packFx.Diagnostics() : "not initialised (no world joined yet) | bundle=" + BloodFxBundle.Status));
            Logger.LogInfo("  ScreenBloodCanvas: " + CrimsonPackFx.HudCanvasDiagnostics());
            Logger.LogInfo("  Dismemberment: loaded=" + DismembermentBridge.IsLoaded() + " | bridge=" + DismembermentBridge.Status
                + " | deferWoundMarks=" + PackConfig.DeferToDismemberment + " | marksDeferred=" + bodyMarksDeferredToDismemberment);
            Logger.LogInfo("  TheDeadRemain: loaded=" + DeadRemainBridge.IsLoaded() + " | bridge=" + DeadRemainBridge.Status);
            Logger.LogInfo("  PlayerBleed: minimumLossToStart=" + (playerBleedMinimumHealthLoss == null ? 15f : playerBleedMinimumHealthLoss.Value).ToString("0.##")
                + " | startsRefused=" + playerBleedStartsRefused + " | ticks=" + playerBleedDamageTicks
                + " | tickHitsIgnored=" + bleedTickHitsIgnored + " | bodyMarksSkippedNonPhysical=" + bodyMarksSkippedNonPhysical
                + " | worldExitCleanups=" + worldExitCleanups);
            Logger.LogInfo("  ApplyDamageHookCalls=" + applyDamageHookCalls + " | ObservedDamageCalls=" + observedDamageCalls);
            Logger.LogInfo("  RealHealthLossEvents=" + realHealthLossEvents + " | ZeroHealthLossEvents=" + zeroHealthLossEvents);
            Logger.LogInfo("  VisualEvents=" + visualEvents
                + " | Bursts=" + burstsSpawned
                + " | Streaks=" + streaksSpawned
                + " | Droplets=" + dropletsSpawned
                + " | Splats=" + splatsSpawned);
            Logger.LogInfo("  WoundsAndTrails: bodyMarks=" + bodyMarksSpawned
                + " (onSkin=" + bodyMarksOnSkin
                + ", flatFallback=" + bodyMarksFlatFallback
                + ", unreadableSkinMeshes=" + unbakeableSkinMeshes.Count
                + "), trailDrips=" + trailDripsSpawned
                + ", bleedingActive=" + bleedingActors.Count
                + ", started=" + bleedingActorsStarted
                + ", pruned=" + bleedingActorsPruned
                + ", bandagesApplied=" + bandagesApplied
                + ", bandageFailures=" + bandageAttemptsFailed);
            Logger.LogInfo("  LocalAudio: playerHitSoundsPlayed=" + playerHitSoundsPlayed + ", playerHitSoundsSkipped=" + playerHitSoundsSkipped + ", playerHitSoundsEnabled=" + (enablePlayerHitSounds != null && enablePlayerHitSounds.Value));
            Logger.LogInfo("  Recycled: bursts=" + recycledBursts
                + ", streaks=" + recycledStreaks
                + ", droplets=" + recycledDroplets
                + ", splats=" + recycledSplats
                + ", destroyedPoolEntriesRecovered=" + destroyedPoolEntriesRecovered);
            Logger.LogInfo("  Skipped: playerCompatibility=" + suppressedPlayerImpactEvents
                + ", cooldown=" + cooldownSkippedEvents
                + ", distance=" + distanceSkippedEvents);
            Logger.LogInfo("  RenderDistance: dynamic=" + DynamicEffectRenderDistance.ToString("0.##") + "m, splat=" + SurfaceSplatRenderDistance.ToString("0.##") + "m");
            Logger.LogInfo("  Landings: surfaceHit=" + surfaceLandingEvents + ", fallback=" + fallbackLandingEvents + ", discardedFallback=" + fallbackSplatsDiscarded + ", characterSurfaceSkipped=" + characterSurfaceSkips + ", rigidbodySurfaceSkipped=" + rigidbodySurfaceSkips + ", invalidSurfaceSkipped=" + invalidSurfaceSkips + ", groundedLethalFinishes=" + groundedLethalFinishes);
            Logger.LogInfo("  StaticSurfaceMarks: wallsAndSteep=" + AllowWallMarks + ", immediateWallProbe=" + (immediateWallProbeDistance == null ? 1.35f : immediateWallProbeDistance.Value).ToString("0.##") + "m, airborneFallbackSplats=" + CreateFallbackSplatsWhenAirborne);
            Logger.LogInfo("  VanillaEffects: observed=" + observedVanillaEffectRoots + ", muted=" + suppressedVanillaBloodEffects + ", unmatched=" + unmatchedVanillaEffectRoots + ", mutedRenderers=" + mutedVanillaRenderers + ", particleRenderersIncluded=true, tokens=" + (vanillaBloodEffectTokens == null ? "blood,bleed,gore,splatter" : vanillaBloodEffectTokens.Value));
            Logger.LogInfo("  SurfaceBlood: lifetime=" + SurfaceSplatLifetimeInGameDays.ToString("0.##") + " in-game days, persistentSplatCap=" + (maximumPersistentSurfaceSplats == null ? 360 : maximumPersistentSurfaceSplats.Value));
            Logger.LogInfo("  Pool: bursts=" + burstPool.Count
                + ", streaks=" + streakPool.Count
                + ", droplets=" + dropletPool.Count
                + ", splats=" + splatPool.Count
                + ", bodyMarks=" + bodyMarkPool.Count);
            Logger.LogInfo("  HeavyBlunt: bloodMultiplier=" + bluntBloodMultiplier.Value.ToString("0.##")
                + ", maxDroplets=" + bluntMaximumDropletsPerHit.Value
                + ", burstSize=" + bluntBurstSizeMultiplier.Value.ToString("0.##")
                + ", splatSize=" + bluntSplatSizeMultiplier.Value.ToString("0.##")
                + ", lifetime=" + bluntLifetimeMultiplier.Value.ToString("0.##"));
            Logger.LogInfo("  LastEvent=" + lastEvent);
            Logger.LogInfo("  RecentEvents=" + recentEvents.Count);
            foreach (string row in recentEvents) Logger.LogInfo("    " + row);
            Logger.LogInfo("  RecentVanillaEffectRoots=" + recentVanillaEffectRoots.Count);
            foreach (string row in recentVanillaEffectRoots) Logger.LogInfo("    " + row);
        }

        private static string FormatVector(Vector3 value)
        {
            // Two decimals per component keeps the event log lines short.
            return "(" + value.x.ToString("0.##") + "," + value.y.ToString("0.##") + "," + value.z.ToString("0.##") + ")";
        }

        /// <summary>
        /// Per-actor bleed data. It is a class, so UpdateBleedingTrails can change a state while
        /// iterating the dictionary without reinserting it.
        /// </summary>
        private sealed class BleedState
        {
            public Character Target;
            public Vector3 LastDripPosition;
            public float LastDripTime;
            public float Intensity;
            public bool IsPlayer;
            public Color Color;
        }
        /// <summary>
        /// Weapon families that have a hit sound; None means no sound is played.
        /// </summary>
        private enum PlayerHitSoundKind { None, Sword, Axe, Arrow }
    }
}
