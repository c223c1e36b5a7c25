/*
 * Keeps up to eight asset-bundle load requests in a static dictionary, so repeated loads of the
 * same asset return the same request object. Each entry has a clamped score that rises on every
 * cache hit and falls each time a full-cache miss scans the entries. When a miss finds the cache
 * full, the lowest-scored entry is dropped before the new request is added. The other load methods
 * pass straight to AssetBundleManager without caching. The WaitRequest coroutines wrap a request
 * so that a failed download shows a system message and then never completes.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;
using AssetBundles;

namespace RogueLive
{
    /// <summary>
    /// アセットのキャッシュ
    /// </summary>
    public static class AssetCache
    {
        /// <summary>キャッシュ数</summary>
        static readonly int cacheMax = 8;
        /// <summary>キャッシュの参照数（初期）</summary>
        static readonly int refInit = 10;
        /// <summary>キャッシュの参照数（最低）</summary>
        static readonly int refMin = -20;
        /// <summary>キャッシュの参照数（最大）</summary>
        static readonly int refMax = 20;

        /// <summary>キャッシュしたアセットデータ</summary>
        static readonly Dictionary<string, Value> caches = new Dictionary<string, Value>();

        /// <summary>
        /// キャッシュしたデータの値
        /// </summary>
        private class Value
        {
            /// <summary>アセットデータ</summary>
            public readonly AssetBundleLoadAssetOperation req;

            /// <summary>参照数</summary>
            int refNum = refInit;

            /// <summary>
            /// 生成
            /// </summary>
            /// <param name="req">リクエスト</param>
            public Value(AssetBundleLoadAssetOperation req)
            {
                this.req = req;
            }

            /// <summary>
            /// 参照数
            /// </summary>
            public int RefNum
            {
                get { return refNum; }
                // Every change goes through this clamp, so a score stays within -20 to 20. An
                // entry hit fifteen times after creation reads 20, not 25, and an idle one stops
                // falling at -20.
                set { refNum = Mathf.Clamp(value, refMin, refMax); }
            }
        }

        /// <summary>
        /// アセットのロード
        /// </summary>
        /// <param name="assetBundleName">アセットバンドル名</param>
        /// <param name="assetName">アセット名</param>
        /// <param name="type">コンポーネントの型</param>
        /// <returns>リクエスト</returns>
        public static AssetBundleLoadAssetOperation LoadAssetAsync(string assetBundleName, string assetName, System.Type type)
        {
            string key = assetBundleName + assetName;
            Value value;
            if (caches.TryGetValue(key, out value))
            {
                // A hit only raises the score and returns the same request object that the first
                // call created.
                ++value.RefNum;
            }
            else
            {
                // Eviction runs before the new entry is added, so the newcomer can never be the
                // one removed, and the count stays at cacheMax.
                GCCache();
                value = new Value(AssetBundleManager.LoadAssetAsync(assetBundleName, assetName, type));
                caches.Add(key, value);
            }
            return value.req;
        }

        /// <summary>
        /// アセットのロード（キャッシュしない）
        /// </summary>
        /// <param name="assetBundleName">アセットバンドル名</param>
        /// <param name="assetName">アセット名</param>
        /// <param name="type">コンポーネントの型</param>
        /// <returns>リクエスト</returns>
        public static AssetBundleLoadAssetOperation LoadAssetAsyncNoCache(string assetBundleName, string assetName, System.Type type)
        {
            return AssetBundleManager.LoadAssetAsync(assetBundleName, assetName, type);
        }

        /// <summary>
        /// レベルという名称のシーンをロードする
        /// </summary>
        /// <param name="assetBundleName">アセットバンドル名</param>
        /// <param name="levelName">シーン名</param>
        /// <param name="isAdditive">シーンを追加してロードするならtrue</param>
        /// <returns>リクエスト</returns>
        public static AssetBundleLoadOperation LoadLevelAsync(string assetBundleName, string levelName, bool isAdditive = false)
        {
            return AssetBundleManager.LoadLevelAsync(assetBundleName, levelName, isAdditive);
        }

        /// <summary>
        /// リクエストの完了を待つ
        /// </summary>
        /// <param name="req">リクエスト</param>
        /// <returns>コルーチン</returns>
        public static IEnumerator WaitRequest(AssetBundleLoadAssetOperation req)
        {
            // Yielding the operation lets Unity run it as a nested coroutine, so the null check
            // below runs only after it ends.
            yield return req;

            if (req.GetAsset<Object>() == null)
            {
                CommonObjects.messageWindow.PushSystem("データのダウンロードに失敗しました。アプリを終了し、通信状態の良い場所で起動してください。");
                // On failure the coroutine loops forever at one-second intervals, so anything
                // yielding on it stays stalled after the message.
                while (true)
                    yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// リクエストの完了を待つ
        /// </summary>
        /// <param name="req">リクエスト</param>
        /// <returns>コルーチン</returns>
        public static IEnumerator WaitRequest(AssetBundleLoadOperation req)
        {
            yield return req;

            if (req.Current == null)
            {
                CommonObjects.messageWindow.PushSystem("マップのダウンロードに失敗しました。アプリを終了し、通信状態の良い場所で起動してください。");
                while (true)
                    yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// キャッシュ領域を掃除する
        /// </summary>
        private static void GCCache()
        {
            // Nothing is evicted until the cache is full. The strict comparison sends ties to the
            // first entry met in dictionary order, so scores 10, 12, 10 evict the first 10.
            if (caches.Count >= cacheMax)
            {
                int minRefNum = int.MaxValue;
                string minCacheKey = null;
                foreach (var cache in caches)
                {
                    if (minRefNum > cache.Value.RefNum)
                    {
                        minRefNum = cache.Value.RefNum;
                        minCacheKey = cache.Key;
                    }
                    // Every entry, including the one about to go, ages by one on each full-cache
                    // miss. This is allowed inside the foreach because it changes the Value
                    // objects, not the dictionary; Remove waits until after the loop.
                    cache.Value.RefNum--;
                }
                if (minCacheKey != null)
                {
                    caches.Remove(minCacheKey);
                }
            }
        }

        /// <summary>
        /// キャッシュの内容を取得する
        /// </summary>
        /// <param name="str">格納先</param>
        [Conditional("RLDEBUG")]
        public static void GetCacheText(StringBuilder str)
        {
            // Calls are dropped at build time unless RLDEBUG is defined. Each entry is written as
            // key:score on its own line.
            foreach (var pair in caches)
            {
                str.Append(pair.Key);
                str.Append(":");
                str.Append(pair.Value.RefNum);
                str.Append("\n");
            }
        }
    }
}
