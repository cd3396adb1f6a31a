/*
 * Handles main-menu buttons: loading the game scene, opening the store rating page, clearing the
 * saved best score and switching the tutorial flag kept in PlayerPrefs. Start fills the score
 * label and the toggle from those saved values and hides the restore-purchases button.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class MainMenuController : MonoBehaviour
{
    public Text highScoreText;
    public Toggle tutorialToggle;
    public GameObject restorePurchasesButton;

    public void startGame()
    {
        SceneManager.LoadScene(1);
    }

    public void rateGame()
    {
        Application.OpenURL("market://details?id=com.jalleno.mtbarcade");
    }

    public void resetHighScore()
    {
        ScoreManager.resetBestScore();
        // Reads back the 0 just written; the "0000" format pads to four digits, so a score of 42
        // would show as 0042.
        highScoreText.text = ScoreManager.getBestScorePref().ToString("0000");
    }

    public void showTutorial()
    {
        // A stored 0 means the tutorial is shown, and because reads default to 0, a fresh install
        // shows it too.
        PlayerPrefs.SetInt(GameController.TUTORIAL_KEY, 0);
    }

    public void hideTutorial()
    {
        PlayerPrefs.SetInt(GameController.TUTORIAL_KEY, 1);
    }

    public void toggleTutorial(bool tutorialOn)
    {
        if (tutorialOn)
        {
            showTutorial();
        }
        else
        {
            hideTutorial();
        }
    }

    // Use this for initialization
    void Start()
    {
        highScoreText.text = ScoreManager.getBestScorePref().ToString("0000");
        // The toggle is on for a missing key as well as for a stored 0.
        tutorialToggle.isOn = PlayerPrefs.GetInt(GameController.TUTORIAL_KEY, 0) == 0;

        restorePurchasesButton.SetActive(false);
    }
}
