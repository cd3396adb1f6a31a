// Stand-in for the billing service (UnityEngine.Purchasing and .Security): no store is here, so
// every purchase is answered unpaid and every receipt is refused. Only a test's own call can
// complete a purchase (onPurchaseComplete) or make the validator accept a receipt. The tangles,
// which the store's tools would generate, hold no key.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Purchasing
{
    public enum PurchaseFailureReason { PurchasingUnavailable }

    public class ProductDefinition
    {
        public string id;
    }

    public class Product
    {
        public ProductDefinition definition;
        public string receipt;

        public Product(string id, string receipt)
        {
            definition = new ProductDefinition { id = id };
            this.receipt = receipt;
        }
    }

    /// <summary>
    /// The store's button: a click of its object's Button asks the store, which answers unpaid.
    /// </summary>
    public class IAPButton : MonoBehaviour
    {
        public string productId;
        public UnityEvent<Product> onPurchaseComplete = new UnityEvent<Product>();
        public UnityEvent<Product, PurchaseFailureReason> onPurchaseFailed = new UnityEvent<Product, PurchaseFailureReason>();

        void Start()
        {
            GetComponent<Button>().onClick.AddListener(() => onPurchaseFailed.Invoke(new Product(productId, string.Empty), PurchaseFailureReason.PurchasingUnavailable));
        }
    }
}

namespace UnityEngine.Purchasing.Security
{
    public class IAPSecurityException : Exception { }

    public interface IPurchaseReceipt
    {
        string productID { get; }
        DateTime purchaseDate { get; }
        string transactionID { get; }
    }

    public class CrossPlatformValidator
    {
        static readonly Dictionary<string, string> accepted = new Dictionary<string, string>();

        public CrossPlatformValidator(byte[] googlePublicKey, byte[] appleRootCert, string appBundleId) { }

        /// <summary>
        /// For tests only: the receipt validates as a purchase of the product.
        /// </summary>
        public static void AcceptForTest(string receipt, string productId) => accepted[receipt] = productId;

        public IPurchaseReceipt[] Validate(string receipt)
        {
            if (!accepted.TryGetValue(receipt, out var productId))
                throw new IAPSecurityException();
            return new IPurchaseReceipt[] { new Receipt(productId, receipt) };
        }

        class Receipt : IPurchaseReceipt
        {
            public Receipt(string productID, string transactionID)
            {
                this.productID = productID;
                this.transactionID = transactionID;
            }

            public string productID { get; }
            public DateTime purchaseDate => DateTime.MinValue;
            public string transactionID { get; }
        }
    }

    public static class GooglePlayTangle
    {
        public static byte[] Data() => new byte[0];
    }

    public static class AppleTangle
    {
        public static byte[] Data() => new byte[0];
    }
}
