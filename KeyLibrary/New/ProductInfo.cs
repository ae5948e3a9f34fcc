/*
 * Pairs a Products value with its display name; both are stored as given and never change.
 */
namespace KeyLibrary.New
{
    public class ProductInfo
    {
        public Products Product { get; }
        public string ProductDisplayName { get; }

        public ProductInfo(Products product, string productDisplayName)
        {
            Product = product;
            ProductDisplayName = productDisplayName;
        }

    }
}
