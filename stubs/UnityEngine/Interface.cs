// Stand-in for Unity's UI and particle components (Canvas, CanvasGroup, Animator, UI.Graphic,
// ParticleSystem, ParticleSystemRenderer): they keep their fields; Play and Stop set the playing state.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform cursor = transform.parent; cursor != null; cursor = cursor.parent)
                {
                    Canvas found = cursor.gameObject.GetComponent<Canvas>();
                    if (found != null)
                    {
                        root = found;
                    }
                }
                return root;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool blocksRaycasts { get; set; } = true;

        public bool interactable { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; }
    }

    public sealed class AnimationClip : Object
    {
        public float length { get; internal set; }
    }

    public class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;

        public RuntimeAnimatorController runtimeAnimatorController { get; internal set; }
    }

    public sealed class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }

        public void Play(bool withChildren)
        {
            isPlaying = true;
        }

        /// <summary>
        /// Ignores withChildren and the stop behaviour and only clears isPlaying, where Unity also
        /// stops child systems and clears emitted particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public bool raycastTarget { get; set; } = true;

        public Material material { get; set; }
    }
}
