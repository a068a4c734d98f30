using System;
using System.IO;
using System.Xml;
using UnityEngine;

/// <summary>
/// A starter bundle that ships inside the app. LocalPath is a Resources path, not a file path, and
/// RemotePath is null.
/// </summary>
public sealed class FTUEAssetBundleModel : AssetBundleModel
{
    public FTUEAssetBundleModel(XmlNode xml) :
        base(xml)
    {
        RemotePath = null;
        // Resources paths are relative to Resources, so the quality path prefix the base class
        // added is dropped.
        LocalPath = Path;
    }
    
    public override bool IsDownloaded
    {
        get
        {
            return true;
        }
    }

    public override AssetBundle LoadAssetBundleFromFile()
    {
        // Only Other bundles are loaded from a persisted on-disk copy. Buildings and units are
        // always read straight from Resources.
        if (type == ContentType.Other)
        {
            AssetBundle bundle = null;
            try
            {
                // Load FTUE asset bundles from the local cache to prevent
                // Unity changing hash codes for any models contained in them.
                // Once we're up and running, AssetBundleLoader will detect the local copy
                // and prevents the CDN bundles from (re)overriding the FTUE versions
                bundle = LoadFromCopy();
            }
            catch (Exception)
            {
                DBG.Log("Error loading on-disk copy of FTUE bundle", DBG.LogSeverity.ERROR);
            }

            // If the copy is missing or unreadable, loading falls back to Resources, so a failed
            // copy never blocks loading.
            if (bundle == null)
            {
                bundle = LoadFromResources();
            }

            return bundle;
        }
        return LoadFromResources();
    }

    AssetBundle LoadFromResources()
    {
        TextAsset file = Resources.Load<TextAsset>(LocalPath);
        AssetBundle bundle = null;
        if (file != null)
        {
            bundle = AssetBundle.CreateFromMemoryImmediate(file.bytes);            
        }
        return bundle;
    }
    
    AssetBundle LoadFromCopy()
    {
        string targetPath = AssetBundleDownloader.LOCAL_ASSET_BUNDLE_FTUE_COPY_PATH + LocalPath;
        if (!File.Exists(targetPath))
        {
            CreateOnDiskCopy();
        }

        return AssetBundle.CreateFromFile(targetPath);
    }

    void CreateOnDiskCopy()
    {
        string targetPath = AssetBundleDownloader.LOCAL_ASSET_BUNDLE_FTUE_COPY_PATH + LocalPath;

        // Ensure the directory structure exists
        string directory = System.IO.Path.GetDirectoryName(targetPath);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // We want to load the bundles from Resources permanently to prevent any hash codes changing.
        // Once the game is launched, the loader will detect
        // the on-file copy and load from that instead of going to CDN bundles.
        TextAsset file = Resources.Load<TextAsset>(LocalPath);
        if (file != null)
        {
            File.WriteAllBytes(targetPath, file.bytes);
            // The in-memory asset is freed once it is written, because the bundle is loaded later
            // from the file.
            Resources.UnloadAsset(file);
        }
    }

    public override Exception Download()
    {
        // Shouldn't be called
        throw new InvalidOperationException();
    }
}
