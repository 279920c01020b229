/*
 * Holds Registration items keyed by their ProductInformation.ProductId, ignoring case by default.
 * "ABC" and "abc" name the same product, and adding a second item with an existing id throws.
 */
namespace FenlaVio.Registration
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Utility;

    public class ProductRegistrationCollection : KeyedCollection<string, Registration>
    {

        public ProductRegistrationCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        public ProductRegistrationCollection(IEqualityComparer<string> comparer) : base(comparer) { }

        /// <summary>
        /// Dictionary-style lookup by key. It sets registration to null and returns false when the
        /// id is absent.
        /// </summary>
        public bool TryGetValue(string productId, out Registration registration)
        {
            registration = null;

            if (this.Contains(productId))
            {
                registration = this[productId];

                return true;
            }

            return false;
        }

        protected override string GetKeyForItem(Registration item)
        {
            return item.ProductInformation.ProductId;
        }
    }
}
