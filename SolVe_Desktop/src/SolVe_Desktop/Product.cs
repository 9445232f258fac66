using System;
using System.Collections.Generic;
using System.Linq;
using SolVe_Desktop___External_Authorization;

namespace SolVe_Desktop
{
    public class Product
    {
        public Product()
        {
            
        }

        public Product(string contentType, DateTime publishDate, int keyIndex)
        {
            //Constructor that links Content Type to the releaseData.
            this.contentType = contentType;
            this.publishDate = publishDate;
            this.keyIndex = keyIndex;

        }

        public string contentType { get; set; } 
        public DateTime publishDate { get; set; }

        /// <summary>
        /// contains the index in the entitlement array that the release date comes from
        /// </summary>
        public int keyIndex { get; set; } 
    }

    public class PartitionMenu
    {
        public List<Product> Products;
        /// <summary>
        /// Not set in this class.
        /// </summary>
        public int Partition;
        public PartitionMenu()
        {
            Products = new List<Product>();
        }


        internal void AddSecuredItems(List<List<string>> queryResult)
        {
            foreach (List<string> row in queryResult)
            {
                // Each row needs at least three entries: content type, a date string parsed with
                // the current culture, and an integer index. Bad input throws part-way, and rows
                // already added stay in the list.
                Product product = new Product(row[0], Convert.ToDateTime(row[1]), Convert.ToInt32(row[2]));
                Products.Add(product);
            }
        }

        /// <summary>
        /// Gives a list of installable elements. Note that each product can be multiple types
        /// </summary>
        /// <returns></returns>
        public List<Product> InstallableProducts()
        {
            // Reads MainWindow.PM rather than this instance's Products. MainWindow.NewKeyChain
            // must be non-null.
            List<Product> returnedEntitlementList = new List<Product>();
            List<string> ignoredContentTypes = new List<string>(){"CAL","KBCONTENT"}; //get rid of CAL and KBCONTENT
            List<string> availableContentTypes = new List<string>();

            //this block collects all available content types
            foreach (ContentKey key in MainWindow.NewKeyChain.ContentSpecificKeys)
            {
                availableContentTypes.Add(key.ContentType);
            }
            
            //this block copies all of the products to return
            foreach (Product product in MainWindow.PM.Products)
            {
                // Duplicate products are all kept. The ignore list wins even when the keychain
                // holds that content type.
                if (!ignoredContentTypes.Contains(product.contentType) && availableContentTypes.Contains(product.contentType))
                {
                    returnedEntitlementList.Add(product);
                }
            }
            // Returns the matches in reverse order of MainWindow.PM.Products, so A, B, C comes
            // back as C, B, A.
            returnedEntitlementList.Reverse();
            return returnedEntitlementList;
        }
    }
}
