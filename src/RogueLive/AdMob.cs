/*
 * Shows an interstitial ad every few runs of the Start coroutine, and never in the editor. Start
 * adds ParamTable.AdMobFrequency to a running count and goes on only once the count reaches 1. It
 * then creates, loads and shows an ad, checking each frame the flags that the two event handlers
 * set. The ad is destroyed on every exit.
 */
using GoogleMobileAds.Api;
using System.Collections;
using UnityEngine;

namespace RogueLive
{
    public class AdMob
    {
        private readonly string unitId;
        private InterstitialAd interstitial;
        private bool showed;
        private bool error;
        /// <summary>
        /// Fractional credit toward the next ad. With a frequency of 0.25 the count runs 0.25, 0.5,
        /// 0.75, 1.0, so every fourth call shows an ad and the decrement returns it to 0.
        /// </summary>
        private float count;

        public AdMob()
        {
            MobileAds.Initialize(ParamTable.AdMobAppIdAndroid);

            unitId = ParamTable.AdMobAdUnitIdAndroid;
        }

        public IEnumerator Start()
        {
            if (Application.isEditor)
            {
                yield break;
            }

            count += ParamTable.AdMobFrequency;
            if (count < 1.0f)
            {
                yield break;
            }
            CommonObjects.messageWindow.PushSystem("広告が表示されます");
            --count;

            showed = true;
            // Reset here so a failure flag left over from an earlier ad cannot end this one.
            error = false;
            interstitial = new InterstitialAd(unitId);
            interstitial.OnAdFailedToLoad += HandleInterstitialFailedToLoad;
            interstitial.OnAdClosed += HandleInterstitialClosed;
            interstitial.LoadAd(new AdRequest.Builder().Build());

            while (!interstitial.IsLoaded())
            {
                if (error)
                {
                    interstitial.Destroy();
                    interstitial = null;
                    yield break;
                }
                yield return null;
            }

            interstitial.Show();
            while (showed)
            {
                if (error)
                {
                    interstitial.Destroy();
                    interstitial = null;
                    yield break;
                }
                yield return null;
            }

            interstitial.Destroy();
            interstitial = null;
        }

        private void HandleInterstitialClosed(object sender, System.EventArgs args)
        {
            showed = false;
        }

        private void HandleInterstitialFailedToLoad(object sender, System.EventArgs args)
        {
            CommonObjects.messageWindow.PushSystem("広告の読み込みに失敗しました");
            error = true;
        }
    }
}
