using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Serves assets from downloaded bundles and falls back to the starter index. Only one bundle is
/// open at a time, and it is unloaded right after each asset read.
/// </summary>
public static class AssetBundleLoader
{
    static AssetBundle s_assetBundle = null;
    // Mapping from resource name -> AssetBundle
    static readonly Dictionary<string, AssetBundleModel> s_assetBundles = new Dictionary<string, AssetBundleModel>();
    // Mapping from ShortPath -> FullPath
    static readonly Dictionary<string, string> s_fullPaths = new Dictionary<string, string>();

    public static T Load<T>(string resource) where T : UnityEngine.Object
    {
        AssetBundleModel assetBundleModel;
        bool mapped;
        lock (s_fullPaths)
        {
            mapped = s_assetBundles.TryGetValue(resource, out assetBundleModel);
        }
        // A mapped bundle that is not downloaded falls through to the starter copy, if one exists.
        if (mapped && assetBundleModel.IsDownloaded)
        {
            return LoadResource<T>(assetBundleModel, resource);
        }
        else
        {
            // If the asset bundle mapping has been loaded (FTUE is enabled), let's see if the asset we want is in there.
            // If it is, let's load it.
            AssetBundleModel ftueBundle = FTUEAssetBundleCache.GetFTUEAssetBundle(resource);
            if (ftueBundle != null)
            {
                T res = LoadResource<T>(ftueBundle, resource);
                if (res != null)
                {
                    DBG.Log(String.Format("Loaded {0} from FTUEAssetBundles.xml", resource));
                }
                return res;
            }

            // If the ftue bundles are enabled but the asset could not be found, well, we tried
            return (T)(object)null;
        }
    }

    private static T LoadResource<T>(AssetBundleModel assetBundleModel, string resource) where T : UnityEngine.Object
    {
        AssetBundle bundle = Load(assetBundleModel);
        if (bundle == null)
        {
            Debug.Log(String.Format("{0} is null", assetBundleModel.LocalPath));
            return (T)(object)null;
        }
        T obj = bundle.Load(resource, typeof(T)) as T;
        if (obj == null)
        {
            Debug.LogWarning(String.Format("{0} (of type {1}) is not in {2}", resource, typeof(T), assetBundleModel.Name));
        }
        // Unload(false) keeps the loaded object alive while freeing the bundle. This is needed
        // because s_assetBundle holds only one bundle at a time.
        Unload();
        return obj;
    }

    static AssetBundle Load(AssetBundleModel assetBundleModel)
    {
        try
        {
            s_assetBundle = assetBundleModel.LoadAssetBundleFromFile();
            return s_assetBundle;
        }
        catch (Exception ex)
        {
            string assetData = string.Format("asset bundles : Unable to load {0} \n\n{1}", assetBundleModel.LocalPath, ex.Message);
            DBG.Log(assetData, DBG.LogSeverity.SEVERE);
            DBG.ProcessSplunkBatch();
            // Any load failure wipes every local bundle and soft-resets the game, which forces a
            // full download again.
            Directory.Delete(AssetBundleDownloader.LOCAL_ASSET_BUNDLE_PATH, true);
            Main.GetInstance().SoftReset();
            return null;
        }
    }

    public static void Unload()
    {
        if (s_assetBundle != null)
        {
            s_assetBundle.Unload(false);
            s_assetBundle = null;
        }
    }

    /// <summary>
    /// Infer the name of the prefab.
    /// </summary>
    public static string InferAssetPath(string bundleFolder, string resourceName)
    {
        lock (s_fullPaths)
        {
            // Try and find the asset using the accurate paths cache
            string shortPath = bundleFolder.ToLower() + "/" + resourceName.ToLower();
            if (s_fullPaths.ContainsKey(shortPath))
            {
                // Downloaded mappings take priority over starter mappings for the same short path.
                return s_fullPaths[shortPath];
            }
        }

        // Try and find the asset in the FTUE paths
        return FTUEAssetBundleCache.InferAssetPath(bundleFolder, resourceName);
    }

    public static IEnumerable<AssetBundleModel> GetMappedBundles()
    {
        lock (s_fullPaths)
        {
            return new List<AssetBundleModel>(s_assetBundles.Values);
        }
    }

    public static void MapAssetBundleModels(List<AssetBundleModel> assetBundleModels)
    {
        // Loop the asset bundles and get the asset paths from them
        foreach (AssetBundleModel assetBundleModel in assetBundleModels)
        {
            // FTUE bundles can be set to be downloaded from Resources at this point, but the
            // on-disk versions should be loaded at this stage since they're valid
            if (FTUEAssetBundleCache.IsFTUEAssetBundle(assetBundleModel))
            {
                // Skip FTUE models
                continue;
            }
            MapAssetBundleModel(assetBundleModel);
        }
    }

    private static void MapAssetBundleModel(AssetBundleModel assetBundle)
    {
        // s_assetBundles is also written under this lock, and Load and GetMappedBundles read it
        // under the same lock while mapping runs on the worker thread.
        lock (s_fullPaths)
        {
            foreach (string assetPath in assetBundle.Assets)
            {
                // Map <ExactAssetName> -> AssetBundleModel
                s_assetBundles[assetPath] = assetBundle;

                string[] parts = assetPath.ToLower().Split('/');
                if (parts.Length == 3)
                {
                    // Map <AssetType>/<AssetName> -> <AssetType>/<AssetName>.<AssetVariant>.<AssetExtension>
                    string shortPath = parts[0] + "/" + parts[2];
                    s_fullPaths[shortPath] = assetPath;
                }
            }
        }
    }
}
