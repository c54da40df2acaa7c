// Stand-in for Unity's player loop (UnityEngine): Time, coroutines and their yield instructions,
// and UnityEngine.StandIn, the stand-in-only frame step and scene reset that a host calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: what the host (a test or the example) calls to run the engine.</summary>
    public static class StandIn
    {
        /// <summary>Exceptions thrown by messages and coroutines; Unity logs them and goes on, and so does this.</summary>
        public static readonly List<Exception> Exceptions = new();

        /// <summary>URLs handed to Application.OpenURL.</summary>
        public static readonly List<string> OpenedUrls = new();

        internal static void Report(Exception e)
        {
            Exceptions.Add(e);
            Console.Error.WriteLine(e);
        }

        /// <summary>Runs one frame of the given length: Start, one FixedUpdate, Update, coroutines, LateUpdate, the deferred destroys,
        /// Canvas.willRenderCanvases (where Unity renders), the end-of-frame coroutines, then what they destroyed.</summary>
        public static void Step(float seconds)
        {
            Time.Advance(seconds);
            Canvas.FitAll();
            Scene.Behaviours.RemoveAll(b => b.destroyed);
            foreach (var b in Scene.Behaviours.ToList())
                if (!b.started && b.isActiveAndEnabled && b.awoken)
                {
                    b.started = true;
                    b.Send("Start");
                }
            // Exactly one FixedUpdate runs per Step, whatever the step's length. Unity, unlike
            // this stub, runs FixedUpdate zero or more times per frame to keep pace with
            // Time.fixedDeltaTime.
            Run("FixedUpdate");
            Run("Update");
            Scene.Resume(Coroutine.Wait.Frame);
            Run("LateUpdate");
            Scene.DestroyDoomed();
            Canvas.Render();
            Scene.Resume(Coroutine.Wait.EndOfFrame);
            Scene.DestroyDoomed();
        }

        static void Run(string message)
        {
            foreach (var b in Scene.Behaviours.ToList())
                if (b.started && b.isActiveAndEnabled) b.Send(message);
        }

        /// <summary>Clears the scene (every GameObject destroyed, OnDestroy sent), the clock, the screen and the registered resources.</summary>
        public static void Reset()
        {
            foreach (var go in Scene.Live.OfType<GameObject>().Where(g => g.transform.parent is null).ToList())
                Object.DestroyImmediate(go);
            foreach (var o in Scene.Live) o.destroyed = true;
            Scene.Live.Clear();
            Scene.Behaviours.Clear();
            Scene.Coroutines.Clear();
            Scene.Doomed.Clear();
            Resources.Registered.Clear();
            Time.Clear();
            UnityEngine.Random.InitState(0);
            SetScreen(1920, 1080);
            RenderTexture.active = null;
            RenderSettings.sun = null;
            Exceptions.Clear();
            OpenedUrls.Clear();
        }

        /// <summary>Registers an object that Resources.Load finds under that path.</summary>
        public static void AddResource(string path, Object asset) => Resources.Registered[path] = asset;

        /// <summary>Sets the size of the screen that Screen, screen-space canvases and ScreenCapture use.</summary>
        public static void SetScreen(int width, int height)
        {
            Screen.width = width;
            Screen.height = height;
            Canvas.FitAll();
        }
    }

    /// <summary>The live objects, behaviours, coroutines and pending destroys of the stand-in scene.</summary>
    static class Scene
    {
        internal static readonly HashSet<Object> Live = new();
        internal static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly List<Object> Doomed = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();

        internal static IEnumerable<T> Find<T>() => Live.Where(o => !o.destroyed).OrderBy(o => o.id).OfType<T>();

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out var found)) return found;
            for (var t = type; found is null && t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, name)] = found;
        }

        internal static void DestroyDoomed()
        {
            while (Doomed.Count > 0)
            {
                var now = Doomed.ToList();
                Doomed.Clear();
                foreach (var o in now) Object.DestroyImmediate(o);
            }
        }

        internal static void Resume(Coroutine.Wait wait)
        {
            foreach (var co in Coroutines.ToList())
                if (co.Due(wait)) co.Resume();
        }

        internal static void StopCoroutines(GameObject go)
        {
            foreach (var co in Coroutines.Where(c => c.owner.gameObject == go).ToList()) co.Stop();
        }
    }

    public static class Time
    {
        static double scaled, unscaled;

        public static float timeScale { get; set; } = 1f;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float time => (float)scaled;
        public static float unscaledTime => (float)unscaled;
        public static double unscaledTimeAsDouble => unscaled;
        /// <summary>
        /// Both realtime values are the sum of the step lengths, not wall-clock time as in Unity.
        /// They stand still between steps and advance only by the seconds the host passes to Step.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaled;
        public static double realtimeSinceStartupAsDouble => unscaled;
        /// <summary>
        /// This equals Time.time here, because no scene load ever restarts it. In Unity it counts
        /// from the last scene load.
        /// </summary>
        public static float timeSinceLevelLoad => (float)scaled;

        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            // deltaTime is the step length times timeScale, with no upper limit. Unity instead
            // caps deltaTime at Time.maximumDeltaTime.
            deltaTime = seconds * timeScale;
            unscaled += unscaledDeltaTime;
            scaled += deltaTime;
            frameCount++;
        }

        internal static void Clear()
        {
            scaled = unscaled = 0;
            deltaTime = unscaledDeltaTime = 0f;
            frameCount = 0;
            timeScale = 1f;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, EndOfFrame }

        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        Wait wait;
        Coroutine inner;
        int frame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Due(Wait at) => !done && at == wait && (at == Wait.EndOfFrame || Time.frameCount > frame && (inner is null || inner.done));

        internal void Stop()
        {
            done = true;
            Scene.Coroutines.Remove(this);
        }

        /// <summary>Runs the routine to its next yield and notes what it waits for.</summary>
        internal void Resume()
        {
            while (!done)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e)
                {
                    StandIn.Report(e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count > 0) continue;
                    Stop();
                    foreach (var waiting in Scene.Coroutines.Where(c => c.inner == this).ToList()) waiting.Resume();
                    return;
                }
                inner = null;
                wait = Wait.Frame;
                frame = Time.frameCount;
                switch (stack.Peek().Current)
                {
                    case IEnumerator nested: stack.Push(nested); continue;
                    case WaitForEndOfFrame: wait = Wait.EndOfFrame; break;
                    case Coroutine c: inner = c; break;
                }
                return;
            }
        }
    }
}
