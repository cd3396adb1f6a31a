/*
 * Plays whole rounds through the host. Each test seeds the prefs with a saved game or flags and
 * starts the host, quitting before it starts again. It then drives the game with text commands
 * (click, drag, wait) and checks the printed screen, the Output log and the prefs written back. In
 * a saved board line, each digit is one more than the box type shown and 0 is an empty cell, so
 * LineOfFourGame's row 0 of 1121300 shows as 00102.. on screen.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Purchasing.Security;
using Xunit;

/// <summary>
/// The game's jobs. A saved game in the prefs sets up a board where a job needs one.
/// </summary>
public class GameTests : HostTest
{
    // Row 0 holds 0 0 1 0 2; a 0 sits on the 1. Dragging it down makes a line of four 0s.
    static readonly string[] LineOfFourGame = { "gameTutorial=1", "playOn=1", "gameState=7", "gameFieldLine0=1121300", "gameFieldLine1=0010000" };

    // Column 0 is full and a prediction of type 0 waits over it; score 7 from 3 boxes, best 9.
    static readonly string[] EndingGame = new[] { "gameTutorial=1", "playOn=1", "gameState=16", "gameScore=7", "gameBoxes=3", "bestScore=9", "predictionsLine=1000000" }
        .Concat(Enumerable.Range(0, Field.N_ROWS).Select(row => "gameFieldLine" + row + "=" + (row % 2 + 1) + "000000")).ToArray();

    // LineOfFourGame's line beside a full column 6 that a prediction waits over.
    static readonly string[] LineThenEndGame = new[] { "gameTutorial=1", "playOn=1", "gameState=7", "predictionsLine=0000001" }
        .Concat(Enumerable.Range(0, Field.N_ROWS).Select(row => "gameFieldLine" + row + "=" + (row == 0 ? "112130" : row == 1 ? "001000" : "000000") + (row % 2 + 1))).ToArray();

    [Fact]
    public void PredictedBoxesDropIntoTheirColumns()
    {
        Start("gameTutorial=1");
        var screen = Run("click Play");
        var next = Row(screen, "next");
        // Play fills the next row with 3 or 4 predicted boxes of types 0 to 5 and places 3 or 4
        // boxes in row 0, leaving row 1 empty.
        Assert.InRange(next.Count(c => c != '.'), 3, 4);
        Assert.Matches("^[.0-5]+$", next);
        Assert.InRange(Row(screen, 0).Count(c => c != '.'), 3, 4);
        Assert.Equal(".......", Row(screen, 1));

        // A box moved up into an empty cell falls back, and the turn ends.
        int col = Row(screen, 0).IndexOf(Row(screen, 0).First(c => c != '.'));
        screen = Run("drag 0 " + col + " up");
        for (int c = 0; c < Field.N_COLS; c++)
        {
            if (next[c] != '.')
                Assert.Equal(next[c], Row(screen, 1)[c] == '.' ? Row(screen, 0)[c] : Row(screen, 1)[c]);
        }
        Assert.Equal(".......", Row(screen, 2));

        // Adding to slot 0 twice keeps one box there; none is left behind.
        var predictions = Host.Active<PredictionUI>();
        predictions.ResetPredictions();
        predictions.AddAnim(0, 0, 1);
        predictions.AddAnim(0, 0, 1);
        predictions.ResetPredictions();
        Assert.Equal(".......", Row(Run("wait 0.1"), "next"));
    }

    [Fact]
    public void AMoveClearsALineAndScores()
    {
        Start(LineOfFourGame);
        var screen = Run("click Play");
        // Mapping '.' to 0 makes this check blind to the difference between type 0 and an empty
        // cell; the next assertions show the two empty cells at the right.
        Assert.Equal("0010200", Row(screen, 0).Replace('.', '0'));

        // A drag under 0.3 of a cell, or over the edge, rolls back.
        Host.Drag(1, 2, new Vector2(0, -1), 0.2f);
        screen = Run("drag 0 0 left");
        // Both rolled-back drags leave the 0 in row 1 over the 1 and leave row 0 as saved.
        Assert.Equal("..0....", Row(screen, 1));
        Assert.Equal("00102..", Row(screen, 0));

        // The drag swaps the 0 with the 1 below it, making 0 0 0 0 in row 0. That line is cleared
        // for 5 points, and the 1 then falls into row 0. With no best saved, 5 also becomes the
        // best and is sent to the leaderboard.
        screen = Run("drag 1 2 down");
        Assert.Equal("..1.2..", Row(screen, 0));
        Assert.Contains("Score: \"0005\"", screen);
        Assert.Contains("Flash: \"+1\"", screen);
        Assert.Contains("Best: \"0005\"", screen);
        Assert.Equal(5, PlayerPrefs.GetInt("bestScore", 0));
        Assert.Contains("Leaderboard Main: 5", Output);
    }

    [Fact]
    public void TheTutorialAllowsOnlyTheHintedMoves()
    {
        // With no gameTutorial pref, Play starts the tutorial on a fixed board, and a drag other
        // than the hinted one leaves the board unchanged.
        Start();
        var screen = Run("click Play");
        Assert.Contains("Hint: \"Move boxes\"", screen);
        Assert.Contains("Finger(Clone)", screen);
        Assert.Equal(".01..0.", Row(screen, 0));
        Assert.Equal(".01..0.", Row(Run("drag 0 2 right"), 0));

        // Each hinted drag moves the tutorial on to the next hint. The last two clear lines worth
        // 3 and then 5 points, after which the finger is gone and gameTutorial is stored as 1.
        Assert.Contains("Hint: \"Drop boxes\"", Run("drag 0 1 right"));
        Assert.Contains("Hint: \"Clear lines of 3 or more\"", Run("drag 1 2 right"));
        screen = Run("drag 0 5 up");
        Assert.Contains("Score: \"0003\"", screen);
        Assert.Contains("Hint: \"Get the best score!\"", screen);
        screen = Run("drag 2 1 down");
        Assert.Contains("Score: \"0008\"", screen);
        Assert.DoesNotContain("Finger", screen);
        Assert.Equal(1, PlayerPrefs.GetInt("gameTutorial", 0));

        Run("click Pause");
        Assert.Contains("Tutorial: off", Run("click Menu"));
    }

    [Fact]
    public void ASavedGameResumesAfterARestart()
    {
        Start();
        Run("click Play");
        var before = Run("drag 0 1 right");
        Host.Quit();

        // Starting again with the same prefs resumes the saved round. Its next row, its rows and
        // its score print the same as before the quit, and the tutorial goes on from the hint it
        // had reached.
        Host.Start(prefs);
        Assert.Contains("Play text: \"Continue\"", Host.Screen());
        var after = Run("click Play");
        Assert.Contains("Hint: \"Drop boxes\"", after);
        Assert.Equal(Regex.Matches(before, "(next|row|Score).*").Select(m => m.Value), Regex.Matches(after, "(next|row|Score).*").Select(m => m.Value));
    }

    [Fact]
    public void AFullColumnEndsTheGame()
    {
        // Every row of EndingGame has a box in column 0, so the prediction over that column cannot
        // land and the round ends at once. The end panel offers Continue Playing and shows the
        // saved score, box count and best.
        Start(EndingGame);
        var screen = Run("click Play");
        Assert.Contains("End mark(Clone)", screen);
        Assert.Contains("Continue Playing", screen);
        Assert.DoesNotContain("Final_score", screen);
        Assert.Contains("      Score: \"0007\"", screen);
        Assert.Contains("Bx_SCORE: \"0003\"", screen);
        Assert.Contains("Bn_SCORE: \"0004\"", screen);
        Assert.Contains("Best 0000: \"0009\"", screen);
        Host.Quit();

        // A stored gameContinue of 1 means the continue has been used, so the final end panel with
        // the final score is shown instead.
        Start(EndingGame.Append("gameContinue=1").ToArray());
        screen = Run("click Play");
        Assert.Contains("Final end mark(Clone)", screen);
        Assert.Contains("Final_score", screen);
        Assert.DoesNotContain("Continue Playing", screen);
    }

    [Fact]
    public void ContinueErasesTheTopRowOnce()
    {
        Start(EndingGame);
        Run("click Play");
        // Continuing plays a rewarded ad, closes the end panel and stores gameContinue as 1, so
        // the next end of this round reaches the final panel.
        var screen = Run("click BTTN_Main");
        Assert.Contains("Ad played: rewardedVideo", Output);
        Assert.DoesNotContain("End panel", screen);
        Assert.Contains("Pause [button]", screen);
        Assert.Equal(1, PlayerPrefs.GetInt("gameContinue", 0));
        Host.Quit();

        // With ads off no ad is needed.
        CrossPlatformValidator.AcceptForTest("receipt", NoAds);
        Start(EndingGame.Append("noAdsPurchase=receipt").ToArray());
        Assert.Contains("TV_GOLD: no ad", Run("click Play"));
        int ads = Regex.Matches(Output, "Ad played").Count;
        Assert.DoesNotContain("End panel", Run("click BTTN_Main"));
        Assert.Equal(ads, Regex.Matches(Output, "Ad played").Count);
        Host.Quit();

        // The boxes of the line before the end are counted once.
        Start(LineThenEndGame);
        Run("click Play");
        // This drag clears LineThenEndGame's line of four 0s, raising the box count to 4. After
        // the continue the stored gameBoxes is still 4, not 8.
        Assert.Contains("Bx_SCORE: \"0004\"", Run("drag 1 2 down"));
        Run("click BTTN_Main");
        Assert.Equal(4, PlayerPrefs.GetInt("gameBoxes", 0));
    }

    [Fact]
    public void RestartStartsANewRoundAndMenuGoesBack()
    {
        Start(EndingGame);
        Run("click Play");
        // Restart clears the end state: the score is 0, the top row (row 8) is empty and row 0
        // gets a fresh 3 or 4 boxes.
        var screen = Run("click Restart");
        Assert.DoesNotContain("End panel", screen);
        Assert.Contains("Score: \"0000\"", screen);
        Assert.Equal(".......", Row(screen, 8));
        Assert.InRange(Row(screen, 0).Count(c => c != '.'), 3, 4);

        // A clear in the middle of a fall ends the fall.
        var fieldUI = Host.Active<FieldUI>();
        // A box set falling from row 8 and then cleared must not still be falling after a
        // one-second wait.
        fieldUI.PredictionFall(new List<Box> { new Box { Row = 8, Col = 0, Type = 0 } });
        fieldUI.Clear();
        Run("wait 1");
        Assert.False(fieldUI.StillFalling());

        Run("click Pause");
        // Back at the menu, the best score saved in EndingGame is still 9.
        Assert.Contains("Best score: \"0009\"", Run("click Menu"));
    }

    [Fact]
    public void PauseStopsDrags()
    {
        Start(LineOfFourGame);
        Run("click Play");
        Assert.Contains("Pause panel", Run("click Pause"));
        // While the pause panel is open the same drag changes nothing; after Resume it clears the
        // line for 5 points.
        Assert.Contains("Score: \"0000\"", Run("drag 1 2 down"));
        Assert.DoesNotContain("Pause panel", Run("click Resume"));
        Assert.Contains("Score: \"0005\"", Run("drag 1 2 down"));
    }

    [Fact]
    public void EveryTwelfthRoundStartsAfterAnAd()
    {
        // Saved as the 11th round, this round plays an interstitial and resets gameCount to 1.
        // With a no-ads receipt, no ad is played and the count goes on to 12.
        Start("gameTutorial=1", "gameCount=11");
        Run("click Play");
        Assert.Contains("Ad played: interstitial", Output);
        Assert.Equal(1, PlayerPrefs.GetInt("gameCount", 0));
        Host.Quit();

        CrossPlatformValidator.AcceptForTest("receipt", NoAds);
        Start("gameTutorial=1", "gameCount=11", "noAdsPurchase=receipt");
        int ads = Regex.Matches(Output, "Ad played").Count;
        Run("click Play");
        Assert.Equal(ads, Regex.Matches(Output, "Ad played").Count);
        Assert.Equal(12, PlayerPrefs.GetInt("gameCount", 0));
    }

    [Fact]
    public void TheBestIsSubmittedOnceTenSecondsIn()
    {
        // The saved best of 42 is not sent as Play starts, but is sent by the end of a 7.1-second
        // wait. A second round with a 10-second wait must not send it again, so Output holds
        // exactly one such line.
        Start("bestScore=42", "gameTutorial=1");
        Run("click Play");
        Assert.DoesNotContain("Leaderboard Main: 42", Output);
        Run("wait 7.1");
        Assert.Contains("Leaderboard Main: 42", Output);

        Run("click Pause");
        Run("click Menu");
        Run("click Play");
        Run("wait 10");
        Assert.Single(Regex.Matches(Output, "Leaderboard Main: 42"));
    }
}
