// Stand-in for the Unity engine: only the members BiomeMusicPlugin uses, written from those
// callers. Engine.Step plays the part of the engine's frame loop, which a host calls once a frame.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public static class Engine
    {
        internal static readonly List<Component> live = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static int frame;

        // A fresh world: no objects, no coroutines, time 0.
        public static void Reset()
        {
            live.Clear();
            coroutines.Clear();
            frame = 0;
            Time.now = 0;
        }

        // One frame: time moves on, each behaviour's Update runs, playing sources move on and
        // coroutines whose wait is over resume.
        public static void Step()
        {
            frame++;
            Time.now += Time.deltaTime;
            // Start is never called, unlike Unity, which calls it once before a behaviour's first
            // Update.
            foreach (MonoBehaviour b in live.OfType<MonoBehaviour>().ToArray())
                if (!b.destroyed) Call(b, "Update");
            foreach (AudioSource s in live.OfType<AudioSource>().ToArray())
                s.Advance(Time.deltaTime);
            foreach (Coroutine c in coroutines.ToArray())
                if (!c.owner.destroyed && c.Ready) c.Resume();
        }

        // The engine finds its messages by name, private or not.
        internal static void Call(object target, string message) =>
            target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, System.Type.EmptyTypes, null)?.Invoke(target, null);
    }

    public static class Time
    {
        internal static double now;
        public static float time => (float)now;
        /// <summary>
        /// Every frame is a fixed tenth of a second, unlike Unity, where deltaTime is the measured
        /// length of the last frame.
        /// </summary>
        public static float deltaTime => 0.1f;
    }

    public class Object
    {
        public string name { get; set; }
        internal bool destroyed;

        /// <summary>
        /// Destruction happens within the call, and OnDestroy runs at once. Unity instead delays
        /// destruction until after the current frame's updates.
        /// </summary>
        public static void Destroy(Object obj) => obj?.OnDestroyed();

        // Scenes are never unloaded here, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void OnDestroyed() => destroyed = true;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // A new behaviour's Awake runs at once.
        public T AddComponent<T>() where T : Component
        {
            T component = (T)System.Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            Engine.live.Add(component);
            if (component is MonoBehaviour) Engine.Call(component, "Awake");
            return component;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component c in components.ToArray()) Destroy(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.components.OfType<T>().FirstOrDefault();
                if (found != null) return found;
            }
            return null;
        }

        // Every object is active here, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>(gameObject.components.OfType<T>());
            foreach (Transform child in transform.children)
                found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.components.Remove(this);
            Engine.live.Remove(this);
        }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        // Runs the routine to its first yield; the frames resume it after that.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine(this, routine);
            Engine.coroutines.Add(c);
            c.Resume();
            return c;
        }

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Engine.coroutines.RemoveAll(c => c.owner == this);
            Engine.Call(this, "OnDestroy");
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        int yieldFrame;
        float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        // null waits a frame, WaitForSeconds that much game time, a Coroutine its end and an
        // operation until it is done.
        internal bool Ready =>
            Engine.frame > yieldFrame && Time.time >= resumeAt &&
            (!(routine.Current is Coroutine c) || c.done) &&
            (!(routine.Current is AsyncOperation op) || op.isDone);

        internal void Resume()
        {
            if (!routine.MoveNext())
            {
                done = true;
                Engine.coroutines.Remove(this);
                return;
            }
            yieldFrame = Engine.frame;
            resumeAt = routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Bounds
    {
        public Vector3 center { get; }
        public Vector3 size { get; }

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }

    // A box of the given size around its object's position.
    public class Collider : Component
    {
        /// <summary>
        /// Size lives on the base Collider here. In Unity only BoxCollider has a size, and
        /// Collider.bounds is the world-space box of whatever shape the collider has.
        /// </summary>
        public Vector3 size = new Vector3(1f, 1f, 1f);
        public Bounds bounds => new Bounds(transform.position, size);
    }

    public static class Physics
    {
        // The colliders whose bounds come within radius of the point.
        public static Collider[] OverlapSphere(Vector3 position, float radius) =>
            Engine.live.OfType<Collider>().Where(c =>
            {
                Bounds b = c.bounds;
                float dx = Gap(position.x, b.center.x, b.size.x);
                float dy = Gap(position.y, b.center.y, b.size.y);
                float dz = Gap(position.z, b.center.z, b.size.z);
                return dx * dx + dy * dy + dz * dz <= radius * radius;
            }).ToArray();

        static float Gap(float point, float center, float size) =>
            Mathf.Max(0f, System.Math.Abs(point - center) - size / 2f);
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
        public static float Max(float a, float b) => a > b ? a : b;
        /// <summary>
        /// With no values this throws, unlike Unity, which returns 0.
        /// </summary>
        public static float Max(params float[] values) => values.Max();
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Pow(float f, float p) => (float)System.Math.Pow(f, p);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        // Both ends included.
        public static float Range(float min, float max) =>
            min + (max - min) * (random.Next(0x1000001) / (float)0x1000000);

        // The maximum left out.
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public enum AudioType { OGGVORBIS, WAV }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        /// <summary>
        /// Channels and stream are ignored, and the clip holds no samples, only its length: 180 ×
        /// 44100 samples at 44100 Hz gives 180 s.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Component
    {
        float _volume = 1f;

        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }
        public AudioClip clip { get; set; }
        public float time { get; set; }
        public bool mute { get; set; }
        public bool loop { get; set; }
        public float spatialBlend { get; set; }
        public AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        // Plays the clip from time.
        public void Play() => isPlaying = clip != null;

        public void Stop()
        {
            isPlaying = false;
            time = 0f;
        }

        // A playing source runs with the frames and stops by itself at the clip's end.
        internal void Advance(float seconds)
        {
            if (!isPlaying) return;
            time += seconds;
            if (time < clip.length) return;
            if (loop) time -= clip.length;
            else Stop();
        }

        internal override void OnDestroyed()
        {
            Stop();
            base.OnDestroyed();
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        public AudioMixer(params string[] groupNames)
        {
            foreach (string groupName in groupNames)
                groups.Add(new AudioMixerGroup { name = groupName, audioMixer = this });
        }

        // The groups whose name holds the text.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => g.name.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
