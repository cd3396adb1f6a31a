using UnityEngine;

/// <summary>
/// Plays the music and the sound effects. This is a single instance kept across scenes; duplicates
/// from reloaded scenes destroy themselves.
/// </summary>
public class AudioManager : MonoBehaviour {
    public static AudioManager instance;

    public AudioSource music;
    public AudioSource effects;
    public AudioClip moveClip;
    public AudioClip explosionClip;

    void Awake() {
        if (instance == null) {
            instance = this;
        } else if (instance != this) {
            Destroy(gameObject);
            return;
        }
        DontDestroyOnLoad(gameObject);
    }

    void Start() {
        music.Play();
    }

    public void ToggleMusic() {
        music.mute = !music.mute;
    }

    public bool MusicOn() {
        return !music.mute;
    }

    public void PlayMove() {
        effects.PlayOneShot(moveClip);
    }

    public void PlayExplosion() {
        effects.PlayOneShot(explosionClip);
    }
}
