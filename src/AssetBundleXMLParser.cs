/*
 * Reads the local asset bundle index XML. One method checks that the file loads and copies its
 * root attributes into static AssetBundleDownloader settings. The other turns the bundle nodes for
 * the current platform and asset quality into AssetBundleModel objects. Both report failure by
 * returning an Exception and success by returning null, rather than throwing.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using UnityEngine;

public static class AssetBundleXMLParser
{
    /// <summary>
    /// Gets the asset bundle models from the asset bundles xml.
    /// </summary>
    /// <param name="xml">Xml.</param>
    /// <param name="assetBundleModels">Asset bundle models.</param>
    /// <returns>Exception if error found.</returns>
    public static Exception GetAssetBundleModelsFromXml(XmlNode xml, out List<AssetBundleModel> assetBundleModels)
    {
        // The list is created before any check, so callers get an empty or partly filled list, not
        // null, even when an Exception is returned.
        assetBundleModels = new List<AssetBundleModel>();
        string asset_bundle_path;

        // The XPath is relative to the given node. Android adds the device compression level as an
        // extra step: build target, compression, quality, then AssetBundle. Other platforms use
        // build target, quality, then AssetBundle.
        if (Application.platform == RuntimePlatform.Android)
        {
            asset_bundle_path = string.Format("{0}/{1}/{2}/{3}", Application.platform.ToBuildTargetString(), ScalabilityMgr.GetDeviceCompression(), ScalabilityMgr.GetAssetQuality(), "AssetBundle");
        }
        else
        {
            asset_bundle_path = string.Format("{0}/{1}/{2}", Application.platform.ToBuildTargetString(), ScalabilityMgr.GetAssetQuality(), "AssetBundle");
        }

        XmlNodeList asset_bundle_nodes = xml.SelectNodes(asset_bundle_path);

        // A null node list is reported as an Exception that names the XPath that was tried.
        if (asset_bundle_nodes == null)
        {
            return new Exception(string.Format("{0} doesn't have the xpath: {1}", "AssetBundles", asset_bundle_path));
        }

        // Stops at the first node whose AssetBundleModel constructor throws. Models built before
        // it stay in the list, and the remaining nodes are never read.
        foreach (XmlNode node in asset_bundle_nodes)
        {
            try
            {
                AssetBundleModel asset_bundle = new AssetBundleModel(node);
                assetBundleModels.Add(asset_bundle);
            }
            catch (Exception e)
            {
                DBG.Log(e.ToString(), DBG.LogSeverity.SEVERE);
                return e;
            }
        }

        return null;
    }

    /// <summary>
    /// Parses the index meta data.
    /// </summary>
    /// <param name="xml">Xml.</param>
    /// <returns>Exception if error found.</returns>
    public static Exception ParseIndexMetaData(out XmlDocument xml, out AssetBundleDownloader.Error error)
    {
        // Status becomes Verifying before any check, and nothing in this method changes it again,
        // whatever the outcome.
        AssetBundleDownloader.Status = AssetBundleDownloader.State.Verifying;

        xml = new XmlDocument();
        // With no resolver, loading does not fetch external resources such as DTDs that the file
        // references.
        xml.XmlResolver = null;
        try
        {
            xml.Load(AssetBundleDownloader.LOCAL_XML_PATH);
        }
        catch (Exception e)
        {
            error = AssetBundleDownloader.Error.MALFORMED_INDEX_FILE;
            DBG.Log(e.ToString(), DBG.LogSeverity.SEVERE);
            // A file that fails to load is deleted so it is not read again. If the delete also
            // fails, the delete exception is returned instead of the load exception, though error
            // still says MALFORMED_INDEX_FILE.
            if (File.Exists(AssetBundleDownloader.LOCAL_XML_PATH))
            {
                try
                {
                    File.Delete(AssetBundleDownloader.LOCAL_XML_PATH);
                }
                catch (Exception e2)
                {
                    DBG.Log(e2.ToString(), DBG.LogSeverity.SEVERE);
                    return e2;
                }
            }
            return e;
        }

        XmlNode doc_element = xml.DocumentElement;

        if (doc_element == null)
        {
            error = AssetBundleDownloader.Error.MALFORMED_INDEX_FILE;
            return new Exception("Asset bundles are unavailable.");
        }

        XmlAttributeCollection doc_element_attributes = doc_element.Attributes;
        // A root with no attributes is accepted with a warning. Branch, commit hash, build time
        // and strict deletion then keep whatever values they held before.
        if (doc_element_attributes == null)
        {
            // Backwards compatibility

            DBG.Log("AssetBundles.xml contains no DocumentElement attributes", DBG.LogSeverity.WARN);
        }
        else
        {
            // Required

            XmlAttribute branch;
            if ((branch = doc_element_attributes["branch"]) == null)
            {
                DBG.Log("AssetBundles.xml is missing the attribute \"branch\". Defaulting to Dev", DBG.LogSeverity.WARN);
                AssetBundleDownloader.AssetBundleCodeBranch = "Dev";
            }
            else
            {
                AssetBundleDownloader.AssetBundleCodeBranch = branch.Value;
            }

            XmlAttribute commit_hash;
            if ((commit_hash = doc_element_attributes["commitHash"]) == null)
            {
                DBG.Log("AssetBundles.xml is missing the attribute \"commitHash\". Defaulting to the empty string.", DBG.LogSeverity.WARN);
                AssetBundleDownloader.AssetBundleCommitHash = string.Empty;
            }
            else
            {
                AssetBundleDownloader.AssetBundleCommitHash = commit_hash.Value;
            }

            XmlAttribute build_time;
            if ((build_time = doc_element_attributes["buildTime"]) == null)
            {
                DBG.Log("AssetBundles.xml is missing the attribute \"buildTime\". Defaulting to DateTime.MinValue.", DBG.LogSeverity.WARN);
                AssetBundleDownloader.AssetBundleTimeStamp = DateTime.MinValue;
            }
            else
            {
                // DateTime.TryParse uses the current culture's date formats, so a value the device
                // culture cannot read falls back to MinValue.
                if (!DateTime.TryParse(build_time.Value, out AssetBundleDownloader.AssetBundleTimeStamp))
                {
                    DBG.Log("AssetBundles.xml contains an improperly formatted \"buildTime\". Defaulting to DateTime.MinValue", DBG.LogSeverity.WARN);
                    AssetBundleDownloader.AssetBundleTimeStamp = DateTime.MinValue;
                }
            }

            // Optional

            XmlAttribute strict = doc_element_attributes["strict"];
            XmlAttribute strict_attribute;
            bool strict_value;
            // A missing strict attribute takes the same path as an unparsable one, so it logs the
            // improperly formatted warning and sets false. bool.TryParse accepts true or false in
            // any letter case.
            if (strict == null || !bool.TryParse((strict_attribute = strict).Value, out strict_value))
            {
                DBG.Log("AssetBundles.xml contains an improperly formatted \"strict\". Defaulting to false.", DBG.LogSeverity.WARN);
                AssetBundleDownloader.StrictDeletion = false;
            }
            else
            {
                AssetBundleDownloader.StrictDeletion = strict_value;
            }

            XmlAttribute updating_bundles = doc_element_attributes["updatingBundles"];
            XmlAttribute updating_bundles_attribute;
            // Any letter case of true, for example TRUE, makes the bundles count as unavailable.
            // This is the only early return once the root attributes are being read.
            if (updating_bundles != null && (updating_bundles_attribute = updating_bundles).Value.ToLower() == "true")
            {
                error = AssetBundleDownloader.Error.ASSET_BUNDLES_ARE_UNAVAILABLE;
                return new Exception("Asset bundles are unavailable.");
            }
        }

        // Success is signalled by the null return. error still gets a value because out parameters
        // must be assigned on every path.
        error = AssetBundleDownloader.Error.FAILED_TO_DOWNLOAD_REMOTE_XML;
        return null;
    }
}
