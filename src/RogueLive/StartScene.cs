/*
 * Runs at startup: Start launches a coroutine that waits frame by frame until CommonObjects
 * reports it is initialized, then loads the Title level from the title asset bundle and waits for
 * that request.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// 起動シーン
    /// </summary>
    public class StartScene : MonoBehaviour
    {
        /// <summary>
        /// 初期化
        /// </summary>
        private void Start()
        {
            StartCoroutine(ToTitle());
        }

        /// <summary>
        /// タイトルに画面遷移
        /// </summary>
        /// <returns></returns>
        private IEnumerator ToTitle()
        {
            //共通オブジェクトの初期化を待つ
            while (CommonObjects.init == false)
            {
                yield return null;
            }

            AssetBundles.AssetBundleLoadOperation req = AssetCache.LoadLevelAsync("title", "Title", false);
            yield return AssetCache.WaitRequest(req);
        }
    }
}
