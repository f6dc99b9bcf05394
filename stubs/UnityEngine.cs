// Stand-in for the Unity engine (UnityEngine), which can't be had here: the objects, components,
// frame loop, input, audio, microphone and settings that the game's scripts use, in plain .NET.
// There is no renderer, physics or layout. The host (example/) builds the scene in code and runs
// frames with Engine.RunFrame; a line printed by AudioSource.Play stands in for the speaker.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>Copies the object, its components and its children under parent.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.tag = original.tag;
            copy.SetActive(original.activeSelf);
            copy.transform.parent = parent;
            foreach (Component component in original.components.Where(c => !(c is Transform)))
            {
                copy.Attach(component.CloneFor(copy));
            }
            foreach (Transform child in original.transform.children.ToArray())
            {
                Instantiate(child.gameObject, copy.transform).name = child.name;
            }
            return copy;
        }

        /// <summary>The components of type T on active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return GameObject.scene.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        // Every object of the scene, in the order made.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// Any tag string is accepted here, unlike Unity, which throws when a tag not defined in
        /// the project's tag list is assigned.
        /// </summary>
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            scene.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            // Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
            // scripts, which this stub never calls.
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)Attach(Activator.CreateInstance<T>());
        }

        internal Component Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        /// <summary>Depth first, this object first.</summary>
        public T GetComponentInChildren<T>()
        {
            T found = GetComponent<T>();
            foreach (Transform child in transform.children)
            {
                if (found != null) break;
                found = child.gameObject.GetComponentInChildren<T>();
            }
            return found;
        }

        /// <summary>Only active objects are found, as in Unity.</summary>
        public static GameObject Find(string name)
        {
            // Only an exact name matches here; Unity's GameObject.Find also takes a path such as
            // "Parent/Child".
            return scene.FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>();
        }

        internal virtual Component CloneFor(GameObject owner)
        {
            // A shallow copy: fields pointing at objects inside the copied hierarchy still point
            // at the originals, whereas Unity's Instantiate repoints them at the copies.
            return (Component)MemberwiseClone();
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                parentTransform?.children.Add(this);
            }
        }

        /// <summary>Looks at direct children only.</summary>
        public Transform Find(string name)
        {
            // Only an exact child name matches here; Unity's Transform.Find also takes a path down
            // through grandchildren.
            return children.FirstOrDefault(c => c.name == name);
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>Runs the routine up to its first yield at once; the frames run the rest.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            // Returns nothing and is not tied to this behaviour, so deactivating its object does
            // not stop the routine, while Unity returns a Coroutine and stops coroutines when
            // their object is deactivated.
            Engine.StartRoutine(routine);
        }

        internal override Component CloneFor(GameObject owner)
        {
            MonoBehaviour copy = (MonoBehaviour)base.CloneFor(owner);
            copy.started = false;
            return copy;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public sealed class WaitWhile
    {
        internal readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    /// <summary>
    /// The host's side of the engine: one RunFrame call is one frame. Not a Unity type.
    /// </summary>
    public static class Engine
    {
        sealed class Routine
        {
            public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
            public object waitingFor;
            public int yieldedInFrame;
            public double dueAt;
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                posted.Enqueue((callback, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }

        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly MainThreadContext context = new MainThreadContext();
        static List<Routine> routines = new List<Routine>();
        // Start and Update of each script type, found once.
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static int frame;
        static HashSet<string> keysPressed = new HashSet<string>(), keysReleased = new HashSet<string>();
        internal static HashSet<string> keysDown = new HashSet<string>(), keysUp = new HashSet<string>();

        internal static double time { get { return clock.Elapsed.TotalSeconds; } }

        /// <summary>Empties the scene and forgets loaded settings, for a new start.</summary>
        public static void Reset()
        {
            GameObject.scene.Clear();
            routines = new List<Routine>();
            while (context.posted.TryDequeue(out _)) { }
            PlayerPrefs.Forget();
            UAP_AccessibilityManager.Reset();
        }

        /// <summary>Start where due, Update, the coroutines that are due, then what was posted to the main thread.</summary>
        public static void RunFrame()
        {
            SynchronizationContext.SetSynchronizationContext(context);
            frame++;
            lock (keysPressed)
            {
                keysDown = keysPressed;
                keysUp = keysReleased;
                keysPressed = new HashSet<string>();
                keysReleased = new HashSet<string>();
            }
            MonoBehaviour[] behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                Call(behaviour, "Update");
            }
            foreach (Routine routine in routines.ToArray())
            {
                if (IsDue(routine))
                {
                    Step(routine);
                }
            }
            for (int count = context.posted.Count; count > 0 && context.posted.TryDequeue(out var work); count--)
            {
                Guard(() => work.Item1(work.Item2));
            }
        }

        public static void PressKey(string key)
        {
            lock (keysPressed) keysPressed.Add(key);
        }

        public static void ReleaseKey(string key)
        {
            lock (keysPressed) keysReleased.Add(key);
        }

        internal static void StartRoutine(IEnumerator enumerator)
        {
            Routine routine = new Routine();
            routine.stack.Push(enumerator);
            routines.Add(routine);
            Step(routine);
        }

        static bool IsDue(Routine routine)
        {
            switch (routine.waitingFor)
            {
                case WaitForSeconds _: return time >= routine.dueAt;
                case WaitWhile waitWhile: return !waitWhile.predicate();
                case WaitForEndOfFrame _: return true;
                default: return frame > routine.yieldedInFrame;
            }
        }

        static void Step(Routine routine)
        {
            bool ran = Guard(() =>
            {
                while (routine.stack.Count > 0)
                {
                    IEnumerator top = routine.stack.Peek();
                    if (!top.MoveNext())
                    {
                        routine.stack.Pop();
                        continue;
                    }
                    if (top.Current is IEnumerator nested)
                    {
                        routine.stack.Push(nested);
                        continue;
                    }
                    routine.waitingFor = top.Current;
                    routine.yieldedInFrame = frame;
                    routine.dueAt = time + ((top.Current as WaitForSeconds)?.seconds ?? 0);
                    return;
                }
            });
            if (!ran || routine.stack.Count == 0)
            {
                routines.Remove(routine);
            }
        }

        static void Call(MonoBehaviour behaviour, string method)
        {
            if (!messages.TryGetValue((behaviour.GetType(), method), out MethodInfo found))
            {
                found = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                messages[(behaviour.GetType(), method)] = found;
            }
            if (found != null)
            {
                Guard(() => found.Invoke(behaviour, null));
            }
        }

        /// <summary>As in Unity, an exception is printed and the frames go on.</summary>
        static bool Guard(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                Exception shown = e is TargetInvocationException && e.InnerException != null ? e.InnerException : e;
                Console.WriteLine("Exception: " + shown);
                return false;
            }
        }
    }

    public enum KeyCode
    {
        UpArrow,
        DownArrow
    }

    /// <summary>Keys go by Unity's names: "tab", "space", "up", "down". A key is down or up for one frame.</summary>
    public static class Input
    {
        public static bool GetKeyDown(string name)
        {
            return Engine.keysDown.Contains(name);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return GetKeyDown(key == KeyCode.UpArrow ? "up" : "down");
        }

        public static bool GetKeyUp(string name)
        {
            return Engine.keysUp.Contains(name);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine(message);
        }
    }

    public enum RuntimePlatform
    {
        OSXPlayer,
        WindowsPlayer,
        IPhonePlayer,
        LinuxPlayer
    }

    public static class Application
    {
        public static bool runInBackground { get; set; }

        /// <summary>
        /// Always LinuxPlayer in this stub, whatever machine runs it; Unity reports the platform
        /// actually running.
        /// </summary>
        public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }

        public static string version
        {
            get { return Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0"; }
        }

        /// <summary>This user's folder for the game, as Unity's player has on Linux.</summary>
        public static string persistentDataPath
        {
            get
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "unity3d", "LexChat");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    /// <summary>Strings kept in a file under persistentDataPath on Save, and read back at the next start.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        static string file { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.json"); } }

        static Dictionary<string, string> Values
        {
            get
            {
                if (values == null)
                {
                    values = File.Exists(file)
                        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file))
                        : new Dictionary<string, string>();
                }
                return values;
            }
        }

        internal static void Forget()
        {
            values = null;
        }

        public static string GetString(string key, string defaultValue)
        {
            return Values.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Values[key] = value;
        }

        public static void Save()
        {
            // Only Save writes the file here; Unity also saves PlayerPrefs when the application
            // quits.
            File.WriteAllText(file, JsonConvert.SerializeObject(Values));
        }
    }

    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            // Newtonsoft.Json fills properties and dictionaries too, more than Unity's
            // JsonUtility, which reads only public or serialized fields of serializable types.
            return JsonConvert.DeserializeObject<T>(json);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color red { get { return new Color(1f, 0f, 0f); } }
        public static Color yellow { get { return new Color(1f, 0.92f, 0.016f); } }
        public static Color green { get { return new Color(0f, 1f, 0f); } }
    }

    public class Sprite : Object
    {
    }

    public class Font : Object
    {
        public Font(string name)
        {
            this.name = name;
        }
    }

    /// <summary>No layout engine here: nothing to update.</summary>
    public class Canvas : Component
    {
        public static void ForceUpdateCanvases()
        {
        }
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        /// <summary>
        /// These flags lock nothing here: a Button under a group with interactable false keeps its
        /// own flag true and takes the host's click, while in Unity the group stops its child
        /// controls taking input.
        /// </summary>
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    /// <summary>lengthSamples frames of channels floats each.</summary>
    public class AudioClip : Object
    {
        float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length { get { return (float)samples / frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                throw new ArgumentException("Length of created clip must be larger than 0");
            }
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        /// <summary>Reading past the end wraps to the start, as in Unity.</summary>
        public bool GetData(float[] buffer, int offsetSamples)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                buffer[i] = data[(offsetSamples * channels + i) % data.Length];
            }
            return true;
        }

        public bool SetData(float[] buffer, int offsetSamples)
        {
            for (int i = 0; i < buffer.Length; i++)
            {
                data[(offsetSamples * channels + i) % data.Length] = buffer[i];
            }
            return true;
        }
    }

    /// <summary>Play prints a line naming the object and the seconds, in place of the speaker.</summary>
    public class AudioSource : Component
    {
        double playingUntil;

        public AudioClip clip;

        public bool isPlaying { get { return Engine.time < playingUntil; } }

        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            playingUntil = Engine.time + clip.length;
            Console.WriteLine($"[sound] {name} plays {clip.length:0.00} seconds");
        }

        public void Stop()
        {
            playingUntil = 0;
        }
    }

    /// <summary>
    /// The device hears the 16-bit PCM WAV file named by the environment variable MICROPHONE_WAV;
    /// without one there is no device.
    /// </summary>
    public static class Microphone
    {
        static readonly Stopwatch recording = new Stopwatch();
        static AudioClip clip;

        static string file { get { return Environment.GetEnvironmentVariable("MICROPHONE_WAV"); } }

        public static string[] devices
        {
            get { return File.Exists(file ?? "") ? new[] { Path.GetFileName(file) } : new string[0]; }
        }

        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = maxFreq = ReadFile(out _);
        }

        /// <summary>A clip of lengthSec seconds holding the file's sound, then silence.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            int fileRate = ReadFile(out float[] heard);
            clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            float[] data = new float[clip.samples];
            for (int i = 0; i < data.Length && (long)i * fileRate / frequency < heard.Length; i++)
            {
                data[i] = heard[(long)i * fileRate / frequency];
            }
            clip.SetData(data, 0);
            recording.Restart();
            return clip;
        }

        /// <summary>The samples heard since Start, up to the clip's end.</summary>
        public static int GetPosition(string deviceName)
        {
            if (!recording.IsRunning)
            {
                return 0;
            }
            // The loop argument of Start is ignored: the position stops at the clip's end, where
            // Unity's looping recording wraps back to 0.
            return (int)Math.Min(clip.samples, recording.Elapsed.TotalSeconds * clip.frequency);
        }

        public static void End(string deviceName)
        {
            recording.Reset();
        }

        public static bool IsRecording(string deviceName)
        {
            return recording.IsRunning;
        }

        /// <summary>The file's rate, and its first channel as floats.</summary>
        static int ReadFile(out float[] heard)
        {
            byte[] bytes = File.ReadAllBytes(file);
            int channels = 1, rate = 0, at = 12;
            heard = new float[0];
            while (at + 8 <= bytes.Length)
            {
                string chunk = System.Text.Encoding.ASCII.GetString(bytes, at, 4);
                int size = Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8);
                if (chunk == "fmt ")
                {
                    channels = BitConverter.ToInt16(bytes, at + 10);
                    rate = BitConverter.ToInt32(bytes, at + 12);
                }
                else if (chunk == "data")
                {
                    heard = new float[size / 2 / channels];
                    for (int i = 0; i < heard.Length; i++)
                    {
                        heard[i] = BitConverter.ToInt16(bytes, at + 8 + i * 2 * channels) / 32768f;
                    }
                }
                at += 8 + size + (size & 1);
            }
            return rate;
        }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Placeholder so the using resolves; nothing calls it.</summary>
    public class AudioMixer : Object
    {
    }
}
