// Stand-in for the Unity engine's core (UnityEngine): objects, components, transforms, the frame
// loop, time, input, prefs and the device calls the scripts make. It lets the scripts run as the
// engine runs them; nothing is rendered. The console host in example/ builds the scenes and drives
// the frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        [NonSerialized] internal bool destroyed;

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        // The scripts instantiate and destroy game objects only.
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)PlayerLoop.Clone(original as GameObject);
        public static void Destroy(Object obj, float t = 0f) => PlayerLoop.Destroy(obj as GameObject, t);
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;
    }

    public class Component : Object
    {
        [NonSerialized] public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        [NonSerialized] internal bool awoken, started;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public void Invoke(string methodName, float time) => PlayerLoop.invokes.Add((this, methodName, Time.time + time));

        // Awake, Start, Update and OnDestroy are found by name, private or not. An exception is
        // logged and the frame goes on, as in the engine.
        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!methods.TryGetValue(key, out var info))
                methods[key] = info = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try
            {
                info?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool active = true, kept;

        // Every object's transform is a RectTransform; a new object joins the open scene.
        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform { gameObject = this };
            components.Add(transform);
            PlayerLoop.objects.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            PlayerLoop.Awaken(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            PlayerLoop.components.Add(component);
            PlayerLoop.Awaken(this);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        internal Vector2 local;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored and the local position is kept, unlike Unity, which with
        /// true changes the local values so the world position stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
        }

        public void SetAsFirstSibling()
        {
            parentTransform?.children.Remove(this);
            parentTransform?.children.Insert(0, this);
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (var part in path.Split('/'))
            {
                found = found.children.FirstOrDefault(child => child.gameObject.name == part);
                if (found == null)
                    return null;
            }
            return found;
        }

        // The position is the parent's position plus the anchored position; rotations turn about z.
        public Vector3 position => parent == null ? (Vector3)local : parent.position + (Vector3)local;
        Quaternion parentRotation => parent == null ? Quaternion.identity : parent.rotation;

        public Quaternion rotation
        {
            get => parentRotation * localRotation;
            set => localRotation = Quaternion.Inverse(parentRotation) * value;
        }

        /// <summary>
        /// Only the position is subtracted; unlike Unity, rotation and scale are not undone.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var turn = Quaternion.AngleAxis(angle, axis);
            local = point + turn * (position - point) - (parent == null ? Vector3.zero : parent.position);
            rotation = turn * rotation;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
        public Vector2 anchorMin, anchorMax;
        public Vector2 anchoredPosition { get => local; set => local = value; }
        /// <summary>
        /// The rect always sits at (0, 0) with sizeDelta as its size, whatever the anchors; in
        /// Unity the rect's position is offset by the pivot, for example (-w/2, -h/2) for the
        /// default centre pivot.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    /// <summary>
    /// The engine's frame loop; the host runs one frame a call.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<(MonoBehaviour target, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly List<(GameObject obj, float time)> destroys = new List<(GameObject, float)>();
        internal static int sceneToLoad = -1;

        public static IReadOnlyList<GameObject> Objects => objects;

        public static void RunFrame()
        {
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
            {
                if (!behaviour.started && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.started = true;
                    behaviour.Call("Start");
                }
            }
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
            {
                if (behaviour.started && !behaviour.destroyed && behaviour.gameObject.activeInHierarchy)
                    behaviour.Call("Update");
            }
            foreach (var due in invokes.Where(i => i.time <= Time.time).ToList())
            {
                invokes.Remove(due);
                if (due.target != null)
                    due.target.Call(due.method);
            }
            // The scene is swapped before the due destroys, so a duplicate singleton that destroys
            // itself in Awake while the new scene is built is gone before its Start.
            if (sceneToLoad >= 0)
            {
                int scene = sceneToLoad;
                sceneToLoad = -1;
                foreach (var obj in objects.Where(o => o.transform.parent == null && !o.kept).ToList())
                    DestroyNow(obj);
                SceneManagement.SceneManager.loader(scene);
            }
            foreach (var due in destroys.Where(d => d.time <= Time.time).ToList())
            {
                destroys.Remove(due);
                DestroyNow(due.obj);
            }
            Input.heldLastFrame = Input.mouseHeld;
            Time.time += Time.deltaTime;
        }

        /// <summary>
        /// The program's end: every object goes, kept ones too, and the engine starts afresh.
        /// </summary>
        public static void Quit()
        {
            foreach (var obj in objects.Where(o => o.transform.parent == null).ToList())
                DestroyNow(obj);
            invokes.Clear();
            destroys.Clear();
            sceneToLoad = -1;
            Time.time = 0;
            Application.targetFrameRate = -1;
            Screen.sleepTimeout = SleepTimeout.SystemSetting;
            Input.mouseHeld = Input.heldLastFrame = false;
        }

        internal static void Awaken(GameObject obj)
        {
            if (!obj.activeInHierarchy)
                return;
            foreach (var behaviour in obj.components.OfType<MonoBehaviour>().Where(b => !b.awoken).ToList())
            {
                behaviour.awoken = true;
                behaviour.Call("Awake");
            }
            foreach (var child in obj.transform.children.ToList())
                Awaken(child.gameObject);
        }

        internal static void Destroy(GameObject obj, float t) => destroys.Add((obj, Time.time + t));

        static void DestroyNow(GameObject obj)
        {
            if (obj.destroyed)
                return;
            foreach (var child in obj.transform.children.ToList())
                DestroyNow(child.gameObject);
            foreach (var component in obj.components)
            {
                if (component is MonoBehaviour behaviour && behaviour.awoken)
                    behaviour.Call("OnDestroy");
                component.destroyed = true;
                components.Remove(component);
            }
            obj.transform.SetParent(null, false);
            obj.destroyed = true;
            objects.Remove(obj);
        }

        /// <summary>
        /// Clones the hierarchy with its components; references inside the original point at their
        /// clones. Only what the engine would save is copied: values, strings, objects and arrays.
        /// </summary>
        internal static GameObject Clone(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(original, null, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component))
            {
                for (var type = pair.Key.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(pair.Key);
                        if (field.IsDefined(typeof(NonSerializedAttribute)) || !(value is null || value is ValueType || value is string || value is Object || value is Array))
                            continue;
                        if (value is Object obj && map.TryGetValue(obj, out var mapped))
                            value = mapped;
                        else if (value is Object[] array)
                            value = MapArray((Object[])array.Clone(), map);
                        field.SetValue(pair.Value, value);
                    }
                }
            }
            Awaken(copy);
            return copy;
        }

        static Object[] MapArray(Object[] array, Dictionary<Object, Object> map)
        {
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i] is Object obj && map.TryGetValue(obj, out var mapped))
                    array[i] = mapped;
            }
            return array;
        }

        static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { active = source.active };
            copy.transform.SetParent(parent, false);
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (var component in source.components.Skip(1))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType());
                clone.gameObject = copy;
                copy.components.Add(clone);
                components.Add(clone);
                map[component] = clone;
            }
            foreach (var child in source.transform.children)
                CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// A fixed step of 1/targetFrameRate, or 1/60 when no rate is set, unlike Unity, which
        /// measures real frame time.
        /// </summary>
        public static float deltaTime => 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
    }

    /// <summary>
    /// The host sets the mouse position and whether button 0 is held before a frame.
    /// </summary>
    public static class Input
    {
        public static Vector3 mousePosition;
        public static bool mouseHeld;
        internal static bool heldLastFrame;

        /// <summary>
        /// The button argument is ignored, so every button reads as the one held state, unlike
        /// Unity, which tracks each button separately.
        /// </summary>
        public static bool GetMouseButton(int button) => mouseHeld;
        public static bool GetMouseButtonDown(int button) => mouseHeld && !heldLastFrame;
    }

    public class Camera : Component
    {
        public static Camera main { get; } = new Camera();
        /// <summary>
        /// The point is returned unchanged, unlike Unity, which projects it through the camera.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;
        public static string identifier = string.Empty;
        public static void OpenURL(string url) => Console.WriteLine("Opening " + url);
    }

    public static class Screen
    {
        public static int sleepTimeout = SleepTimeout.SystemSetting;
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
        public const int SystemSetting = -2;
    }

    /// <summary>
    /// Kept in memory; the host loads it from and saves it to a plain text file, one key=value a line.
    /// </summary>
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out var value) && int.TryParse(value, out var number) ? number : defaultValue;
        public static void SetInt(string key, int value) => values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out var value) ? value : defaultValue;
        public static void SetString(string key, string value) => values[key] = value;
        public static void DeleteAll() => values.Clear();

        public static void Load(string path)
        {
            values.Clear();
            if (!File.Exists(path))
                return;
            foreach (var line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split > 0)
                    values[line.Substring(0, split)] = line.Substring(split + 1);
            }
        }

        public static void Save(string path) => File.WriteAllLines(path, values.Select(pair => pair.Key + "=" + pair.Value));
    }

    public static class Random
    {
        static System.Random random = new System.Random();

        public static void InitState(int seed) => random = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble never returns 1, unlike Unity, whose value can be 1.0.
        /// </summary>
        public static float value => (float)random.NextDouble();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>
    /// Blank art: a sprite carries its name only.
    /// </summary>
    public class Sprite : Object
    {
        public Sprite(string name) => this.name = name;
    }

    public class AudioClip : Object
    {
        public AudioClip(string name) => this.name = name;
    }

    public class AudioSource : Component
    {
        public AudioClip clip;
        public bool mute;

        public void Play() => Console.WriteLine("Playing " + clip.name + (mute ? " (muted)" : ""));
        public void PlayOneShot(AudioClip oneShot) => Console.WriteLine("Playing " + oneShot.name + (mute ? " (muted)" : ""));
    }

    public class Animator : Component
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public void SetBool(string name, bool value) => bools[name] = value;
    }

    public struct Keyframe
    {
        public float time, value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>
    /// Interpolates its keys linearly and holds the end values outside them.
    /// </summary>
    public class AnimationCurve
    {
        readonly Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) => this.keys = keys;

        /// <summary>
        /// Unity blends keys with their tangents, so (0,0)–(1,1) with zero tangents eases in and
        /// out there, while this stub returns a straight line, for example 0.25 at time 0.25.
        /// </summary>
        public float Evaluate(float time)
        {
            if (time <= keys[0].time)
                return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                if (time <= keys[i].time)
                    return keys[i - 1].value + (keys[i].value - keys[i - 1].value) * (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
            }
            return keys[keys.Length - 1].value;
        }
    }
}
