// Stand-in for Unity: objects, components, the hierarchy and the player loop that calls Awake, Start,
// Update and coroutines, with deferred Destroy and a main-thread SynchronizationContext. No renderer.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o ? this == o : other is null && destroyed;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // Carried out at the end of the frame.
        public static void Destroy(Object obj)
        {
            if (obj != null) FrameLoop.pendingDestroy.Add(obj);
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return FrameLoop.objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().FirstOrDefault();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            FrameLoop.objects.Add(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: Unity also calls OnEnable or OnDisable on the object's behaviours
        /// and stops its coroutines on deactivation, and this stub does neither.
        /// </summary>
        public void SetActive(bool value)
        {
            active = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            if (component is RectTransform rect)
            {
                // A RectTransform takes the plain Transform's place in the hierarchy.
                rect.TakePlaceOf(transform);
                components.Remove(transform);
                transform = rect;
            }
            Attach(component);
            // Awake runs here even on an inactive GameObject, whereas Unity waits until the object
            // first becomes active.
            if (component is MonoBehaviour behaviour) FrameLoop.Call(behaviour, "Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T GetComponentInChildren<T>()
        {
            // Inactive children are searched too, unlike Unity's default, which skips components
            // on inactive GameObjects.
            return new[] { transform }.Concat(transform.Descendants()).SelectMany(t => t.gameObject.components).OfType<T>().FirstOrDefault();
        }

        // The first active object with this name.
        public static GameObject Find(string name)
        {
            // Only an exact name matches, while Unity's Find also accepts a hierarchy path such as
            // "Parent/Child".
            return FrameLoop.objects.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        private List<Transform> children = new List<Transform>();

        public Transform parent => parentTransform;
        public int childCount => children.Count;

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public int GetSiblingIndex()
        {
            // A root has no parent here, so this throws, whereas Unity gives the root's index
            // among the scene's roots.
            return parentTransform.children.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(index, this);
        }

        internal void TakePlaceOf(Transform old)
        {
            parentTransform = old.parentTransform;
            if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
            children = old.children;
            foreach (var child in children) child.parentTransform = this;
        }

        internal IEnumerable<Transform> Descendants()
        {
            return children.SelectMany(c => new[] { c }.Concat(c.Descendants()));
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 offsetMin;
        public Vector2 offsetMax;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        // Runs to the first yield at once, then once a frame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            // This starts even on an inactive object, where Unity refuses with an error.
            if (coroutine.Step(FrameLoop.Now)) FrameLoop.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private double resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        // False once the routine has finished or its object is gone.
        internal bool Step(double now)
        {
            if (owner == null) return false;
            if (now < resumeAt) return true;
            if (!routine.MoveNext()) return false;
            // Only WaitForSecondsRealtime delays; any other yielded value, a nested IEnumerator or
            // Coroutine included, resumes next frame, whereas Unity waits for a nested routine to
            // finish.
            if (routine.Current is WaitForSecondsRealtime wait) resumeAt = now + wait.waitTime;
            return true;
        }
    }

    public class WaitForSecondsRealtime
    {
        public float waitTime;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        /// <summary>
        /// The header text is dropped; in Unity it labels the field in the Inspector.
        /// </summary>
        public HeaderAttribute(string header)
        {
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    // The player loop the host runs: each frame calls Start once, then Update, steps coroutines, runs the
    // continuations that async handlers posted, and carries out the frame's Destroy calls.
    public static class FrameLoop
    {
        public const float FrameSeconds = 1f / 60f;
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly MainThreadContext context = new MainThreadContext();
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static double Now => clock.Elapsed.TotalSeconds;

        public static List<GameObject> Roots => objects.Where(g => g.transform.parent == null).ToList();

        public static void Step()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            foreach (var behaviour in ActiveBehaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in ActiveBehaviours()) Call(behaviour, "Update");
            foreach (var coroutine in coroutines.ToList())
                if (!coroutine.Step(Now)) coroutines.Remove(coroutine);
            context.RunPending();
            foreach (var obj in pendingDestroy.ToList()) DestroyNow(obj);
            pendingDestroy.Clear();
        }

        // Runs frames at 60 a second for this long in real time.
        public static void RunFor(double seconds)
        {
            double end = Now + seconds;
            do
            {
                Step();
                Thread.Sleep((int)(FrameSeconds * 1000));
            } while (Now < end);
        }

        // Unloads the scene.
        public static void Reset()
        {
            foreach (var root in Roots) DestroyNow(root);
            pendingDestroy.Clear();
            coroutines.Clear();
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            behaviour.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
        }

        private static List<MonoBehaviour> ActiveBehaviours()
        {
            return objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();
        }

        private static void DestroyNow(Object obj)
        {
            if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
            }
            else if (obj is GameObject go && !go.destroyed)
            {
                foreach (var t in go.transform.Descendants().Prepend(go.transform).ToList())
                {
                    objects.Remove(t.gameObject);
                    t.gameObject.destroyed = true;
                    foreach (var c in t.gameObject.components) c.destroyed = true;
                }
                go.transform.SetParent(null, false);
            }
            obj.destroyed = true;
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                queue.Enqueue((callback, state));
            }

            // Only what was posted before this call: what those post in turn waits for the next frame.
            internal void RunPending()
            {
                for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--) item.Item1(item.Item2);
            }
        }
    }
}
