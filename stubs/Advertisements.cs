// Stand-in for the ad service (UnityEngine.Advertisements): no ad network is here. An ad is always
// ready, "plays" by printing that it played, and reports Finished at once.
using System;

namespace UnityEngine.Advertisements
{
    public enum ShowResult { Failed, Skipped, Finished }

    public class ShowOptions
    {
        public Action<ShowResult> resultCallback;
    }

    public static class Advertisement
    {
        public static bool isShowing => false;

        public static bool IsReady(string placementId = null) => true;

        public static void Show(string placementId = null, ShowOptions showOptions = null)
        {
            Console.WriteLine("Ad played: " + (placementId ?? "interstitial"));
            showOptions?.resultCallback?.Invoke(ShowResult.Finished);
        }
    }
}
