/*
 * Keeps one persistent controller that stores the receipt of the ad-removal product in
 * PlayerPrefs. It answers whether that product was bought by validating the stored receipt.
 * Buttons register themselves so a completed purchase can refresh each of them, and their purchase
 * callbacks arrive here through Fullfill and OnPurchaseFailed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.Purchasing.Security;

public class PurchaseController : MonoBehaviour
{
    public static PurchaseController instance;
    public CrossPlatformValidator validator;
    static string NOADS_PURCHASE_KEY = "noAdsPurchase";

    HashSet<NoAdsButton> buttons = new HashSet<NoAdsButton>();

    // Use this for initialization
    void Awake()
    {
        // The first instance becomes the shared one and survives scene loads; any later copy
        // destroys its GameObject and skips validator setup.
        if (instance == null)
        {
            instance = this;
        }
        else
        if (instance != this)
        {
            Destroy(gameObject);
            return;
        }
        validator = new CrossPlatformValidator(GooglePlayTangle.Data(), AppleTangle.Data(), Application.identifier);
        DontDestroyOnLoad(gameObject);
    }

    public bool Purchased()
    {
        // Validation runs again on every call, with no cached result.
        return validate();
    }

    public bool validate()
    {
        var receipt = PlayerPrefs.GetString(NOADS_PURCHASE_KEY, string.Empty);
        // With no stored receipt the answer is false, and the validator is never called.
        if (receipt.Length <= 0)
        {
            return false;
        }
        var result = false;

        try
        {
            // Validate throws IAPSecurityException for a receipt that fails its checks, which
            // lands in the catch and leaves result false. Otherwise, any product receipt whose id
            // matches the ad-removal product makes result true.
            var result1 = instance.validator.Validate(receipt);
            Debug.Log("Receipt is valid. Contents:");
            foreach (var productReceipt in result1)
            {
                Debug.Log(productReceipt.productID);
                Debug.Log(productReceipt.purchaseDate);
                Debug.Log(productReceipt.transactionID);
                if (productReceipt.productID == "com.jalleno.mtbarcade.iap.noads")
                {
                    result = true;
                }
            }
        }
        catch (IAPSecurityException)
        {
            Debug.Log("Invalid receipt, not unlocking content");
        }

        return result;
    }

    public bool Fullfill(Product product)
    {
        if (product != null)
        {
            if (product.definition.id == "com.jalleno.mtbarcade.iap.noads")
            {
                // Saving the receipt before the loop lets each registered button's
                // AdjustVisibility see the purchase when it validates.
                PlayerPrefs.SetString(NOADS_PURCHASE_KEY, product.receipt);
                foreach (var button in buttons)
                {
                    button.AdjustVisibility();
                }
            }
            else
            {
                Debug.Log("Unknown product " + product.definition.id);
            }
        }
        // Returns false whichever product arrived.
        return false;
    }

    public void OnPurchaseFailed(Product i, PurchaseFailureReason p)
    {
        Debug.Log("Failed to purchase " + i.definition.id);
        Debug.Log("Reason " + p.ToString());
    }

    public void RegisterButton(NoAdsButton button)
    {
        buttons.Add(button);
    }

    public void DeRegisterButton(NoAdsButton button)
    {
        buttons.Remove(button);
    }
}
