// Stand-in for Unity's player loop, Time and Input. StandIn is the host-driving side that only the
// stand-in has: Frame advances the clock and runs Update and coroutines, Press queues a key for the next
// frame, Reset destroys every object and sets the clock back to 0.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        G = 103,
        F11 = 292,
        F12 = 293
    }

    public static class Time
    {
        /// <summary>
        /// time and unscaledTime grow by the same step in every Frame, as this stub has no
        /// timeScale, unlike Unity, where time follows Time.timeScale.
        /// </summary>
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        public static float unscaledTime { get; internal set; }

        public static float unscaledDeltaTime { get; internal set; }

        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Queued = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return Down.Contains(key);
        }
    }

    public static class StandIn
    {
        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Queued);
            Input.Queued.Clear();
            Behaviours.RemoveAll(b => b.destroyed);
            MonoBehaviour[] running = Behaviours.ToArray();
            for (int i = 0; i < running.Length; i++)
            {
                MonoBehaviour behaviour = running[i];
                if (behaviour.destroyed || !behaviour.awoken || !behaviour.isActiveAndEnabled)
                {
                    continue;
                }
                Run(() => behaviour.SendMessageByName("Update"));
            }
            // Coroutines are stepped for every behaviour taken at the start of the frame, even one
            // destroyed or deactivated during Update, unlike Unity, which stops coroutines when
            // the object is destroyed or deactivated.
            for (int i = 0; i < running.Length; i++)
            {
                Coroutine[] coroutines = running[i].coroutines.ToArray();
                for (int c = 0; c < coroutines.Length; c++)
                {
                    Step(coroutines[c]);
                }
                running[i].coroutines.RemoveAll(c => c.frames.Count == 0);
            }
            Input.Down.Clear();
        }

        public static void Press(KeyCode key)
        {
            Input.Queued.Add(key);
        }

        public static void Reset()
        {
            GameObject[] all = Objects.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                if (!all[i].destroyed && all[i].transform.parent == null)
                {
                    Run(() => Object.Destroy(all[i]));
                }
            }
            Objects.Clear();
            Behaviours.Clear();
            Input.Queued.Clear();
            Input.Down.Clear();
            Time.time = 0f;
            Time.unscaledTime = 0f;
            Time.deltaTime = 0f;
            Time.unscaledDeltaTime = 0f;
            Time.frameCount = 0;
            Random.Source = new System.Random(1);
        }

        internal static void Track(GameObject gameObject)
        {
            Objects.RemoveAll(o => o.destroyed);
            Objects.Add(gameObject);
        }

        internal static void Track(MonoBehaviour behaviour)
        {
            Behaviours.Add(behaviour);
        }

        // Runs a coroutine until it yields something that waits for the next frame or an unfinished operation.
        internal static void Step(Coroutine coroutine)
        {
            while (coroutine.frames.Count > 0)
            {
                // Only an unfinished AsyncOperation holds a coroutine back; any other yielded
                // value resumes it on the next frame, so a timed wait ends after one frame here,
                // unlike Unity.
                AsyncOperation operation = coroutine.waitingOn as AsyncOperation;
                if (operation != null && !operation.isDone)
                {
                    return;
                }
                coroutine.waitingOn = null;
                IEnumerator top = coroutine.frames.Peek();
                bool moved = false;
                Run(() => moved = top.MoveNext());
                if (!moved)
                {
                    coroutine.frames.Pop();
                    continue;
                }
                IEnumerator nested = top.Current as IEnumerator;
                if (nested != null)
                {
                    coroutine.frames.Push(nested);
                    continue;
                }
                coroutine.waitingOn = top.Current;
                return;
            }
        }

        // Like Unity, an exception in a message or coroutine is logged and the loop goes on.
        internal static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                Exception inner = exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception;
                System.Console.Error.WriteLine("[Error  : Unity Log] " + inner);
            }
        }
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }
}
