/*
 * Loads the blood pack's splash prefabs, decal materials, sprite-sheet pools and screen-blood
 * prefabs from the shared asset bundle the first time a guarded call runs after Initialize has
 * supplied a root transform. Each public entry point checks its own PackConfig toggle before
 * EnsureLoaded, then checks its own loaded list, and returns null, zero or false when the pack
 * cannot serve it so the caller can draw procedural blood instead. Splashes are pooled GameObject
 * instances that are reused by variant, created while under PackConfig.SplashCap, and recycled
 * from the oldest active one at the cap; Update expires them by time. Every colour goes through
 * MakeTint. Dispose tears down instances, pools, screen blood, cloned materials and built meshes,
 * but leaves the one-attempt load flag set.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace CrimsonBlood
{
    /// <summary>
    /// The colourful blood pack's renderers, as a sibling of the procedural blood renderer. It has
    /// its own asset bundle (<see cref="BloodFxBundle"/>), its own shader and its own particle materials.
    /// <para>
    /// Everything here loads once, on the first call after <see cref="Initialize"/>, and every
    /// load step is guarded: a failed asset falls back to procedural blood.
    /// </para>
    /// </summary>
    internal sealed class CrimsonPackFx
    {
        /// <summary>The axis along which the splash prefabs emit, in their own root frame.</summary>
        internal static readonly Vector3 SplashEmissionAxis = Vector3.forward;

        /// <summary>Colour multiplier applied to the pack's tint when the procedural colour is black blood.</summary>
        private static readonly Color BlackBloodMultiplier = new Color(0.25f, 0.25f, 0.25f, 1f);

        /// <summary>Loaded splash prefab and its per-variant data.</summary>
        private sealed class SplashVariant
        {
            /// <summary>
            /// Entry name from the bundle's "splash" list; Load keeps only entries whose prefab
            /// actually loaded.
            /// </summary>
            internal string Name;
            internal GameObject Prefab;
            /// <summary>
            /// Seconds a splash stays active before its tail, from the entry's "duration" clamped
            /// to 0.2–10 (missing gives 1.5, 15 becomes 10).
            /// </summary>
            internal float Duration;
            /// <summary>The prefab's own per-renderer material colour, captured once at first
            /// instantiate and used as the tint's base. Index = renderer order.</summary>
            internal Color[] BaseColors;
            /// <summary>
            /// Parallel to BaseColors; a false entry means that renderer's material has no _Color,
            /// and ApplySplashTint leaves that renderer untouched.
            /// </summary>
            internal bool[] HasColor;
        }
        /// <summary>
        /// PlaySplashes indexes this list modulo its count, so its order decides which variants a
        /// burst cycles through.
        /// </summary>
        private readonly List<SplashVariant> splashVariants = new List<SplashVariant>();

        /// <summary>A live (or shelved) splash instance.</summary>
        private sealed class SplashInstance
        {
            internal GameObject Root;
            internal SplashVariant Variant;
            /// <summary>
            /// Taken with inactive children included, so every system in the hierarchy is restarted
            /// individually.
            /// </summary>
            internal ParticleSystem[] Systems;
            internal ParticleSystemRenderer[] Renderers;
            /// <summary>
            /// Time.time at the last play; GetSplash recycles the active instance with the smallest
            /// value when the cap is reached.
            /// </summary>
            internal float ActivatedAt;
            /// <summary>
            /// Update deactivates an active splash once Time.time reaches this.
            /// </summary>
            internal float ExpiresAt;
            /// <summary>
            /// False means shelved: the root is inactive and the instance can be handed out again.
            /// </summary>
            internal bool Active;
        }

        // -------------------------------------------------------------- fields
        private readonly CrimsonBloodPlugin plugin;
        private readonly ManualLogSource log;

        /// <summary>
        /// Null until Initialize; EnsureLoaded refuses to load while it is null, so no assets load
        /// before the root exists.
        /// </summary>
        private Transform visualRoot;
        /// <summary>Inactive parent used while instantiating splashes; each fresh instance is
        /// then re-parented to splashLive.</summary>
        private Transform splashShelf;
        /// <summary>
        /// Created together with splashShelf only when at least one splash variant loaded, which is
        /// why PlaySplashes also checks it.
        /// </summary>
        private Transform splashLive;
        /// <summary>
        /// Created only when at least one sheet material cloned; null otherwise and after Dispose.
        /// </summary>
        private PackSpreadingPools pools;
        /// <summary>
        /// Created only when at least one screen prefab loaded; null otherwise and after Dispose.
        /// </summary>
        private PackScreenBlood screen;
        /// <summary>
        /// Holds active and shelved instances alike; GetSplash adds new ones only while the count
        /// is below PackConfig.SplashCap and otherwise replaces entries in place.
        /// </summary>
        private readonly List<SplashInstance> splashes = new List<SplashInstance>();

        /// <summary>Decal materials cloned from the bundle.</summary>
        private readonly List<Material> staticDecals = new List<Material>();
        private readonly Dictionary<Material, Color> decalBaseColors = new Dictionary<Material, Color>();

        /// <summary>
        /// Handed to PackSpreadingPools; also cleared on a failed load so KillPoolsActive turns
        /// false even if pools was already built.
        /// </summary>
        private readonly List<PackSpreadingPools.Sheet> sheets = new List<PackSpreadingPools.Sheet>();

        /// <summary>
        /// Set only once a root exists and the master toggle is on; after that EnsureLoaded never
        /// loads again, including after a failure or Dispose.
        /// </summary>
        private bool loadAttempted;
        /// <summary>
        /// Set after the first EnsureLoaded inside Initialize, so Load's info log is skipped for a
        /// load that happens there and written only for a later, lazy load.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// Whatever PackScreenBlood.Build reports; only shown in Summary.
        /// </summary>
        private int screenPrefabCount;

        // counters for the diagnostics report
        internal int SplashesPlayed;
        internal int SplashesRecycled;
        internal int ScreenFlashes;

        /// <summary>Runtime materials/meshes we create. The loaded bundle objects are not
        /// collected here.</summary>
        private readonly List<Material> ownedMaterials = new List<Material>();
        /// <summary>
        /// One set of cell meshes per distinct cache key in Load, so shared meshes appear here once
        /// and are destroyed once.
        /// </summary>
        private readonly List<Mesh> ownedMeshes = new List<Mesh>();
        /// <summary>
        /// One block reused for every renderer; ApplySplashTint clears it before each renderer so
        /// no value from a previous renderer carries over.
        /// </summary>
        private readonly MaterialPropertyBlock splashBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Status text written by EnsureLoaded and Load and repeated in Diagnostics.
        /// </summary>
        internal string Summary = "not loaded yet";
        /// <summary>
        /// Taken from the first decal clone that has a shader, otherwise from the BloodFX_PBR
        /// shader if it loads; stays "n/a" if neither exists.
        /// </summary>
        internal string ShaderName = "n/a";

        internal CrimsonPackFx(CrimsonBloodPlugin plugin, ManualLogSource log)
        {
            this.plugin = plugin;
            this.log = log;
        }

        /// <summary>
        /// Reports the bundle state without triggering a load.
        /// </summary>
        internal bool BundleAvailable { get { return BloodFxBundle.Available; } }

        /// <summary>Each guard consults that effect's own toggle before loading.</summary>
        internal bool SplashesActive { get { return PackConfig.Splashes && EnsureLoaded() && splashVariants.Count > 0; } }

        /// <summary>
        /// The config toggle is checked first, so a disabled effect never triggers a load; the
        /// sheets count is what keeps pools off after a failed load, because later EnsureLoaded
        /// calls only report bundle availability.
        /// </summary>
        internal bool KillPoolsActive
        {
            get { return PackConfig.PoolOnKill && EnsureLoaded() && pools != null && sheets.Count > 0; }
        }

        /// <summary>Called once when the visual root is created.</summary>
        internal void Initialize(Transform root)
        {
            // The root must be stored before EnsureLoaded, which returns false without loading
            // while visualRoot is null.
            visualRoot = root;
            EnsureLoaded();
            initialized = true;
        }

        private bool EnsureLoaded()
        {
            // After the first attempt this reflects only whether the bundle exists, not which
            // assets loaded, so each guard also checks its own list.
            if (loadAttempted)
            {
                return BloodFxBundle.Available;
            }
            // Returning here does not consume the attempt, so a call after Initialize can still
            // load.
            if (visualRoot == null)
            {
                return false;
            }
            // Also returns without setting loadAttempted, so turning the master toggle on later
            // lets the next guarded call load.
            if (!PackConfig.Master)
            {
                Summary = "off (UseBloodPack = false)";
                return false;
            }
            // Set before Load so that a throwing load still counts as the one attempt and is not
            // retried every frame.
            loadAttempted = true; // one attempt per session
            try
            {
                Load();
            }
            catch (Exception exception)
            {
                // this method is the outer guard: a failed load falls back to procedural blood
                Summary = "failed while preparing pack assets: " + exception.Message;
                log.LogWarning("Crimson Blood: blood pack " + Summary + " Using procedural blood.");
                // Emptying these lists makes the splash, decal and pool guards fail; objects
                // already built before the exception are left for Dispose.
                splashVariants.Clear();
                staticDecals.Clear();
                sheets.Clear();
                return false;
            }
            return BloodFxBundle.Available;
        }

        private void Load()
        {
            // With no bundle every list stays empty, so every guard returns false and only Summary
            // records why.
            if (BloodFxBundle.Get(log) == null)
            {
                Summary = "bundle unavailable (" + BloodFxBundle.Status + ")";
                return;
            }

            // ---- splashes ----------------------------------------------------
            List<BloodFxBundle.Entry> splashEntries = BloodFxBundle.Entries("splash", log);
            for (int i = 0; i < splashEntries.Count; i++)
            {
                GameObject prefab = BloodFxBundle.Load<GameObject>(splashEntries[i].Name, log);
                // A missing prefab just drops that entry; the others still load.
                if (prefab == null)
                {
                    continue;
                }
                splashVariants.Add(new SplashVariant
                {
                    Name = splashEntries[i].Name,
                    Prefab = prefab,
                    Duration = Mathf.Clamp(splashEntries[i].GetFloat("duration", 1.5f), 0.2f, 10f)
                });
            }
            // Shelf and live parents exist only when there is something to instantiate under them.
            if (splashVariants.Count > 0)
            {
                // the shelf stays inactive; live splashes are children of visualRoot
                splashShelf = new GameObject("CrimsonBlood_PackSplashShelf").transform;
                // Inactive so a prefab instantiated under it starts inactive in the hierarchy and
                // its particle systems cannot begin playing before CreateSplash deactivates and
                // moves it.
                splashShelf.gameObject.SetActive(false);
                splashShelf.SetParent(visualRoot, false);
                splashLive = new GameObject("CrimsonBlood_PackSplashes").transform;
                splashLive.SetParent(visualRoot, false);
            }

            // ---- static decals ----------------------------------------------
            List<BloodFxBundle.Entry> decalEntries = BloodFxBundle.Entries("decalstatic", log);
            for (int i = 0; i < decalEntries.Count; i++)
            {
                // A failed material load gives null, CloneDecalMaterial passes null through, and
                // the entry is skipped.
                Material sourceMat = BloodFxBundle.Load<Material>(MaterialNameOf(decalEntries[i]), log);
                Material decalMat = CloneDecalMaterial(sourceMat);
                if (decalMat != null)
                {
                    staticDecals.Add(decalMat);
                    decalBaseColors[decalMat] = BaseColorOf(sourceMat);
                    // Only the first successful clone names the shader.
                    if (ShaderName == "n/a" && decalMat.shader != null)
                    {
                        ShaderName = decalMat.shader.name;
                    }
                }
            }

            // ---- sprite sheets → spreading pools -----------------------------
            List<BloodFxBundle.Entry> sheetEntries = BloodFxBundle.Entries("decalsheet", log);
            Dictionary<int, Mesh[]> meshCache = new Dictionary<int, Mesh[]>();
            for (int i = 0; i < sheetEntries.Count; i++)
            {
                BloodFxBundle.Entry entry = sheetEntries[i];
                Material sourceMat = BloodFxBundle.Load<Material>(MaterialNameOf(entry), log);
                Material decalMat = CloneDecalMaterial(sourceMat);
                if (decalMat == null)
                {
                    continue;
                }
                // Tiling is clamped to 1–16 per axis with 6 as the default.
                int tilesX = Mathf.Clamp(entry.GetInt("tilesX", 6), 1, 16);
                int tilesY = Mathf.Clamp(entry.GetInt("tilesY", 6), 1, 16);
                Texture main = decalMat.HasProperty("_MainTex") ? decalMat.GetTexture("_MainTex") : null;
                // The larger texture side picks the size bucket; 2048 is assumed when the material
                // has no main texture.
                int textureSize = main != null ? Mathf.Max(main.width, main.height) : 2048;
                // cell meshes are shared between sheets with the same tiling and texture size bucket
                int key = tilesX * 10000 + tilesY * 100 + Mathf.Min(99, textureSize / 64);
                Mesh[] cells;
                if (!meshCache.TryGetValue(key, out cells))
                {
                    cells = PackSpreadingPools.BuildCellMeshes(tilesX, tilesY, textureSize);
                    meshCache[key] = cells;
                    // Meshes are recorded only when first built, so sheets sharing a key do not
                    // add them twice for Dispose.
                    ownedMeshes.AddRange(cells);
                }
                sheets.Add(new PackSpreadingPools.Sheet
                {
                    Material = decalMat,
                    BaseColor = BaseColorOf(sourceMat),
                    Cells = cells,
                    AnimationSeconds = Mathf.Clamp(entry.GetFloat("lifetime", 3f), 0.2f, 30f)
                });
            }
            if (sheets.Count > 0)
            {
                // Pools are built only with at least one sheet; otherwise pools stays null and
                // KillPoolsActive is false.
                pools = new PackSpreadingPools(plugin, visualRoot, sheets, log);
            }

            // ---- screen blood ------------------------------------------------
            List<BloodFxBundle.Entry> screenEntries = BloodFxBundle.Entries("screen", log);
            List<GameObject> screenPrefabs = new List<GameObject>();
            for (int i = 0; i < screenEntries.Count; i++)
            {
                GameObject prefab = BloodFxBundle.Load<GameObject>(screenEntries[i].Name, log);
                if (prefab != null)
                {
                    screenPrefabs.Add(prefab);
                }
            }
            if (screenPrefabs.Count > 0)
            {
                screen = new PackScreenBlood(log);
                // Build receives only the prefabs that loaded, so failed screen entries are
                // skipped.
                screenPrefabCount = screen.Build(visualRoot, screenPrefabs);
            }

            if (ShaderName == "n/a")
            {
                // even without decals, name the pack's shader for the diagnostics report
                Shader sh = BloodFxBundle.Load<Shader>("BloodFX_PBR", log);
                if (sh != null)
                {
                    ShaderName = sh.name;
                }
            }
            // Replaces the "not loaded yet" text only on this path; the bundle-missing and failure
            // paths write their own Summary.
            Summary = "PACK " + BloodFxBundle.Status + " | splashes=" + splashVariants.Count
                      + " | staticDecals=" + staticDecals.Count
                      + " | sheets=" + sheets.Count + " | screens=" + screenPrefabCount
                      + " | shader=" + ShaderName;
            // False while Initialize is still inside its own EnsureLoaded call, so only a later
            // lazy load writes this line.
            if (initialized)
            {
                log.LogInfo("Crimson Blood: blood pack: " + Summary);
            }
        }

        // ------------------------------------------------------- asset naming
        private static string MaterialNameOf(BloodFxBundle.Entry entry)
        {
            // A null entry name becomes an empty fallback rather than failing on StartsWith.
            string fallback = entry.Name ?? string.Empty;
            if (fallback.StartsWith("MBF_", StringComparison.Ordinal))
            {
                fallback = fallback.Substring(4); // MBF_BP_Decal_03 -> BP_Decal_03
            }
            // An explicit "material" value in the entry wins over the derived name.
            return entry.GetString("material", fallback);
        }

        private static Color BaseColorOf(Material source)
        {
            // White when the source is missing or has no _Color, so MakeTint then uses the config
            // tint unchanged.
            return source != null && source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white;
        }

        private Material CloneDecalMaterial(Material source)
        {
            if (source == null)
            {
                return null;
            }
            // The clone is what gets edited; the bundle's own material keeps its keywords and
            // values.
            Material material = new Material(source);
            material.name = "CrimsonBlood_" + source.name;
            // Hidden and never saved, so only the ownedMaterials list keeps a handle for
            // destroying it in Dispose.
            material.hideFlags = HideFlags.HideAndDontSave;
            material.DisableKeyword("_ISPROJECTOR");
            material.DisableKeyword("_ISSPRITESHEET");
            // disable the view-angle fade on the clone only; the bundle's material is never touched
            if (material.HasProperty("_ViewDirMaskThreshold"))
            {
                material.SetFloat("_ViewDirMaskThreshold", 0f);
            }
            // Wrap mode is a setting of the texture object itself, which the clone shares with the
            // source material, so this change applies to every material using that texture.
            ClampTexture(material, "_MainTex");
            ClampTexture(material, "_NormalMap");
            ownedMaterials.Add(material);
            return material;
        }

        /// <summary>Sets the texture behind <paramref name="property"/> to clamp wrapping.</summary>
        private static void ClampTexture(Material material, string property)
        {
            if (!material.HasProperty(property))
            {
                return;
            }
            Texture texture = material.GetTexture(property);
            // Only writes when the mode differs, leaving already clamped textures alone.
            if (texture != null && texture.wrapMode != TextureWrapMode.Clamp)
            {
                texture.wrapMode = TextureWrapMode.Clamp;
            }
        }

        // -------------------------------------------------------------- tinting
        /// <summary>The single tint law: <paramref name="packBase"/> times the config tint,
        /// dimmed for black blood.</summary>
        internal static Color MakeTint(Color packBase, Color proceduralColor, float alphaScale)
        {
            Color config = PackConfig.Tint;
            // Black blood keeps the pack's hue but at a quarter of its brightness; any other
            // procedural colour leaves the RGB scale at one.
            Color colorScale = CrimsonBloodPlugin.IsBlackBlood(proceduralColor)
                ? BlackBloodMultiplier
                : Color.white;
            // Only alpha is clamped: packBase (1, 0.5, 0.5, 1), config tint (1, 1, 1, 0.8), black
            // blood and alphaScale 0.5 give (0.25, 0.125, 0.125, 0.4).
            Color tint = new Color(packBase.r * config.r * colorScale.r,
                                   packBase.g * config.g * colorScale.g,
                                   packBase.b * config.b * colorScale.b,
                                   Mathf.Clamp01(packBase.a * config.a * alphaScale));
            return tint;
        }

        // -------------------------------------------------------------- public API
        /// <summary>A static decal material, or null when the pack can't provide one (caller falls back to
        /// procedural).</summary>
        internal Material PickSurfaceDecal()
        {
            if (!PackConfig.SurfaceDecals || !EnsureLoaded() || staticDecals.Count == 0)
            {
                return null;
            }
            // The integer Random.Range excludes its upper bound, so any index from 0 to Count−1
            // can be picked.
            return staticDecals[UnityEngine.Random.Range(0, staticDecals.Count)];
        }

        /// <summary>Body-mark decal material, uniform random.</summary>
        internal Material PickBodyMarkDecal()
        {
            // Draws from the same decal list as surface decals, but behind its own toggle.
            if (!PackConfig.BodyMarks || !EnsureLoaded() || staticDecals.Count == 0)
            {
                return null;
            }
            return staticDecals[UnityEngine.Random.Range(0, staticDecals.Count)];
        }

        /// <summary>The effective decal colour: the configured decal colour times the tint.</summary>
        internal Color DecalTint(Material decal, Color proceduralColor)
        {
            // The configured decal colour is the base and the procedural alpha scales opacity, so
            // a procedural alpha of 0.5 halves the decal's alpha.
            return MakeTint(PackConfig.DecalColor, proceduralColor, proceduralColor.a);
        }

        /// <summary>
        /// Plays up to <paramref name="count"/> colourful splashes at <paramref name="source"/>,
        /// pointing along <paramref name="direction"/>, scaled to <paramref name="worldSize"/>.
        /// </summary>
        internal int PlaySplashes(Vector3 source, Vector3 direction, int count, float worldSize, Color proceduralColor)
        {
            if (count <= 0 || !SplashesActive || splashLive == null)
            {
                return 0;
            }
            // A zero or near-zero direction falls back to world up instead of normalising a
            // degenerate vector.
            Vector3 wanted = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.up;
            // A random start keeps bursts from always opening on the same variant; with 3
            // variants, first = 2 and count = 4 the variants are 2, 0, 1, 2.
            int first = UnityEngine.Random.Range(0, splashVariants.Count);
            int played = 0;
            // Only the instance obtained on the previous iteration is excluded from recycling in
            // GetSplash, not every instance of the burst.
            SplashInstance exclude = null;
            for (int i = 0; i < count; i++)
            {
                // one hit cycles through distinct variants
                int variantIndex = (first + i) % splashVariants.Count;
                SplashInstance splash = GetSplash(splashVariants[variantIndex], exclude);
                if (splash == null)
                {
                    break; // nothing available anywhere — not even a recyclable oldest
                }
                exclude = splash;
                // Size is jittered by ±10% per splash.
                float scale = worldSize * PackConfig.SplashScale * UnityEngine.Random.Range(0.9f, 1.1f);
                // extra splashes wander a little off the main direction
                Vector3 aim = i == 0 ? wanted : (wanted + UnityEngine.Random.insideUnitSphere * 0.25f).normalized;
                // Alignment turns the prefab's emission axis onto the aim; the spin then rotates
                // about the aim itself, so the direction is kept and only the orientation around
                // it varies.
                Quaternion alignment = Quaternion.FromToRotation(SplashEmissionAxis, aim);
                Quaternion spin = Quaternion.AngleAxis(UnityEngine.Random.Range(0f, 360f), aim);
                Transform t = splash.Root.transform;
                t.position = source;
                t.rotation = spin * alignment;
                // worldSize 1.2 with SplashScale 1 gives 1.2 / 0.6 = a local scale of 2; the 0.05
                // floor keeps tiny or zero sizes visible.
                t.localScale = Vector3.one * Mathf.Max(0.05f, scale / SplashReferenceSize);
                // Tint goes on before activation so the first rendered frame already has this
                // hit's colour.
                ApplySplashTint(splash, proceduralColor);
                // restart: a recycled instance must not keep its old cycle
                splash.Root.SetActive(true);
                // Every system is stopped and cleared before any is played again; systems are
                // handled one by one without children because the array already holds the whole
                // hierarchy.
                for (int k = 0; k < splash.Systems.Length; k++)
                {
                    if (splash.Systems[k] != null)
                    {
                        splash.Systems[k].Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
                for (int k = 0; k < splash.Systems.Length; k++)
                {
                    if (splash.Systems[k] != null)
                    {
                        splash.Systems[k].Play(false);
                    }
                }
                splash.Active = true;
                // Recorded at each play, so a recycled instance counts as new when the next search
                // looks for the oldest.
                splash.ActivatedAt = Time.time;
                // a short linger after the authored duration lets late particles finish before reuse
                splash.ExpiresAt = Time.time + splash.Variant.Duration + SplashTailSeconds;
                SplashesPlayed++;
                played++;
            }
            return played;
        }

        /// <summary>The pack prefabs are authored at ~0.6 m footprints.</summary>
        private const float SplashReferenceSize = 0.6f;

        /// <summary>Particles already in flight when a splash expires get to finish.</summary>
        private const float SplashTailSeconds = 0.25f;

        /// <summary>Per-renderer property block: this splash's own pack colour times the tint.</summary>
        private void ApplySplashTint(SplashInstance splash, Color proceduralColor)
        {
            SplashVariant variant = splash.Variant;
            for (int i = 0; i < splash.Renderers.Length; i++)
            {
                ParticleSystemRenderer psr = splash.Renderers[i];
                // Renderer order matches the capture order because every instance of a variant
                // comes from the same prefab; renderers without a captured colour keep their
                // material's own colour.
                if (psr == null || variant.HasColor == null || i >= variant.HasColor.Length || !variant.HasColor[i])
                {
                    continue;
                }
                splashBlock.Clear();
                splashBlock.SetColor("_Color", MakeTint(variant.BaseColors[i], proceduralColor, 1f));
                psr.SetPropertyBlock(splashBlock);
            }
        }

        private SplashInstance GetSplash(SplashVariant wanted, SplashInstance exclude)
        {
            for (int i = splashes.Count - 1; i >= 0; i--) // prune destroyed (scene unload)
            {
                if (splashes[i].Root == null)
                {
                    splashes.RemoveAt(i);
                }
            }
            // first choice: a shelved instance of the wanted variant
            for (int i = 0; i < splashes.Count; i++)
            {
                if (!splashes[i].Active && splashes[i].Variant == wanted)
                {
                    return splashes[i];
                }
            }
            // Below the cap a new instance is always built for the wanted variant rather than
            // reusing one of another variant.
            if (splashes.Count < PackConfig.SplashCap)
            {
                SplashInstance created = CreateSplash(wanted);
                if (created != null)
                {
                    splashes.Add(created);
                }
                return created;
            }
            // at cap: first a shelved instance of another variant, else the oldest active one
            int shelved = -1;
            int oldest = -1;
            for (int i = 0; i < splashes.Count; i++)
            {
                if (splashes[i] == exclude)
                {
                    continue; // already committed this burst
                }
                // The first shelved instance ends the search, so the oldest-active scan may be
                // incomplete, which does not matter because a shelved one is preferred.
                if (!splashes[i].Active)
                {
                    shelved = i;
                    break;
                }
                // Ties on ActivatedAt keep the earlier list index.
                if (oldest < 0 || splashes[i].ActivatedAt < splashes[oldest].ActivatedAt)
                {
                    oldest = i;
                }
            }
            int reuseIndex = shelved >= 0 ? shelved : oldest;
            // Null only when every instance is excluded or the list is empty at a cap of zero;
            // with SplashCap 1 a two-splash burst gets null on its second iteration and plays one.
            if (reuseIndex < 0)
            {
                return null;
            }
            SplashInstance reuse = splashes[reuseIndex];
            // Only taking an active splash counts as a recycle; a shelved one is simply reused.
            if (reuse.Active)
            {
                DeactivateSplash(reuse);
                SplashesRecycled++;
            }
            if (reuse.Variant == wanted)
            {
                return reuse;
            }
            // different variant: destroy the old instance, build a fresh one for the wanted variant
            SplashInstance fresh = CreateSplash(wanted);
            if (fresh == null)
            {
                return reuse; // keep the old instance rather than fail the hit
            }
            if (reuse.Root != null)
            {
                // Destroy takes effect at the end of the frame; the list entry is replaced right
                // away, so nothing here looks at the old instance again.
                UnityEngine.Object.Destroy(reuse.Root);
            }
            // Replacing in place keeps the list count unchanged at the cap.
            splashes[reuseIndex] = fresh;
            return fresh;
        }

        private SplashInstance CreateSplash(SplashVariant variant)
        {
            // Instantiating under the inactive shelf keeps the new instance inactive while it is
            // set up.
            GameObject instance = UnityEngine.Object.Instantiate(variant.Prefab, splashShelf, false);
            // Deactivated on itself so that moving it under the active live parent does not switch
            // it on.
            instance.SetActive(false);
            instance.transform.SetParent(splashLive, false);
            ParticleSystemRenderer[] renderers = instance.GetComponentsInChildren<ParticleSystemRenderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Splash particles neither cast nor receive shadows.
                renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[i].receiveShadows = false;
            }
            // a splash must not carry any world collider
            Collider[] colliders = instance.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                // Component destruction is deferred to the end of the frame; the instance is still
                // inactive until PlaySplashes switches it on.
                UnityEngine.Object.Destroy(colliders[i]);
            }
            // Filled from the first instance's shared materials, which are the prefab's own, and
            // never refreshed afterwards.
            if (variant.BaseColors == null)
            {
                // captured once per variant, indexed by renderer order
                variant.BaseColors = new Color[renderers.Length];
                variant.HasColor = new bool[renderers.Length];
                for (int i = 0; i < renderers.Length; i++)
                {
                    Material material = renderers[i].sharedMaterial;
                    variant.HasColor[i] = material != null && material.HasProperty("_Color");
                    variant.BaseColors[i] = variant.HasColor[i] ? material.GetColor("_Color") : Color.white;
                }
            }

            SplashInstance splash = new SplashInstance
            {
                Root = instance,
                Variant = variant,
                Systems = instance.GetComponentsInChildren<ParticleSystem>(true),
                Renderers = renderers
            };
            return splash;
        }

        /// <summary>
        /// Clears the flag even when the root was already destroyed, so GetSplash's prune removes
        /// such entries later.
        /// </summary>
        private static void DeactivateSplash(SplashInstance splash)
        {
            splash.Active = false;
            if (splash.Root != null)
            {
                splash.Root.SetActive(false);
            }
        }

        // ------------------------------------------------------- sprite sheet pools
        /// <summary>
        /// Spawns one blood pool sized by the creature's radius.
        /// </summary>
        internal bool SpawnKillPool(Vector3 point, Vector3 normal, float creatureRadius, Color proceduralColor)
        {
            if (!KillPoolsActive)
            {
                return false;
            }
            // creatureRadius 0.3 or less gives t = 0 and extent 0.9; 1.2 or more gives t = 1 and
            // 1.6; 0.75 gives 1.25, each then jittered by ±8%.
            float t = Mathf.Clamp01((creatureRadius - 0.3f) / 0.9f);
            float extent = Mathf.Lerp(0.9f, 1.6f, t) * UnityEngine.Random.Range(0.92f, 1.08f);
            return pools.Spawn(point, normal, extent, proceduralColor, true);
        }

        // -------------------------------------------------------------- screen
        /// <summary>Screen blood flash for the local player when a hit's health loss reaches
        /// PackConfig.ScreenMinLoss; PackConfig.ScreenIntensity and PackConfig.ScreenFadeSeconds
        /// control its strength and fade.</summary>
        internal void FlashScreen(float healthLoss, float maxHealth)
        {
            // Cheap config checks come first so a disabled or too small hit never triggers a load.
            if (!PackConfig.ScreenBlood || healthLoss < PackConfig.ScreenMinLoss
                || !EnsureLoaded() || screen == null)
            {
                return;
            }
            Player localPlayer = Player.m_localPlayer;
            // No flash without a local player or while that player is dead.
            if (localPlayer == null || localPlayer.IsDead())
            {
                return;
            }
            // With ScreenIntensity 1, a loss of 10 out of 100 health gives 0.25 + 0.6 = 0.85; a
            // loss of 15 gives 1.15, clamped to 1; maxHealth is floored at 1 so zero never
            // divides.
            float intensity = Mathf.Clamp01(PackConfig.ScreenIntensity
                                            * (0.25f + 6f * healthLoss / Mathf.Max(1f, maxHealth)));
            screen.Flash(intensity, PackConfig.ScreenFadeSeconds);
            ScreenFlashes++;
        }

        // ----------------------------------------------------------- lifecycle
        internal void Update()
        {
            // Nothing can exist before the first load attempt, so there is nothing to expire or
            // update.
            if (!loadAttempted)
            {
                return;
            }
            // deactivate splashes after their duration (+ linger) or when their object is gone
            float now = Time.time;
            for (int i = 0; i < splashes.Count; i++)
            {
                SplashInstance splash = splashes[i];
                if (!splash.Active)
                {
                    continue;
                }
                // A null root means Unity already destroyed the object, for example on scene
                // unload; marking it inactive lets GetSplash prune it.
                if (splash.Root == null || now >= splash.ExpiresAt)
                {
                    DeactivateSplash(splash);
                }
            }
            if (pools != null)
            {
                pools.Update();
            }
            if (screen != null)
            {
                screen.Update();
            }
        }

        /// <summary>
        /// Shelves every splash and hides pools and screen blood while keeping all instances for
        /// reuse.
        /// </summary>
        internal void DeactivateAll()
        {
            for (int i = 0; i < splashes.Count; i++)
            {
                DeactivateSplash(splashes[i]);
            }
            if (pools != null)
            {
                pools.DeactivateAll();
            }
            if (screen != null)
            {
                screen.HideActive();
            }
        }

        /// <summary>
        /// Instances are shelved first, then destroyed, then pools and screen, then the owned
        /// materials and meshes; loadAttempted stays set, so later guards find empty lists and null
        /// helpers and return their fallbacks instead of reloading.
        /// </summary>
        internal void Dispose()
        {
            DeactivateAll();
            for (int i = 0; i < splashes.Count; i++)
            {
                if (splashes[i].Root != null)
                {
                    UnityEngine.Object.Destroy(splashes[i].Root);
                }
            }
            splashes.Clear();
            if (pools != null)
            {
                pools.Dispose();
                pools = null;
            }
            if (screen != null)
            {
                screen.Dispose();
                screen = null;
            }
            for (int i = 0; i < ownedMaterials.Count; i++)
            {
                if (ownedMaterials[i] != null)
                {
                    UnityEngine.Object.Destroy(ownedMaterials[i]);
                }
            }
            for (int i = 0; i < ownedMeshes.Count; i++)
            {
                if (ownedMeshes[i] != null)
                {
                    UnityEngine.Object.Destroy(ownedMeshes[i]);
                }
            }
            ownedMaterials.Clear();
            ownedMeshes.Clear();
            staticDecals.Clear();
            decalBaseColors.Clear();
            sheets.Clear();
            splashVariants.Clear();
            if (splashShelf != null)
            {
                // Destroying the parents also removes any children still under them.
                UnityEngine.Object.Destroy(splashShelf.gameObject);
                splashShelf = null;
            }
            if (splashLive != null)
            {
                UnityEngine.Object.Destroy(splashLive.gameObject);
                splashLive = null;
            }
        }

        internal string Diagnostics()
        {
            // Active splashes are counted by scanning the list at report time.
            int activeSplashes = 0;
            for (int i = 0; i < splashes.Count; i++)
            {
                if (splashes[i].Active)
                {
                    activeSplashes++;
                }
            }
            return "UseBloodPack=" + PackConfig.Master + " | bundle=" + BloodFxBundle.Status
                   + " | summary=" + Summary
                   + " | splashesPlayed=" + SplashesPlayed + " (active " + activeSplashes + "/"
                   + splashes.Count + ", recycled " + SplashesRecycled + ")"
                   + " | killPools=" + (pools == null ? "off"
                        : pools.Spawned + " (active " + pools.ActiveCount + ", recycled " + pools.Recycled + ")")
                   + " | screenFlashes=" + ScreenFlashes
                   + " | packShader=" + ShaderName;
        }

        /// <summary>Describes the HUD's root canvas. Diagnostics only.</summary>
        internal static string HudCanvasDiagnostics()
        {
            // Any exception while reading the HUD is turned into a message, since this text is
            // only for diagnostics.
            try
            {
                if (Hud.instance == null)
                {
                    return "Hud not present";
                }
                // GetComponentInParent includes the Canvas on Hud's own GameObject
                Canvas root = Hud.instance.GetComponentInParent<Canvas>();
                if (root == null)
                {
                    return "Hud has no parent Canvas";
                }
                // Falls back to the found canvas when it reports no root canvas.
                Canvas rootCanvas = root.rootCanvas != null ? root.rootCanvas : root;
                return "Hud root canvas '" + rootCanvas.name + "' renderMode=" + rootCanvas.renderMode
                       + " sortingOrder=" + rootCanvas.sortingOrder
                       + " (screen blood: ScreenSpaceOverlay, sortingOrder=" + PackScreenBlood.CanvasSortingOrder + ")";
            }
            catch (Exception exception)
            {
                return "Hud canvas unreadable: " + exception.Message;
            }
        }
    }
}
