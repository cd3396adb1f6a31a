using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The box prefab's component: shows its type's sprite and, when asked, the bonus mark.
/// </summary>
public class BoxUI : MonoBehaviour {
    public Sprite[] sprites;
    public GameObject bonus;

    public void setType(int type) {
        GetComponent<Image>().sprite = sprites[type];
    }

    public void setBonus(bool on) {
        bonus.SetActive(on);
    }
}
