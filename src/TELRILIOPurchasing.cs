/*
 * A MonoBehaviour whose nested IAPItem turns a platform store's product dictionary into four
 * read-only strings.
 */
using System.Collections.Generic;
using UnityEngine;

public class TELRILIOPurchasing : MonoBehaviour
{
    public class IAPItem
    {
        /// <summary>
        /// iOS and the macOS editor read the same key names, while Android reads its own; on any
        /// other platform every property stays null. A missing key throws KeyNotFoundException, and
        /// a null value makes ToString throw NullReferenceException.
        /// </summary>
        public IAPItem( Dictionary< string, object > nativeObject )
        {
            if ( Application.platform == RuntimePlatform.IPhonePlayer )
            {
                productId = nativeObject[ "productIdentifier" ].ToString();
                title = nativeObject[ "localizedTitle" ].ToString();
                description = nativeObject[ "localizedDescription" ].ToString();
                formattedPrice = nativeObject[ "formattedPrice" ].ToString();
            }
            else if ( Application.platform == RuntimePlatform.Android )
            {
                productId = nativeObject[ "productId" ].ToString();
                title = nativeObject[ "title" ].ToString();
                description = nativeObject[ "description" ].ToString();
                // Android's price value is stored as formattedPrice.
                formattedPrice = nativeObject[ "price" ].ToString();
            }
            else if ( Application.platform == RuntimePlatform.OSXEditor )
            {
                productId = nativeObject[ "productIdentifier" ].ToString();
                title = nativeObject[ "localizedTitle" ].ToString();
                description = nativeObject[ "localizedDescription" ].ToString();
                formattedPrice = nativeObject[ "formattedPrice" ].ToString();
            }
        }

        public string productId { get; private set; }
        public string title { get; private set; }
        public string description { get; private set; }
        public string formattedPrice { get; private set; }
    }
}
