/*
 * Tests ScoreManager and GameController.getScore directly, without the host. Each test starts from
 * empty PlayerPrefs and captures the console, so analytics events can be read as printed lines.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The score rules: the stored best, the analytics steps and the cascade bonus.
/// </summary>
public class ScoreManagerTests : IDisposable
{
    readonly StringWriter output = new StringWriter();
    readonly TextWriter console = Console.Out;

    public ScoreManagerTests()
    {
        // Clears any best score left by earlier tests.
        PlayerPrefs.DeleteAll();
        Console.SetOut(output);
    }

    public void Dispose() => Console.SetOut(console);

    [Fact]
    public void OnlyABetterScoreIsStoredAndAResetIsReloaded()
    {
        PlayerPrefs.SetInt("bestScore", 10);
        var scores = new ScoreManager();
        scores.resetScore();
        // A score of 5 is below the stored 10, so the best stays 10, while 12 replaces it.
        scores.setCurrentScore(5, 0);
        Assert.Equal(10, ScoreManager.getBestScorePref());
        scores.setCurrentScore(12, 0);
        Assert.Equal(12, ScoreManager.getBestScorePref());

        ScoreManager.resetBestScore();
        // resetScore reloads the best from prefs, so it reads the 0 written by resetBestScore.
        scores.resetScore();
        Assert.Equal(0, scores.getBestScore());
        Assert.Equal(0, scores.getCurrentScore());
    }

    [Fact]
    public void AScoreEventIsSentWhenOneStepOfFiftyIsCrossed()
    {
        var scores = new ScoreManager();
        scores.setCurrentScore(40, 0);
        scores.setCurrentScore(55, 0);
        scores.setCurrentScore(160, 0);
        // 40 crosses no step, and 55 crosses 50. The jump to 160 passes both 100 and 150 in one
        // call and is expected to send no event.
        Assert.Equal(new[] { "Analytics: Score50" }, output.ToString().Split('\n').Where(line => line.StartsWith("Analytics")).Select(line => line.Trim()));
    }

    [Fact]
    public void ACascadeOfMoreThanThreeEarnsATriangularBonus()
    {
        // Above three, a triangular bonus is added: 4 gives 4+1, 5 gives 5+3 and 6 gives 6+6.
        Assert.Equal(new[] { 3, 5, 8, 12 }, new[] { 3, 4, 5, 6 }.Select(GameController.getScore));
    }
}
