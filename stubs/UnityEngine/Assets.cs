// Stands in for Unity's asset types and loading: TextAsset, Sprite, AudioClip, Texture/Texture2D, Material (art is a
// blank placeholder), Resources (Load, LoadAsync, ResourceRequest), AssetBundle (LoadFromMemory of the manifest),
// AssetBundleRequest and AssetBundleManifest.
// Files: <Host.AssetRoot>/Resources/<path>.<ext> and <Host.AssetRoot>/AssetBundles/<bundle>/<name>.<ext> (names match
// without case, as Unity's do). A TextAsset is any file that is not .json; a GameObject (prefab) is <name>.json, a
// layout file; art types answer a placeholder named as asked, whether a file is there or not; otherwise null.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        byte[] m_bytes = new byte[0];
        internal TextAsset(byte[] bytes) { m_bytes = bytes; }
        public byte[] bytes => m_bytes;
        public string text => new StreamReader(new MemoryStream(m_bytes), Encoding.UTF8, true).ReadToEnd();
        public override string ToString() => text;
    }

    public class Sprite : Object { }
    public class AudioClip : Object
    {
        /// <summary>A blank clip: nothing to load.</summary>
        public bool LoadAudioData() => true;
    }
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Material : Object { }

    internal static class AssetFiles
    {
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        internal static void Clear() => cache.Clear();

        /// <summary>The first file in dir named name.* (any case), json or not as asked.</summary>
        internal static string Find(string dir, string name, bool json)
        {
            string sub = Path.GetDirectoryName(name);
            if (!string.IsNullOrEmpty(sub)) { dir = Path.Combine(dir, sub); name = Path.GetFileName(name); }
            if (!Directory.Exists(dir)) return null;
            var files = Directory.GetFiles(dir);
            Array.Sort(files, StringComparer.Ordinal);
            string found = null;
            foreach (var f in files)
            {
                if (f.EndsWith(".json", StringComparison.OrdinalIgnoreCase) != json) continue;
                string n = Path.GetFileNameWithoutExtension(f);
                if (n == name) return f;
                if (found == null && string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) found = f;
            }
            return found;
        }

        /// <summary>An asset of the given type from a folder, cached as Unity keeps loaded assets.</summary>
        internal static Object Load(string dir, string name, Type type)
        {
            if (type == typeof(Object)) return Load(dir, name, typeof(GameObject)) ?? Load(dir, name, typeof(TextAsset));
            if (typeof(Component).IsAssignableFrom(type)) return (Load(dir, name, typeof(GameObject)) as GameObject)?.GetComponent(type);
            string key = dir + "|" + name + "|" + type.FullName;
            if (cache.TryGetValue(key, out var cached) && cached) return cached;
            Object result = null;
            if (type == typeof(GameObject))
            {
                string file = Find(dir, name, true);
                if (file != null) result = Layout.LoadPrefab(file);
            }
            else if (type == typeof(TextAsset))
            {
                string file = Find(dir, name, false);
                if (file != null) result = new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(name) };
            }
            else if (typeof(Object).IsAssignableFrom(type) && !type.IsAbstract)
                result = (Object)Activator.CreateInstance(type, true);
            if (result == null) return null;
            if (!(result is GameObject)) result.name = Path.GetFileName(name);
            return cache[key] = result;
        }

        internal static string ResourcesDir => Path.Combine(Host.AssetRoot, "Resources");
        internal static string BundleDir(string bundle) => Path.Combine(Host.AssetRoot, "AssetBundles", bundle);
    }

    public static class Resources
    {
        public static Object Load(string path) => AssetFiles.Load(AssetFiles.ResourcesDir, path, typeof(Object));
        public static T Load<T>(string path) where T : Object => AssetFiles.Load(AssetFiles.ResourcesDir, path, typeof(T)) as T;
        /// <summary>Every asset of the type in the folder Resources/path (MoonSharp's Unity script loader asks for it).</summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            var list = new List<Object>();
            string dir = Path.Combine(AssetFiles.ResourcesDir, path);
            if (Directory.Exists(dir))
                foreach (var f in Directory.GetFiles(dir))
                    if (AssetFiles.Load(dir, Path.GetFileNameWithoutExtension(f), systemTypeInstance) is Object o && !list.Contains(o)) list.Add(o);
            return list.ToArray();
        }
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest { asset = Load<T>(path) };
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
    }

    public class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    /// <summary>The bundle list: in this stand-in the manifest's bytes are the bundle names, one a line.</summary>
    public class AssetBundleManifest : Object
    {
        internal string[] bundles = new string[0];
        public string[] GetAllAssetBundles() => (string[])bundles.Clone();
    }

    /// <summary>A bundle loaded from memory: the only bundle the game builds this way is the manifest bundle.</summary>
    public class AssetBundle : Object
    {
        AssetBundleManifest manifest;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var lines = new List<string>();
            foreach (var l in new TextAsset(binary).text.Split('\n'))
                if (l.Trim().Length > 0) lines.Add(l.Trim());
            return new AssetBundle { manifest = new AssetBundleManifest { bundles = lines.ToArray(), name = "AssetBundleManifest" } };
        }
        public AssetBundleRequest LoadAssetAsync(string name, Type type) =>
            new AssetBundleRequest { asset = name == "AssetBundleManifest" && type.IsInstanceOfType(manifest) ? manifest : null };
        public void Unload(bool unloadAllLoadedObjects) { }
    }
}
