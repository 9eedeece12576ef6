// Stand-in for Unity's asset classes: Resources (data from src/Resources, prefabs from the host, art as
// blank placeholders), TextAsset, PlayerPrefs (a file under the data folder) and the art types.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<(string, Type), Object> s_Cache = new Dictionary<(string, Type), Object>();

        /// <summary>The folder that holds the game's data (src/Resources, copied beside the binaries).</summary>
        public static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        internal static void ResetCache() => s_Cache.Clear();

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            if (s_Cache.TryGetValue((path, type), out Object cached) && cached) return cached;
            // One asset per path: a load under a base type returns the object already loaded under its own type.
            foreach (KeyValuePair<(string, Type), Object> entry in s_Cache)
                if (entry.Key.Item1 == path && entry.Value && type.IsInstanceOfType(entry.Value) && entry.Value is ScriptableObject) return entry.Value;
            Object result = LoadUncached(path, type);
            if (result != null) s_Cache[(path, type)] = result;
            return result;
        }

        static Object LoadUncached(string path, Type type)
        {
            string file = Path.Combine(Root, path);
            if (typeof(GameObject) == type) return EngineLoop.GetPrefab(path);
            if (typeof(Component).IsAssignableFrom(type)) return EngineLoop.GetPrefab(path)?.GetComponent(type);
            if (typeof(TextAsset) == type)
            {
                // Only .csv, .txt and .json files are tried, in that order; Unity also loads other
                // text files, such as .bytes or .xml, as TextAsset.
                foreach (string ext in new[] { ".csv", ".txt", ".json" })
                    if (File.Exists(file + ext)) return new TextAsset(File.ReadAllText(file + ext)) { name = Path.GetFileName(path) };
                return null;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
            {
                if (!File.Exists(file + ".json")) return null;
                string json = File.ReadAllText(file + ".json");
                Type concrete = type;
                using (JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                    if (doc.RootElement.TryGetProperty("$type", out JsonElement t))
                        concrete = FindType(t.GetString()) ?? type;
                if (!type.IsAssignableFrom(concrete)) return null;
                var so = (ScriptableObject)Activator.CreateInstance(concrete, true);
                so.name = Path.GetFileName(path);
                s_Cache[(path, type)] = so;
                s_Cache[(path, concrete)] = so;
                JsonUtility.FromJsonOverwrite(json, so);
                EngineLoop.RegisterAsset(so);
                EngineLoop.InvokeMessage(so, "Awake");
                EngineLoop.InvokeMessage(so, "OnEnable");
                return so;
            }
            // Any other type gets a fresh blank object even when no such asset exists, where Unity
            // would return null; a type without a public parameterless constructor gets null.
            return Placeholder(type, path);
        }

        static Type FindType(string name) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);

        // Art (sprites, textures, materials, fonts, shaders, meshes, clips) has no data here: a blank placeholder.
        static Object Placeholder(Type type, string path)
        {
            if (type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) return null;
            var o = (Object)Activator.CreateInstance(type);
            o.name = Path.GetFileName(path);
            return o;
        }

        internal static Object ResolveReference(string path, Type type)
        {
            if (string.IsNullOrEmpty(path)) return null;
            return Load(path, type);
        }

        /// <summary>
        /// Returns a blank placeholder named after the path, not one of Unity's built-in assets.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)Placeholder(typeof(T), path);

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>(Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            foreach (Object asset in EngineLoop.LiveAssets()) if (asset is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public class TextAsset : Object
    {
        public TextAsset() : this("") { }
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
        /// <summary>
        /// Encodes the text as UTF-8 again instead of giving the file's raw bytes, as Unity does.
        /// </summary>
        public byte[] bytes => System.Text.Encoding.UTF8.GetBytes(text);
        public override string ToString() => text;
    }

    public static class PlayerPrefs
    {
        static Dictionary<string, string> s_Values;
        static string s_Dir;

        static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.json");

        static Dictionary<string, string> Values
        {
            get
            {
                string dir = Application.persistentDataPath;
                if (s_Values != null && s_Dir == dir) return s_Values;
                s_Dir = dir;
                s_Values = File.Exists(FilePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new Dictionary<string, string>()
                    : new Dictionary<string, string>();
                return s_Values;
            }
        }

        internal static void ResetCache() { s_Values = null; s_Dir = null; }

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out string v) && int.TryParse(v, out int i) ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out string v) && float.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out string v) ? v : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        public static void SetString(string key, string value) => Values[key] = value ?? "";
        public static void DeleteKey(string key) => Values.Remove(key);
        /// <summary>
        /// Values reach the file only through this call; Unity also writes them when the
        /// application quits.
        /// </summary>
        public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(Values, new JsonSerializerOptions { WriteIndented = true }));
    }

    // ---- art: blank placeholders ----
    public class Texture : Object
    {
        /// <summary>
        /// Placeholder textures always report 1×1, whatever image the path names.
        /// </summary>
        public int width { get; set; } = 1;
        public int height { get; set; } = 1;
    }
    public class Font : Object { }
    public class Mesh : Object
    {
        public Bounds bounds { get; set; } = new Bounds(Vector3.zero, Vector3.one);
    }
}
