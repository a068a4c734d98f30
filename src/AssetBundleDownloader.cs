/*
 * Keeps the on-device asset bundle folder in line with a remote XML index. The index is fetched if
 * missing, parsed into AssetBundleModel entries, and compared with the folder so stale files are
 * removed or renamed. Bundles not yet downloaded are then fetched in parallel on a thread pool.
 * Initialize must run first, because every path field, and the models built from the index, is
 * composed there. LoadFromCacheOrDownload is the entry point: the work runs on a background
 * thread, and results reach the caller through MainThreadQueue.
 */
using Ionic.Zlib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml;
using UnityEngine;

public static class AssetBundleDownloader
{
    /// <summary>
    /// Status starts at Idle in Initialize and becomes Communicating when an update starts. It
    /// becomes Downloading once missing bundles are queued, then Complete or Error through the
    /// callbacks wrapped in LoadFromCacheOrDownload. While it is Communicating, Verifying or
    /// Downloading, a new update request is ignored.
    /// </summary>
    public enum State
    {
        Idle,
        Communicating,
        Verifying,
        Downloading,
        Complete,
        Error
    }

    public enum Error
    {
        FAILED_TO_DOWNLOAD_REMOTE_XML,
        FAILED_TO_PARSE_REMOTE_XML,
        ASSET_BUNDLES_ARE_UNAVAILABLE,
        FAILED_TO_DOWNLOAD_ASSET_BUNDLE,
        FAILED_TO_NUKE_ASSET_BUNDLES,
        OUT_OF_DISK_SPACE,
        MALFORMED_INDEX_FILE,
        UNKNOWN
    }

    public static string AssetBundleCommitHash = "MANUAL";
    public static string AssetBundleCodeBranch = "MANUAL";
    public static DateTime AssetBundleTimeStamp = default(DateTime);

    /// <summary>
    /// Root of every local path below; each one is built from it in Initialize, and all of them
    /// stay null until Initialize has run.
    /// </summary>
    public static string LOCAL_ASSET_BUNDLE_PATH; //could even be on sd card
    public static string LOCAL_ASSET_BUNDLE_FTUE_COPY_PATH; // Location to persist the FTUE asset bundles to
    public static string LOCAL_ASSET_BUNDLE_WITH_BUILD_POOL_PATH;
    public static string LOCAL_ASSET_BUNDLE_WITH_DEVICE_PATH;
    public static string LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH;
    public static string LOCAL_ASSET_BUNDLE_WITH_QUALITY_PATH;
    public static string REMOTE_ASSET_BUNDLE_PATH;
    public static string REMOTE_ASSET_BUNDLE_WITH_BUILD_POOL_PATH;
    public static string REMOTE_ASSET_BUNDLE_WITH_DEVICE_PATH;
    public static string REMOTE_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH;
    public static string REMOTE_ASSET_BUNDLE_WITH_QUALITY_PATH;
    public static string LOCAL_XML_PATH;
    public static string REMOTE_GZ_PATH_FORMAT;

    /// <summary>
    /// Version string put into the {0} slot of REMOTE_GZ_PATH_FORMAT; it starts as CURRENT_VERSION
    /// and is replaced through SetTargetIndexHash.
    /// </summary>
    public static string REMOTE_VERSION;

    /// <summary>
    /// Count of bundles finished in the current download pass, incremented with Interlocked by the
    /// pool tasks and read through Progress against Overall.
    /// </summary>
    private static int progress;
    public static bool StrictDeletion;

