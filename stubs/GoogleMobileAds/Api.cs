// Stand-in for the Google Mobile Ads Unity plugin (GoogleMobileAds.Api).
// No network and no ad service: what it answers is that of a device where no ad
// can be had.
// - MobileAds.Initialize starts nothing.
// - InterstitialAd.LoadAd never yields an ad: it raises OnAdFailedToLoad at once
//   (inside the LoadAd call), so IsLoaded() stays false.
// - Show() shows nothing (no ad is loaded) and raises nothing;
//   OnAdClosed is never raised.
// - Destroy() drops the handlers; the ad is not used again.
// So RogueLive.AdMob.Start() takes its load-failure branch (the game shows its
// "failed to load" message) and ends without waiting.
using System;

namespace GoogleMobileAds.Api
{
    public static class MobileAds
    {
        public static void Initialize(string appId)
        {
        }
    }

    public class AdRequest
    {
        private AdRequest()
        {
        }

        public class Builder
        {
            public AdRequest Build()
            {
                return new AdRequest();
            }
        }
    }

    public class AdFailedToLoadEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class InterstitialAd
    {
        private readonly string adUnitId;

        public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
        // Never raised: no ad is shown, so none is closed.
        public event EventHandler<EventArgs> OnAdClosed { add { } remove { } }

        public InterstitialAd(string adUnitId)
        {
            this.adUnitId = adUnitId;
        }

        public void LoadAd(AdRequest request)
        {
            OnAdFailedToLoad?.Invoke(this, new AdFailedToLoadEventArgs { Message = "No ad for " + adUnitId + ": no network" });
        }

        // No ad is ever loaded.
        public bool IsLoaded()
        {
            return false;
        }

        // Nothing loaded, nothing to show: the ad is never opened, so never closed.
        public void Show()
        {
        }

        public void Destroy()
        {
            OnAdFailedToLoad = null;
        }
    }
}
