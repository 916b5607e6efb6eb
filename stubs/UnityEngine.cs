// Stand-in for the Unity engine (UnityEngine): a plain scene of GameObjects and components, with only the
// members that the plug-in, the example and the tests call. Like the engine: AddComponent sends Awake,
// Destroy sends OnDestroy, Start is sent once before a component's first frame, and a coroutine runs at once
// up to its first yield, then goes on as game time passes. MonoBehaviour.PassTime is the host's own call that
// lets game time pass, frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        HideAndDontSave = 61
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public override string ToString()
        {
            return "(" + x + ", " + y + ", " + z + ")";
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Round(float f)
        {
            return (float)Math.Round(f);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }
    }

    /// <summary>
    /// Objects here have no overloaded ==, so a destroyed component or GameObject does not compare
    /// equal to null as it does in Unity.
    /// </summary>
    public class Object
    {
        private static int lastInstanceId;
        private readonly int instanceId = ++lastInstanceId;

        public HideFlags hideFlags;

        public int GetInstanceID()
        {
            return instanceId;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // The stand-in has one scene, which is never unloaded.
        }

        /// <summary>
        /// Destruction happens at once here and leaves child objects alone, while Unity defers it
        /// to the end of the frame and destroys children too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject gameObject = obj as GameObject;
            if (gameObject != null)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
                return;
            }

            Component destroyed = (Component)obj;
            destroyed.gameObject.components.Remove(destroyed);
            MonoBehaviour behaviour = obj as MonoBehaviour;
            if (behaviour != null)
            {
                MonoBehaviour.Remove(behaviour);
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public string name;
        public Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            if (behaviour != null)
            {
                MonoBehaviour.Add(behaviour);
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;
    }

    public class AudioSource : Component
    {
        /// <summary>
        /// Only prints a line, and no sound is played or stopped.
        /// </summary>
        public void Stop()
        {
            Console.WriteLine("[AudioSource] Stop on " + gameObject.name);
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class MonoBehaviour : Component
    {
        private const float FrameSeconds = 0.02f;

        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static float time;

        private bool started;

        public void StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = this, routine = routine };
            coroutines.Add(coroutine);
            Resume(coroutine);
        }

        // The host's call: lets game time pass, frame by frame.
        public static void PassTime(float seconds)
        {
            // Each frame only sends Start and resumes coroutines, so Update, FixedUpdate and
            // LateUpdate are never sent, unlike in Unity.
            for (int frame = Mathf.RoundToInt(seconds / FrameSeconds); frame > 0; frame--)
            {
                time += FrameSeconds;
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                {
                    if (!behaviour.started && behaviours.Contains(behaviour))
                    {
                        behaviour.started = true;
                        behaviour.SendMessage("Start");
                    }
                }

                foreach (Coroutine coroutine in coroutines.ToArray())
                {
                    if (coroutine.wakeTime <= time && coroutines.Contains(coroutine))
                    {
                        Resume(coroutine);
                    }
                }
            }
        }

        internal static void Add(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            behaviour.SendMessage("Awake");
        }

        internal static void Remove(MonoBehaviour behaviour)
        {
            behaviours.Remove(behaviour);
            coroutines.RemoveAll(coroutine => coroutine.owner == behaviour);
            // Unity sends OnDisable before OnDestroy, but this stub sends only OnDestroy.
            behaviour.SendMessage("OnDestroy");
        }

        private static void Resume(Coroutine coroutine)
        {
            if (!coroutine.routine.MoveNext())
            {
                coroutines.Remove(coroutine);
                return;
            }

            WaitForSeconds wait = coroutine.routine.Current as WaitForSeconds;
            // Any yielded value other than WaitForSeconds waits one frame here, where Unity
            // honours other yield instructions such as WaitUntil, and game time here has no time
            // scale.
            coroutine.wakeTime = time + (wait != null ? wait.seconds : 0f);
        }

        private void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method != null)
            {
                method.Invoke(this, null);
            }
        }

        private sealed class Coroutine
        {
            public MonoBehaviour owner;
            public IEnumerator routine;
            public float wakeTime;
        }
    }
}