    /// <summary>
    /// Reads the version straight from the local index text without parsing XML, and returns an
    /// empty string when the file is absent or reading throws.
    /// </summary>
    public static string CURRENT_VERSION
    {
        get
        {
            string version = string.Empty;
            if (!File.Exists(LOCAL_XML_PATH))
            {
                // Asset bundles are not initialized
                return version;
            }

            try
            {
                using (StreamReader reader = new StreamReader(LOCAL_XML_PATH))
                {
                    const string queryString = "asset_bundle_version";
                    string stringLine;
                    while ((stringLine = reader.ReadLine()) != null)
                    {
                        // The first line containing the key decides the result. For a line such as
                        // asset_bundle_version="abc1", the text between the next pair of quotes is
                        // collected, giving abc1. If there is no closing quote, collection runs to
                        // the end of the line.
                        int keyStart = stringLine.IndexOf(queryString, StringComparison.Ordinal);
                        if (keyStart > 0)
                        {
                            for (int i = keyStart; i < stringLine.Length; i++)
                            {
                                if (stringLine[i] == '"')
                                {
                                    int index = i + 1;
                                    if (index < stringLine.Length)
                                    {
                                        char value = stringLine[index];
                                        while (value != '"')
                                        {
                                            version += value;
                                            index++;

                                            if (index < stringLine.Length)
                                            {
                                                value = stringLine[index];
                                            }
                                            else
                                            {
                                                // The line has no closing ", so break out of this while loop
                                                break;
                                            }
                                        }
                                    }
                                    break;
                                }
                            }
                            // We assume the first instance that contains queryString is the one we want, break while loop
                            break;
                        }
                    }
                }

                return version;
            }
            catch
            {
                return version;
            }
        }
    }

    public static int Progress
    {
        get { return progress; }
    }

    public static int Overall { get; private set; }

    public static AssetBundleDownloader.State Status { get; set; }

    static CALLALIOThreadPool pool = null;

    public static bool IsMappingReady { get; private set; }

    /// <summary>
    /// For example, on Android with branch B, compression C and quality Q, the quality path is
    /// PersistentDataPath/AssetBundles/B/&lt;platform&gt;/C/Q/. On other platforms the C segment is
    /// left out. Local paths use the OS separator, while remote paths always use '/'.
    /// </summary>
    public static void Initialize()
    {
        LOCAL_ASSET_BUNDLE_PATH = IOUtil.PersistentDataPath.Replace('/', Path.DirectorySeparatorChar) + "AssetBundles" + Path.DirectorySeparatorChar; // PROD
        REMOTE_ASSET_BUNDLE_PATH = "AssetBundles/"; // PROD

        LOCAL_ASSET_BUNDLE_FTUE_COPY_PATH = LOCAL_ASSET_BUNDLE_PATH + "FTUE/";
        LOCAL_ASSET_BUNDLE_WITH_BUILD_POOL_PATH = LOCAL_ASSET_BUNDLE_PATH + Main.GetInstance().buildVersion.AssetBundlesBranch + Path.DirectorySeparatorChar;

        REMOTE_ASSET_BUNDLE_WITH_BUILD_POOL_PATH = "AssetBundles" + "/" + 
            Main.GetInstance().buildVersion.AssetBundlesBranch + "/";

        LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH =
            LOCAL_ASSET_BUNDLE_WITH_BUILD_POOL_PATH + Application.platform.ToBuildTargetString() + Path.DirectorySeparatorChar;

        REMOTE_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH =
                REMOTE_ASSET_BUNDLE_WITH_BUILD_POOL_PATH + Application.platform.ToBuildTargetString() + "/";

        REMOTE_GZ_PATH_FORMAT = "AssetBundles/" + Main.GetInstance().buildVersion.AssetBundlesBranch + "/" + Application.platform.ToBuildTargetString() + "/";

        // Only Android adds a compression folder; it is inserted into the local, remote and index
        // paths alike so all three stay aligned.
        if (Application.platform == RuntimePlatform.Android)
        {
            LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH =
                LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH + ScalabilityMgr.GetDeviceCompression().ToString() + Path.DirectorySeparatorChar;

            REMOTE_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH =
                REMOTE_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH + ScalabilityMgr.GetDeviceCompression().ToString() + "/";

            REMOTE_GZ_PATH_FORMAT = REMOTE_GZ_PATH_FORMAT + ScalabilityMgr.GetDeviceCompression().ToString() + "/";
        }

        // The {0} placeholder is filled with REMOTE_VERSION in DownloadIndexFile.
        REMOTE_GZ_PATH_FORMAT += "AssetBundles_{0}.xml.gz"; // hardcoded xml name

        // include asset quality directory in the bundle path
        LOCAL_ASSET_BUNDLE_WITH_QUALITY_PATH =
            LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH + ScalabilityMgr.GetAssetQuality() + Path.DirectorySeparatorChar;

        REMOTE_ASSET_BUNDLE_WITH_QUALITY_PATH =
            REMOTE_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH + ScalabilityMgr.GetAssetQuality() + "/";

        // The index sits one level above the quality folder, so one index serves every quality
        // setting of this platform and compression.
        LOCAL_XML_PATH = LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH + "AssetBundles.xml";

        // Seeds the remote version with the local one, so a later DownloadIndexFile without
        // SetTargetIndexHash fetches the index matching the current local copy.
        REMOTE_VERSION = CURRENT_VERSION;

        Status = AssetBundleDownloader.State.Idle;
        StrictDeletion = false;

        AssetBundleCache.Initialize();
        FTUEAssetBundleCache.Initialize();
    }

