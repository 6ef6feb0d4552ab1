// Stand-in for the Unity engine's services and plain components: time, logging, input, player
// prefs, asset bundles (built from the placeholder list), physics queries against collider bounds,
// and components that only keep the values set on them (renderers, cloth, audio, camera, rigidbody).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>
        /// Time moves only when the host sets these values; Unity advances time and frameCount
        /// every frame on its own and measures deltaTime from each frame's real length, where here
        /// it stays 0.02 until the host changes it.
        /// </summary>
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// Listeners always get an empty stack trace here, where Unity can pass the caller's trace
        /// along with the message.
        /// </summary>
        internal static void RaiseLog(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.RaiseLog(message?.ToString() ?? "Null", LogType.Log);
        public static void LogWarning(object message) => Application.RaiseLog(message?.ToString() ?? "Null", LogType.Warning);
        public static void LogError(object message) => Application.RaiseLog(message?.ToString() ?? "Null", LogType.Error);
    }

    public enum KeyCode { None = 0, Escape = 27, RightAlt = 307, LeftAlt = 308 }

    /// <summary>Key state is set by the host.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> HeldKeys = new();

        /// <summary>
        /// Key state comes only from HeldKeys, which the host fills; Unity reads the real keyboard.
        /// </summary>
        public static bool GetKey(KeyCode key) => HeldKeys.Contains(key);
    }

    /// <summary>Kept in a file under the host's folder, as the engine keeps them per user.</summary>
    public static class PlayerPrefs
    {
        private static Dictionary<string, string> s_values;

        public static string FilePath { get; set; } = Path.Combine(Path.GetTempPath(), "playerprefs.txt");

        private static Dictionary<string, string> Values
        {
            get
            {
                if (s_values != null) return s_values;
                s_values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int eq = line.IndexOf('=');
                        if (eq > 0) s_values[line.Substring(0, eq)] = line.Substring(eq + 1);
                    }
                return s_values;
            }
        }

        /// <summary>Forgets the cached values, so the next read loads the file again.</summary>
        public static void Reload() => s_values = null;

        public static int GetInt(string key, int defaultValue) =>
            Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;

        public static float GetFloat(string key, float defaultValue) =>
            Values.TryGetValue(key, out string v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : defaultValue;

        public static void SetInt(string key, int value) => Values[key] = value.ToString();

        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Values reach the file only through this method, one key=value line each; Unity also
        /// writes player prefs when the application quits.
        /// </summary>
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.WriteAllLines(FilePath, Values.Select(p => p.Key + "=" + p.Value));
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Runtime.AllObjects<T>(true).ToArray();
    }

    /// <summary>
    /// A bundle built from a placeholder list: one asset per line, "Type Name [Component ...]".
    /// GameObjects carry the listed root components; other types are blank objects.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, Object> m_assets = new(StringComparer.Ordinal);

        public static AssetBundle LoadFromStream(Stream stream)
        {
            var bundle = new AssetBundle();
            using var reader = new StreamReader(stream);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0].StartsWith("#")) continue;
                Object asset = CreateAsset(parts[0], parts[1], parts.Skip(2));
                if (asset != null) bundle.m_assets[parts[1]] = asset;
            }
            return bundle;
        }

        private static Type FindType(string typeName) =>
            typeof(AssetBundle).Assembly.GetTypes().FirstOrDefault(t => t.Name == typeName && (t.Namespace == null || t.Namespace == "UnityEngine"));

        private static Object CreateAsset(string typeName, string assetName, IEnumerable<string> components)
        {
            Type type = FindType(typeName);
            if (type == null) throw new InvalidDataException("Unknown asset type in placeholder list: " + typeName);
            if (type == typeof(GameObject))
            {
                var go = new GameObject(assetName, true);
                foreach (string c in components)
                    go.AddComponent(FindType(c) ?? throw new InvalidDataException("Unknown component in placeholder list: " + c));
                return go;
            }
            var asset = (Object)Activator.CreateInstance(type, true);
            asset.name = assetName;
            return asset;
        }

        public T LoadAsset<T>(string name) where T : Object =>
            m_assets.TryGetValue(name, out Object asset) ? asset as T : null;

        public T[] LoadAllAssets<T>() where T : Object => m_assets.Values.OfType<T>().ToArray();
    }

    public class Material : Object
    {
        public Material() { }
        public Material(Material source) { name = source.name; }
    }

    public class Sprite : Object { }

    public class Renderer : Component
    {
        private Material[] m_sharedMaterials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get => (Material[])m_sharedMaterials.Clone();
            set => m_sharedMaterials = (Material[])(value ?? Array.Empty<Material>()).Clone();
        }

        /// <summary>The renderer's world box: its transform's position and scale around a unit cube.</summary>
        public Bounds bounds => new(transform.position, transform.lossyScale);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;

        public int positionCount
        {
            get => m_positions.Length;
            set => Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;

        public Vector3 GetPosition(int index) => m_positions[index];
    }

    public class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public Vector3 externalAcceleration { get; set; }
        public Vector3 randomAcceleration { get; set; }
    }

    public class Animator : Behaviour { }

    public class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
    }

    public class AudioSource : Behaviour
    {
        public float volume { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
    }
    public class Rigidbody : Component
    {
        private bool m_sleeping;
        private Vector3 m_velocity;

        public Vector3 linearVelocity
        {
            get => m_velocity;
            set { m_velocity = value; m_sleeping = false; }
        }

        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>
        /// Sleeping changes only here and when linear velocity is set: no simulation puts a body to
        /// sleep on its own as Unity's physics does, and neither gravity nor velocity ever moves
        /// position in this stub.
        /// </summary>
        public void Sleep()
        {
            m_sleeping = true;
            m_velocity = Vector3.zero;
            angularVelocity = Vector3.zero;
        }

        public bool IsSleeping() => m_sleeping;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        public readonly List<AudioMixerGroup> Groups = new();

        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            Groups.Where(g => g.name.IndexOf(subPath ?? "", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; set; }
    }
}
