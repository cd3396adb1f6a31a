/*
 * Shows the music-on or music-off sprite to match AudioManager's state. It sets the sprite on
 * Start and again after each Toggle flips the music.
 */
using UnityEngine;
using UnityEngine.UI;

public class SoundButton : MonoBehaviour
{
    public Sprite soundOn;
    public Sprite soundOff;

	void Start ()
    {
        SetSprite();
	}

    public void Toggle()
    {
        AudioManager.instance.ToggleMusic();
        SetSprite();
    }

    void SetSprite()
    {
        if (AudioManager.instance.MusicOn())
        {
            // overrideSprite takes precedence over the Image's own sprite.
            GetComponent<Image>().overrideSprite = soundOn;
        }
        else
        {
            GetComponent<Image>().overrideSprite = soundOff;
        }
    }
}
