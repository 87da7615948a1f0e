// Stand-in for Unity's AssetBundle, reading its own placeholder format: a zip whose entries are named
// "Type/Name". A GameObject entry lists the component types of a blank placeholder, one per line; a
// TextAsset entry is its text; Material and Shader entries are blank.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public sealed class TextAsset : Object
    {
        public string text { get; internal set; }
    }

    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>(StringComparer.Ordinal);

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                AssetBundle bundle = new AssetBundle();
                bundle.name = Path.GetFileName(path);
                using (ZipArchive archive = ZipFile.OpenRead(path))
                {
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        using (StreamReader reader = new StreamReader(entry.Open()))
                        {
                            bundle.entries[entry.FullName] = reader.ReadToEnd();
                        }
                    }
                }
                return bundle;
            }
            catch (Exception exception)
            {
                System.Console.Error.WriteLine("[Error  : Unity Log] Unable to read header from archive file: " + path + " (" + exception.Message + ")");
                return null;
            }
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            string key = typeof(T).Name + "/" + name;
            Object asset;
            if (!loaded.TryGetValue(key, out asset) || asset == null)
            {
                string content;
                asset = entries.TryGetValue(key, out content) ? Create(typeof(T), name, content) : null;
                loaded[key] = asset;
            }
            return asset as T;
        }

        private static Object Create(Type type, string name, string content)
        {
            if (type == typeof(TextAsset))
            {
                return new TextAsset { name = name, text = content };
            }
            if (type == typeof(Material))
            {
                return new Material((Shader)null) { name = name };
            }
            if (type == typeof(Shader))
            {
                // The entry's content is ignored and the shader comes from Shader.Find by name,
                // while Unity loads the shader stored in the bundle.
                return Shader.Find(name);
            }
            if (type != typeof(GameObject))
            {
                return null;
            }
            List<Type> components = new List<Type>();
            foreach (string line in content.Split('\n'))
            {
                string typeName = line.Trim();
                if (typeName.Length > 0)
                {
                    components.Add(ComponentType(typeName));
                }
            }
            GameObject prefab = components.Contains(typeof(RectTransform))
                ? new GameObject(name, new RectTransform())
                : new GameObject(name);
            for (int i = 0; i < components.Count; i++)
            {
                if (components[i] != typeof(RectTransform) && components[i] != typeof(Transform))
                {
                    prefab.AddComponent(components[i]);
                }
            }
            return prefab;
        }

        private static Type ComponentType(string typeName)
        {
            Type type = typeof(AssetBundle).Assembly.GetType(typeName, false)
                ?? typeof(AssetBundle).Assembly.GetType("UnityEngine." + typeName, false)
                ?? typeof(AssetBundle).Assembly.GetType("UnityEngine.UI." + typeName, false);
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                throw new InvalidDataException("unknown component type '" + typeName + "'");
            }
            return type;
        }
    }
}
