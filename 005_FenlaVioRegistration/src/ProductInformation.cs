/*
 * Describes one product for registration. Product, platform and flag values are fixed at
 * construction, while CustomerSiteName and PlatformUserCount can be assigned afterwards only from
 * code in this assembly.
 */
namespace FenlaVio.Registration
{
    public class ProductInformation
    {
        public ProductInformation(string productId, string platformType, string platformVersion, bool isControllingProduct, bool enforcePlatformUserCount)
        {
            this.EnforcePlatformUserCount = enforcePlatformUserCount;

            this.PlatformType = platformType;

            this.PlatformVersion = platformVersion;

            this.ProductId = productId;

            this.IsControllingProduct = isControllingProduct;
        }

        public string CustomerSiteName { get; internal set; }

        public bool EnforcePlatformUserCount { get; }

        public bool IsControllingProduct { get; }

        public string PlatformType { get; }

        /// <summary>
        /// Stays 0 until assigned.
        /// </summary>
        public int PlatformUserCount { get; internal set; }

        public string PlatformVersion { get; }

        public string ProductId { get; }
    }
}
