/*
 * Manages pooled surface stains, builds the mask textures they draw with, and runs two optional
 * reflection bridges to other plugins. A CrimsonBloodSplat is initialized once with its owning
 * plugin and renderer, then reused from a pool. Activate places and sizes it; Update grows it,
 * fades it toward expiry by world or wall time and culls it by distance; Deactivate returns it
 * under the plugin's transform. CrimsonAssetLoader builds textures with white RGB and the shape in
 * alpha, so a stain's colour comes only from the per-renderer tint. Each bridge checks once
 * whether its plugin is loaded, binds that plugin's static API by reflection on first use, and
 * falls back to local behaviour for good if the API is missing or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CrimsonBlood
{
    /// <summary>
    /// Each instance is one reusable stain. Fields persist across activations, so Activate resets
    /// every per-use value, and Deactivate clears the world-time state and the texture reference
    /// while the stain waits in the pool.
    /// </summary>
    internal sealed class CrimsonBloodSplat : MonoBehaviour
    {
        /// <summary>
        /// Settled stains run their lifetime, fade and cull checks on one frame in eight. Each
        /// instance picks a frameOffset from 0 to 7, so a pool of stains spreads those checks
        /// across frames instead of all firing on the same one.
        /// </summary>
        private const int SettledFrameInterval = 8;

        private CrimsonBloodPlugin plugin;
        private MeshRenderer meshRenderer;
        /// <summary>
        /// One block per stain, cleared on every activation so overrides from a previous use never
        /// leak into the next.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// Wall-clock (Time.time) expiry is always set, so a stain still ends when the world clock
        /// is unavailable.
        /// </summary>
        private float fallbackExpiryTime;
        private float startFallbackLifetime;
        /// <summary>
        /// World-time lifetime is used only when the spawn time is non-negative and the requested
        /// lifetime is positive; otherwise both doubles stay 0 and only the wall-clock path runs.
        /// </summary>
        private bool usesWorldTimeLifetime;
        private double worldExpiryTime;
        private double worldLifetimeSeconds;
        private float settledSize;
        private Color color;
        private Texture2D texture;
        /// <summary>
        /// Captured in Initialize from the renderer's shared material and restored on every
        /// non-pack activation, so a stain last used with a pack material does not keep it.
        /// </summary>
        private Material defaultMaterial;
        private bool packMode;
        private bool settled;
        private int frameOffset;
        /// <summary>
        /// -1 marks that nothing has been written yet; Activate overwrites it at once through
        /// ApplyAlpha(1f).
        /// </summary>
        private float writtenAlpha = -1f;

        internal float ActivatedAt { get; private set; }

        /// <summary>
        /// Must run before the first Activate, because Activate dereferences plugin and
        /// propertyBlock without null checks. A null renderer is tolerated, since every renderer
        /// access in this class is guarded.
        /// </summary>
        internal void Initialize(CrimsonBloodPlugin sourcePlugin, MeshRenderer renderer)
        {
            plugin = sourcePlugin;
            meshRenderer = renderer;
            propertyBlock = new MaterialPropertyBlock();
            defaultMaterial = renderer != null ? renderer.sharedMaterial : null;
            frameOffset = UnityEngine.Random.Range(0, SettledFrameInterval);
        }

        /// <summary>
        /// Reuses a pooled stain for a new hit. For example, size 0.5 and fallback lifetime 5 give
        /// settledSize 0.5, a startFallbackLifetime of 8 (the floor) and a starting scale of 0.1. A
        /// spawn world time of -1 or a lifetime of 0 turns the world-time path off.
        /// </summary>
        internal void Activate(
            Transform parent,
            Vector3 worldPosition,
            Vector3 normal,
            float size,
            float fallbackLifetimeSeconds,
            double spawnedWorldTime,
            double requestedWorldLifetimeSeconds,
            Color startColor,
            Texture2D startTexture,
            float rotationDegrees,
            Material packMaterial = null)
        {
            // Passing true keeps the world transform while reparenting. Position and rotation are
            // then set in world space, so the parent matters only for following the surface's
            // later movement.
            transform.SetParent(parent, true);

            startFallbackLifetime = Mathf.Max(8f, fallbackLifetimeSeconds);
            fallbackExpiryTime = Time.time + startFallbackLifetime;
            usesWorldTimeLifetime = spawnedWorldTime >= 0d && requestedWorldLifetimeSeconds > 0d;
            worldLifetimeSeconds = usesWorldTimeLifetime ? requestedWorldLifetimeSeconds : 0d;
            worldExpiryTime = usesWorldTimeLifetime
                ? spawnedWorldTime + requestedWorldLifetimeSeconds
                : 0d;
            settledSize = Mathf.Max(0.03f, size);
            color = startColor;
            texture = startTexture;
            ActivatedAt = Time.time;
            settled = false;
            writtenAlpha = -1f;
            // Pack mode depends only on whether a material was passed. It switches the material,
            // the axis turned onto the normal, and the shader properties ApplyAlpha writes.
            packMode = packMaterial != null;

            if (meshRenderer != null)
            {
                meshRenderer.sharedMaterial = packMode ? packMaterial : defaultMaterial;
            }

            // Drops the previous use's texture, colour and opacity overrides before new ones are
            // written.
            propertyBlock.Clear();
            // Lifted along the normal by the plugin's surface offset so the stain sits just off
            // the surface it hit.
            transform.position = worldPosition + (normal * plugin.SurfaceOffset);
            // Pack materials face local -Z and default ones +Z, so a different axis is turned onto
            // the normal. The extra Z rotation then spins the stain around that normal by
            // rotationDegrees.
            Vector3 localForward = packMode ? Vector3.back : Vector3.forward;
            transform.rotation = Quaternion.FromToRotation(localForward, normal)
                * Quaternion.Euler(0f, 0f, rotationDegrees);
            // Start tiny; the impact spreads outward during the settle window.
            transform.localScale = Vector3.one * settledSize * 0.2f;

            if (meshRenderer != null)
            {
                meshRenderer.enabled = true;
            }

            // Writes full opacity and the new colour (and, outside pack mode, the new texture)
            // before the object becomes visible, so the first frame does not draw with an empty
            // block.
            ApplyAlpha(1f);
            // Activation comes last, after the transform and block are ready; Update does not run
            // on an inactive object, so it never sees a half-set stain.
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Returns the stain to the pool. Update calls it on expiry and when the plugin is gone.
        /// </summary>
        internal void Deactivate()
        {
            // Detach back to the manager so the pooled stain no longer
            // follows the surface it was stuck to.
            if (plugin != null && plugin.transform != null)
            {
                transform.SetParent(plugin.transform, false);
            }

            // Leaves the pooled stain with no world-time expiry and no texture reference while it
            // is inactive.
            usesWorldTimeLifetime = false;
            worldExpiryTime = 0d;
            worldLifetimeSeconds = 0d;
            texture = null;

            if (meshRenderer != null)
            {
                // The renderer is switched back on, undoing any distance cull, while the object
                // itself is turned off.
                meshRenderer.enabled = true;
            }

            gameObject.SetActive(false);
        }

        /// <summary>
        /// While unsettled, runs every frame: checks expiry, grows, fades and culls. Once settled,
        /// runs only on stagger frames. Expiry is checked before any scale or alpha write, so a
        /// stain that has ended does no further work.
        /// </summary>
        private void Update()
        {
            // Unity's overloaded equality makes a destroyed plugin compare equal to null, so
            // pooled stains retire themselves once their owner is gone.
            if (plugin == null)
            {
                Deactivate();
                return;
            }

            // Example: frameOffset 3 on frame 13 gives 16 % 8 = 0, a stagger frame; that stain's
            // next stagger frame is 21.
            bool staggerFrame = ((Time.frameCount + frameOffset) % SettledFrameInterval) == 0;

            // Every frame until the spread has set. After that a stain is
            // still, and only re-checks its life and fade at the stagger
            // cadence.
            if (settled && !staggerFrame)
            {
                return;
            }

            // World-time first. If the world clock cannot be read this call
            // falls back to wall time.
            float remainingLifetimeSeconds;
            double worldNowSeconds;
            float fadeWindowSeconds;
            if (usesWorldTimeLifetime && plugin.TryGetWorldTimeSeconds(out worldNowSeconds))
            {
                double remainingWorldSeconds = worldExpiryTime - worldNowSeconds;
                if (remainingWorldSeconds <= 0d)
                {
                    Deactivate();
                    return;
                }

                // Clamped before the cast so a very large remaining double cannot become float
                // infinity.
                remainingLifetimeSeconds = remainingWorldSeconds > float.MaxValue
                    ? float.MaxValue
                    : (float)remainingWorldSeconds;
                // The fade window is derived by the plugin from the full world lifetime, not from
                // the time remaining.
                fadeWindowSeconds = CrimsonBloodPlugin.FadeWindowSeconds(worldLifetimeSeconds);
            }
            else
            {
                // This branch also covers a stain that wanted world time but could not read the
                // clock on this call. Its fallbackExpiryTime was set separately in Activate, so
                // the two clocks can end the stain at different moments.
                remainingLifetimeSeconds = fallbackExpiryTime - Time.time;
                if (remainingLifetimeSeconds <= 0f)
                {
                    Deactivate();
                    return;
                }

                // Example: an 8-second fallback life gives max(30, 0.2) = 30, longer than the life
                // itself, so the stain starts partly faded at 8/30 ≈ 0.27. A 2000-second life
                // gives a 50-second window.
                fadeWindowSeconds = Mathf.Max(30f, startFallbackLifetime * 0.025f);
            }

            if (!settled)
            {
                // Elapsed wall time divided by the plugin's settle seconds, clamped to 0..1.
                // Example: with a 0.5 s settle time and 0.25 s elapsed the value is 0.5,
                // smoothstep keeps it at 0.5, and the scale becomes lerp(0.2, 1, 0.5) = 0.6 of
                // settledSize.
                float spread = Mathf.Clamp01(Mathf.Max(0f, Time.time - ActivatedAt)
                    / plugin.SplatSettleSeconds);
                // Reaching 1 marks the stain settled. This frame still writes the full scale
                // before Update starts skipping non-stagger frames.
                if (spread >= 1f)
                {
                    settled = true; // Scale now settles for good.
                }

                spread = spread * spread * (3f - 2f * spread); // smoothstep ease
                transform.localScale = Vector3.one * settledSize * Mathf.Lerp(0.2f, 1f, spread);
            }

            // Opacity stays at 1 until the remaining life drops inside the fade window, then ramps
            // linearly to 0. Example: 15 s left in a 30 s window gives alpha 0.5.
            float alpha = remainingLifetimeSeconds < fadeWindowSeconds
                ? Mathf.Clamp01(remainingLifetimeSeconds / fadeWindowSeconds)
                : 1f;
            // Changes of 0.004 or less skip the property-block write, so a slow fade touches the
            // renderer only after the value has moved enough.
            if (Mathf.Abs(alpha - writtenAlpha) > 0.004f)
            {
                ApplyAlpha(alpha);
            }

            // Distance cull, again only on the stagger cadence: renderer
            // enablement does not need every-frame answers.
            if (meshRenderer != null && staggerFrame)
            {
                // The enabled state is refreshed only on stagger frames, so a freshly activated
                // stain keeps its renderer on until its first stagger frame. Whether it should
                // render is decided by the plugin from the stain's position.
                meshRenderer.enabled = plugin.ShouldRenderEffectAt(transform.position, true);
            }
        }

        /// <summary>
        /// Records the alpha before the renderer check, so Update's change threshold still works
        /// without a renderer. Pack materials get the base colour plus a separate _Opacity float;
        /// other materials get the alpha multiplied into the colour, written together with the
        /// texture.
        /// </summary>
        private void ApplyAlpha(float alpha)
        {
            writtenAlpha = alpha;

            if (meshRenderer == null)
            {
                return;
            }

            if (packMode)
            {
                propertyBlock.SetColor("_Color", color);
                propertyBlock.SetFloat("_Opacity", alpha);
            }
            else
            {
                Color targetColor = color;
                targetColor.a *= alpha;
                ApplyTextureAndColor(targetColor);
                return;
            }

            meshRenderer.SetPropertyBlock(propertyBlock);
        }

        /// <summary>
        /// Writes both name pairs (_MainTex/_Color and _BaseMap/_BaseColor), so the default
        /// material's shader finds the texture and tint under whichever pair it reads.
        /// </summary>
        private void ApplyTextureAndColor(Color targetColor)
        {
            if (meshRenderer == null)
            {
                return;
            }

            propertyBlock.SetTexture("_MainTex", texture);
            propertyBlock.SetTexture("_BaseMap", texture);
            propertyBlock.SetColor("_Color", targetColor);
            propertyBlock.SetColor("_BaseColor", targetColor);
            meshRenderer.SetPropertyBlock(propertyBlock);
        }
    }

    /// <summary>
    /// Each texture built here is finished with Apply(false, true), which uploads it without
    /// mipmaps and marks it non-readable, so no CPU-side pixel copy is kept afterwards.
    /// </summary>
    internal static class CrimsonAssetLoader
    {
        /// <summary>
        /// Decoder lookups are cached for the process; searchedImageLoadMethods makes the
        /// reflection scan run at most once, even if it finds nothing.
        /// </summary>
        private static MethodInfo textureLoadImageMethod;
        private static MethodInfo imageConversionLoadImageMethod;
        private static bool searchedImageLoadMethods;

        /// <summary>
        /// Loads a PNG and reduces it to an alpha mask. Returns false with a message in error for a
        /// missing path, an empty file, no decoder, a rejected image or any exception, and every
        /// texture created on a failing path is handed to Destroy. On success the caller owns the
        /// returned texture.
        /// </summary>
        internal static bool TryLoadAlphaMaskPng(string path, out Texture2D texture, out string error)
        {
            texture = null;
            error = string.Empty;

            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                error = "File does not exist.";
                return false;
            }

            Texture2D loadedTexture = null;
            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes == null || bytes.Length == 0)
                {
                    error = "File was empty.";
                    return false;
                }

                // Both entry points are found by reflection; the error text below covers the case
                // where neither exists at runtime.
                ResolveImageLoadMethods();

                // A successful LoadImage resizes the texture to the image's own dimensions, so the
                // 2x2 size only matters if decoding fails.
                loadedTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                bool loaded = false;

                // The static ImageConversion.LoadImage is tried first, then the instance
                // Texture2D.LoadImage. Passing false keeps the texture readable, which the
                // GetPixels32 call below needs.
                if (imageConversionLoadImageMethod != null)
                {
                    object result = imageConversionLoadImageMethod.Invoke(
                        null,
                        new object[] { loadedTexture, bytes, false });
                    loaded = result is bool && (bool)result;
                }

                if (!loaded && textureLoadImageMethod != null)
                {
                    object result = textureLoadImageMethod.Invoke(
                        loadedTexture,
                        new object[] { bytes, false });
                    loaded = result is bool && (bool)result;
                }

                // The message tells a missing decoder apart from a decoder that rejected the
                // bytes.
                if (!loaded)
                {
                    UnityEngine.Object.Destroy(loadedTexture);
                    loadedTexture = null;
                    error = imageConversionLoadImageMethod == null && textureLoadImageMethod == null
                        ? "No Unity PNG decoder was found. Expected ImageConversion.LoadImage or Texture2D.LoadImage."
                        : "Unity rejected this PNG.";
                    return false;
                }

                // Index i maps to x = i % width and y = i / width. Example: in a 4x4 image, index
                // 5 is (1, 1), an interior pixel that keeps its alpha, while index 3 is (3, 0) on
                // the border and is forced to 0.
                Color32[] pixels = loadedTexture.GetPixels32();
                int width = loadedTexture.width;
                int height = loadedTexture.height;

                // Hard-clip the mask's own 1px border and keep only its alpha.
                for (int i = 0; i < pixels.Length; i++)
                {
                    int x = i % width;
                    int y = i / width;
                    byte alpha = x == 0 || y == 0 || x == width - 1 || y == height - 1
                        ? (byte)0
                        : pixels[i].a;
                    pixels[i] = new Color32(255, 255, 255, alpha);
                }

                loadedTexture.SetPixels32(pixels);
                // Clamp repeats edge texels, and those edges were zeroed above, so the mask fades
                // to transparent at the quad's edges instead of wrapping around.
                loadedTexture.wrapMode = TextureWrapMode.Clamp;
                loadedTexture.filterMode = FilterMode.Bilinear;
                loadedTexture.Apply(false, true);

                texture = loadedTexture;
                return true;
            }
            catch (TargetInvocationException ex)
            {
                if (loadedTexture != null)
                {
                    UnityEngine.Object.Destroy(loadedTexture);
                }

                error = ex.InnerException != null ? ex.InnerException.Message : ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                if (loadedTexture != null)
                {
                    UnityEngine.Object.Destroy(loadedTexture);
                }

                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The Texture2D lookup needs an exact public instance (byte[], bool) overload. The
        /// ImageConversion lookup scans every loaded assembly and stops at the first one whose type
        /// has the static (Texture2D, byte[], bool) overload.
        /// </summary>
        private static void ResolveImageLoadMethods()
        {
            if (searchedImageLoadMethods)
            {
                return;
            }

            searchedImageLoadMethods = true;

            try
            {
                textureLoadImageMethod = typeof(Texture2D).GetMethod(
                    "LoadImage",
                    BindingFlags.Public | BindingFlags.Instance,
                    null,
                    new Type[] { typeof(byte[]), typeof(bool) },
                    null);

                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length && imageConversionLoadImageMethod == null; i++)
                {
                    Type imageConversionType = assemblies[i].GetType("UnityEngine.ImageConversion", false);
                    if (imageConversionType == null)
                    {
                        continue;
                    }

                    imageConversionLoadImageMethod = imageConversionType.GetMethod(
                        "LoadImage",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new Type[] { typeof(Texture2D), typeof(byte[]), typeof(bool) },
                        null);
                }
            }
            catch
            {
                // Reflection discovery is defensive. The caller still reports a
                // readable missing-decoder error if no decoder can be used.
            }
        }

        /// <summary>
        /// Radial alpha disc: distance is measured in units of 94% of the half-size, eased with
        /// smoothstep and scaled by alpha. Example: size 64 gives center 31.5 and radius 29.61, so
        /// the centre pixel gets the full alpha and any pixel 29.61 or more from the centre gets 0,
        /// leaving the corners clear.
        /// </summary>
        internal static Texture2D CreateSoftCircleTexture(string name, int size, float alpha)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            float center = (size - 1) * 0.5f;
            float radius = center * 0.94f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / radius;
                    float dy = (y - center) / radius;
                    float distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                    float edge = Mathf.Clamp01(1f - distance);
                    edge = edge * edge * (3f - (2f * edge));
                    float pixelAlpha = edge * alpha;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, pixelAlpha));
                }
            }

            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Tapered streak: on each row, the half-width falls from 0.95 at row 0 to 0.10 at the top
        /// row and an end strength falls from 0.82 to 0.20, and their product is squared. Example:
        /// a centre-column pixel gets 0.82² ≈ 0.67 on row 0 and 0.20² = 0.04 on the top row.
        /// </summary>
        internal static Texture2D CreateTrailTexture(string name, int width, int height)
        {
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            float center = (width - 1) * 0.5f;

            for (int y = 0; y < height; y++)
            {
                float vertical = y / (float)(height - 1);
                float radius = Mathf.Lerp(0.95f, 0.10f, vertical);

                for (int x = 0; x < width; x++)
                {
                    // Max(1, center) keeps a one-pixel-wide texture from dividing by zero.
                    float horizontal = Mathf.Abs((x - center) / Mathf.Max(1f, center));
                    float side = Mathf.Clamp01(1f - (horizontal / Mathf.Max(0.08f, radius)));
                    float end = Mathf.Lerp(0.82f, 0.20f, vertical);
                    float alpha = side * end;
                    alpha *= alpha;
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Star-shaped burst: the edge radius swings between 0.72 and 1.0 of the half-size with
        /// |sin(5.5·angle)|, so alpha fades out sooner between the rays than along them, and
        /// smoothstep softens the result.
        /// </summary>
        internal static Texture2D CreateBurstTexture(string name, int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            float center = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float distance = Mathf.Sqrt((dx * dx) + (dy * dy));
                    float angle = Mathf.Atan2(dy, dx);
                    float ray = Mathf.Abs(Mathf.Sin(angle * 5.5f));
                    float outerRadius = 0.72f + (ray * 0.28f);
                    float alpha = Mathf.Clamp01(1f - (distance / outerRadius));
                    alpha = alpha * alpha * (3f - (2f * alpha));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            texture.Apply(false, true);
            return texture;
        }

        /// <summary>
        /// Blob with a noisy edge: two Perlin samples at different frequencies are blended 70/30
        /// into a boundary between 0.75 and 1.18 of the radius. The noise offsets are drawn from
        /// UnityEngine.Random on every call, so each texture made here has a different outline.
        /// </summary>
        internal static Texture2D CreateIrregularSplatTexture(string name, int size)
        {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = name;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;

            float center = (size - 1) * 0.5f;
            float radius = center * 0.95f;
            float noiseA = UnityEngine.Random.Range(0f, 100f);
            float noiseB = UnityEngine.Random.Range(100f, 200f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - center) / radius;
                    float ny = (y - center) / radius;
                    float distance = Mathf.Sqrt((nx * nx) + (ny * ny));

                    float lowNoise = Mathf.PerlinNoise(noiseA + (nx * 2.2f), noiseA + (ny * 2.2f));
                    float highNoise = Mathf.PerlinNoise(noiseB + (nx * 5.4f), noiseB + (ny * 5.4f));
                    float boundary = Mathf.Lerp(0.75f, 1.18f, (lowNoise * 0.7f) + (highNoise * 0.3f));

                    float alpha = Mathf.Clamp01(1f - (distance / Mathf.Max(0.01f, boundary)));
                    alpha = alpha * alpha * (3f - (2f * alpha));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }

            texture.Apply(false, true);
            return texture;
        }
    }

    /// <summary>
    /// Optional bridge to The Dead Remain. When that mod is present and
    /// exposes its API, newly created carcasses are queued with their
    /// centers and their stage can be read. No dependency is taken: the
    /// API is resolved by plugin GUID at runtime.
    /// </summary>
    internal static class DeadRemainBridge
    {
        /// <summary>
        /// Checked against BepInEx's chainloader plugin table; ApiTypeName is then looked up inside
        /// that plugin's own assembly.
        /// </summary>
        internal const string DeadRemainGuid = "example.valheim.thedeadremain";
        private const string ApiTypeName = "TheDeadRemain.DeadRemainApi";
        /// <summary>
        /// If a 33rd carcass arrives before the queue is drained, the oldest entry is dropped.
        /// </summary>
        private const int MaxNewCarcasses = 32;

        /// <summary>
        /// Snapshot taken when the creation event fires: the host's opaque handle, the carcass
        /// centre at that moment, and the wall-clock time of the event.
        /// </summary>
        internal struct NewCarcass
        {
            internal object Handle;
            internal Vector3 Center;
            internal float Time;
        }

        /// <summary>
        /// loadChecked and loaded cache IsLoaded. bindAttempted makes Bind run only once, so after
        /// an Unbind the bridge stays unbound for the rest of the run.
        /// </summary>
        private static bool loadChecked;
        private static bool loaded;
        private static bool bindAttempted;
        /// <summary>
        /// Kept from the Bind call because the event handler receives no log of its own.
        /// </summary>
        private static ManualLogSource bindLog;
        /// <summary>
        /// Human-readable state, overwritten at each step: not loaded, bound, or unbound with a
        /// reason.
        /// </summary>
        internal static string Status = "not checked yet";

        /// <summary>
        /// These four are set together or all null: Bind assigns them on success, and a failed Bind
        /// or an Unbind clears them.
        /// </summary>
        private static MethodInfo createdRemove;
        private static Delegate createdHandler;
        private static MethodInfo getCenter;
        private static MethodInfo getStage;

        // Newly created carcasses, oldest first, capped at MaxNewCarcasses.
        private static readonly List<NewCarcass> NewCarcasses =
            new List<NewCarcass>();

        // Reusable argument arrays, nulled after use so no handle stays
        // rooted here past the invoke.
        private static readonly object[] CenterArgs = new object[2];
        private static readonly object[] StageArgs = new object[1];

        /// <summary>
        /// Checked once; later calls return the cached answer. Any exception while reading the
        /// plugin table counts as not loaded.
        /// </summary>
        internal static bool IsLoaded()
        {
            if (loadChecked)
            {
                return loaded;
            }

            loadChecked = true;
            try
            {
                loaded = BepInEx.Bootstrap.Chainloader.PluginInfos != null
                    && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(DeadRemainGuid);
            }
            catch
            {
                loaded = false;
            }

            if (!loaded)
            {
                Status = "not loaded";
            }

            return loaded;
        }

        /// <summary>
        /// Binds lazily on the first call. Returns true only while the created-event handler and
        /// both query methods are in place, which becomes false for good after an Unbind.
        /// </summary>
        internal static bool CanFollowCarcasses(ManualLogSource log)
        {
            if (!IsLoaded())
            {
                return false;
            }

            Bind(log);
            return createdHandler != null && getCenter != null && getStage != null;
        }

        internal static bool HasNewCarcasses
        {
            get { return NewCarcasses.Count > 0; }
        }

        /// <summary>
        /// Removes and returns the oldest queued carcass. On an empty queue, created is the default
        /// value (null handle, zero centre) and the result is false.
        /// </summary>
        internal static bool TryTakeNewCarcass(out NewCarcass created)
        {
            if (NewCarcasses.Count == 0)
            {
                created = new NewCarcass();
                return false;
            }

            created = NewCarcasses[0];
            NewCarcasses.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Returns the host's stage number, or -1 for a null carcass, an unbound bridge, a non-int
        /// result or a throwing call. A throw also unbinds the bridge, so every later call returns
        /// -1 at once.
        /// </summary>
        internal static int GetStage(object carcass, ManualLogSource log)
        {
            if (carcass == null || getStage == null)
            {
                return -1;
            }

            try
            {
                StageArgs[0] = carcass;
                object result = getStage.Invoke(null, StageArgs);
                return result is int ? (int)result : -1;
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                Unbind("GetStage threw: " + inner.Message, log);
                return -1;
            }
            finally
            {
                StageArgs[0] = null;
            }
        }

        /// <summary>
        /// Subscribed by Bind through a delegate of the host's event type. Asks the host for the
        /// carcass centre right away and queues the carcass only if that call returns true with a
        /// Vector3 in the out slot; carcasses without a centre are ignored.
        /// </summary>
        private static void OnCarcassCreated(object handle)
        {
            if (handle == null || getCenter == null)
            {
                return;
            }

            try
            {
                CenterArgs[0] = handle;
                CenterArgs[1] = null;
                // Reflection writes the out Vector3 back into CenterArgs[1], which is why that
                // slot is reset before the call and read after it.
                object result = getCenter.Invoke(null, CenterArgs);
                if (!(result is bool) || !(bool)result || !(CenterArgs[1] is Vector3))
                {
                    return;
                }

                // When the queue is full the oldest entry is dropped, so the newest carcass always
                // gets in.
                if (NewCarcasses.Count >= MaxNewCarcasses)
                {
                    NewCarcasses.RemoveAt(0);
                }

                NewCarcasses.Add(new NewCarcass
                {
                    Handle = handle,
                    Center = (Vector3)CenterArgs[1],
                    Time = Time.time
                });
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                // Uses the log saved by Bind. Unbinding from inside the handler also detaches this
                // handler from the host event.
                Unbind("TryGetCarcassCenter threw: " + inner.Message, bindLog);
            }
            finally
            {
                CenterArgs[0] = null;
                CenterArgs[1] = null;
            }
        }

        /// <summary>
        /// Runs only once. Finds the API type through the registered plugin instance's assembly and
        /// checks exact shapes: an event with add and remove accessors, a static
        /// TryGetCarcassCenter returning bool with a by-ref Vector3 second parameter, and a static
        /// GetStage taking one argument and returning int. Only when all of these match is the
        /// handler subscribed and the members stored.
        /// </summary>
        private static void Bind(ManualLogSource log)
        {
            if (bindAttempted)
            {
                return;
            }

            bindAttempted = true;
            bindLog = log;

            try
            {
                Type apiType = null;
                BepInEx.PluginInfo pluginInfo;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(DeadRemainGuid, out pluginInfo)
                    && pluginInfo != null && pluginInfo.Instance != null)
                {
                    apiType = pluginInfo.Instance.GetType().Assembly
                        .GetType(ApiTypeName, false);
                }

                EventInfo createdEvent = apiType == null ? null
                    : apiType.GetEvent("CarcassCreated", BindingFlags.Public | BindingFlags.Static);
                MethodInfo tryGetCenter = apiType == null ? null
                    : apiType.GetMethod("TryGetCarcassCenter",
                        BindingFlags.Public | BindingFlags.Static);
                MethodInfo getStageMethod = apiType == null ? null
                    : apiType.GetMethod("GetStage", BindingFlags.Public | BindingFlags.Static);

                MethodInfo addMethod = createdEvent != null ? createdEvent.GetAddMethod() : null;
                MethodInfo removeMethod = createdEvent != null ? createdEvent.GetRemoveMethod() : null;
                ParameterInfo[] centerParams = tryGetCenter != null
                    ? tryGetCenter.GetParameters() : null;

                if (addMethod != null
                    && removeMethod != null
                    && tryGetCenter != null
                    && tryGetCenter.ReturnType == typeof(bool)
                    && centerParams.Length == 2
                    && centerParams[1].ParameterType == typeof(Vector3).MakeByRefType()
                    && getStageMethod != null
                    && getStageMethod.ReturnType == typeof(int)
                    && getStageMethod.GetParameters().Length == 1)
                {
                    MethodInfo handler = typeof(DeadRemainBridge).GetMethod(
                        "OnCarcassCreated", BindingFlags.Static | BindingFlags.NonPublic);
                    // Binds OnCarcassCreated to whatever delegate type the host's event declares.
                    // If that type is not compatible with a single object parameter this throws,
                    // and the catch leaves the bridge unbound.
                    Delegate invoker = Delegate.CreateDelegate(createdEvent.EventHandlerType, handler);

                    getCenter = tryGetCenter;
                    getStage = getStageMethod;
                    // The event is subscribed before createdHandler is set, so if the add call
                    // throws, createdHandler stays null and the else branch below clears the query
                    // methods.
                    addMethod.Invoke(null, new object[] { invoker });
                    createdHandler = invoker;
                    createdRemove = removeMethod;
                }
            }
            catch (Exception ex)
            {
                createdHandler = null;
                if (log != null)
                {
                    Exception inner = ex.InnerException ?? ex;
                    log.LogWarning("Crimson Blood: could not bind The Dead Remain API: " + inner.Message);
                }
            }

            if (createdHandler != null)
            {
                Status = "bound (DeadRemainApi.CarcassCreated / TryGetCarcassCenter / GetStage)";
                if (log != null)
                {
                    log.LogInfo("Crimson Blood: The Dead Remain found; kill pools last as long as their carcass has flesh on it.");
                }
            }
            else
            {
                createdRemove = null;
                getCenter = null;
                getStage = null;
                Status = "unbound (DeadRemainApi.CarcassCreated / TryGetCarcassCenter / GetStage not found)";
                if (log != null)
                {
                    log.LogWarning("Crimson Blood: The Dead Remain is loaded but its API was not found (an older build?); kill pools keep their own lifetime.");
                }
            }
        }

        /// <summary>
        /// Detaches the handler where possible, clears every bound member and the queue so no
        /// handle from the failed API is handed out, and records the reason. Bind is not retried
        /// afterwards, because bindAttempted stays true.
        /// </summary>
        private static void Unbind(string reason, ManualLogSource log)
        {
            if (createdRemove != null && createdHandler != null)
            {
                try
                {
                    createdRemove.Invoke(null, new object[] { createdHandler });
                }
                catch
                {
                    // The host is already unusable; nothing left to clean up.
                }
            }

            createdRemove = null;
            createdHandler = null;
            getCenter = null;
            getStage = null;
            NewCarcasses.Clear();
            Status = "unbound (" + reason + ")";
            if (log != null)
            {
                log.LogWarning("Crimson Blood: The Dead Remain API failed (" + reason + "); kill pools keep their own lifetime from now on.");
            }
        }
    }

    /// <summary>
    /// Optional bridge to Dismemberment: when it is installed, its
    /// DismembermentApi.OwnsWoundsFor decides which hits on creatures it
    /// wounds. The API is resolved by type name at runtime; without it the
    /// bridge falls back to treating Slash and Chop as Dismemberment's.
    /// </summary>
    internal static class DismembermentBridge
    {
        internal const string DismembermentGuid = "example.valheim.dismemberment";
        /// <summary>
        /// Assembly-qualified name for Type.GetType; when that lookup returns null, Bind searches
        /// the plugin instance's assembly instead.
        /// </summary>
        private const string ApiTypeName = "Dismemberment.DismembermentApi, Dismemberment";

        private static bool loadChecked;
        private static bool loaded;
        private static bool bindAttempted;
        /// <summary>
        /// A strongly typed delegate over the host's static method, so each hit is a direct call
        /// rather than a reflection Invoke.
        /// </summary>
        private static Func<Character, HitData, bool> ownsWoundsFor;
        internal static string Status = "not checked yet";

        /// <summary>
        /// Checked once and cached; an exception while reading the plugin table counts as not
        /// loaded.
        /// </summary>
        internal static bool IsLoaded()
        {
            if (loadChecked)
            {
                return loaded;
            }

            loadChecked = true;
            try
            {
                loaded = BepInEx.Bootstrap.Chainloader.PluginInfos != null
                    && BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(DismembermentGuid);
            }
            catch
            {
                loaded = false;
            }

            if (!loaded)
            {
                Status = "not loaded";
            }

            return loaded;
        }

        /// <summary>
        /// Returns false when the plugin is not loaded, the host's answer while the API is bound,
        /// and otherwise true exactly for Slash and Chop. The category argument is used only by
        /// that fallback rule.
        /// </summary>
        internal static bool OwnsWoundsFor(Character target, HitData hit, DamageCategory category, ManualLogSource log)
        {
            if (!IsLoaded())
            {
                return false;
            }

            Bind(log);
            if (ownsWoundsFor != null)
            {
                try
                {
                    return ownsWoundsFor(target, hit);
                }
                catch (Exception ex)
                {
                    // An API that throws is dropped for the rest of the run, and this same call
                    // falls through to the Slash/Chop rule instead of failing.
                    ownsWoundsFor = null;
                    Status = "fallback (API threw: " + ex.Message + ")";
                    if (log != null)
                    {
                        log.LogWarning("Crimson Blood: Dismemberment API threw (" + ex.Message + "); deferring Slash/Chop wounds to it from now on.");
                    }
                }
            }

            return category == DamageCategory.Slash || category == DamageCategory.Chop;
        }

        /// <summary>
        /// Runs only once. Requires a public static OwnsWoundsFor(Character, HitData) returning
        /// bool; anything else leaves ownsWoundsFor null and the fallback rule in force.
        /// </summary>
        private static void Bind(ManualLogSource log)
        {
            if (bindAttempted)
            {
                return;
            }

            bindAttempted = true;
            try
            {
                Type apiType = Type.GetType(ApiTypeName, false);
                if (apiType == null)
                {
                    // Fall back to the instance Dismemberment registered and
                    // look the API up in its assembly.
                    BepInEx.PluginInfo pluginInfo;
                    if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(DismembermentGuid, out pluginInfo)
                        && pluginInfo != null && pluginInfo.Instance != null)
                    {
                        apiType = pluginInfo.Instance.GetType().Assembly
                            .GetType("Dismemberment.DismembermentApi", false);
                    }
                }

                MethodInfo method = apiType == null ? null : apiType.GetMethod(
                    "OwnsWoundsFor", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Character), typeof(HitData) }, null);
                if (method != null && method.ReturnType == typeof(bool))
                {
                    // CreateDelegate throws if the method cannot bind to this Func type, and the
                    // catch below turns that into the fallback rule.
                    ownsWoundsFor = (Func<Character, HitData, bool>)Delegate.CreateDelegate(typeof(Func<Character, HitData, bool>), method);
                }
            }
            catch (Exception ex)
            {
                ownsWoundsFor = null;
                if (log != null)
                {
                    log.LogWarning("Crimson Blood: could not bind DismembermentApi.OwnsWoundsFor: " + ex.Message);
                }
            }

            if (ownsWoundsFor != null)
            {
                Status = "bound (DismembermentApi.OwnsWoundsFor)";
                if (log != null)
                {
                    log.LogInfo("Crimson Blood: Dismemberment found; its wounds replace Crimson Blood body marks on the hits it owns.");
                }
            }
            else
            {
                Status = "fallback (Slash/Chop rule; DismembermentApi not found)";
                if (log != null)
                {
                    log.LogWarning("Crimson Blood: Dismemberment is loaded but DismembermentApi.OwnsWoundsFor was not found; leaving all Slash/Chop wounds on creatures to it.");
                }
            }
        }
    }
}
