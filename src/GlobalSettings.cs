/*
 * Caps the frame rate at 30 and keeps the screen from sleeping.
 */
using UnityEngine;

public class GlobalSettings : MonoBehaviour
{
    // Use this for initialization
    void Awake()
    {
        Application.targetFrameRate = 30;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }  
}
