/*
 * Keeps a recycled set of quad objects that show animated blood-pool decals on hit surfaces. Spawn
 * takes a pool from GetPool, which reuses an inactive one, creates one while under
 * PackConfig.PoolCap, or else recycles the oldest. It then places, rotates and scales the quad at
 * the hit point and starts a flipbook over the sheet's cell meshes built by BuildCellMeshes.
 * Update advances frames on every frame, and on every eighth frame handles carcass linking,
 * lifetime fade and render culling, writing tint and opacity through a per-pool
 * MaterialPropertyBlock. Lifetimes run on world time when the plugin can read it and on real time
 * otherwise, and a carcass reported through DeadRemainBridge can extend a pool's life while it
 * stays in its first two stages. activeCount tracks the number of pools with Active set and lets
 * Update return early when it is zero.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CrimsonBlood
{
    // The optional cosmetic effect pack. Nothing below touches damage, stamina, healing, AI or the network
    // contract, and every member degrades to "no effect" if its source assets are absent.
    internal sealed class PackSpreadingPools
    {
        /// <summary>
        /// A pool material together with the cell meshes of its animation sheet.
        /// </summary>
        internal sealed class Sheet
        {
            internal UnityEngine.Material Material;
            /// <summary>
            /// Cells are the flipbook frames in playback order; Spawn and Update index into them.
            /// </summary>
            internal UnityEngine.Mesh[] Cells;
            internal UnityEngine.Color BaseColor = UnityEngine.Color.white;
            /// <summary>
            /// Time for one full pass through the cells; Update treats anything under 0.1 s as 0.1
            /// s.
            /// </summary>
            internal float AnimationSeconds = 3f;
        }

        /// <summary>
        /// One reusable decal object with its animation, lifetime and carcass-following state.
        /// </summary>
        private sealed class Pool
        {
            internal UnityEngine.GameObject Root;
            internal UnityEngine.MeshFilter Filter;
            internal UnityEngine.MeshRenderer Renderer;
            internal UnityEngine.MaterialPropertyBlock Block;
            internal Sheet Sheet;
            internal UnityEngine.Color Tint;
            /// <summary>
            /// Time.time at spawn: it drives the flipbook, chooses the oldest pool for recycling
            /// and keeps a pool from adopting a carcass reported before it existed.
            /// </summary>
            internal float SpawnTime;
            internal int Frame;
            internal bool Animating;
            /// <summary>
            /// When UsesWorldTime is set, WorldExpiry is in world-clock seconds; RealExpiry is
            /// always set as well and is used on any poll where the world clock cannot be read.
            /// </summary>
            internal bool UsesWorldTime;
            internal double WorldExpiry;
            internal double WorldLifetime;
            internal float RealExpiry;
            internal float RealLifetime;
            /// <summary>
            /// Last opacity pushed to the renderer, compared so that unchanged values are not
            /// rewritten.
            /// </summary>
            internal float WrittenOpacity;
            internal bool Active;
            /// <summary>
            /// Raw hit point, before the surface offset; carcass matching measures horizontal
            /// distance from it.
            /// </summary>
            internal UnityEngine.Vector3 Point;
            /// <summary>
            /// 0 means the pool neither searches for nor follows a carcass; a positive value is the
            /// Time.time deadline for being adopted.
            /// </summary>
            internal float CarcassSearchUntil;
            /// <summary>Carcass this pool is fading alongside, if and when one claims it; null when none has.</summary>
            internal object Carcass;
        }

        /// <summary>
        /// Pools wait up to 4 s for a carcass within 3 m horizontally.
        /// </summary>
        private const float CarcassSearchSeconds = 4f;
        private const float CarcassSearchRadius = 3f;
        /// <summary>
        /// Minimum real-time fade window, and the fixed fade a pool gets once its carcass moves
        /// past the early stages.
        /// </summary>
        private const float CarcassFadeSeconds = 30f;

        internal int Spawned { get; private set; }
        internal int Recycled { get; private set; }

        /// <summary>Pools currently fading.</summary>
        internal int ActiveCount
        {
            get { return activeCount; }
        }

        private readonly CrimsonBloodPlugin plugin;
        private readonly UnityEngine.Transform parent;
        private readonly List<Sheet> sheets;
        /// <summary>
        /// Grows up to PackConfig.PoolCap; GetPool removes entries whose Root was destroyed.
        /// </summary>
        private readonly List<Pool> pools = new List<Pool>();
        private readonly ManualLogSource log;
        private int activeCount;

        internal PackSpreadingPools(
            CrimsonBloodPlugin plugin,
            UnityEngine.Transform parent,
            List<Sheet> sheets,
            ManualLogSource log)
        {
            this.plugin = plugin;
            this.parent = parent;
            this.sheets = sheets;
            this.log = log;
        }

        /// <summary>One quad mesh per cell of a sheet split into tilesX by tilesY rectangular tiles, ordered
        /// row by row from the top.</summary>
        internal static UnityEngine.Mesh[] BuildCellMeshes(int tilesX, int tilesY, int sheetPixels)
        {
            // Clamping to 1..16 per axis caps the result at 256 meshes.
            tilesX = Mathf.Clamp(tilesX, 1, 16);
            tilesY = Mathf.Clamp(tilesY, 1, 16);
            UnityEngine.Mesh[] meshes = new UnityEngine.Mesh[tilesX * tilesY];
            float cellWidth = 1f / tilesX;
            float cellHeight = 1f / tilesY;
            // Half-texel inset keeps neighbouring cells from bleeding into each other.
            float inset = 0.5f / Mathf.Max(64, sheetPixels);
            // A unit quad centred on the origin in the XY plane, facing -Z; Spawn rotates -Z onto
            // the surface normal.
            UnityEngine.Vector3[] vertices = new UnityEngine.Vector3[]
            {
                new UnityEngine.Vector3(-0.5f, -0.5f, 0f),
                new UnityEngine.Vector3(0.5f, -0.5f, 0f),
                new UnityEngine.Vector3(-0.5f, 0.5f, 0f),
                new UnityEngine.Vector3(0.5f, 0.5f, 0f)
            };
            UnityEngine.Vector3[] normals = new UnityEngine.Vector3[]
            {
                UnityEngine.Vector3.back,
                UnityEngine.Vector3.back,
                UnityEngine.Vector3.back,
                UnityEngine.Vector3.back
            };
            // Two triangles that share the diagonal from vertex 0 to vertex 3.
            int[] triangles = new int[] { 0, 3, 1, 3, 0, 2 };
            UnityEngine.Color32[] vertexColors = new UnityEngine.Color32[]
            {
                new UnityEngine.Color32(255, 255, 255, 255),
                new UnityEngine.Color32(255, 255, 255, 255),
                new UnityEngine.Color32(255, 255, 255, 255),
                new UnityEngine.Color32(255, 255, 255, 255)
            };
            for (int index = 0; index < meshes.Length; index++)
            {
                // With tilesX 4 and tilesY 2, index 5 gives column 1 and row 1, so u spans
                // 0.25–0.5 and v spans 0–0.5 before the inset; v counts down from 1, so row 0 is
                // the top of the sheet.
                int column = index % tilesX;
                int rowIndex = index / tilesX;
                float u0 = (column * cellWidth) + inset;
                float u1 = ((column + 1) * cellWidth) - inset;
                float v1 = 1f - (rowIndex * cellHeight) - inset;
                float v0 = 1f - ((rowIndex + 1) * cellHeight) + inset;
                UnityEngine.Mesh mesh = new UnityEngine.Mesh();
                mesh.name = "CrimsonBlood_PoolCell_" + index;
                mesh.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = new UnityEngine.Vector2[]
                {
                    new UnityEngine.Vector2(u0, v0),
                    new UnityEngine.Vector2(u1, v0),
                    new UnityEngine.Vector2(u0, v1),
                    new UnityEngine.Vector2(u1, v1)
                };
                mesh.colors32 = vertexColors;
                mesh.triangles = triangles;
                // Tangents are computed from the normals and UVs just assigned, so they must come
                // after both.
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                meshes[index] = mesh;
            }

            return meshes;
        }

        /// <summary>Start one pool on a fresh surface hit.</summary>
        internal bool Spawn(
            UnityEngine.Vector3 point,
            UnityEngine.Vector3 normal,
            float size,
            UnityEngine.Color proceduralColor,
            bool followCarcass)
        {
            // A false result means nothing was shown: no sheets, no parent, an unusable sheet, or
            // no pool available.
            if (sheets == null || sheets.Count == 0 || parent == null)
            {
                return false;
            }

            // A sheet is chosen at random on each spawn, and a single unusable pick fails the
            // whole spawn.
            Sheet sheet = sheets[UnityEngine.Random.Range(0, sheets.Count)];
            if (sheet == null || sheet.Material == null || sheet.Cells == null
                || sheet.Cells.Length == 0)
            {
                return false;
            }

            // GetPool's result is always inactive at this point, since a recycled pool is
            // deactivated first; that is why activeCount can simply be incremented below.
            Pool pool = GetPool();
            if (pool == null)
            {
                return false;
            }

            // A zero-length normal falls back to world up.
            UnityEngine.Vector3 surfaceNormal = normal.sqrMagnitude > 0.0001f
                ? normal.normalized
                : UnityEngine.Vector3.up;
            pool.Sheet = sheet;
            pool.Tint = CrimsonPackFx.MakeTint(PackConfig.DecalColor, proceduralColor, 1f);
            pool.SpawnTime = Time.time;
            // The animation starts on the first slice, visible right away.
            pool.Frame = 0;
            pool.Animating = true;
            pool.WrittenOpacity = -1f;
            pool.Active = true;
            activeCount++;

            float lifetimeDays = plugin.SurfaceSplatLifetimeInGameDays;
            double worldNow;
            pool.UsesWorldTime = plugin.TryGetWorldTimeSeconds(out worldNow);
            // The world lifetime is still computed when the clock is unreadable, because
            // FollowCarcass and Update need it if a later poll can read the clock.
            pool.WorldLifetime = lifetimeDays * CrimsonBloodPlugin.WorldSecondsPerDay;
            pool.WorldExpiry = pool.UsesWorldTime
                ? worldNow + pool.WorldLifetime
                : 0d;
            // A spawn that cannot see the world clock still fades, just on a compressed real-time schedule.
            pool.RealLifetime = Mathf.Max(8f, lifetimeDays * CrimsonBloodPlugin.DefaultValheimRealSecondsPerDay);
            pool.RealExpiry = Time.time + pool.RealLifetime;

            pool.Point = point;
            pool.Carcass = null;
            // Pushing the quad out along the normal lifts it off the surface it lies on.
            pool.Root.transform.position = point + surfaceNormal * plugin.SurfaceOffset;
            // FromToRotation makes the quad's -Z face point along the normal, and the random roll
            // about that normal varies how each pool looks.
            pool.Root.transform.rotation =
                UnityEngine.Quaternion.FromToRotation(UnityEngine.Vector3.back, surfaceNormal)
                * UnityEngine.Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            // Uniform scale of at least 0.1 so a tiny or negative size still yields a visible
            // quad.
            pool.Root.transform.localScale = UnityEngine.Vector3.one * Mathf.Max(0.1f, size);
            pool.Renderer.sharedMaterial = sheet.Material;
            pool.Filter.sharedMesh = sheet.Cells[0];
            pool.Renderer.enabled = true;

            // The property block is written before activation, so the first visible frame already
            // has the tint and full opacity.
            WriteBlock(pool, 1f);
            pool.Root.SetActive(true);

            // Give the Dead Remains bridge a bounded window to adopt this mark.
            pool.CarcassSearchUntil = followCarcass
                && DeadRemainBridge.CanFollowCarcasses(log)
                ? Time.time + CarcassSearchSeconds
                : 0f;
            Spawned++;
            return true;
        }

        /// <summary>Per-frame driver: frame animation, world-time fade, culling. Alpha-only after the
        /// animation completes.</summary>
        internal void Update()
        {
            // With no active pools, even carcass records are left queued.
            if (activeCount == 0)
            {
                return;
            }

            // Adoption runs on every frame that has records, not only on poll frames, so the spawn
            // and report times it compares stay current.
            if (DeadRemainBridge.HasNewCarcasses)
            {
                AdoptNewCarcasses();
            }

            // The heavier lifetime, carcass and culling work runs on one frame in eight; the
            // flipbook advances every frame.
            bool poll = (Time.frameCount % 8) == 0;
            double worldNow = 0d;
            bool haveWorldTime = poll && plugin.TryGetWorldTimeSeconds(out worldNow);

            for (int index = 0; index < pools.Count; index++)
            {
                Pool pool = pools[index];
                if (!pool.Active)
                {
                    continue;
                }

                // Root was destroyed outside this class, so the pool stops counting as active
                // here.
                if (pool.Root == null)
                {
                    pool.Active = false;
                    activeCount--;
                    continue;
                }

                if (pool.Animating)
                {
                    // With 16 cells and AnimationSeconds 3, 1 s elapsed gives floor(1 / 3 × 16) =
                    // 5; the frame stops at the last cell, which ends Animating.
                    float elapsed = Time.time - pool.SpawnTime;
                    int slices = pool.Sheet.Cells.Length;
                    int frame = Mathf.Min(
                        slices - 1,
                        Mathf.FloorToInt(elapsed / Mathf.Max(0.1f, pool.Sheet.AnimationSeconds) * slices));
                    if (frame != pool.Frame)
                    {
                        pool.Frame = frame;
                        pool.Filter.sharedMesh = pool.Sheet.Cells[frame];
                    }

                    if (frame >= slices - 1)
                    {
                        pool.Animating = false;
                    }
                }

                if (!poll)
                {
                    continue;
                }

                // Carcass following runs before expiry is read because it can push WorldExpiry or
                // RealExpiry out, or switch the pool onto real time.
                if (pool.CarcassSearchUntil > 0f)
                {
                    FollowCarcass(pool, haveWorldTime, worldNow);
                }

                float remaining;
                float fadeWindow;
                // World time is used only when the pool started on the world clock and this poll
                // could read it; otherwise the real-time expiry applies.
                if (pool.UsesWorldTime && haveWorldTime)
                {
                    double worldRemaining = pool.WorldExpiry - worldNow;
                    // The clamp keeps a very distant expiry from overflowing when cast to float.
                    remaining = worldRemaining > float.MaxValue
                        ? float.MaxValue
                        : (float)worldRemaining;
                    fadeWindow = CrimsonBloodPlugin.FadeWindowSeconds(pool.WorldLifetime);
                }
                else
                {
                    remaining = pool.RealExpiry - Time.time;
                    // The real-time fade window is the larger of 30 s and 2.5% of the lifetime: a
                    // 2000 s lifetime gives 50 s, and 600 s gives 30 s.
                    fadeWindow = Mathf.Max(
                        CarcassFadeSeconds,
                        pool.RealLifetime * 0.025f);
                }

                if (remaining <= 0f)
                {
                    Deactivate(pool);
                    continue;
                }

                // Opacity stays 1 until the fade window; with 15 s left in a 30 s window it is
                // 0.5.
                float opacity = remaining < fadeWindow
                    ? Mathf.Clamp01(remaining / fadeWindow)
                    : 1f;
                // Small changes are skipped so the property block is not rewritten on each poll.
                if (Mathf.Abs(opacity - pool.WrittenOpacity) > 0.004f)
                {
                    WriteBlock(pool, opacity);
                }

                pool.Renderer.enabled = plugin.ShouldRenderEffectAt(
                    pool.Root.transform.position,
                    true);
            }
        }

        /// <summary>Attach each newly reported carcass to the nearest pool that is still searching for one
        /// and was spawned before the carcass was reported.</summary>
        private void AdoptNewCarcasses()
        {
            DeadRemainBridge.NewCarcass record;
            // Drains every queued record; each carcass goes to at most one pool, and a record that
            // matches no pool is dropped.
            while (DeadRemainBridge.TryTakeNewCarcass(out record))
            {
                Pool best = null;
                // Starting at the squared radius (3 m gives 9) rejects candidates farther away;
                // the test is horizontal only, so height is ignored.
                float bestDistanceSquared = CarcassSearchRadius * CarcassSearchRadius;
                for (int index = 0; index < pools.Count; index++)
                {
                    Pool candidate = pools[index];
                    // A candidate must be active, not yet following a carcass, still searching,
                    // spawned no later than the report, and not past its search deadline at report
                    // time; record.Time is compared against Time.time values.
                    if (!candidate.Active || candidate.Carcass != null
                        || candidate.CarcassSearchUntil <= 0f
                        || candidate.SpawnTime > record.Time
                        || record.Time > candidate.CarcassSearchUntil)
                    {
                        continue;
                    }

                    float dx = candidate.Point.x - record.Center.x;
                    float dz = candidate.Point.z - record.Center.z;
                    float distanceSquared = dx * dx + dz * dz;
                    // With <=, a later pool in the list wins a tie in distance.
                    if (distanceSquared <= bestDistanceSquared)
                    {
                        bestDistanceSquared = distanceSquared;
                        best = candidate;
                    }
                }

                if (best != null)
                {
                    best.Carcass = record.Handle;
                }
            }
        }

        /// <summary>Tie one pool's lifetime to its carcass: keep it alive while the carcass is in its early
        /// stages, and give it a short real-time fade once the carcass moves on.</summary>
        private void FollowCarcass(Pool pool, bool haveWorldTime, double worldNow)
        {
            // Not adopted yet: the search ends once its window passes, and until then expiry is
            // left alone.
            if (pool.Carcass == null)
            {
                // No carcass claimed this pool; stop searching once the window has passed.
                if (Time.time > pool.CarcassSearchUntil)
                {
                    pool.CarcassSearchUntil = 0f;
                }

                return;
            }

            // A negative stage stops following, but the pool keeps whatever expiry it had already
            // been given.
            int stage = DeadRemainBridge.GetStage(pool.Carcass, log);
            if (stage < 0)
            {
                pool.Carcass = null;
                pool.CarcassSearchUntil = 0f;
                return;
            }

            // In stages 0 and 1, expiry is kept at least a fade window plus a margin (60 world s
            // or 1 real s) ahead, so remaining stays above the fade window and opacity stays 1.
            if (stage == 0 || stage == 1)
            {
                if (pool.UsesWorldTime && haveWorldTime)
                {
                    double carcassFadeEnd = worldNow
                        + CrimsonBloodPlugin.FadeWindowSeconds(pool.WorldLifetime)
                        + 60d;
                    if (pool.WorldExpiry < carcassFadeEnd)
                    {
                        pool.WorldExpiry = carcassFadeEnd;
                    }
                }

                float realCarcassFadeEnd = Time.time
                    + Mathf.Max(
                        CarcassFadeSeconds,
                        pool.RealLifetime * 0.025f)
                    + 1f;
                if (pool.RealExpiry < realCarcassFadeEnd)
                {
                    pool.RealExpiry = realCarcassFadeEnd;
                }

                return;
            }

            // Later stage: stop following and fade out on a fixed real-time schedule.
            pool.Carcass = null;
            pool.CarcassSearchUntil = 0f;
            pool.UsesWorldTime = false;
            pool.RealLifetime = CarcassFadeSeconds;
            pool.RealExpiry = Time.time + CarcassFadeSeconds;
        }

        /// <summary>Hide every pool (settings/world reset). Pools recycle afterwards.</summary>
        internal void DeactivateAll()
        {
            for (int index = 0; index < pools.Count; index++)
            {
                if (pools[index].Active)
                {
                    Deactivate(pools[index]);
                }
            }

            // Reset outright so the count is zero even if it had drifted.
            activeCount = 0;
        }

        internal void Dispose()
        {
            for (int index = 0; index < pools.Count; index++)
            {
                if (pools[index].Root != null)
                {
                    UnityEngine.Object.Destroy(pools[index].Root);
                }
            }

            // After clearing, later spawns create fresh pools through CreatePool.
            pools.Clear();
            activeCount = 0;
        }

        // ----- internals ------------------------------------------------------------------------

        private Pool GetPool()
        {
            // Drop pools whose objects were destroyed elsewhere; activeCount follows them.
            for (int index = pools.Count - 1; index >= 0; index--)
            {
                if (pools[index].Root == null)
                {
                    if (pools[index].Active)
                    {
                        activeCount--;
                    }

                    pools.RemoveAt(index);
                }
            }

            // Reusing the first inactive pool comes before creating a new one.
            for (int index = 0; index < pools.Count; index++)
            {
                if (!pools[index].Active)
                {
                    return pools[index];
                }
            }

            if (pools.Count < PackConfig.PoolCap)
            {
                Pool created = CreatePool(pools.Count);
                pools.Add(created);
                return created;
            }

            // Every pool is active and the cap is reached, so the earliest-spawned pool is taken
            // from the screen; with a cap of 0 and no pools, oldest stays null and Spawn fails.
            Pool oldest = null;
            for (int index = 0; index < pools.Count; index++)
            {
                if (oldest == null || pools[index].SpawnTime < oldest.SpawnTime)
                {
                    oldest = pools[index];
                }
            }

            if (oldest != null)
            {
                // Deactivate lowers activeCount, and Spawn raises it again when it reuses this
                // pool.
                Deactivate(oldest);
                Recycled++;
            }

            return oldest;
        }

        private Pool CreatePool(int index)
        {
            GameObject root = new GameObject("CrimsonBlood_SpreadingPool_" + index);
            // HideAndDontSave keeps the object out of scene saving and unloading, so only Dispose
            // destroys it.
            root.hideFlags = HideFlags.HideAndDontSave;
            // Created inactive; only Spawn activates it.
            root.SetActive(false);
            root.transform.SetParent(parent, false);
            MeshFilter filter = root.AddComponent<MeshFilter>();
            MeshRenderer renderer = root.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return new Pool
            {
                Root = root,
                Filter = filter,
                Renderer = renderer,
                Block = new MaterialPropertyBlock()
            };
        }

        private void Deactivate(Pool pool)
        {
            if (pool.Active)
            {
                pool.Active = false;
                // The Max guard keeps the count from going negative.
                activeCount = Mathf.Max(0, activeCount - 1);
            }

            if (pool.Root != null)
            {
                pool.Root.SetActive(false);
            }
        }

        private static void WriteBlock(Pool pool, float opacity)
        {
            // The tint stays fixed for the pool's life; opacity is a separate property.
            pool.Block.Clear();
            pool.Block.SetColor("_Color", pool.Tint);
            pool.Block.SetFloat("_Opacity", opacity);
            pool.Renderer.SetPropertyBlock(pool.Block);
            pool.WrittenOpacity = opacity;
        }
    }
}
