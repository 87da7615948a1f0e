/*
 * Builds one screen-space overlay canvas from a list of prefabs, then shows at most one of the
 * resulting instances at a time as a fading blood overlay. Build instantiates every prefab once,
 * hidden behind a CanvasGroup at zero alpha, and records its animator and longest clip length in
 * parallel lists that share one index per instance. Flash picks a random instance, avoiding the
 * previous one when there are several, and sets its starting alpha and animator speed. Update then
 * lowers that alpha each frame on unscaled time, hiding the instance when the alpha nears zero or
 * the local player is missing or dead. Dispose hides the active instance, destroys the canvas and
 * the material copies Build made, and empties every list.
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
using UnityEngine.Networking;

namespace CrimsonBlood
{
    /// <summary>
    /// Owns the Canvas whose children are the instantiated screen-blood
    /// prefabs: instantiate once, then flash-driven alpha only (no per-frame
    /// instantiation).
    /// </summary>
    internal sealed class PackScreenBlood
    {
        /// <summary>
        /// A negative sorting order draws this overlay beneath overlay canvases at the default
        /// order 0 or above.
        /// </summary>
        internal const int CanvasSortingOrder = -10;
        /// <summary>
        /// Target on-screen time for an animated variant: Flash sets the animator speed to this
        /// divided by the fade time, so a 0.6 s fade gives speed 0.5.
        /// </summary>
        private const float VisibleClipSeconds = 0.3f;
        /// <summary>
        /// For animated variants, alpha holds at its start value until the last 20% of the fade
        /// window, then falls linearly; at progress 0.9 it is (0.1 / 0.2) = half the start alpha.
        /// </summary>
        private const float FadeOutFraction = 0.2f;

        /// <summary>
        /// variants, groups, animators and clipSeconds are index-aligned, one entry per
        /// instantiated prefab; an animators entry may be null, and a clipSeconds entry of 0 means
        /// the instance has no clip.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.GameObject> variants
            = new System.Collections.Generic.List<UnityEngine.GameObject>();
        private readonly System.Collections.Generic.List<UnityEngine.CanvasGroup> groups
            = new System.Collections.Generic.List<UnityEngine.CanvasGroup>();
        private readonly System.Collections.Generic.List<UnityEngine.Animator> animators
            = new System.Collections.Generic.List<UnityEngine.Animator>();
        /// <summary>
        /// Material copies made in Build; they are not children of the canvas, so Dispose destroys
        /// them separately.
        /// </summary>
        private readonly System.Collections.Generic.List<UnityEngine.Material> ownedMaterials
            = new System.Collections.Generic.List<UnityEngine.Material>();
        private readonly System.Collections.Generic.List<float> clipSeconds
            = new System.Collections.Generic.List<float>();

        private readonly ManualLogSource log;
        private UnityEngine.GameObject canvasObject;
        /// <summary>
        /// activeIndex is -1 when nothing is showing; lastIndex keeps the last shown index after a
        /// hide, so PickVariant can avoid repeating it.
        /// </summary>
        private int activeIndex = -1;
        private int lastIndex = -1;
        /// <summary>
        /// Overwritten by every Flash, with a floor of 0.05 s, so the divisions in Update stay
        /// finite.
        /// </summary>
        private float fadeSeconds = 1.6f;
        /// <summary>
        /// startAlpha is the alpha at the latest Flash; currentAlpha is the faded value, which a
        /// stacking Flash compares against.
        /// </summary>
        private float startAlpha;
        private float currentAlpha;
        private float fadeElapsed;

        internal int VariantCount
        {
            get { return variants.Count; }
        }

        /// <summary>
        /// Counts only the Flash calls that actually showed a variant.
        /// </summary>
        internal int Flashes { get; private set; }

        internal PackScreenBlood(ManualLogSource log)
        {
            this.log = log;
        }

        /// <summary>Instantiate every prefab once as a child of a fresh
        /// screen-space overlay Canvas. Returns the number instantiated.</summary>
        internal int Build(
            UnityEngine.Transform parent,
            System.Collections.Generic.List<UnityEngine.GameObject> prefabs)
        {
            // Build runs once: a second call returns the existing count. Null or empty input
            // leaves canvasObject null, so a later call can still build.
            if (canvasObject != null || prefabs == null || prefabs.Count == 0)
            {
                return variants.Count;
            }

            canvasObject = new UnityEngine.GameObject("CrimsonBlood_ScreenBlood");
            // The canvas stays inactive while children are added and is switched on only after the
            // loop.
            canvasObject.SetActive(false);
            canvasObject.transform.SetParent(parent, false);
            UnityEngine.Canvas canvas = canvasObject.AddComponent<UnityEngine.Canvas>();
            canvas.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = CanvasSortingOrder;

            for (int index = 0; index < prefabs.Count; index++)
            {
                UnityEngine.GameObject prefab = prefabs[index];
                if (prefab == null)
                {
                    continue;
                }

                UnityEngine.GameObject instance = UnityEngine.Object.Instantiate(
                    prefab, canvasObject.transform, false);
                // Each instance starts inactive; only Flash activates the chosen one.
                instance.SetActive(false);
                UnityEngine.RectTransform rect =
                    instance.GetComponent<UnityEngine.RectTransform>();
                if (rect != null)
                {
                    // Stretch to fill the whole canvas.
                    rect.anchorMin = UnityEngine.Vector2.zero;
                    rect.anchorMax = UnityEngine.Vector2.one;
                    rect.offsetMin = UnityEngine.Vector2.zero;
                    rect.offsetMax = UnityEngine.Vector2.zero;
                    rect.localScale = UnityEngine.Vector3.one;
                }

                UnityEngine.UI.Graphic[] graphics =
                    instance.GetComponentsInChildren<UnityEngine.UI.Graphic>(true);
                for (int g = 0; g < graphics.Length; g++)
                {
                    // Blood graphics must not take pointer input meant for the UI underneath.
                    graphics[g].raycastTarget = false;
                    // Each graphic with a hue-shift material gets its own
                    // material copy with the hue shift cleared.
                    UnityEngine.Material source = graphics[g].material;
                    if (source != null && source.HasProperty("_HueShift"))
                    {
                        if (log != null)
                        {
                            log.LogInfo("Crimson Blood: screen blood '"
                                + prefab.name + "' hueShift="
                                + source.GetFloat("_HueShift").ToString("0.#")
                                + (source.HasProperty("_BackgroundColor")
                                    ? " background=" + source.GetColor("_BackgroundColor").ToString()
                                    : "")
                                + (source.HasProperty("_EdgeColor")
                                    ? " edge=" + source.GetColor("_EdgeColor").ToString()
                                    : ""));
                        }
                        // The copy is assigned to the graphic, so the source material itself never
                        // has its _HueShift changed.
                        UnityEngine.Material instanceMaterial =
                            new UnityEngine.Material(source);
                        instanceMaterial.name = "CrimsonBlood_" + source.name;
                        // HideAndDontSave keeps the copy out of scene unloading, so only Dispose
                        // frees it.
                        instanceMaterial.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
                        instanceMaterial.SetFloat("_HueShift", 0f);
                        graphics[g].material = instanceMaterial;
                        ownedMaterials.Add(instanceMaterial);
                    }
                }

                UnityEngine.CanvasGroup group = instance.GetComponent<UnityEngine.CanvasGroup>();
                if (group == null)
                {
                    group = instance.AddComponent<UnityEngine.CanvasGroup>();
                }
                // Alpha 0 keeps the instance invisible until Flash raises it; raycasts and
                // interaction are off for the same reason as raycastTarget.
                group.alpha = 0f;
                group.blocksRaycasts = false;
                group.interactable = false;
                group.ignoreParentGroups = false;

                variants.Add(instance);
                groups.Add(group);
                UnityEngine.Animator animator =
                    instance.GetComponent<UnityEngine.Animator>();
                // length ends up as the longest clip in the controller, or 0 when there is no
                // animator, controller or clip; 0 selects the linear fade in Update.
                float length = 0f;
                if (animator != null && animator.runtimeAnimatorController != null)
                {
                    UnityEngine.AnimationClip[] clips =
                        animator.runtimeAnimatorController.animationClips;
                    for (int c = 0; clips != null && c < clips.Length; c++)
                    {
                        if (clips[c] != null && clips[c].length > length)
                        {
                            length = clips[c].length;
                        }
                    }
                }

                // A null animator is still added so the lists stay index-aligned.
                animators.Add(animator);
                clipSeconds.Add(length);
            }

            canvasObject.SetActive(true);
            // Reached only when every prefab was null; the canvas is still active but has no
            // children.
            if (variants.Count == 0 && log != null)
            {
                log.LogWarning(
                    "Crimson Blood: screen blood prefabs could not be instantiated; screen blood is off.");
            }

            return variants.Count;
        }

        /// <summary>
        /// Start (or restart) one variant fading from <paramref name="alpha"/>
        /// over <paramref name="fadeTime"/> seconds. Stacking hits pick a
        /// fresh variant and take the brighter of the current and new level.
        /// </summary>
        internal void Flash(float alpha, float fadeTime)
        {
            // Nothing to show: no instances were built, or the requested alpha is effectively
            // zero.
            if (variants.Count == 0 || alpha <= 0.001f)
            {
                return;
            }

            int pick = PickVariant();
            if (pick < 0)
            {
                return;
            }

            // Stacked hits never dim the screen: with 0.6 still showing and a new hit at 0.3, the
            // restart alpha is 0.6; a new alpha above 1 is clamped to 1.
            float restartAlpha = Mathf.Max(
                Mathf.Clamp01(alpha), activeIndex >= 0 ? currentAlpha : 0f);
            // When the pick is the same index as the active one, it is not hidden here; the
            // SetActive toggle below restarts it instead.
            if (activeIndex >= 0 && activeIndex != pick)
            {
                HideActive();
            }

            GameObject variant = variants[pick];
            // Turning the instance off and on restarts it even when it was already showing.
            variant.SetActive(false);
            variant.SetActive(true);
            activeIndex = pick;
            lastIndex = pick;
            startAlpha = restartAlpha;
            currentAlpha = restartAlpha;
            fadeElapsed = 0f;
            fadeSeconds = Mathf.Max(0.05f, fadeTime);
            groups[pick].alpha = currentAlpha;
            Animator animator = animators[pick];
            // Fade 1.6 s gives speed 0.3 / 1.6 = 0.1875; fade 0.2 s gives 1.5, clamped to 1, so
            // the clip never plays faster than normal.
            if (animator != null && clipSeconds[pick] > 0.01f)
            {
                // Scale the clip speed to the fade window so short fades
                // compress the clip.
                animator.speed = Mathf.Clamp(
                    VisibleClipSeconds / fadeSeconds, 0.05f, 1f);
            }
            // Counted only after a variant was actually shown.
            Flashes++;
        }

        internal void Update()
        {
            // Nothing is showing, so there is nothing to fade.
            if (activeIndex < 0)
            {
                return;
            }

            Player player = Player.m_localPlayer;
            // With no local player, or a dead one, the overlay is hidden at once instead of
            // fading.
            if (player == null || player.IsDead())
            {
                HideActive();
                return;
            }

            // Unscaled time keeps the fade running while the game's time scale is slowed or zero.
            fadeElapsed += Time.unscaledDeltaTime;
            // Same test Flash uses when it sets the animator speed, so the fade curve matches how
            // the variant was started.
            bool burstDriven = animators[activeIndex] != null
                && clipSeconds[activeIndex] > 0.01f;
            float progress = Mathf.Clamp01(fadeElapsed / fadeSeconds);
            // Example with startAlpha 0.8, fade 1.6 s and 1.44 s elapsed: progress is 0.9, so the
            // animated curve gives 0.8 × 0.5 = 0.4 and the linear curve gives 0.8 × 0.1 = 0.08.
            currentAlpha = burstDriven
                ? startAlpha * Mathf.Clamp01((1f - progress) / FadeOutFraction)
                : startAlpha * (1f - progress);
            // Hiding at this threshold ends the per-frame work until the next Flash.
            if (currentAlpha <= 0.001f)
            {
                HideActive();
                return;
            }

            CanvasGroup group = groups[activeIndex];
            if (group != null)
            {
                group.alpha = currentAlpha;
            }
        }

        internal void HideActive()
        {
            // The bounds check lets this run safely even after the lists were cleared.
            if (activeIndex >= 0 && activeIndex < variants.Count)
            {
                if (groups[activeIndex] != null)
                {
                    groups[activeIndex].alpha = 0f;
                }

                if (variants[activeIndex] != null)
                {
                    variants[activeIndex].SetActive(false);
                }
            }

            // lastIndex is deliberately kept, so the next pick still avoids this variant.
            activeIndex = -1;
            currentAlpha = 0f;
        }

        internal void Dispose()
        {
            // Hide first while the lists still hold the instances.
            HideActive();
            if (canvasObject != null)
            {
                // Destroying the canvas also destroys every instantiated child.
                UnityEngine.Object.Destroy(canvasObject);
                canvasObject = null;
            }

            variants.Clear();
            groups.Clear();
            animators.Clear();
            clipSeconds.Clear();
            for (int i = 0; i < ownedMaterials.Count; i++)
            {
                if (ownedMaterials[i] != null)
                {
                    UnityEngine.Object.Destroy(ownedMaterials[i]);
                }
            }
            ownedMaterials.Clear();
        }

        /// <summary>Random index, never the previously shown one (when
        /// there is more than one variant available).</summary>
        private int PickVariant()
        {
            int count = variants.Count;
            if (count == 0)
            {
                return -1;
            }

            // The integer overload excludes the upper bound, so pick is in 0..count-1.
            int pick = UnityEngine.Random.Range(0, count);
            if (count > 1 && pick == lastIndex)
            {
                // Adding an offset of 1..count-1 modulo count can never land back on lastIndex;
                // with count 4 and pick 2, Range(0, 3) yields 3, 0 or 1.
                pick = (pick + 1 + UnityEngine.Random.Range(0, count - 1)) % count;
            }
            // An instance destroyed elsewhere yields -1, and Flash then does nothing.
            if (variants[pick] == null)
            {
                return -1;
            }

            return pick;
        }
    }
}