    public static void LoadFromCacheOrDownload(Action onSuccess, Action<AssetBundleDownloader.Error, Exception> onFailure)
    {
        // Re-entry guard: a second call during an update returns without calling either callback.
        if (Status == State.Communicating || Status == State.Downloading || Status == State.Verifying)
        {
            DBG.Log("Already updating bundles");
            return;
        }

        DBG.Log("Updating bundles...");
        Status = State.Communicating;

        // With no root folder or no index file, nothing local can be trusted, so the whole
        // device-compression folder is wiped before the normal pass.
        if (!Directory.Exists(LOCAL_ASSET_BUNDLE_PATH) || !File.Exists(LOCAL_XML_PATH))
        {
            WipeAndDownloadEverything(
                () =>
                {
                    DBG.Log("Updated bundles");
                    Status = State.Complete;
                    // The wrappers run on the worker thread: Status is set there, and the caller's
                    // callbacks are posted to the main thread.
                    MainThreadQueue.Enqueue(onSuccess);
                },
                (error, exception) =>
                {
                    DBG.Log("Failed to update bundles");
                    Status = State.Error;
                    MainThreadQueue.Enqueue(() => onFailure(error, exception));
                });
        }
        else
        {
            LoadFromCacheOrDownloadInternal(
                () =>
                {
                    DBG.Log("Updated bundles");
                    Status = State.Complete;
                    MainThreadQueue.Enqueue(onSuccess);
                },
                (error, exception) =>
                {
                    DBG.Log("Failed to update bundles");
                    Status = State.Error;
                    MainThreadQueue.Enqueue(() => onFailure(error, exception));
                });
        }
    }

    public static void WaitForBundlesToSync()
    {
        Main.GetInstance().ForceSyncBundles = true;
    }
    
    public static void OnApplicationQuit()
    {
        if (pool != null && pool.Busy)
        {
            pool.Terminate();
        }
    }

    static void WipeAndDownloadEverything(Action onSuccess, Action<AssetBundleDownloader.Error, Exception> onFailure)
    {
        // This delete runs synchronously on the calling thread, before any worker thread exists.
        if (Directory.Exists(LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH))
        {
            try
            {
                Directory.Delete(LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH, true);
                // Do NOT delete the xml here, in case things go wrong, we can retry without redownloading it
            }
            catch (Exception exception)
            {
                DBG.Log("Unable to delete " + LOCAL_ASSET_BUNDLE_WITH_DEVICE_COMPRESSION_PATH + "\n\n" + exception, DBG.LogSeverity.ERROR);
                // If the delete fails, onFailure is reported and the run stops there.
                onFailure(Error.FAILED_TO_NUKE_ASSET_BUNDLES, exception);
                return;
            }
        }
        // The cache is initialized again after the wipe and before the download pass.
        AssetBundleCache.Initialize();
        LoadFromCacheOrDownloadInternal(onSuccess, onFailure);
    }

