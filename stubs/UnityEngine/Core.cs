// Stand-in of Unity's application services: paths, PlayerPrefs, Resources, Debug, JSON, time, input, screens (not Unity's code).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        public static string persistentDataPath
        {
            get
            {
                string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                if (string.IsNullOrEmpty(config))
                    config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config");
                string path = Path.Combine(config, "unity3d", "LandeBex", "Vocalise");
                Directory.CreateDirectory(path);
                return path;
            }
        }

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Vocalise_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// This is always WindowsPlayer, whatever the host system; Unity reports the platform it is
        /// actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsPlayer;
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// This only prints the URL to the console; Unity hands it to the system to open, for
        /// example in the default browser.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
        public static void Quit() => Engine.Quit();

        internal static void RaiseLog(string message, string stackTrace, LogType type) => logMessageReceived?.Invoke(message, stackTrace, type);
    }

    public static class Debug
    {
        private static readonly object _lock = new object();

        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);

        private static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            lock (_lock)
            {
                var writer = type == LogType.Log ? Console.Out : Console.Error;
                writer.WriteLine(type == LogType.Log ? text : $"[{type}] {text}");
            }
            Application.RaiseLog(text, (message as Exception)?.StackTrace ?? "", type);
        }
    }

    // Хранится файлом в persistentDataPath, пишется при Save и при выходе.
    public static class PlayerPrefs
    {
        private class Store
        {
            public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
            public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
        }

        private static readonly object _lock = new object();
        private static Store _store;
        private static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        private static Store Data
        {
            get
            {
                if (_store == null)
                    _store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : new Store();
                return _store;
            }
        }

        internal static void Reload()
        {
            lock (_lock) _store = null;
        }

        public static bool HasKey(string key)
        {
            lock (_lock) return Data.ints.ContainsKey(key) || Data.floats.ContainsKey(key) || Data.strings.ContainsKey(key);
        }

        public static void DeleteAll()
        {
            lock (_lock) _store = new Store();
        }

        public static int GetInt(string key, int defaultValue = 0)
        {
            lock (_lock) return Data.ints.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            lock (_lock) return Data.floats.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static string GetString(string key, string defaultValue = "")
        {
            lock (_lock) return Data.strings.TryGetValue(key, out var v) ? v : defaultValue;
        }

        public static void SetInt(string key, int value) => Set(key, s => s.ints[key] = value);
        public static void SetFloat(string key, float value) => Set(key, s => s.floats[key] = value);
        public static void SetString(string key, string value) => Set(key, s => s.strings[key] = value);

        private static void Set(string key, Action<Store> set)
        {
            lock (_lock)
            {
                Data.ints.Remove(key);
                Data.floats.Remove(key);
                Data.strings.Remove(key);
                set(Data);
            }
        }

        public static void Save()
        {
            lock (_lock)
            {
                if (_store != null) File.WriteAllText(FilePath, JsonSerializer.Serialize(_store));
            }
        }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    // Resources.Load читает <папка запуска>/Resources/<name>.*
    public static class Resources
    {
        public static T Load<T>(string path) where T : Object
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Resources", Path.GetDirectoryName(path) ?? "");
            if (!Directory.Exists(dir)) return null;
            string file = Directory.GetFiles(dir, Path.GetFileName(path) + ".*").FirstOrDefault();
            // Only TextAsset is produced here, and any other type comes back null, whereas Unity
            // loads any asset type found in its Resources folders.
            if (file == null || typeof(T) != typeof(TextAsset)) return null;
            return (T)(Object)new TextAsset(File.ReadAllText(file)) { name = path };
        }
    }

    public static class SystemInfo
    {
        public static string deviceUniqueIdentifier
        {
            get
            {
                try
                {
                    return File.ReadAllText("/etc/machine-id").Trim();
                }
                catch (IOException)
                {
                    return "";
                }
            }
        }

        public static string operatingSystem => RuntimeInformation.OSDescription;
        public static string processorType => $"{RuntimeInformation.ProcessArchitecture} x{Environment.ProcessorCount}";
        /// <summary>
        /// This is a fixed "None"; Unity gives the name of the graphics device in use.
        /// </summary>
        public static string graphicsDeviceName => "None";
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
    }

    public static class JsonUtility
    {
        /// <summary>
        /// IncludeFields makes System.Text.Json write public fields and public properties but skip
        /// private [SerializeField] fields; Unity's JsonUtility writes public and [SerializeField]
        /// fields only and never properties.
        /// </summary>
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { IncludeFields = true };
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };

        public static string ToJson(object obj, bool prettyPrint = false)
            => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Plain);

        public static T FromJson<T>(string json)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, Plain);
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Reset()
        {
            deltaTime = 0f;
            time = 0f;
            frameCount = 0;
        }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            frameCount++;
        }
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => minInclusive >= maxExclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; }
    }
}
