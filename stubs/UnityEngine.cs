// Stand-in for the Unity engine: only the members the launcher calls, plus the frame loop that the
// host (example/ or a test) drives. Not Unity's code; written from the launcher's calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    public enum RuntimePlatform { WindowsPlayer, OSXPlayer, LinuxPlayer, Android }

    public enum KeyCode { Escape }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        /// <summary>
        /// The order is ignored in this stub: Update runs in the order objects were created,
        /// whereas Unity uses it to order scripts' Awake, Update and other calls.
        /// </summary>
        public DefaultExecutionOrder(int order) { }
    }

    public class Object
    {
        internal bool destroyed;

        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;

        public static void DontDestroyOnLoad(Object target)
        {
            // Only a GameObject is kept here; Unity also accepts a component and keeps the object
            // it sits on.
            if (target is GameObject gameObject) gameObject.keepOnLoad = true;
        }
    }

    public class GameObject : Object
    {
        internal bool active = true;
        internal bool keepOnLoad;
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        public GameObject(string name) { PlayerLoop.objects.Add(this); }

        public void SetActive(bool value)
        {
            active = value;
            if (value)
                foreach (var component in components.ToArray()) component.AwakeOnce();
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (active) component.AwakeOnce();
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }
        internal bool awoken;
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();

        // Unity calls the most derived Awake/Update, private ones included.
        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method != null) { method.Invoke(this, null); return; }
            }
        }

        internal void AwakeOnce()
        {
            if (awoken) return;
            awoken = true;
            Send("Awake");
        }

        /// <summary>
        /// Each yield waits exactly one frame in this stub whatever it yields, so WaitForSeconds or
        /// a nested routine does not wait as in Unity, and no Coroutine is returned.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) coroutines.Add(routine);
        }
    }

    /// <summary>The host's frame loop, with the main-thread SynchronizationContext that Unity has.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        public static readonly MainThreadContext Main = new MainThreadContext();
        public static bool QuitRequested { get; set; }

        private static void Step()
        {
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(Main);
            try
            {
                Input.BeginFrame();
                Main.Drain();
                // Start is never sent in this stub, unlike Unity, which calls it once before a
                // behaviour's first Update.
                foreach (var gameObject in objects.ToArray())
                    foreach (var behaviour in gameObject.components.ToArray())
                        if (gameObject.active && behaviour.awoken && !behaviour.destroyed) behaviour.Send("Update");
                foreach (var gameObject in objects.ToArray())
                    foreach (var behaviour in gameObject.components.ToArray())
                        foreach (var routine in behaviour.coroutines.ToArray())
                            if (gameObject.active && !behaviour.destroyed && !routine.MoveNext()) behaviour.coroutines.Remove(routine);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>Runs frames until Application.Quit(), until <paramref name="until"/> holds, or until the time is up.</summary>
        public static void Run(Func<bool> until = null, int timeoutMs = Timeout.Infinite)
        {
            var started = Environment.TickCount64;
            while (!QuitRequested && (until == null || !until())
                && (timeoutMs == Timeout.Infinite || Environment.TickCount64 - started < timeoutMs))
            {
                Step();
                Thread.Sleep(5);
            }
        }
    }

    public class MainThreadContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        internal void Drain()
        {
            for (int n = queue.Count; n > 0 && queue.TryDequeue(out var item); n--) item.Item1(item.Item2);
        }
    }

    public static class Application
    {
        public static RuntimePlatform platform = OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        public static string dataPath = Path.Combine(AppContext.BaseDirectory, Assembly.GetEntryAssembly()?.GetName().Name + "_Data");

        public static void Quit() => PlayerLoop.QuitRequested = true;
    }

    /// <summary>Kept in PlayerPrefs.json beside the data folder, read back at the next start.</summary>
    public static class PlayerPrefs
    {
        private static string loadedFrom;
        private static Dictionary<string, string> values;

        private static string FilePath => Path.Combine(Directory.GetParent(Application.dataPath).FullName, "PlayerPrefs.json");

        private static Dictionary<string, string> Values()
        {
            if (loadedFrom != FilePath)
            {
                loadedFrom = FilePath;
                values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))
                    : new Dictionary<string, string>();
            }
            return values;
        }

        public static string GetString(string key, string defaultValue) => Values().TryGetValue(key, out var value) ? value : defaultValue;

        public static void SetString(string key, string value) => Values()[key] = value;

        /// <summary>
        /// Values reach the file only through Save here; Unity also saves PlayerPrefs when the
        /// application quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values()));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    /// <summary>Keys typed on the console; a key counts as down for the frame that reads it.</summary>
    public static class Input
    {
        private static readonly ConcurrentQueue<KeyCode> typed = new ConcurrentQueue<KeyCode>();
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static Thread reader;

        internal static void BeginFrame()
        {
            down.Clear();
            while (typed.TryDequeue(out var key)) down.Add(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            if (reader == null)
            {
                reader = new Thread(ReadConsole) { IsBackground = true };
                reader.Start();
            }
            return down.Contains(key);
        }

        private static void ReadConsole()
        {
            while (true)
            {
                bool escape;
                if (Console.IsInputRedirected)
                {
                    int ch = Console.In.Read();
                    if (ch < 0) return;
                    escape = ch == 27;
                }
                else
                {
                    escape = Console.ReadKey(true).Key == ConsoleKey.Escape;
                }
                if (escape) typed.Enqueue(KeyCode.Escape);
            }
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }

    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        private static string active;

        /// <summary>The host registers how a scene is built, as there are no scene files.</summary>
        public static void AddScene(string name, Action build) => scenes[name] = build;

        public static Scene GetActiveScene() => new Scene { name = active };

        /// <summary>
        /// Loading is immediate here: old objects are marked destroyed without OnDestroy and the
        /// new scene is built before this returns, whereas Unity sends OnDestroy and completes the
        /// load in the next frame.
        /// </summary>
        public static void LoadScene(string name)
        {
            foreach (var gameObject in PlayerLoop.objects.ToArray())
            {
                if (gameObject.keepOnLoad) continue;
                gameObject.destroyed = true;
                foreach (var component in gameObject.components) component.destroyed = true;
                PlayerLoop.objects.Remove(gameObject);
            }
            active = name;
            scenes[name]();
        }
    }
}

namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        public float value;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
    }
}
