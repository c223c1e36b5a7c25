// Stands in for Unity's AssetBundle Manager sample (namespace AssetBundles) as the game uses it: the server URL is
// kept and never called; assets are read from <Host.AssetRoot>/AssetBundles/<bundle>/ (see UnityEngine/Assets.cs)
// and scenes from the layout <Level>.json in Host.SceneFolders. A bundle the manifest does not list, like a name
// that is not there, answers null, as a failed download does.
using System;
using System.Collections;
using UnityEngine;

namespace AssetBundles
{
    /// <summary>Waitable in a coroutine: MoveNext is true while the operation is not done.</summary>
    public abstract class AssetBundleLoadOperation : IEnumerator
    {
        public virtual object Current => null;
        public bool MoveNext() => !IsDone();
        public void Reset() { }
        public abstract bool IsDone();
    }

    public abstract class AssetBundleLoadAssetOperation : AssetBundleLoadOperation
    {
        public abstract T GetAsset<T>() where T : UnityEngine.Object;
    }

    class LoadedAssetOperation : AssetBundleLoadAssetOperation
    {
        readonly UnityEngine.Object asset;
        public LoadedAssetOperation(UnityEngine.Object asset) { this.asset = asset; }
        public override bool IsDone() => true;
        public override T GetAsset<T>() => asset as T;
    }

    /// <summary>Done once the scene is loaded (at the start of the next frame); Current is then the level name, or null if it failed.</summary>
    class LoadLevelOperation : AssetBundleLoadOperation
    {
        internal bool done;
        internal string loaded;
        public override object Current => loaded;
        public override bool IsDone() => done;
    }

    public static class AssetBundleManager
    {
        static string url;
        public static AssetBundleManifest AssetBundleManifestObject { get; set; }

        /// <summary>Kept only; nothing is downloaded.</summary>
        public static void SetSourceAssetBundleURL(string absolutePath) { url = absolutePath; }

        /// <summary>The manifest is given through AssetBundleManifestObject: nothing to wait for.</summary>
        public static AssetBundleLoadOperation Initialize() => null;

        static bool Known(string assetBundleName)
        {
            if (AssetBundleManifestObject == null)
            {
                Debug.LogError("Please initialize AssetBundleManifest by calling AssetBundleManager.Initialize()");
                return false;
            }
            if (Array.IndexOf(AssetBundleManifestObject.bundles, assetBundleName) >= 0) return true;
            Debug.LogError("Error downloading bundle " + assetBundleName + " from " + url);
            return false;
        }

        public static AssetBundleLoadAssetOperation LoadAssetAsync(string assetBundleName, string assetName, Type type) =>
            new LoadedAssetOperation(Known(assetBundleName) ? AssetFiles.Load(AssetFiles.BundleDir(assetBundleName), assetName, type) : null);

        public static AssetBundleLoadOperation LoadLevelAsync(string assetBundleName, string levelName, bool isAdditive)
        {
            var op = new LoadLevelOperation();
            string file = Known(assetBundleName) ? Layout.FindScene(levelName) : null;
            Engine.pendingLoads.Add(() =>
            {
                op.done = true;
                if (file == null) return;
                try { Engine.OpenScene(Layout.LoadScene(file), isAdditive); op.loaded = levelName; }
                catch (Exception e) { Debug.LogException(e); }
            });
            return op;
        }

        internal static void Reset() { url = null; AssetBundleManifestObject = null; }
    }
}
