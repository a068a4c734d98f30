/*
 * Represents one bundle entry of the index XML, with its checksums, asset list, and derived remote
 * and local locations. The locations are composed from AssetBundleDownloader's quality paths, so
 * the downloader must be initialized before models are built. Name decides the content type and
 * level, and Compare uses them to order downloads. Download replaces the local file and records
 * the result in AssetBundleCache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using UnityEngine;

public class AssetBundleModel : IComparable<AssetBundleModel>, IComparer<AssetBundleModel>
{
    public enum ContentType
    {
        Building,
        Unit,
        Other
    }

    public readonly ContentType type;
    readonly int level;

    public AssetBundleModel(XmlNode xml)
    {
        XmlNode checksumCompressedXml = xml.SelectSingleNode("CompressedChecksum");
        XmlNode checksumDecompressedXml = xml.SelectSingleNode("DecompressedChecksum");
        XmlNode nameXml = xml.SelectSingleNode("Name");
        XmlNode pathXml = xml.SelectSingleNode("Path");
        XmlNode assetsXml = xml.SelectSingleNode("Assets");

        // All five child nodes are required; if any is missing, the whole node's XML is thrown in
        // the exception message.
        if (checksumCompressedXml == null || nameXml == null || pathXml == null || assetsXml == null || checksumDecompressedXml == null)
        {
            throw new Exception(string.Format("{0}\n is incorrectly formatted", xml.OuterXml));
        }

        CompressedChecksum = checksumCompressedXml.InnerText;
        DecompressedChecksum = checksumDecompressedXml.InnerText;
        Name = nameXml.InnerText;
        Path = pathXml.InnerText;
        Assets = new List<string>();
        // Every child of Assets contributes its inner text as one asset path, with no filtering.
        foreach (XmlNode assetXml in assetsXml)
        {
            Assets.Add(assetXml.InnerText);
        }

        // Example: a Path of Units/a.bundle gives a remote path under
        // REMOTE_ASSET_BUNDLE_WITH_QUALITY_PATH with forward slashes. The local path uses the OS
        // separator under the local quality folder.
        RemotePath = (AssetBundleDownloader.REMOTE_ASSET_BUNDLE_WITH_QUALITY_PATH + Path).Replace('\\', '/');
        LocalPath = AssetBundleDownloader.LOCAL_ASSET_BUNDLE_WITH_QUALITY_PATH + Path.Replace('/', System.IO.Path.DirectorySeparatorChar);
        if (Name.Contains("Buildings/"))
        {
            type = ContentType.Building;
        }
        else if (Name.Contains("Units/"))
        {
            type = ContentType.Unit;
        }
        else
        {
            type = ContentType.Other;
        }

        // Parse for level.
        // Building level is delineated with "/X", where X is a character in "123456789abcdefghij"
        // Unit level is delineated with "/XX", where XX is a number from 1-20
        level = 0;
        // Only the single character after the first '/' is parsed. For example, Units/5x gives
        // level 5, while a non-digit makes TryParse leave level at 0.
        if (type == ContentType.Building || type == ContentType.Unit)
        {
            int levelStart = Name.IndexOf('/');
            if (levelStart != -1 && levelStart + 1 < Name.Length)
            {
                char levelChar = Name[levelStart + 1];
                int.TryParse(levelChar.ToString(CultureInfo.InvariantCulture), out level);
            }
        }
    }

    public string CompressedChecksum { get; protected set; }

    public string DecompressedChecksum { get; protected set; }

    public string Name { get; protected set; }

    public string RemotePath { get; protected set; }

    public string LocalPath { get; protected set; }

    public string Path { get; protected set; }

    public List<string> Assets { get; private set; }

    /// <summary>
    /// Returns whether or not this AssetBundleModel is currently available on the device.
    /// This only works if the cache is Validated().
    /// </summary>
    public virtual bool IsDownloaded
    {
        // Delegates to the cache, so the answer depends on AssetBundleCache state rather than on a
        // file check.
        get { return AssetBundleCache.IsDownloaded(this); }
    }

    public virtual Exception Download()
    {
        // The old file and its cache record are cleared first, so an interrupted download leaves
        // the bundle marked as not downloaded.
        Delete();
        
        Response resp = CALLALIOTransferUtility.Download(RemotePath, CALLALIOTransferUtility.Server.CDN);
        if (resp.Exception == null)
        {
            try
            {
                // The response is gunzipped and the decompressed bytes are written as the bundle
                // file.
                byte[] data = Util.DecompressGZIP(resp.Data);
                string parentDir = System.IO.Path.GetDirectoryName(LocalPath);
                
                if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
                {
                    Directory.CreateDirectory(parentDir);
                }
                File.WriteAllBytes(LocalPath, data);
                
                // Validate and Save run only after the write succeeds; any exception in this block
                // invalidates the record and is returned, not thrown.
                AssetBundleCache.Validate(this);
                AssetBundleCache.Save();
                return null;
            }
            catch (Exception exception)
            {
                AssetBundleCache.Invalidate(this);
                return exception;
            }
        }
        return resp.Exception;
    }

    public virtual AssetBundle LoadAssetBundleFromFile()
    {
        return AssetBundle.CreateFromFile(LocalPath);
    }

    void Delete()
    {
        if (File.Exists(LocalPath))
        {
            File.Delete(LocalPath);
            DBG.Log(string.Format("Deleting {0}", LocalPath));
        }

        AssetBundleCache.Invalidate(this);
    }

    /// <summary>
    /// Example: Unit level 3 against Building level 0 compares levels, giving a positive result.
    /// Two level-0 bundles compare by type: Building, then Unit, then Other.
    /// </summary>
    public int Compare(AssetBundleModel left, AssetBundleModel right)
    {
        if (left.type == ContentType.Unit || left.type == ContentType.Building)
        {
            if (right.type == ContentType.Unit || right.type == ContentType.Building)
            {
                // Levels are compared when either side has one; two bundles with level 0 fall
                // back to ordering by type.
                if (left.level != 0 || right.level != 0)
                {
                    return left.level.CompareTo(right.level);
                }
            }
        }
        return left.type.CompareTo(right.type);
    }

    public int CompareTo(AssetBundleModel other)
    {
        return Compare(this, other);
    }

    public override string ToString()
    {
        return Name;
    }
}
