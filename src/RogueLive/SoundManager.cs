/*
 * Owns one BGM AudioSource and a pool of SE AudioSources set in the inspector, plus preloaded SE
 * clips indexed by the SE enum. LoadSounds must finish before PlaySE is called, since it fills
 * seClips by loading each clip from the sounds asset bundle. Sound effects take the first idle
 * source in the pool and interrupt source 0 when all sources are busy. BGM playback does not
 * restart a clip that is already playing. The async variants load a named clip first and then
 * follow the same rules.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RogueLive
{
    /// <summary>
    /// サウンド管理
    /// </summary>
    public class SoundManager : MonoBehaviour
    {
        /// <summary>
        /// SEリスト
        /// </summary>
        public enum SE
        {
            /// <summary>
            /// 斬撃
            /// </summary>
            Slash = 0,
            /// <summary>
            /// 突撃
            /// </summary>
            Sting,
            /// <summary>
            /// 打撃
            /// </summary>
            Strike,
            /// <summary>
            /// 火
            /// </summary>
            Fire,
            /// <summary>
            /// 氷
            /// </summary>
            Ice,
            /// <summary>
            /// 毒
            /// </summary>
            Poison,
            /// <summary>
            /// 振動
            /// </summary>
            Swing,
            /// <summary>
            /// バフ
            /// </summary>
            Lift,
            /// <summary>
            /// 錬金
            /// </summary>
            Craft,
            /// <summary>
            /// 成功
            /// </summary>
            Succeed,
            /// <summary>
            /// 失敗
            /// </summary>
            Miss,
            /// <summary>
            /// 足音
            /// </summary>
            Walk,
            /// <summary>
            /// 無限回廊ハマった音
            /// </summary>
            Jam,
            /// <summary>
            /// バッグ
            /// </summary>
            Bag,
            /// <summary>
            /// マイナス
            /// </summary>
            Bad,
            /// <summary>
            /// クリック
            /// </summary>
            Click,
            /// <summary>
            /// 使う
            /// </summary>
            Use,
            /// <summary>
            /// 時報
            /// </summary>
            Bell000,
        }

        /// <summary>
        /// BGMのオーディオソース
        /// </summary>
        [SerializeField]
        private AudioSource bgmSource = null;
        /// <summary>
        /// SEのオーディオソース
        /// </summary>
        [SerializeField]
        private AudioSource[] seSources = null;

        /// <summary>
        /// SEのクリップリスト
        /// </summary>
        private AudioClip[] seClips = null;

        /// <summary>
        /// 事前読み込み
        /// </summary>
        /// <returns></returns>
        public IEnumerator LoadSounds()
        {
            // Names pair with SE members by position, so this array must keep the enum's order and
            // have at least as many entries as the enum has members.
            string[] files = new string[]
            {
                "Slash",
                "Sting",
                "Strike",
                "yf_fireball04",
                "yf_ice10a",
                "yf_turnover01b",
                "Swing",
                "yf_foot18",
                "Craft",
                "Succeed",
                "yf_popup01a",
                "yf_foot08",
                "yf_guard05",
                "Bag",
                "yf_dice01",
                "yf_cursor35",
                "yf_swing02",
                "Bell000",
            };

            // The array is sized from the enum count, so adding an SE member needs a matching file
            // name at the same position.
            seClips = new AudioClip[System.Enum.GetValues(typeof(SE)).Length];
            for (int i = 0, last = seClips.Length; i < last; i++)
            {
                // Clips load one at a time; each request is awaited before the next one starts.
                AssetBundles.AssetBundleLoadAssetOperation req = AssetCache.LoadAssetAsyncNoCache("sounds", files[i], typeof(AudioClip));
                yield return AssetCache.WaitRequest(req);
                seClips[i] = req.GetAsset<AudioClip>();
                // LoadAudioData asks Unity to load the clip's sample data now rather than on first
                // play.
                seClips[i].LoadAudioData();
            }
        }

        /// <summary>
        /// BGMボリューム
        /// </summary>
        public float bgmVolume
        {
            set
            {
                // Volumes can only be set here; there is no getter.
                bgmSource.volume = value;
            }
        }

        /// <summary>
        /// SEボリューム
        /// </summary>
        public float seVolume
        {
            set
            {
                for (int i = 0, last = seSources.Length; i < last; i++)
                {
                    // All SE sources share one volume.
                    seSources[i].volume = value;
                }
            }
        }

        /// <summary>
        /// BGM再生
        /// </summary>
        /// <param name="clip">サウンドクリップ</param>
        public void PlayBGM(AudioClip clip)
        {
            // If the same clip is already playing, it keeps running instead of restarting; a
            // stopped or different clip is assigned and played from the beginning.
            if (bgmSource.clip != null && bgmSource.clip.Equals(clip) && bgmSource.isPlaying)
            {
                return;
            }

            bgmSource.clip = clip;
            bgmSource.Play();
        }

        /// <summary>
        /// BGM停止
        /// </summary>
        public void StopBGM()
        {
            bgmSource.Stop();
        }

        // SE再生
        public void PlaySE(SE se)
        {
            AudioClip clip = seClips[(int)se];

            // Picks the first idle source in pool order, so overlapping effects spread across the
            // sources.
            for (int i = 0, last = seSources.Length; i < last; i++)
            {
                AudioSource audio = seSources[i];
                if (audio.isPlaying == false)
                {
                    audio.clip = clip;
                    audio.Play();
                    return;
                }
            }

            // When every source is busy, source 0 is cut off and reused; this requires at least
            // one SE source in the pool.
            seSources[0].clip = clip;
            seSources[0].Play();
        }

        // SE再生
        public void PlaySE(SE se, float time)
        {
            AudioClip clip = seClips[(int)se];

            for (int i = 0, last = seSources.Length; i < last; i++)
            {
                AudioSource audio = seSources[i];
                if (audio.isPlaying == false)
                {
                    audio.clip = clip;
                    // PlayDelayed takes the delay in seconds.
                    audio.PlayDelayed(time);
                    return;
                }
            }

            seSources[0].clip = clip;
            seSources[0].PlayDelayed(time);
        }

        /// <summary>
        /// SEが再生中か判定
        /// </summary>
        /// <returns>再生中ならtrue</returns>
        public bool PlayingSE()
        {
            // Returns true as soon as any pool source is playing.
            for (int i = 0, last = seSources.Length; i < last; i++)
            {
                AudioSource se = seSources[i];
                if (se.isPlaying)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 再生中のSEを取得
        /// </summary>
        /// <param name="str">文字列ストリーム</param>
        [System.Diagnostics.Conditional("RLDEBUG")]
        public void GetPlayingSEText(StringBuilder str)
        {
            // Because of the Conditional attribute, calls to this method are removed unless
            // RLDEBUG is defined. Each playing source appends a line "index:clipname".
            for (int i = 0, last = seSources.Length; i < last; i++)
            {
                AudioSource se = seSources[i];
                if (se.isPlaying)
                {
                    str.Append(i);
                    str.Append(":");
                    str.Append(se.clip.name);
                    str.Append("\n");
                }
            }
        }

        /// <summary>
        /// BGMを非同期読み込み再生する
        /// </summary>
        /// <param name="sound">サウンド名</param>
        /// <returns></returns>
        public IEnumerator PlayBGMAsync(string sound)
        {
            AssetBundles.AssetBundleLoadAssetOperation req = AssetCache.LoadAssetAsync("sounds", sound, typeof(AudioClip));
            yield return AssetCache.WaitRequest(req);
            // Goes through PlayBGM, so a clip that is already playing is not restarted.
            PlayBGM(req.GetAsset<AudioClip>());
        }

        /// <summary>
        /// SEを非同期読み込み再生する
        /// </summary>
        /// <param name="sound">サウンド名</param>
        /// <returns></returns>
        public IEnumerator PlaySEAsync(string sound)
        {
            AssetBundles.AssetBundleLoadAssetOperation req = AssetCache.LoadAssetAsync("sounds", sound, typeof(AudioClip));
            yield return AssetCache.WaitRequest(req);
            AudioClip clip = req.GetAsset<AudioClip>();

            // Uses the same pool choice as PlaySE; yield break ends the coroutine once an idle
            // source has been used.
            for (int i = 0, last = seSources.Length; i < last; i++)
            {
                AudioSource se = seSources[i];
                if (se.isPlaying == false)
                {
                    se.clip = clip;
                    se.Play();
                    yield break;
                }
            }

            seSources[0].clip = clip;
            seSources[0].Play();
        }
    }
}
