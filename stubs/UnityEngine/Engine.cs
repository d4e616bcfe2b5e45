// Stand-in for the Unity engine's player loop: frames, time, coroutines and the frame's key presses. Engine is the host's side:
// the example and the tests call it to run frames, as the game's engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>The engine's main thread: the one that loaded the plugins and runs the frames.</summary>
        public static int MainThreadId { get; set; } = Thread.CurrentThread.ManagedThreadId;

        /// <summary>Runs one frame of the given length.</summary>
        public static void Frame(float seconds = 1f / 60f)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            // Real time advances by the frame length rather than the wall clock, unlike Unity, so
            // WaitForSecondsRealtime follows the simulated frames.
            Time.realtimeSinceStartup += seconds;
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToList())
            {
                if (!b || !b.enabled || !b.gameObject.activeInHierarchy) continue;
                if (!b.started)
                {
                    b.started = true;
                    Invoke(b, "Start");
                }
                if (b) Invoke(b, "Update");
            }
            foreach (Coroutine c in coroutines.ToList())
            {
                if (!c.stopped && c.Due()) Step(c);
            }
            coroutines.RemoveAll(c => c.stopped);
            InputSystem.Keyboard.current.EndFrame();
        }

        /// <summary>Runs frames until the given game time has passed.</summary>
        public static void Run(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += frame) Frame(frame);
        }

        internal static void Invoke(Component component, string message)
        {
            for (Type t = component.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    // A Start that returns IEnumerator is called, but its enumerator is dropped
                    // and never runs; Unity runs such a Start as a coroutine.
                    m.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
                return;
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => c.owner == (object)owner)) c.stopped = true;
        }

        private static void Step(Coroutine c)
        {
            // Only a destroyed owner ends a coroutine here; Unity also stops an object's
            // coroutines when its GameObject is deactivated.
            if (!c.owner)
            {
                c.stopped = true;
                return;
            }
            try
            {
                if (c.routine.MoveNext()) c.Wait(c.routine.Current);
                else c.stopped = true;
            }
            catch (Exception e)
            {
                c.stopped = true;
                Debug.LogException(e);
            }
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool stopped;
        private float until;
        private bool realtime;

        internal void Wait(object instruction)
        {
            realtime = instruction is WaitForSecondsRealtime;
            // Any other yielded value, a nested IEnumerator or Coroutine included, waits only one
            // frame here; Unity waits for a yielded coroutine to finish.
            until = instruction switch
            {
                WaitForSeconds w => Time.time + w.seconds,
                WaitForSecondsRealtime w => Time.realtimeSinceStartup + w.waitTime,
                _ => float.MinValue,
            };
        }

        internal bool Due() => (realtime ? Time.realtimeSinceStartup : Time.time) >= until - 1e-4f;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) => waitTime = time;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }
}