    static void LoadFromCacheOrDownloadInternal(Action onSuccess, Action<Error, Exception> onFailure)
    {
        try
        {
            // Everything below runs on this thread: fetch the index if needed, parse it, prune
            // local files, map assets, then download the missing bundles. Each failure path calls
            // onFailure and returns, so it is reported once.
            Thread thread = new Thread(() =>
            {
                // If the index file is missing, download it
                if (!File.Exists(LOCAL_XML_PATH))
                {
                    Exception exception;
                    try
                    {
                        // Here the index is fetched from S3, whereas DownloadIndexFile defaults to
                        // the CDN. Exceptions thrown during download or decompression are caught
                        // and reported the same way as a returned one.
                        exception = DownloadIndexFile(CALLALIOTransferUtility.Server.S3);
                    }
                    catch (Exception downloadException)
                    {
                        exception = downloadException;
                    }
                    if (exception != null)
                    {
                        onFailure(Error.FAILED_TO_DOWNLOAD_REMOTE_XML, exception);
                        return;
                    }
                }

                // Parse the index file
                XmlDocument xml;
                Error errorType;
                // The parser chooses the error type itself, so onFailure receives whatever Error
                // it reports.
                Exception parseException = AssetBundleXMLParser.ParseIndexMetaData(out xml, out errorType);
                if (parseException != null)
                {
                    onFailure(errorType, parseException);
                    return;
                }

                // Convert the xml doc to a list of AssetBundleModel
                List<AssetBundleModel> remoteBundles;
                Exception modelException = AssetBundleXMLParser.GetAssetBundleModelsFromXml(xml.DocumentElement, out remoteBundles);
                if (modelException != null)
                {
                    onFailure(Error.FAILED_TO_PARSE_REMOTE_XML, modelException);
                    return;
                }

                // Delete any files that are not in the xml index file
                DeleteNonIndexedFiles(remoteBundles);

                // Now that files we've deleted files we don't need, see if we need to download any bundles
                AssetBundleLoader.MapAssetBundleModels(remoteBundles);
                // Mapping happens before any download, so IsMappingReady turns true even if the
                // downloads that follow fail.
                IsMappingReady = true;

                List<AssetBundleModel> bundlesToDownload = GetBundlesToDownload(remoteBundles);
                // When nothing is missing, success is reported without creating a pool and without
                // the cache Save done after downloads.
                if (bundlesToDownload.Count == 0)
                {
                    onSuccess();
                    return;
                }

                Status = State.Downloading;
                // Overall and progress are reset together so Progress/Overall reads as a fraction
                // of this pass.
                Overall = bundlesToDownload.Count;
                progress = 0;
                bool failed = false;

                int threadPoolSize;
                // Example: with 4 cores, a low-memory or low-CPU device gets Clamp(8,1,4)=4
                // threads; otherwise it gets Clamp(16,1,8)=8. With 1 core the results are 2 and 4.
                if (ScalabilityMgr.IsLowMem() || ScalabilityMgr.IsLowCPU())
                {
                    threadPoolSize = Mathf.Clamp(Environment.ProcessorCount * 2, 1, 4);
                }
                else
                {
                    threadPoolSize = Mathf.Clamp(Environment.ProcessorCount * 4, 1, 8);
                }

                // The local pool, which the tasks capture, and the static field refer to the same
                // instance. This lets OnApplicationQuit terminate it; the field is cleared after
                // the using block.
                using (CALLALIOThreadPool pool = AssetBundleDownloader.pool = new CALLALIOThreadPool(threadPoolSize))
                {
                    foreach (AssetBundleModel closureBundle in bundlesToDownload)
                    {
                        Action action = () =>
                        {
                            Exception exception = closureBundle.Download();
                            if (exception != null)
                            {
                                if (pool != null)
                                {
                                    // Stop pumping items, we know we failed to finish
                                    pool.Terminate();
                                }

                                failed = true;
                                // The low 16 bits of the HRESULT hold the Win32 code; 39 and 112
                                // are the disk-full codes, and they map to OUT_OF_DISK_SPACE.
                                long errorCode = Marshal.GetHRForException(exception) & 0xFFFF;
                                if (errorCode == 39 || errorCode == 112) // ERROR_DISK_FULL
                                {
                                    onFailure(Error.OUT_OF_DISK_SPACE, exception);
                                }
                                else
                                {
                                    onFailure(Error.FAILED_TO_DOWNLOAD_ASSET_BUNDLE, exception);
                                }
                                return;
                            }
                            // Progress only counts bundles that downloaded without an exception.
                            Interlocked.Increment(ref progress);
                        };
                        pool.Enqueue(action);
                    }

                    pool.Start();
                    pool.Wait(100);
                    // A failing task has already called onFailure itself, so success and the final
                    // cache Save happen only when no task set failed.
                    if (!failed)
                    {
                        AssetBundleCache.Save();
                        onSuccess();
                    }
                }
                AssetBundleDownloader.pool = null;
            })
            {
                // As a background thread it does not keep the process alive on exit.
                IsBackground = true
            };
            thread.Start();
        }
        catch (Exception exception)
        {
            // This catch covers only creating and starting the thread; the lambda body runs later
            // on that thread, outside this try.
            onFailure(Error.UNKNOWN, exception);
        }
    }

