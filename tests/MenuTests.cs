using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;
using Xunit;

/// <summary>
/// The menu's jobs.
/// </summary>
public class MenuTests : HostTest
{
    [Fact]
    public void MenuShowsTheStoredState()
    {
        var screen = Start("bestScore=42");
        Assert.Equal(30, Application.targetFrameRate);
        Assert.Equal(SleepTimeout.NeverSleep, UnityEngine.Screen.sleepTimeout);
        // The best score is shown padded to four digits, so 42 appears as "0042".
        Assert.Contains("Best score: \"0042\"", screen);
        Assert.Contains("Tutorial: on", screen);
        Assert.DoesNotContain("Restore", screen);
        Assert.Contains("Play text: \"New game\"", screen);
        Assert.Contains("No ads [button]", screen);
        Assert.DoesNotContain("Thanks", screen);
        Assert.Contains("Sound: sound on", screen);
        // The first run is quit before Start rewrites the prefs file and starts the host again.
        Host.Quit();

        // Registers "receipt" as valid for the no-ads id before the second start, whose prefs
        // store it under noAdsPurchase.
        CrossPlatformValidator.AcceptForTest("receipt", NoAds);
        screen = Start("gameTutorial=1", "playOn=1", "noAdsPurchase=receipt");
        Assert.Contains("Tutorial: off", screen);
        Assert.Contains("Play text: \"Continue\"", screen);
        Assert.Contains("Thanks", screen);
        Assert.DoesNotContain("No ads", screen);
    }

    [Fact]
    public void PlayOpensTheGame()
    {
        Start();
        var screen = Run("click Play");
        Assert.DoesNotContain("Best score", screen);
        Assert.Contains("Score: \"0000\"", screen);
        Assert.Contains("row 0", screen);
    }

    [Fact]
    public void RateOpensTheStorePage()
    {
        Start();
        Run("click Rate");
        Assert.Contains("Opening market://details?id=com.jalleno.mtbarcade", Output);
    }

    [Fact]
    public void ResetSetsTheBestToZero()
    {
        Start("bestScore=42");
        Assert.Contains("Best score: \"0000\"", Run("click Reset"));
        // The default of -1 tells an absent key apart from a stored 0.
        Assert.Equal(0, PlayerPrefs.GetInt("bestScore", -1));
    }

    [Fact]
    public void TutorialSwitchedOffIsSkipped()
    {
        Start();
        Assert.Contains("Tutorial: off", Run("click Tutorial"));
        var screen = Run("click Play");
        Assert.DoesNotContain("Finger", screen);
        Assert.Contains("Hint: \"\"", screen);
        Assert.Equal(0, PlayerPrefs.GetInt("gameTutorialRunning", 0));
    }

    [Fact]
    public void SoundMutesAndUnmutesTheMusic()
    {
        Start();
        Assert.Contains("Sound: sound off", Run("click Sound"));
        Assert.False(AudioManager.instance.MusicOn());
        Assert.Contains("Sound: sound on", Run("click Sound"));
        Assert.True(AudioManager.instance.MusicOn());
    }

    [Fact]
    public void NoAdsIsAnsweredUnpaidUntilAPurchaseCompletes()
    {
        Start();
        var screen = Run("click No ads");
        // With no receipt accepted, the click prints a failure, and the button is still there.
        Assert.Contains("Failed to purchase " + NoAds, Output);
        Assert.Contains("No ads [button]", screen);
        Assert.False(PurchaseController.instance.validate());

        CrossPlatformValidator.AcceptForTest("bought", NoAds);
        // Fires the completion event of the button's IAPButton directly, with a product carrying
        // the accepted receipt.
        var store = PlayerLoop.Objects.Single(o => o.name == "No ads").GetComponent<IAPButton>();
        store.onPurchaseComplete.Invoke(new Product(NoAds, "bought"));
        // No command was run, so the screen is read again through Host.Screen.
        screen = Host.Screen();
        Assert.Contains("Thanks", screen);
        Assert.DoesNotContain("No ads", screen);
        Assert.True(PurchaseController.instance.validate());
    }
}
