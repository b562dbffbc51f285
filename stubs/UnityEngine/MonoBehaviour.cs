// Plain stand-in for the game engine's script runtime: not the engine. One main thread runs frames
// when the host calls Engine.RunFrame(); coroutines advance once a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator routine)
        {
            Engine.Start(routine);
        }

        protected internal virtual void Awake()
        {
        }
    }

    public sealed class GameObject
    {
        public GameObject(string name)
        {
        }

        // As a scene load does: creates the component and delivers its Awake.
        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            component.Awake();
            return component;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly double seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    /// <summary>The host's part: call RunFrame in its loop, on the one main thread.</summary>
    public static class Engine
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static readonly List<KeyValuePair<IEnumerator, double>> running = new List<KeyValuePair<IEnumerator, double>>();

        internal static void Start(IEnumerator routine)
        {
            Step(routine);
        }

        public static void RunFrame()
        {
            var due = running.FindAll(entry => entry.Value <= clock.Elapsed.TotalSeconds);
            running.RemoveAll(entry => entry.Value <= clock.Elapsed.TotalSeconds);
            foreach (var entry in due)
            {
                Step(entry.Key);
            }
        }

        private static void Step(IEnumerator routine)
        {
            try
            {
                if (!routine.MoveNext())
                {
                    return;
                }
            }
            catch (Exception exception)
            {
                // As the engine does: the failing coroutine is logged and stopped.
                Console.Error.WriteLine(exception);
                return;
            }

            var wait = routine.Current as WaitForSeconds;
            running.Add(new KeyValuePair<IEnumerator, double>(routine, clock.Elapsed.TotalSeconds + (wait != null ? wait.seconds : 0)));
        }
    }
}
