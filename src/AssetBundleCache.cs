/*
 * Keeps a record of downloaded asset bundles, each with a name, a path and a decompressed
 * checksum, in an XML file and mirrors it in a dictionary keyed by name. Initialize must run
 * first: it loads the file, or starts from an empty root when the file is missing or unreadable,
 * and then builds the dictionary. IsDownloaded and OutOfSync compare those records with the bundle
 * list in the downloader's local XML. Validate, Invalidate and UpdatePath change the XML and the
 * dictionary together and mark the cache dirty, and Save writes the file only when it is dirty.
 * Every member takes the same lock, directly or through an overload.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Xml;
using System.IO;

/// <summary>
/// Class for managing the local cache of asset bundles and determining if asset bundles needed have been fully and properly downloaded.
/// </summary>
public static class AssetBundleCache
{
	// Constants
	private const string BASE_XML = "<AssetBundles></AssetBundles>";
	
	private const string ROOT_NODE = "AssetBundles";
	
	private const string ASSET_NODE = "AssetBundle";
	public const string NAME_NODE = "Name";
	public const string PATH_NODE = "Path";
	private const string DECOMPRESSED_CHECKSUM_NODE = "DecompressedChecksum";

	/// <summary>
	/// Set by Initialize to the file path inside the downloader's local bundle folder.
	/// </summary>
	public static string PATH;
	
	// Object fields
	private static XmlDocument cache;
	/// <summary>
	/// Set by every change to the XML and cleared by Save, so unchanged caches are not rewritten.
	/// </summary>
	private static bool dirty;
	
	/// <summary>
	/// The lock is re-entrant, so Initialize can call LoadCacheRecords and callers can reach
	/// GetXmlNode while already holding it.
	/// </summary>
	private static readonly object LOCK = new object();

  public static void Initialize()
	{
		lock (LOCK)
		{
			PATH = AssetBundleDownloader.LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH + "AssetBundleCache.xml";
			cache = new XmlDocument();
			// With no resolver, loading never fetches external resources such as DTDs referenced
			// by the file.
			cache.XmlResolver = null;

			if (File.Exists(PATH))
			{
				try
				{
					cache.Load(PATH);
				}
				catch
				{
					// CorruptXml just trash it.
					cache.LoadXml(BASE_XML);
				}
			}
			else
			{
				cache.LoadXml(BASE_XML);
			}
			
			LoadCacheRecords();
		}
    }
	
    /// <summary>
    /// In-memory copy of the valid XML entries; it is null until Initialize has run, and
    /// IsDownloaded and Invalidate assume it exists.
    /// </summary>
    private static Dictionary<string, CacheRecord> m_cachedRecords;
	
	private static void LoadCacheRecords()
	{
        lock (LOCK)
        {
            m_cachedRecords = new Dictionary<string, CacheRecord>();

            // Cleanup
            List<XmlNode> nodesToRemove = new List<XmlNode>();
            XmlElement rootNodeElement = cache[ROOT_NODE];
            if (rootNodeElement != null)
            {
                XmlNodeList rooNodeChildNodes = rootNodeElement.ChildNodes;

                foreach (XmlNode node in rooNodeChildNodes)
                {
                    XmlNode PATHNode = node[PATH_NODE];
                    XmlNode nameNode = node[NAME_NODE];
                    XmlNode decompressedChecksumNode = node[DECOMPRESSED_CHECKSUM_NODE];
                    // An entry needs all three child nodes; if names repeat, the later node's
                    // record replaces the earlier one.
                    if (PATHNode != null && decompressedChecksumNode != null && nameNode != null)
                    {
                        var rec = new CacheRecord
                        {
                            Name = nameNode.InnerText,
                            Path = PATHNode.InnerText,
							DecompressedChecksum = decompressedChecksumNode.InnerText
							};
						
                        m_cachedRecords[rec.Name] = rec;
                    }
                    else
                    {
                        // Invalid XML — will be removed
                        DBG.Log(string.Format("Removing {0} from AssetBundlesCache.xml because it was improperly formatted", node.OuterXml));
						nodesToRemove.Add(node);
						continue;
					}
				}
            }

		    // Remove the cruft
			if (nodesToRemove.Count > 0 && rootNodeElement != null)
			{
				// Bad nodes are removed after the loop because removing children while enumerating
				// ChildNodes would disturb the iteration.
				foreach (var node in nodesToRemove)
				{
					rootNodeElement.RemoveChild(node);
				}
		    }
        }
    }

    public static bool OutOfSync
    {
        get
        {
            lock (LOCK)
            {
                // Returns true when the local bundle list is missing, cannot be read or parsed, or
                // lists any bundle that is neither downloaded nor an FTUE bundle; it returns false
                // only when every remaining bundle is downloaded.
                if (File.Exists(AssetBundleDownloader.LOCAL_XML_PATH))
                {
                    try
                    {
                        XmlDocument response = new XmlDocument();
                        response.XmlResolver = null;
                        response.Load(AssetBundleDownloader.LOCAL_XML_PATH);

						List<AssetBundleModel> bundlesToDownload;
						Exception exception = AssetBundleXMLParser.GetAssetBundleModelsFromXml(response.DocumentElement,
						                                                                       out bundlesToDownload);

						if (exception != null)
						{
							DBG.Log("Exception raised when checking if out of sync: " + exception);
							return true;
						}
						
						foreach (var abm in bundlesToDownload)
						{
							if (!IsDownloaded(abm) && !FTUEAssetBundleCache.IsFTUEAssetBundle(abm))
							{
								return true;
							}
						}
						
						return false;
					}
                    catch
                    {
                        // OutOfSync if corrupt xml.
                        return true;
					}
				}
				
				// No local XML, we definitely need to pull it down.
				return true;
			}
		}
	}
	
	public static bool IsDownloaded(AssetBundleModel assetBundleModel)
    {
        lock (LOCK)
        {
            CacheRecord record;
            // A bundle counts as downloaded only when it has a record with a non-empty checksum
            // equal to the model's, so a new bundle version with a new checksum reads as not
            // downloaded.
            if (!m_cachedRecords.TryGetValue(assetBundleModel.Name, out record))
            {
                return false;
            }

            if (String.IsNullOrEmpty(record.DecompressedChecksum))
            {
                return false;
            }

            // Return true only if these are the same file which has downloaded successfully.
            return (record.DecompressedChecksum == assetBundleModel.DecompressedChecksum);
        }
    }
	
	public static IEnumerable<CacheRecord> GetCachedAssetBundleRecords()
    {
        lock (LOCK)
        {
            if (m_cachedRecords == null)
            {
                return new List<CacheRecord>();
            }

            // Returns an array copy of the records, so callers can enumerate it after the lock is
            // released while other threads change the cache.
            var data = new CacheRecord[m_cachedRecords.Count];
            m_cachedRecords.Values.CopyTo(data, 0);
            return data;
        }
    }
	
    public static void Invalidate(AssetBundleModel assetBundleModel)
    {
        Invalidate(assetBundleModel.Name);
    }

    public static void Invalidate(string assetBundleModelName)
    {
        lock (LOCK)
        {
            XmlNode node = GetXmlNode(assetBundleModelName);
            if (node == null)
            {
				// Failure: XML node doesn't exist.
				return;
			}

            // The record is dropped only when its XML node exists; a name with no node is left
            // alone.
            m_cachedRecords.Remove(assetBundleModelName);

			if (cache.DocumentElement != null)
			{
				DBG.Log("Invalidating " + assetBundleModelName);
				cache.DocumentElement.RemoveChild(node);
				dirty = true;
            }
        }
    }
	
	public static void Validate(AssetBundleModel assetBundleModel)
	{
		lock (LOCK)
		{
			XmlNode node = GetXmlNode(assetBundleModel.Name);

			// Return early if the AssetBundleModel is already cached.
			if (node != null)
			{
				return;
			}

			var rec = new CacheRecord
				{
					Name = assetBundleModel.Name,
					Path = assetBundleModel.Path,
					DecompressedChecksum = assetBundleModel.DecompressedChecksum
	                };
					
            m_cachedRecords[rec.Name] = rec;

			node = cache.CreateElement(ASSET_NODE);

			XmlNode PATHNode = cache.CreateElement(PATH_NODE);
			PATHNode.InnerText = assetBundleModel.Path;
			node.AppendChild(PATHNode);

			XmlNode nameNode =	cache.CreateElement(NAME_NODE);
			nameNode.InnerText = assetBundleModel.Name;
			node.AppendChild(nameNode);

			XmlNode decompressedChecksumNode = cache.CreateElement(DECOMPRESSED_CHECKSUM_NODE);
			decompressedChecksumNode.InnerText = assetBundleModel.DecompressedChecksum;
			node.AppendChild(decompressedChecksumNode);

			if (cache.DocumentElement != null)
			{
				cache.DocumentElement.AppendChild(node);
            }
			dirty = true;
		}
	}

    public static void UpdatePath(AssetBundleModel assetBundleModel)
    {
        lock (LOCK)
        {
            // CacheRecord is a struct, so rec is a copy; it must be written back into the
            // dictionary after its path is changed.
            CacheRecord rec;
            if (!m_cachedRecords.TryGetValue(assetBundleModel.Name, out rec))
            {
                return;
            }

            XmlElement rootNode = cache[ROOT_NODE];

            XmlNode node = null;

            foreach (XmlNode childNode in rootNode)
            {
                // This search assumes every child has a Name node, which holds for entries written
                // by Validate or kept by LoadCacheRecords.
                if (childNode[NAME_NODE].InnerText == assetBundleModel.Name)
                {
                    node = childNode;
                    break;
                }
            }

            if (node == null)
            {
                return;
            }

            rec.Path = assetBundleModel.Path;
            m_cachedRecords[assetBundleModel.Name] = rec;
            node[PATH_NODE].InnerText = assetBundleModel.Path;
            dirty = true;
        }
    }
	
	private static XmlNode GetXmlNode(string assetBundleModelName)
	{
		lock (LOCK)
		{
			XmlElement rootNode = cache[ROOT_NODE];
			if (rootNode == null)
			{
				return null;
			}

			foreach (XmlNode childNode in rootNode)
			{
				// Only AssetBundle elements are considered; other children of the root are
				// skipped.
				if (childNode.Name != ASSET_NODE)
				{
					continue;
				}

				XmlNode nameNode = childNode[NAME_NODE];
				if (nameNode != null && nameNode.InnerText == assetBundleModelName)
				{
					return childNode;
				}
			}
			
			return null;
		}
	}

	public static void Save()
	{
		lock (LOCK)
		{
			if (cache != null && dirty)
			{
				try
				{
					cache.Save(PATH);
				}
				catch (Exception e)
				{
					DBG.Log("Couldn't save asset bundle cache!\n" + e, DBG.LogSeverity.ERROR, DBG.Category.System);
				}
			}
			dirty = false;
		}
	}

    /// <summary>
    /// Value type: records returned by the dictionary or by GetCachedAssetBundleRecords are copies,
    /// and changing them does not change the cache.
    /// </summary>
    public struct CacheRecord
    {
        public string Name;
        public string Path;
        public string DecompressedChecksum;
    }
}
