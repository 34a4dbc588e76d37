// Part of the Unity stand-in (not the engine): the host's side of the player loop. Host.Start() enters play
// mode and runs the [RuntimeInitializeOnLoadMethod]s; Host.Frame(deltaTime) runs one frame: Start, Update,
// coroutines, LateUpdate in [DefaultExecutionOrder] order, then renders the enabled cameras and resumes
// WaitForEndOfFrame coroutines. Host.Reset() empties the scene and leaves play mode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> pendingDestroys = new List<Object>();
        internal static bool inFrame;

        static readonly RuntimeInitializeLoadType[] s_LoadOrder =
        {
            RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
            RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad
        };

        public static void Start()
        {
            // The scene is reloaded for play mode: what edit mode enabled is disabled first, and enabled again below.
            foreach (var c in components.ToArray()) c.Deactivate();
            Application.isPlaying = true;
            var methods = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == typeof(Host).Assembly.GetName().Name))
                .SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(p => p.attribute != null)
                .OrderBy(p => Array.IndexOf(s_LoadOrder, p.attribute.loadType));
            // AfterSceneLoad methods run here before any scene component gets Awake or OnEnable,
            // while Unity calls them after the loaded scene's Awake and OnEnable.
            foreach (var (method, _) in methods) method.Invoke(null, null);
            foreach (var c in components.ToArray()) c.Activate();
        }

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            inFrame = true;
            try
            {
                var behaviours = Scripts();
                foreach (var b in behaviours.Where(b => !b.m_Started))
                {
                    if (!b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    if (Messages.Send(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                }
                foreach (var b in Scripts()) if (b.isActiveAndEnabled) Messages.Send(b, "Update");
                // A coroutine started during this frame's Update that yields null is stepped again
                // in this same pass, while Unity resumes it on the next frame.
                ResumeCoroutines(false);
                foreach (var b in Scripts()) if (b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");
                foreach (var camera in Object.FindObjectsOfType<Camera>()) camera.Render();
                ResumeCoroutines(true);
            }
            finally
            {
                inFrame = false;
                // Objects queued in pendingDestroys go only now, after rendering and the
                // end-of-frame coroutines, while Unity destroys them after the Update loop and
                // before rendering.
                foreach (var o in pendingDestroys.ToArray()) Object.DestroyImmediate(o);
                pendingDestroys.Clear();
            }
        }

        // Leaves play mode as Unity does: OnApplicationQuit, then every object is destroyed.
        public static void Reset()
        {
            if (Application.isPlaying)
            {
                foreach (var c in components.ToArray()) if (c.isLive && c.m_Awoken) Messages.Send(c, "OnApplicationQuit");
            }
            foreach (var c in components.ToArray())
            {
                if (!c.m_Destroyed && c.transform.parent == null) Object.DestroyImmediate(c.gameObject);
            }
            components.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            Application.isPlaying = false;
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
        }

        static List<MonoBehaviour> Scripts() =>
            components.OfType<MonoBehaviour>().Where(b => Messages.Runs(b)).OrderBy(b => b.m_Order).ToList();

        static void ResumeCoroutines(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
            {
                // A disabled or inactive owner only pauses its coroutines, which go on once it is
                // active and enabled again; Unity keeps them running for a disabled script and
                // stops them for good when the GameObject is deactivated.
                if (c.stack.Count == 0 || c.owner == null || !c.owner.isActiveAndEnabled || (c.waitingOn is WaitForEndOfFrame) != endOfFrame)
                    continue;
                StepCoroutine(c);
            }
            coroutines.RemoveAll(c => c.stack.Count == 0 || c.owner == null);
        }

        internal static void StepCoroutine(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                var routine = c.stack.Peek();
                if (!routine.MoveNext())
                {
                    c.stack.Pop();
                    continue;
                }
                if (routine.Current is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                // A yielded Coroutine is not an IEnumerator, so it only parks the routine until
                // the next resume pass, while Unity waits for that coroutine to finish.
                c.waitingOn = routine.Current;
                return;
            }
        }
    }

    public struct Resolution
    {
        public int refreshRate;
    }

    // The player's display: a 60 Hz screen
    public static class Screen
    {
        public static Resolution currentResolution => new Resolution { refreshRate = 60 };
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }
        public static bool IsPlaying(Object obj) => isPlaying;
        public static int targetFrameRate { get; set; } = -1;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void DrawLine(Vector3 start, Vector3 end, Color color) { }
    }

    // Returns an asset of the asked type when a file of that name stands in the Resources folder.
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Loaded = new Dictionary<(string, Type), Object>();
        static readonly System.Text.Json.JsonSerializerOptions s_JsonOptions = new System.Text.Json.JsonSerializerOptions
        {
            IncludeFields = true,
            Converters = { new AssetReferenceConverter() }
        };

        // In a .json asset, a reference to another asset is its resource name, or {} for a blank one.
        sealed class AssetReferenceConverter : System.Text.Json.Serialization.JsonConverterFactory
        {
            public override bool CanConvert(Type type) => typeof(Object).IsAssignableFrom(type) && !typeof(ScriptableObject).IsAssignableFrom(type);

            public override System.Text.Json.Serialization.JsonConverter CreateConverter(Type type, System.Text.Json.JsonSerializerOptions options) =>
                (System.Text.Json.Serialization.JsonConverter)Activator.CreateInstance(typeof(AssetReference<>).MakeGenericType(type));
        }

        sealed class AssetReference<T> : System.Text.Json.Serialization.JsonConverter<T> where T : Object
        {
            public override T Read(ref System.Text.Json.Utf8JsonReader reader, Type type, System.Text.Json.JsonSerializerOptions options)
            {
                if (reader.TokenType == System.Text.Json.JsonTokenType.String) return (T)Load(reader.GetString(), type);
                reader.Skip();
                return (T)Activator.CreateInstance(type, true);
            }

            public override void Write(System.Text.Json.Utf8JsonWriter writer, T value, System.Text.Json.JsonSerializerOptions options) =>
                throw new NotSupportedException();
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            if (s_Loaded.TryGetValue((path, type), out var loaded)) return loaded;
            var folder = System.IO.Path.Combine(AppContext.BaseDirectory, "Resources", System.IO.Path.GetDirectoryName(path) ?? "");
            var file = System.IO.Path.GetFileName(path);
            var found = System.IO.Directory.Exists(folder) ? System.IO.Directory.EnumerateFiles(folder, file + ".*").FirstOrDefault() : null;
            if (found == null) return null;
            // A .json file fills the asset's public fields; any other file stands for a blank asset.
            var asset = found.EndsWith(".json")
                ? (Object)System.Text.Json.JsonSerializer.Deserialize(System.IO.File.ReadAllText(found), type, s_JsonOptions)
                : (Object)Activator.CreateInstance(type, true);
            asset.name = file;
            s_Loaded[(path, type)] = asset;
            return asset;
        }

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = path;
            return asset;
        }
    }
}

namespace UnityEngine.Assertions
{
    // Imported by the package, nothing of it is called.
    internal static class NamespaceAnchor { }
}
