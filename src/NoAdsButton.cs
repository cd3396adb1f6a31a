/*
 * Connects a purchase button to the PurchaseController singleton. It registers on Start so the
 * controller can refresh it after a purchase, and it forwards purchase callbacks there. Once a
 * valid receipt exists, it hides itself and shows a thank-you image instead.
 */
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class NoAdsButton : MonoBehaviour
{
    public GameObject thxImage;

    // Use this for initialization
    void Start()
    {
        PurchaseController.instance.RegisterButton(this);
        AdjustVisibility();
    }

    void OnDestroy()
    {
        // Deregistering stops the controller from calling AdjustVisibility on a destroyed button.
        PurchaseController.instance.DeRegisterButton(this);
    }

    public void Fullfill(Product product)
    {
        PurchaseController.instance.Fullfill(product);
    }

    public void OnPurchaseFailed(Product i, PurchaseFailureReason p)
    {
        PurchaseController.instance.OnPurchaseFailed(i, p);
    }

    public void AdjustVisibility()
    {
        if (PurchaseController.instance.Purchased())
        {
            gameObject.SetActive(false);
            thxImage.gameObject.SetActive(true);
        }
        else
        {
            gameObject.SetActive(true);
            thxImage.gameObject.SetActive(false);
        }
    }

}
