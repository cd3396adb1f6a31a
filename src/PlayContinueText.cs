/*
 * Labels a button Continue when the saved playing flag is 1, and New game otherwise, once on
 * Start.
 */
using UnityEngine;
using UnityEngine.UI;

public class PlayContinueText : MonoBehaviour
{
	void Start ()
    {
        var text = GetComponent<Text>();
        if (PlayerPrefs.GetInt(GameController.PLAYING_KEY, 0) == 1)
        {
            text.text = "Continue";
        }
        else
        {
            text.text = "New game";
        }
    }	
}
