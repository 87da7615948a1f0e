/*
 * Hooks character damage and effect creation with Harmony, and supplies the pooled objects that
 * draw blood. A prefix on Character.ApplyDamage takes a health snapshot and opens an effect window
 * on the plugin. The matching postfix passes the hit and that earlier health to the plugin. A
 * second patch hands the objects returned by the widest EffectList.Create overload to the plugin
 * when vanilla blood is to be muted. Four MonoBehaviours (bursts, streaks, falling droplets and
 * body marks) are set up once with Initialize, reused through Activate and Deactivate, and animate
 * themselves in Update while asking the plugin for gravity, camera and visibility.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CrimsonBlood
{
    /// <summary>
    /// Carries data from the ApplyDamage prefix to its postfix through Harmony's __state. Observe
    /// stays false unless the prefix ran to its end, so the postfix ignores skipped or failed
    /// calls.
    /// </summary>
    internal sealed class CrimsonDamageSnapshot
    {
        public bool Observe;
        /// <summary>
        /// Health read before the original damage code runs, so RecordDamage can compare it with
        /// the health after the hit.
        /// </summary>
        public float HealthBefore;
    }

    /// <summary>
    /// The type array selects the single ApplyDamage overload whose parameters are exactly these
    /// four types.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage", new[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) })]
    internal static class CharacterApplyDamageCrimsonPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Character __instance, out CrimsonDamageSnapshot __state)
        {
            // The snapshot is created before the try, so the postfix receives a non-null state
            // even when this prefix returns early or throws.
            __state = new CrimsonDamageSnapshot();
            // Exceptions are caught here so that a failure in the prefix does not stop the game's
            // own damage code from running.
            try
            {
                CrimsonBloodPlugin plugin = CrimsonBloodPlugin.Instance;
                if (plugin == null)
                {
                    return;
                }

                // Counted before the observe check, so calls that are then ignored are recorded as
                // well.
                plugin.RecordHookCall();
                if (!plugin.ShouldObserve(__instance))
                {
                    return;
                }

                // Opened here, before the original method runs, so any effects the original
                // creates are created after this call.
                plugin.BeginVanillaEffectWindow(__instance);
                __state.Observe = true;
                // Falls back to 0 when there is no character instance.
                __state.HealthBefore = __instance != null ? __instance.GetHealth() : 0f;
            }
            catch (Exception exception)
            {
                // Clears Observe in case the exception came after it was set, so the postfix does
                // not record a half-prepared hit.
                __state.Observe = false;
                CrimsonBloodPlugin.LogOnce("ApplyDamage.Prefix", "ApplyDamage prefix failed (shown once): " + exception);
            }
        }

        // __0 is Harmony's name for the patched method's first argument, the HitData of this hit.
        [HarmonyPostfix]
        private static void Postfix(Character __instance, HitData __0, CrimsonDamageSnapshot __state)
        {
            try
            {
                // Returns when the prefix skipped or failed the call, and also when the state is
                // missing.
                if (__state == null || !__state.Observe || __instance == null)
                {
                    return;
                }

                CrimsonBloodPlugin plugin = CrimsonBloodPlugin.Instance;
                if (plugin != null)
                {
                    plugin.RecordDamage(__instance, __0, __state.HealthBefore);
                }
            }
            catch (Exception exception)
            {
                CrimsonBloodPlugin.LogOnce("ApplyDamage.Postfix", "ApplyDamage postfix failed (shown once): " + exception);
            }
        }
    }

    /// <summary>
    /// A bare HarmonyPatch combined with HarmonyTargetMethod lets the target be chosen by
    /// reflection at patch time instead of by a fixed signature.
    /// </summary>
    [HarmonyPatch]
    internal static class EffectListCreateCrimsonPatch
    {
        [HarmonyTargetMethod]
        private static System.Reflection.MethodBase TargetMethod()
        {
            try
            {
                // Searches only public instance methods.
                System.Reflection.MethodInfo[] methods = typeof(EffectList).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                System.Reflection.MethodInfo selected = null;
                int selectedParameterCount = -1;
                for (int index = 0; index < methods.Length; index++)
                {
                    System.Reflection.MethodInfo candidate = methods[index];
                    // A candidate must be named Create and return GameObject[]. Overloads with any
                    // other return type are ignored.
                    if (candidate.Name != "Create" || candidate.ReturnType != typeof(GameObject[]))
                    {
                        continue;
                    }

                    int parameterCount = candidate.GetParameters().Length;
                    // The strict comparison keeps the overload with the most parameters. For
                    // example, given Create overloads with 3 and 5 parameters, the 5-parameter one
                    // is chosen. When two overloads have equal counts, the first one reflection
                    // lists is kept.
                    if (parameterCount > selectedParameterCount)
                    {
                        selectedParameterCount = parameterCount;
                        selected = candidate;
                    }
                }
                // Null when no overload matched.
                return selected;
            }
            catch
            {
                // A reflection failure also yields null.
                return null;
            }
        }

        /// <summary>
        /// __result is the array returned by the patched Create call.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(GameObject[] __result)
        {
            CrimsonBloodPlugin plugin = CrimsonBloodPlugin.Instance;
            // Does nothing unless a plugin exists and its mute setting is on.
            if (plugin == null || !plugin.DisableVanillaBloodEffects)
            {
                return;
            }

            try
            {
                plugin.OnVanillaEffectsCreated(__result);
            }
            catch (Exception exception)
            {
                CrimsonBloodPlugin.LogOnce("EffectList.Create.Postfix", "vanilla blood mute failed (shown once): " + exception);
            }
        }
    }

    /// <summary>
    /// Camera-facing sprite that sinks slowly under a small share of gravity. It steps through its
    /// frame list over its life, swells, and fades out over the last 45 percent of its lifetime.
    /// </summary>
    internal sealed class CrimsonBloodBurst : MonoBehaviour
    {
        private CrimsonBloodPlugin plugin;
        private Renderer cachedRenderer;
        /// <summary>
        /// One property block per instance lets each burst set its own texture and color without
        /// creating material copies.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        private List<Texture2D> frames;
        private Vector3 velocity;
        private float remainingLifetime;
        private float startLifetime;
        private float baseSize;
        private float rotationDegrees;
        private Color color;
        /// <summary>
        /// Index of the frame ApplyFrame last wrote. UpdateBillboardAndScale reads it to match the
        /// quad to that frame's aspect ratio. A value of -1 means no frame has been written yet.
        /// </summary>
        private int lastFrameIndex;

        /// <summary>
        /// Time.time at the most recent Activate.
        /// </summary>
        internal float ActivatedAt
        {
            get;
            private set;
        }

        /// <summary>
        /// Must run before Activate. Until it does, plugin is null, so the first Update deactivates
        /// the burst.
        /// </summary>
        internal void Initialize(CrimsonBloodPlugin sourcePlugin, Renderer renderer)
        {
            plugin = sourcePlugin;
            cachedRenderer = renderer;
            propertyBlock = new MaterialPropertyBlock();
        }

        internal void Activate(Transform owner, Vector3 position, Vector3 startVelocity, float size, float lifetime, Color startColor, List<Texture2D> sourceFrames, float randomRotation)
        {
            velocity = startVelocity;
            // The 0.05 floors keep the age division in Update away from zero and the quad from
            // collapsing.
            remainingLifetime = Mathf.Max(0.05f, lifetime);
            startLifetime = remainingLifetime;
            baseSize = Mathf.Max(0.05f, size);
            rotationDegrees = randomRotation;
            color = startColor;
            // An empty list is treated as no frames. Only the color is then written, and the
            // aspect ratio stays 1.
            frames = sourceFrames != null && sourceFrames.Count > 0 ? sourceFrames : null;
            lastFrameIndex = -1;
            ActivatedAt = Time.time;

            transform.position = position;
            if (cachedRenderer != null)
            {
                cachedRenderer.enabled = true;
            }
            // ApplyFrame runs first because it sets lastFrameIndex, which UpdateBillboardAndScale
            // needs for the aspect ratio.
            ApplyFrame(0, color);
            UpdateBillboardAndScale(0f);
            // The object is enabled last, after its position, frame and scale are set, so its
            // first rendered frame is already configured.
            gameObject.SetActive(true);
        }

        internal void Deactivate()
        {
            frames = null;
            if (cachedRenderer != null)
            {
                cachedRenderer.enabled = true;
            }
            gameObject.SetActive(false);
        }

        private void Update()
        {
            // Without a plugin there is no gravity multiplier or camera to read, so the burst
            // returns itself to the pool.
            if (plugin == null)
            {
                Deactivate();
                return;
            }

            float deltaTime = Time.deltaTime;
            remainingLifetime -= deltaTime;
            // Uses 12 percent of gravity times the plugin multiplier. For example, with gravity at
            // -9.81 and a multiplier of 1, the burst accelerates downward at about 1.18 per second
            // squared.
            velocity += Physics.gravity * (plugin.DropletGravityMultiplier * 0.12f) * deltaTime;
            transform.position += velocity * deltaTime;

            // Runs from 0 at activation to 1 at expiry.
            float normalizedAge = 1f - Mathf.Clamp01(remainingLifetime / Mathf.Max(0.01f, startLifetime));
            // For example, with 8 frames at age 0.5 the frame is floor(4) = 4. At age 1 the floor
            // gives 8, which is clamped to the last index, 7.
            int frameIndex = frames == null || frames.Count == 0
                ? 0
                : Mathf.Min(frames.Count - 1, Mathf.FloorToInt(normalizedAge * frames.Count));
            Color animatedColor = color;
            // Alpha stays full until age 0.55 and then falls linearly to 0. For example, at age
            // 0.775 the factor is 0.225 / 0.45 = 0.5.
            float fadeAlpha = normalizedAge > 0.55f ? Mathf.Clamp01((1f - normalizedAge) / 0.45f) : 1f;
            animatedColor.a *= fadeAlpha;
            ApplyFrame(frameIndex, animatedColor);
            UpdateBillboardAndScale(normalizedAge);

            if (cachedRenderer != null)
            {
                // Visibility is asked of the plugin every frame at the current position.
                cachedRenderer.enabled = plugin.ShouldRenderEffectAt(transform.position, false);
            }
            if (remainingLifetime <= 0f)
            {
                Deactivate();
            }
        }

        private void UpdateBillboardAndScale(float age)
        {
            Camera camera = plugin != null ? plugin.RenderCamera : null;
            if (camera != null)
            {
                Vector3 toCamera = camera.transform.position - transform.position;
                // Skips turning when the camera sits almost on the quad, because the look
                // direction would be undefined there.
                if (toCamera.sqrMagnitude > 0.001f)
                {
                    // Faces the camera along its up vector, then spins about the view axis by the
                    // burst's fixed random angle.
                    transform.rotation = Quaternion.LookRotation(toCamera.normalized, camera.transform.up)
                        * Quaternion.Euler(0f, 0f, rotationDegrees);
                }
            }

            Texture2D activeFrame = frames != null && frames.Count > 0
                ? frames[Mathf.Clamp(lastFrameIndex, 0, frames.Count - 1)]
                : null;
            float aspect = activeFrame != null && activeFrame.height > 0
                ? (float)activeFrame.width / activeFrame.height
                : 1f;
            // The scale grows from 0.38 at age 0 to 1.18 at age 0.68, then holds. For example, at
            // age 0.34 it is 0.78.
            float pulse = Mathf.Lerp(0.38f, 1.18f, Mathf.Clamp01(age / 0.68f));
            // The width is multiplied by the frame's aspect ratio so that non-square frames are
            // not squashed.
            transform.localScale = new Vector3(baseSize * aspect * pulse, baseSize * pulse, 1f);
        }

        private void ApplyFrame(int frameIndex, Color targetColor)
        {
            if (cachedRenderer == null)
            {
                return;
            }
            if (frames != null && frames.Count > 0)
            {
                frameIndex = Mathf.Clamp(frameIndex, 0, frames.Count - 1);
                lastFrameIndex = frameIndex;
                Texture2D texture = frames[frameIndex];
                // Texture and color are written under both the _MainTex/_Color and the
                // _BaseMap/_BaseColor names, so either shader naming picks them up.
                propertyBlock.SetTexture("_MainTex", texture);
                propertyBlock.SetTexture("_BaseMap", texture);
            }
            propertyBlock.SetColor("_Color", targetColor);
            propertyBlock.SetColor("_BaseColor", targetColor);
            cachedRenderer.SetPropertyBlock(propertyBlock);
        }
    }

    /// <summary>
    /// Camera-facing streak stretched along its on-screen motion. It falls under 34 percent of
    /// scaled gravity and fades over the last 38 percent of its life.
    /// </summary>
    internal sealed class CrimsonBloodStreak : MonoBehaviour
    {
        private CrimsonBloodPlugin plugin;
        private Renderer cachedRenderer;
        private MaterialPropertyBlock propertyBlock;
        private Vector3 velocity;
        private float remainingLifetime;
        private float startLifetime;
        private float width;
        private float rotationDegrees;
        private Color color;
        private Texture2D texture;

        internal float ActivatedAt
        {
            get;
            private set;
        }

        internal void Initialize(CrimsonBloodPlugin sourcePlugin, Renderer renderer)
        {
            plugin = sourcePlugin;
            cachedRenderer = renderer;
            propertyBlock = new MaterialPropertyBlock();
        }

        internal void Activate(Transform owner, Vector3 position, Vector3 startVelocity, float startWidth, float lifetime, Color startColor, Texture2D startTexture, float randomRotation)
        {
            velocity = startVelocity;
            remainingLifetime = Mathf.Max(0.05f, lifetime);
            startLifetime = remainingLifetime;
            // The width floor of 0.008 keeps the streak, and the lengths derived from it, from
            // shrinking to nothing.
            width = Mathf.Max(0.008f, startWidth);
            color = startColor;
            texture = startTexture;
            rotationDegrees = randomRotation;
            ActivatedAt = Time.time;

            transform.position = position;
            if (cachedRenderer != null)
            {
                cachedRenderer.enabled = true;
            }
            ApplyTextureAndColor(color);
            UpdateBillboardAndScale();
            gameObject.SetActive(true);
        }

        internal void Deactivate()
        {
            texture = null;
            if (cachedRenderer != null)
            {
                cachedRenderer.enabled = true;
            }
            gameObject.SetActive(false);
        }

        private void Update()
        {
            if (plugin == null)
            {
                Deactivate();
                return;
            }

            float deltaTime = Time.deltaTime;
            remainingLifetime -= deltaTime;
            velocity += Physics.gravity * (plugin.DropletGravityMultiplier * 0.34f) * deltaTime;
            transform.position += velocity * deltaTime;

            Color animatedColor = color;
            // Alpha fades over the last 38 percent of the lifetime, with a window of at least 0.04
            // seconds. For example, with a 1-second lifetime and 0.19 seconds left, alpha is 0.19
            // / 0.38 = 0.5.
            animatedColor.a *= Mathf.Clamp01(remainingLifetime / Mathf.Max(0.04f, startLifetime * 0.38f));
            ApplyTextureAndColor(animatedColor);
            UpdateBillboardAndScale();

            if (cachedRenderer != null)
            {
                cachedRenderer.enabled = plugin.ShouldRenderEffectAt(transform.position, false);
            }
            if (remainingLifetime <= 0f)
            {
                Deactivate();
            }
        }

        private void UpdateBillboardAndScale()
        {
            Camera camera = plugin != null ? plugin.RenderCamera : null;
            float speed = velocity.magnitude;
            float alignedRotation = rotationDegrees;
            Quaternion facing = Quaternion.identity;
            if (camera != null)
            {
                Vector3 toCamera = camera.transform.position - transform.position;
                if (toCamera.sqrMagnitude > 0.001f)
                {
                    facing = Quaternion.LookRotation(toCamera.normalized, camera.transform.up);
                }
                // Below this speed the direction is undefined, so the random rotation is kept.
                if (speed > 0.001f)
                {
                    Vector3 direction = velocity / speed;
                    // Projects the motion onto the camera's right and up axes to get its on-screen
                    // direction.
                    float screenX = Vector3.Dot(direction, camera.transform.right);
                    float screenY = Vector3.Dot(direction, camera.transform.up);
                    // The 90-degree offset puts the quad's local Y axis along the motion. Moving
                    // up the screen gives 0 degrees, and moving down gives 90 - (-90) = 180
                    // degrees.
                    alignedRotation = 90f - Mathf.Atan2(screenY, screenX) * Mathf.Rad2Deg;
                }
            }
            transform.rotation = facing * Quaternion.Euler(0f, 0f, alignedRotation);

            float normalizedAge = 1f - Mathf.Clamp01(remainingLifetime / Mathf.Max(0.01f, startLifetime));
            // The length shrinks from 8.5 widths at age 0 to about 5.67 widths at expiry. At age 1
            // the lerp factor is 0.55, giving 2.2 + 0.55 × 6.3.
            float stretchedLength = Mathf.Lerp(width * 2.2f, width * 8.5f, Mathf.Clamp01(1f - normalizedAge * 0.45f));
            float imageAspect = texture != null && texture.height > 0 ? (float)texture.width / texture.height : 1f;
            transform.localScale = new Vector3(width * imageAspect, stretchedLength, 1f);
        }

        private void ApplyTextureAndColor(Color targetColor)
        {
            if (cachedRenderer == null)
            {
                return;
            }
            propertyBlock.SetTexture("_MainTex", texture);
            propertyBlock.SetTexture("_BaseMap", texture);
            propertyBlock.SetColor("_Color", targetColor);
            propertyBlock.SetColor("_BaseColor", targetColor);
            cachedRenderer.SetPropertyBlock(propertyBlock);
        }
    }

    /// <summary>
    /// Falling drop that moves under full scaled gravity and sweeps a sphere along each frame's
    /// step. On a hit it asks the plugin to place a mark at the surface. If its lifetime ends in
    /// the air, it asks the plugin for a fallback landing at its last position.
    /// </summary>
    internal sealed class CrimsonBloodDroplet : MonoBehaviour
    {
        /// <summary>
        /// One static buffer shared by every droplet so that casts allocate nothing. Any hits
        /// beyond 16 on a single cast are not seen.
        /// </summary>
        private static readonly RaycastHit[] SurfaceHits = new RaycastHit[16];
        private CrimsonBloodPlugin plugin;
        private Renderer cachedRenderer;
        private MaterialPropertyBlock propertyBlock;
        /// <summary>
        /// Colliders inside this hierarchy are skipped, and the owner is passed along to both
        /// landing calls.
        /// </summary>
        private Transform owner;
        private Vector3 velocity;
        private float remainingLifetime;
        private float startLifetime;
        private float dropletScale;
        /// <summary>
        /// Not used in flight, only passed on when landing. It is floored at 0.2 in Activate.
        /// </summary>
        private float landingScale;
        private float randomRotation;
        private Color color;
        private Texture2D texture;

        internal float ActivatedAt
        {
            get;
            private set;
        }

        internal void Initialize(CrimsonBloodPlugin sourcePlugin, Renderer renderer)
        {
            plugin = sourcePlugin;
            cachedRenderer = renderer;
            propertyBlock = new MaterialPropertyBlock();
        }

        internal void Activate(Transform sourceOwner, Vector3 position, Vector3 startVelocity, float startScale, float lifetime, float startLandingScale, Color startColor, Texture2D startTexture, float startRotation)
        {
            owner = sourceOwner;
            velocity = startVelocity;
            dropletScale = Mathf.Max(0.012f, startScale);
            landingScale = Mathf.Max(0.2f, startLandingScale);
            remainingLifetime = Mathf.Max(0.08f, lifetime);
            startLifetime = remainingLifetime;
            color = startColor;
            texture = startTexture;
            randomRotation = startRotation;
            ActivatedAt = Time.time;

            transform.position = position;
            if (cachedRenderer != null)
            {
                cachedRenderer.enabled = true;
            }
            ApplyTextureAndColor(color);
            UpdateBillboardAndScale();
            gameObject.SetActive(true);
        }

        internal void Deactivate()
        {
            owner = null;
            texture = null;
            if (cachedRenderer != null)
            {
                cachedRenderer.enabled = true;
            }
            gameObject.SetActive(false);
        }

        private void Update()
        {
            if (plugin == null)
            {
                Deactivate();
                return;
            }

            float deltaTime = Time.deltaTime;
            remainingLifetime -= deltaTime;
            // The origin is captured before moving, so the sweep covers exactly this frame's step.
            Vector3 origin = transform.position;
            velocity += Physics.gravity * plugin.DropletGravityMultiplier * deltaTime;
            Vector3 destination = origin + velocity * deltaTime;

            RaycastHit hit;
            // The surface test runs before the position is advanced, so a droplet is never drawn
            // past a surface it reached this frame.
            if (TryFindSurface(origin, destination, out hit))
            {
                // The hit collider's transform is passed as the parent for the landing mark.
                Transform placementParent = hit.collider != null ? hit.collider.transform : null;
                plugin.LandDropletOnSurface(owner, hit.point, hit.normal, placementParent, dropletScale, landingScale, color);
                Deactivate();
                return;
            }

            transform.position = destination;
            UpdateBillboardAndScale();
            Color animatedColor = color;
            // Alpha fades over the last 30 percent of the lifetime, with a window of at least 0.08
            // seconds.
            animatedColor.a *= Mathf.Clamp01(remainingLifetime / Mathf.Max(0.08f, startLifetime * 0.3f));
            ApplyTextureAndColor(animatedColor);
            if (cachedRenderer != null)
            {
                cachedRenderer.enabled = plugin.ShouldRenderEffectAt(transform.position, false);
            }

            if (remainingLifetime <= 0f)
            {
                // A droplet whose lifetime ends without a hit is still handed to the plugin at its
                // current position before it deactivates.
                plugin.LandDropletFallback(owner, transform.position, dropletScale, landingScale, color);
                Deactivate();
            }
        }

        private bool TryFindSurface(Vector3 from, Vector3 to, out RaycastHit bestHit)
        {
            bestHit = default(RaycastHit);
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A zero step, such as when Time.deltaTime is 0, casts nothing.
            if (distance <= 0.0001f)
            {
                return false;
            }

            Vector3 direction = delta / distance;
            // The cast radius is 22 percent of the droplet scale, with a floor of 0.003. For
            // example, a scale of 0.05 gives a radius of 0.011.
            float radius = Mathf.Max(0.003f, dropletScale * 0.22f);
            // An extra 0.018 of reach catches surfaces just past this step. The mask ~0 covers all
            // layers, and trigger colliders are ignored.
            int hitCount = Physics.SphereCastNonAlloc(from, radius, direction, SurfaceHits, distance + 0.018f, ~0, QueryTriggerInteraction.Ignore);
            float bestDistance = float.MaxValue;
            bool found = false;
            for (int index = 0; index < hitCount; index++)
            {
                Collider collider = SurfaceHits[index].collider;
                if (collider == null)
                {
                    continue;
                }
                if (owner != null && collider.transform.IsChildOf(owner))
                {
                    continue;
                }
                if (plugin.IsRejectedBloodSurface(collider))
                {
                    continue;
                }
                Vector3 normal = SurfaceHits[index].normal;
                if (!plugin.IsValidBloodSurfaceNormal(normal))
                {
                    continue;
                }
                float candidateDistance = SurfaceHits[index].distance;
                // Keeps the nearest accepted hit rather than relying on the order of the array.
                if (candidateDistance >= bestDistance)
                {
                    continue;
                }
                bestDistance = candidateDistance;
                bestHit = SurfaceHits[index];
                found = true;
            }
            return found;
        }

        private void UpdateBillboardAndScale()
        {
            Camera camera = plugin != null ? plugin.RenderCamera : null;
            float speed = velocity.magnitude;
            // The stretch grows with speed and is clamped to the range 0.7 to 2.25. For example,
            // at speed 10 it is 0.7 + 0.75 = 1.45, and at speeds of about 20.7 or more it is 2.25.
            float velocityStretch = Mathf.Clamp(0.7f + speed * 0.075f, 0.7f, 2.25f);
            float alignedRotation = randomRotation;
            Quaternion facing = Quaternion.identity;
            if (camera != null)
            {
                Vector3 toCamera = camera.transform.position - transform.position;
                if (toCamera.sqrMagnitude > 0.001f)
                {
                    facing = Quaternion.LookRotation(toCamera.normalized, camera.transform.up);
                }
                if (speed > 0.001f)
                {
                    Vector3 direction = velocity / speed;
                    float screenX = Vector3.Dot(direction, camera.transform.right);
                    float screenY = Vector3.Dot(direction, camera.transform.up);
                    // Uses the same screen-space alignment as the streak: the quad's local Y axis
                    // follows the motion.
                    alignedRotation = 90f - Mathf.Atan2(screenY, screenX) * Mathf.Rad2Deg;
                }
            }
            transform.rotation = facing * Quaternion.Euler(0f, 0f, alignedRotation);

            float textureAspect = texture != null && texture.height > 0 ? (float)texture.width / texture.height : 1f;
            // Faster drops become thinner. For example, a stretch of 1.45 gives a lerp factor of
            // 0.484, so the width factor is about 0.755 of dropletScale.
            float width = dropletScale * Mathf.Lerp(0.92f, 0.58f, Mathf.Clamp01((velocityStretch - 0.7f) / 1.55f));
            float length = dropletScale * velocityStretch;
            transform.localScale = new Vector3(width * textureAspect, length, 1f);
        }

        private void ApplyTextureAndColor(Color targetColor)
        {
            if (cachedRenderer == null)
            {
                return;
            }
            propertyBlock.SetTexture("_MainTex", texture);
            propertyBlock.SetTexture("_BaseMap", texture);
            propertyBlock.SetColor("_Color", targetColor);
            propertyBlock.SetColor("_BaseColor", targetColor);
            cachedRenderer.SetPropertyBlock(propertyBlock);
        }
    }

    /// <summary>
    /// Blood mark attached either to a surface, as a quad that grows into place, or to a skin,
    /// using its own dynamic mesh. It fades near the end of its life and then returns to the pool
    /// under the plugin's transform.
    /// </summary>
    internal sealed class CrimsonBloodBodyMark : MonoBehaviour
    {
        private CrimsonBloodPlugin plugin;
        private MeshRenderer meshRenderer;
        private MaterialPropertyBlock propertyBlock;
        private Transform attachedParent;
        private float remainingLifetime;
        private float startLifetime;
        private float settledSize;
        private Color color;
        private Texture2D texture;
        private MeshFilter meshFilter;
        /// <summary>
        /// The filter's original mesh, captured in Initialize so surface marks can switch back to
        /// it after being used on skin.
        /// </summary>
        private Mesh quadMesh;
        private Mesh skinMesh;
        private bool onSkin;
        private Material defaultMaterial;
        /// <summary>
        /// True while a pack material is in use. In that mode, color and _Opacity are written
        /// separately, no texture is set, and the quad is oriented with the reverse forward
        /// reference.
        /// </summary>
        private bool packMode;
        /// <summary>
        /// Starts at -1 so that the first ApplyAlpha after activation always writes the property
        /// block.
        /// </summary>
        private float writtenAlpha = -1f;

        internal float ActivatedAt
        {
            get;
            private set;
        }

        /// <summary>
        /// Created lazily, once per instance. HideAndDontSave keeps it out of the hierarchy and out
        /// of automatic unloading, so OnDestroy must destroy it.
        /// </summary>
        internal Mesh SkinMesh
        {
            get
            {
                if (skinMesh == null)
                {
                    skinMesh = new Mesh();
                    skinMesh.name = "CrimsonBlood_SkinMark";
                    skinMesh.hideFlags = HideFlags.HideAndDontSave;
                    skinMesh.MarkDynamic();
                }
                return skinMesh;
            }
        }

        /// <summary>
        /// Must run before either Activate method, because it captures the quad mesh and default
        /// material used when switching modes.
        /// </summary>
        internal void Initialize(CrimsonBloodPlugin sourcePlugin, MeshRenderer renderer)
        {
            plugin = sourcePlugin;
            meshRenderer = renderer;
            propertyBlock = new MaterialPropertyBlock();
            meshFilter = GetComponent<MeshFilter>();
            quadMesh = meshFilter != null ? meshFilter.sharedMesh : null;
            defaultMaterial = renderer != null ? renderer.sharedMaterial : null;
        }

        /// <summary>
        /// Clearing the block keeps texture or color values from the previous mode from lingering
        /// into the new one.
        /// </summary>
        private void UseMaterial(Material packMaterial)
        {
            packMode = packMaterial != null;
            if (meshRenderer != null)
            {
                meshRenderer.sharedMaterial = packMode ? packMaterial : defaultMaterial;
            }
            if (propertyBlock != null)
            {
                propertyBlock.Clear();
            }
            writtenAlpha = -1f;
        }

        internal void ActivateOnSkin(Transform parent, float lifetime, Color startColor, Texture2D startTexture, Material packMaterial = null)
        {
            UseMaterial(packMaterial);
            attachedParent = parent;
            onSkin = true;
            // With the local transform zeroed, the skin mesh's own vertex positions alone decide
            // where the mark sits relative to the parent.
            transform.SetParent(parent, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
            if (meshFilter != null)
            {
                meshFilter.sharedMesh = SkinMesh;
            }
            // The lifetime floor of 0.25 seconds applies to both activation paths.
            remainingLifetime = Mathf.Max(0.25f, lifetime);
            startLifetime = remainingLifetime;
            color = startColor;
            texture = startTexture;
            ActivatedAt = Time.time;
            if (meshRenderer != null)
            {
                meshRenderer.enabled = true;
            }
            ApplyAlpha(1f);
            gameObject.SetActive(true);
        }

        internal void Activate(Transform parent, Vector3 worldPosition, Vector3 outwardNormal, float size, float lifetime, Color startColor, Texture2D startTexture, float rotationDegrees, Material packMaterial = null)
        {
            UseMaterial(packMaterial);
            attachedParent = parent;
            onSkin = false;
            if (meshFilter != null && quadMesh != null)
            {
                meshFilter.sharedMesh = quadMesh;
            }
            // worldPositionStays is true here, so the position and rotation below are set in world
            // space.
            transform.SetParent(parent, true);
            remainingLifetime = Mathf.Max(0.25f, lifetime);
            startLifetime = remainingLifetime;
            settledSize = Mathf.Max(0.035f, size);
            color = startColor;
            texture = startTexture;
            ActivatedAt = Time.time;
            // A near-zero normal falls back to Vector3.forward.
            Vector3 normal = outwardNormal.sqrMagnitude > 0.0001f ? outwardNormal.normalized : Vector3.forward;
            // The mark is lifted off the surface along the normal, by 0.006 when no plugin is set.
            float surfaceOffset = plugin == null ? 0.006f : plugin.SurfaceOffset;
            transform.position = worldPosition + normal * surfaceOffset;
            // In pack mode the mesh's -Z axis is turned onto the normal instead of its +Z axis.
            Vector3 forwardReference = packMode ? Vector3.back : Vector3.forward;
            transform.rotation = Quaternion.FromToRotation(forwardReference, normal) * Quaternion.Euler(0f, 0f, rotationDegrees);
            // Starts at 35 percent of the settled size, and Update grows it from there.
            ApplyWorldScale(settledSize * 0.35f);
            if (meshRenderer != null)
            {
                meshRenderer.enabled = true;
            }
            ApplyAlpha(1f);
            gameObject.SetActive(true);
        }

        internal void Deactivate()
        {
            attachedParent = null;
            texture = null;
            // Reparents under the plugin so a pooled mark no longer follows its old parent and is
            // not destroyed along with it.
            if (plugin != null && plugin.transform != null)
            {
                transform.SetParent(plugin.transform, false);
            }
            if (meshRenderer != null)
            {
                meshRenderer.enabled = true;
            }
            gameObject.SetActive(false);
        }

        private void Update()
        {
            // attachedParent also compares equal to null once the parent object has been
            // destroyed, which ends the mark.
            if (plugin == null || attachedParent == null)
            {
                Deactivate();
                return;
            }

            remainingLifetime -= Time.deltaTime;
            if (remainingLifetime <= 0f)
            {
                Deactivate();
                return;
            }

            // A freshly placed surface mark grows to its settled size.
            // Skin marks keep their scale.
            if (!onSkin)
            {
                const float GrowDuration = 0.18f;
                // For example, 0.09 seconds after activation the progress is 0.5, which stays 0.5
                // after smoothstep and gives a scale of 0.675 of the settled size.
                float progress = Mathf.Clamp01(Mathf.Max(0f, Time.time - ActivatedAt) / GrowDuration);
                progress = progress * progress * (3f - 2f * progress); // smoothstep
                ApplyWorldScale(settledSize * Mathf.Lerp(0.35f, 1f, progress));
            }

            // The fade window is the larger of 2 seconds and 18 percent of the lifetime. For
            // example, a 20-second mark fades over its last 3.6 seconds and is at alpha 0.5 with
            // 1.8 seconds left.
            float fadeStart = Mathf.Max(2.0f, startLifetime * 0.18f);
            float alpha = remainingLifetime < fadeStart ? Mathf.Clamp01(remainingLifetime / fadeStart) : 1f;
            // Skips property-block writes when the alpha has changed by 0.004 or less.
            if (Mathf.Abs(alpha - writtenAlpha) > 0.004f)
            {
                ApplyAlpha(alpha);
            }
            if (meshRenderer != null)
            {
                meshRenderer.enabled = plugin.ShouldRenderEffectAt(transform.position, false);
            }
        }

        private void ApplyAlpha(float alpha)
        {
            writtenAlpha = alpha;
            if (packMode)
            {
                ApplyPackColor(alpha);
                return;
            }
            Color fadedColor = color;
            fadedColor.a *= alpha;
            ApplyTextureAndColor(fadedColor);
        }

        /// <summary>
        /// The color is written unfaded, and the fade goes only through _Opacity.
        /// </summary>
        private void ApplyPackColor(float opacity)
        {
            if (meshRenderer == null)
            {
                return;
            }
            propertyBlock.SetColor("_Color", color);
            propertyBlock.SetFloat("_Opacity", opacity);
            meshRenderer.SetPropertyBlock(propertyBlock);
        }

        private void OnDestroy()
        {
            if (skinMesh != null)
            {
                Destroy(skinMesh);
                skinMesh = null;
            }
        }

        /// <summary>
        /// Divides by the parent's world scale so the mark's world size equals the clamped size.
        /// For example, a size of 0.1 under a parent scaled by 2 gets a local scale of 0.05. Parent
        /// axes near zero use the raw size.
        /// </summary>
        private void ApplyWorldScale(float desiredWorldSize)
        {
            // The desired size is clamped to the range 0.02 to 0.6.
            float clampedSize = Mathf.Clamp(desiredWorldSize, 0.02f, 0.6f);
            Vector3 parentScale = transform.parent != null ? transform.parent.lossyScale : Vector3.one;
            float xScale = Mathf.Abs(parentScale.x) > 0.0001f ? clampedSize / Mathf.Abs(parentScale.x) : clampedSize;
            float yScale = Mathf.Abs(parentScale.y) > 0.0001f ? clampedSize / Mathf.Abs(parentScale.y) : clampedSize;
            float zScale = Mathf.Abs(parentScale.z) > 0.0001f ? clampedSize / Mathf.Abs(parentScale.z) : clampedSize;
            transform.localScale = new Vector3(xScale, yScale, zScale);
        }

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
}
