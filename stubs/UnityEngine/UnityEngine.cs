// Stand-in for the Unity engine (UnityEngine.dll), which is not served by any registry: only the
// members that the plugin, the other stand-ins and the example host use. Like the engine, it calls
// the messages Awake, Update, OnDisable and OnDestroy by name, so Harmony's patches on them run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// There are no scenes to unload here, so every object already survives as long as it
        /// is not destroyed.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        /// <summary>
        /// Destroying a GameObject takes it out of the frame loop and sends OnDestroy to each of
        /// its components.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject && GameObject.Live.Remove(gameObject))
            {
                foreach (Component component in gameObject.Components.ToArray())
                {
                    SendMessage(component, "OnDestroy");
                }
            }
        }

        /// <summary>
        /// Calls a message method by name, declared on the component's own type, as the engine does.
        /// </summary>
        internal static void SendMessage(object target, string message)
        {
            target.GetType()
                .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(target, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject()
        {
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            Components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        /// <summary>
        /// Switching an object off sends OnDisable to its components; an inactive object gets no
        /// Update and its coroutines wait.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }
            activeSelf = value;
            if (!value)
            {
                foreach (Component component in Components.ToArray())
                {
                    SendMessage(component, "OnDisable");
                }
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>
        /// Runs the routine up to its first yield at once, as the engine does; the frame loop
        /// resumes it afterwards.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Step(0f))
            {
                Coroutines.Add(coroutine);
            }
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly IEnumerator _routine;
        private float _wait;

        internal Coroutine(IEnumerator routine)
        {
            _routine = routine;
        }

        /// <summary>
        /// Resumes the routine once its wait has run out. Returns false when it has finished.
        /// </summary>
        internal bool Step(float deltaTime)
        {
            _wait -= deltaTime;
            if (_wait > 0f)
            {
                return true;
            }
            if (!_routine.MoveNext())
            {
                return false;
            }
            _wait = _routine.Current is WaitForSecondsRealtime wait ? wait.waitTime : 0f;
            return true;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; }
    }

    /// <summary>
    /// The engine's frame step, which Unity runs itself and has no API for: the host calls it once
    /// a frame.
    /// </summary>
    public static class EngineLoop
    {
        /// <summary>
        /// Sets Time.deltaTime, then for each active object steps its components' coroutines and
        /// calls their Update by name.
        /// </summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            foreach (GameObject gameObject in GameObject.Live.ToArray())
            {
                if (!gameObject.activeSelf)
                {
                    continue;
                }
                foreach (Component component in gameObject.Components.ToArray())
                {
                    if (component is MonoBehaviour behaviour)
                    {
                        behaviour.Coroutines.RemoveAll(coroutine => !coroutine.Step(deltaTime));
                    }
                    Object.SendMessage(component, "Update");
                }
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; set; }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    /// <summary>
    /// Only copied from transform to transform here, so it holds no components.
    /// </summary>
    public struct Quaternion
    {
    }

    public static class Mathf
    {
        public static int Abs(int value)
        {
            return Math.Abs(value);
        }

        public static int Clamp(int value, int min, int max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        public static float Clamp(float value, float min, float max)
        {
            return Math.Max(min, Math.Min(max, value));
        }
    }

    /// <summary>
    /// Only straight-line curves, the one kind that the host makes.
    /// </summary>
    public sealed class AnimationCurve
    {
        private float _timeStart;
        private float _valueStart;
        private float _timeEnd;
        private float _valueEnd;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve { _timeStart = timeStart, _valueStart = valueStart, _timeEnd = timeEnd, _valueEnd = valueEnd };
        }

        public float Evaluate(float time)
        {
            float t = Mathf.Clamp((time - _timeStart) / (_timeEnd - _timeStart), 0f, 1f);
            return _valueStart + (_valueEnd - _valueStart) * t;
        }
    }
}
