// Stand-in for the Unity engine (UnityEngine with its SceneManagement and Networking parts): live
// objects and components, coroutines, audio sources on a DSP clock, scenes and file loading of clips.
// No sound is made. RunFrame is the stand-in's own frame step for the start.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>Live components in creation order; a scene loaded alone destroys them all.</summary>
        internal static readonly List<Component> Live = new List<Component>();
        private static int _lastId;
        private readonly int _id = ++_lastId;
        internal bool Destroyed;

        public string name { get; set; }

        public int GetInstanceID() => _id;

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live.OfType<T>().ToArray();

        /// <summary>As in Unity, a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        public GameObject(string name) => this.name = name;

        /// <summary>Creates the component and calls its Awake, as the engine does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Live.Add(component);
            component.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        /// <summary>Calls an engine message such as Awake or Update, public or not, if the type has it.</summary>
        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
        private readonly List<Routine> _routines = new List<Routine>();

        /// <summary>Runs the first step at once; the rest run in later frames, and a yielded
        /// AsyncOperation resumes it no sooner than the next frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            var started = new Routine(routine);
            if (started.Resume())
                _routines.Add(started);
        }

        /// <summary>
        /// Stand-in only, the start's frame step: Update on each live behaviour, then the coroutines
        /// that were waiting when the frame began.
        /// </summary>
        public static void RunFrame()
        {
            MonoBehaviour[] behaviours = Live.OfType<MonoBehaviour>().ToArray();
            var waiting = behaviours.SelectMany(b => b._routines.Select(r => (b, r))).ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.Destroyed))
                behaviour.Call("Update");
            foreach ((MonoBehaviour behaviour, Routine routine) in waiting)
            {
                if (!behaviour.Destroyed && !routine.Resume())
                    behaviour._routines.Remove(routine);
            }
        }

        private sealed class Routine
        {
            private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
            private Func<bool> _ready = () => true;

            public Routine(IEnumerator routine) => _stack.Push(routine);

            /// <summary>Steps on until the routine waits (true) or ends (false).</summary>
            public bool Resume()
            {
                if (!_ready())
                    return true;

                while (_stack.Count > 0)
                {
                    IEnumerator top = _stack.Peek();
                    if (!top.MoveNext())
                    {
                        _stack.Pop();
                        continue;
                    }

                    switch (top.Current)
                    {
                        case IEnumerator nested:
                            _stack.Push(nested);
                            continue;
                        case WaitForSeconds wait:
                            double until = AudioSettings.dspTime + wait.Seconds;
                            _ready = () => AudioSettings.dspTime >= until;
                            return true;
                        case AsyncOperation operation:
                            _ready = () => operation.isDone;
                            return true;
                        default:
                            _ready = () => true;
                            return true;
                    }
                }

                return false;
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class AudioClip : Object
    {
    }

    /// <summary>Plays from Play or from a scheduled DSP time until Stop; no sound is made.</summary>
    public class AudioSource : Component
    {
        private double _startDspTime;

        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }
        public float time => isPlaying ? (float)Math.Max(0, AudioSettings.dspTime - _startDspTime) : 0f;

        public void Play() => PlayScheduled(AudioSettings.dspTime);

        public void PlayScheduled(double time)
        {
            _startDspTime = time;
            isPlaying = true;
        }

        public void Stop() => isPlaying = false;
    }

    public static class AudioSettings
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        public static double dspTime => Clock.Elapsed.TotalSeconds;
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>The upper bound is excluded.</summary>
        public static int Range(int minInclusive, int maxExclusive) => Source.Next(minInclusive, maxExclusive);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        private static readonly List<Scene> Loaded = new List<Scene>();

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static int sceneCount => Loaded.Count;

        public static Scene GetSceneAt(int index) => Loaded[index];

        /// <summary>Single unloads every scene and destroys every live object first; Additive adds.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                Loaded.Clear();
                Object.Live.ForEach(o => { o.Destroyed = true; o.Call("OnDestroy"); });
                Object.Live.Clear();
            }

            var scene = new Scene { name = sceneName, isLoaded = true };
            Loaded.Add(scene);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}

namespace UnityEngine.Networking
{
    public enum AudioType { UNKNOWN, MPEG, OGGVORBIS, WAV }

    /// <summary>Reads the file that a file URL names.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError }

        internal readonly string Url;
        internal readonly AudioType Type;
        internal byte[] Data;

        internal UnityWebRequest(string url, AudioType type)
        {
            Url = url;
            Type = type;
        }

        public Result result { get; private set; }
        public string error { get; private set; }

        public AsyncOperation SendWebRequest()
        {
            try
            {
                Data = File.ReadAllBytes(new Uri(Url).LocalPath);
                result = Result.Success;
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }

            return new AsyncOperation { isDone = true };
        }

        public void Dispose() => Data = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, audioType);
    }

    public static class DownloadHandlerAudioClip
    {
        /// <summary>A clip named after the file, or null when the bytes are not of the requested type.</summary>
        public static AudioClip GetContent(UnityWebRequest request)
        {
            byte[] d = request.Data ?? Array.Empty<byte>();
            bool Starts(string magic, int at = 0) =>
                d.Length >= at + magic.Length && magic.Select((c, i) => d[at + i] == c).All(x => x);

            bool valid = request.Type switch
            {
                AudioType.WAV => Starts("RIFF") && Starts("WAVE", 8),
                AudioType.OGGVORBIS => Starts("OggS"),
                AudioType.MPEG => Starts("ID3") || (d.Length > 1 && d[0] == 0xFF && (d[1] & 0xE0) == 0xE0),
                _ => false,
            };
            return valid ? new AudioClip { name = Path.GetFileName(new Uri(request.Url).LocalPath) } : null;
        }
    }
}
