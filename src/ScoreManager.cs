/*
 * Tracks the running score and best score for one game, logging an analytics event at each
 * 50-point step. Whenever the best is beaten, it saves it to PlayerPrefs and submits it to a
 * leaderboard. It also keeps a tally of counts, which is serialized after every change into a
 * salted, XOR-masked Base64 string in PlayerPrefs that LoadGameHash reads back. Call resetScore
 * before play, because bestScore stays 0 until it loads the saved value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Analytics;

public class ScoreManager
{
    static string BEST_SCORE_KEY = "bestScore";
    static string GAME_HASH_KEY = "gameHash";
    static string GAME_FORCED_SUBMIT = "gameForcedSubmit";

    int currentScore = 0;
    int bestScore = 0;

    Dictionary<int, int> counts = new Dictionary<int, int>();

    public void setCurrentScore(int score, int boxes)
    {
        // Rounding down to multiples of 50 detects single-step crossings: going from 97 to 104
        // gives 50 and 100 and logs Score100, while a jump from 40 to 110 passes two steps and
        // logs nothing.
        int oldScore = currentScore / 50 * 50;
        int newScore = score / 50 * 50;

        if (newScore == oldScore + 50)
        {
            Analytics.CustomEvent("Score" + newScore);
        }

        currentScore = score;
        if (currentScore > bestScore)
        {
            bestScore = currentScore;
            PlayerPrefs.SetInt(BEST_SCORE_KEY, bestScore);

            CloudOnce.Leaderboards.Main.SubmitScore(bestScore);
        }
    }

    public void incCurrentScore(int delta, int boxes)
    {
        setCurrentScore(currentScore + delta, boxes);
    }

    public int getCurrentScore()
    {
        return currentScore;
    }

    public int getBestScore()
    {
        return bestScore;
    }

    public void resetScore()
    {
        currentScore = 0;
        bestScore = PlayerPrefs.GetInt(BEST_SCORE_KEY, 0);
        counts.Clear();
    }

    public static void resetBestScore() 
    {
        PlayerPrefs.SetInt(BEST_SCORE_KEY, 0);
    }

    public static int getBestScorePref()
    {
        return PlayerPrefs.GetInt(BEST_SCORE_KEY, 0);
    }

    public void deltaCount(int count, int boxes)
    {
        if (counts.ContainsKey(count))
        {
            counts[count] = counts[count] + 1;
        }
        else
        {
            counts[count] = 1;
        }

        // Three bytes per non-zero key plus one salt byte; a key of 0 is tallied but never
        // written.
        int size = counts.Count * 3 + 1;
        if (counts.ContainsKey(0))
        {
            size -= 3;
        }

        byte [] bytes = new byte[size];
        int index = 1;
        foreach (var kv in counts)
        {
            int key = kv.Key;
            if (key == 0)
            {
                continue;
            }

            // Negative keys are stored as their byte value, so -3 becomes 253.
            if (key < 0)
            {
                key += 256;
            }

            // The tally is split into two bytes, so 300 becomes 1 and 44.
            int value_high = kv.Value / 256;
            int value_low = kv.Value % 256;

            bytes[index++] = (byte)key;
            bytes[index++] = (byte)value_high;
            bytes[index++] = (byte)value_low;
        }

        // Each save puts a fresh random salt in byte 0 and XORs every other byte with it.
        int salt = UnityEngine.Random.Range(0, 256);
        bytes[0] = (byte)salt;
        for (int i = 1; i < bytes.Length; i++)
        {
            bytes[i] = (byte)(bytes[i] ^ salt);
        }

        var str = Convert.ToBase64String(bytes);
        PlayerPrefs.SetString(GAME_HASH_KEY, str);

        // Re-running setCurrentScore with the unchanged score repeats the best-score check, along
        // with any save or submit it triggers.
        setCurrentScore(currentScore, boxes);
    }

    public void LoadGameHash()
    {
        var str = PlayerPrefs.GetString(GAME_HASH_KEY, string.Empty);
        // An empty stored string leaves the current tally untouched.
        if (str.Length > 0)
        {
            counts.Clear();
            var bytes = Convert.FromBase64String(str);
            // Each record takes three bytes after the salt; any leftover bytes are ignored.
            int n = (bytes.Length - 1) / 3;
            for (int i = 0; i < n; i++)
            {
                // Unmasks with the salt in byte 0 and maps values above 128 back to negative keys.
                int key = bytes[i * 3 + 1] ^ bytes[0];
                if (key > 128)
                {
                    key -= 256;
                }
                int value_high = bytes[i * 3 + 1 + 1] ^ bytes[0];
                int value_low = bytes[i * 3 + 2 + 1] ^ bytes[0];
                counts.Add(key, value_high * 256 + value_low);
            }
        }
    }

    public static void MaybeSubmitBest()
    {
        // A persisted flag limits this submission to the first call on the device, until
        // PlayerPrefs is cleared.
        var forced = PlayerPrefs.GetInt(GAME_FORCED_SUBMIT, 0);
        if (forced == 0)
        {
            var best = getBestScorePref();
            Debug.Log("Submitting best " + best);
            CloudOnce.Leaderboards.Main.SubmitScore(best);
            PlayerPrefs.SetInt(GAME_FORCED_SUBMIT, 1);
        }
    }
}