    public static void SetTargetIndexHash(string remoteVersion)
    {
        // Must be called before DownloadIndexFile for that version to be fetched, because the
        // remote path is formatted from REMOTE_VERSION at call time.
        REMOTE_VERSION = remoteVersion;
    }

    public static Exception DownloadIndexFile(CALLALIOTransferUtility.Server source = CALLALIOTransferUtility.Server.CDN)
    {
        // Example: with REMOTE_VERSION abc1, the request goes to .../AssetBundles_abc1.xml.gz. The
        // compressed copy is kept beside the index as LOCAL_XML_PATH plus .gz.
        string remoteGzPath = string.Format(REMOTE_GZ_PATH_FORMAT, REMOTE_VERSION);
        Exception exception = CALLALIOTransferUtility.Download(LOCAL_XML_PATH + ".gz", remoteGzPath, source);
        if (exception == null)
        {
            // Only a download failure is returned as a value; exceptions from reading,
            // decompressing or writing propagate to the caller.
            byte[] gzip = File.ReadAllBytes(LOCAL_XML_PATH + ".gz");
            byte[] uncompress = Util.DecompressGZIP(gzip);
            File.WriteAllBytes(LOCAL_XML_PATH, uncompress);
        }
        return exception;
    }

    /// <summary>
    /// Two passes keep disk and cache in line with the index. First, files under the build-pool
    /// folder whose derived name is not a bundle Name are deleted and invalidated. Then cache
    /// records are checked: a missing file is invalidated, and a file whose index Path has changed
    /// is moved or deleted.
    /// </summary>
    static void DeleteNonIndexedFiles(List<AssetBundleModel> remoteBundles)
    {
        Dictionary<string, AssetBundleModel> localPaths = new Dictionary<string, AssetBundleModel>();
        Dictionary<string, AssetBundleModel> assetTypeAndName = new Dictionary<string, AssetBundleModel>();

        foreach (AssetBundleModel bundle in remoteBundles)
        {
            // Keyed by bundle Name; a later duplicate Name overwrites the earlier entry.
            assetTypeAndName[bundle.Name] = bundle;
        }

        foreach (AssetBundleModel bundle in remoteBundles)
        {
            localPaths[bundle.LocalPath] = bundle;
        }
        // The scan covers the whole build-pool folder, including other platforms and qualities,
        // not just the current quality folder.
        string[] files = Directory.GetFiles(LOCAL_ASSET_BUNDLE_WITH_BUILD_POOL_PATH, "*.*", SearchOption.AllDirectories);
        foreach (string file in files)
        {
            //ignore the xml and AssetBundleCache files
            if (file == LOCAL_XML_PATH || file == AssetBundleCache.PATH)
            {
                continue;
            }

            // path stays null for files that do not fit the name pattern below, and those files
            // are left on disk.
            string path = null;
            // Example: after the quality prefix is stripped, Units\x-123-Orc.bundle yields middle
            // Units\ and end Orc.bundle. Dropping the extension gives Units\Orc, which becomes
            // Units/Orc for the Name lookup. This needs at least two distinct hyphens and a folder
            // before the first one.
            string value = file.Replace(LOCAL_ASSET_BUNDLE_WITH_QUALITY_PATH, string.Empty);
            int first = value.IndexOf('-');
            if (first != -1)
            {
                int last = value.LastIndexOf('-');
                if (last != -1 && first != last)
                {
                    string middle = value.Substring(0, first);
                    first = middle.LastIndexOf(Path.DirectorySeparatorChar);
                    if (first != -1 && first + 1 < middle.Length)
                    {
                        middle = middle.Substring(0, first + 1);
                        if (last + 1 < value.Length)
                        {
                            string end = value.Substring(last + 1, value.Length - 1 - last);
                            path = middle + end;
                            path = path.Replace(new FileInfo(path).Extension, string.Empty);
                        }
                    }
                }
            }
            if (!string.IsNullOrEmpty(path))
            {
                path = path.Replace(Path.DirectorySeparatorChar, '/');
                // A derived name matching an indexed bundle keeps the file even when its hash part
                // differs; stale versions are handled by the cache pass below.
                if (assetTypeAndName.ContainsKey(path))
                {
                    continue;
                }

                DBG.Log(string.Format("Deleting non-indexed file: {0}", file));
                try
                {
                    File.Delete(file);
                }
                catch (Exception exception)
                {
                    DBG.Log("Unable to delete " + file + " \n\n" + exception, DBG.LogSeverity.WARN);
                }

                try
                {
                    // Deletion and invalidation are tried separately, so a failure in one is only
                    // logged and the other still runs.
                    AssetBundleCache.Invalidate(path);
                }
                catch (Exception exception)
                {
                    DBG.Log("Unable to delete " + file + " \n\n" + exception, DBG.LogSeverity.WARN);
                }
            }
        }
        // Also clear out old cache records. This can occur if the local asset
        // bundle is out of date with the cache and there isn't guaranteed to
        // an update for every asset bundle. The cause of this is when QA
        // pulls bundles from remote and into BuildAssets/AssetBundles.
        IEnumerable<AssetBundleCache.CacheRecord> records = AssetBundleCache.GetCachedAssetBundleRecords();
        // Each record's Path is relative to the quality folder, so its absolute location is
        // rebuilt from LOCAL_ASSET_BUNDLE_WITH_QUALITY_PATH.
        foreach (AssetBundleCache.CacheRecord record in records)
        {
            string fullLocalPath = LOCAL_ASSET_BUNDLE_WITH_QUALITY_PATH + record.Path;
            if (!File.Exists(fullLocalPath))
            {
                DBG.Log("Invalidating " + record + " because it DNE on disk.");
                AssetBundleCache.Invalidate(record.Name);
            }
            else
            {
                AssetBundleModel newRecord;
                // If the 2 paths do not match we need to move the file on disk and update our cache
                if (assetTypeAndName.TryGetValue(record.Name, out newRecord) && newRecord.Path != record.Path) 
                {
                    // With StrictDeletion the moved bundle is dropped from cache and disk, so
                    // GetBundlesToDownload will fetch it again.
                    if (StrictDeletion)
                    {
                        AssetBundleCache.Invalidate(record.Name);
                        try
                        {
                            if (File.Exists(fullLocalPath))
                            {
                                File.Delete(fullLocalPath);
                            }
                        }
                        catch (Exception exception)
                        {
                            DBG.Log(string.Format("Unable to delete {0}. Exception: {1}", fullLocalPath, exception));
                        }
                    }
                    else
                    {
                        // Otherwise the existing file is moved to the new LocalPath, replacing any
                        // file already there, and its cache path is updated, which avoids
                        // downloading it again.
                        try
                        {
                            string moveFrom = LOCAL_ASSET_BUNDLE_WITH_QUALITY_PATH + record.Path;
                            string moveTo = newRecord.LocalPath;
                            if (File.Exists(moveTo))
                            {
                                File.Delete(moveTo);
                            }
                            DBG.Log(string.Format("Renaming {0} to {1}", moveFrom, moveTo));
                            File.Move(moveFrom, moveTo);
                            AssetBundleCache.UpdatePath(newRecord);
                        }
                        catch (Exception exception)
                        {
                            // If the move fails, the record is invalidated and the old file
                            // removed, so the bundle counts as not downloaded.
                            DBG.Log(string.Format("Exception while renaming a bundle: {0} \nInvalidating {1} because it DNE on disk.", exception, record.Name));
                            AssetBundleCache.Invalidate(record.Name);
                            if (File.Exists(fullLocalPath))
                            {
                                File.Delete(fullLocalPath);
                            }
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// FTUE bundles are never queued here, and neither are bundles the cache reports as downloaded.
    /// The sort uses AssetBundleModel.CompareTo, which orders by level when either side has one and
    /// by content type otherwise.
    /// </summary>
    static List<AssetBundleModel> GetBundlesToDownload(IEnumerable<AssetBundleModel> remoteBundles)
    {
        List<AssetBundleModel> bundlesToDownload = new List<AssetBundleModel>();
        foreach (AssetBundleModel bundle in remoteBundles)
        {
            if (!FTUEAssetBundleCache.IsFTUEAssetBundle(bundle) && !bundle.IsDownloaded)
            {
                bundlesToDownload.Add(bundle);
            }
        }

        // Sort everything to make FTUE more efficient.
        bundlesToDownload.Sort();

        return bundlesToDownload;
    }
}
