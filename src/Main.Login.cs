/*
 * Runs the client's login and start-up sequence, and shows the popups that stop it when something
 * fails. SingleLogin hashes the local config file and sends a login request with the device and
 * build details. SingleLoginCallback reads the server's reply, stores the user id and time
 * baseline, and loads configs. It then starts the localization, asset and player coroutines, with
 * InitPlayer called before LoadPlayer is started. LoadPlayer waits until the asset, localization
 * and home flags are all set, resets the world and builds it in one of three ways: from the server
 * blobs, at a specific age, or from the current world. The fields userId, player, pm, psm and
 * isInLoginKeep, together with GlobalVars flags such as isLoadingPlayer and isInRequiresAppUpdate,
 * carry state between these steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using UnityEngine;

/// <summary>
/// Singleton to carry initialization and help manage connection and communication
/// with server, among others.
/// 
/// Includes inputHandler for registering input listeners.
/// </summary>
public partial class Main : MonoBehaviour
{
    /// <summary>
    /// Sets the asset-bundle failure flag and starts an asynchronous connectivity check that shows
    /// a connection popup if the device is offline. Separately from that check, the switch below
    /// shows a popup for the kind of error. With no connection, both popups can therefore be
    /// requested. Every popup retries through SoftReset. An error value that no case lists gets no
    /// popup here, but it is still flagged, logged and reported.
    /// </summary>
    void OnAssetBundlesFailed(AssetBundleDownloader.Error error, Exception exception)
    {
        GlobalVars.isInAssetBundleFailure = true;

        // This callback runs whenever the connectivity check finishes. It does not depend on which
        // case of the switch below was taken.
        Util.HasInternetConnection((bool hasConnection) => {
            if(!hasConnection) {
                WinMgr.GetInstance().ShowConfirmPopup(
                    miscMessagesMgr.GetWithLoc("error_connection_title"),
                    miscMessagesMgr.GetWithLoc("error_connection_body"),
                    SoftReset,
                    miscMessagesMgr.GetWithLoc("action_try_again")
                );
            }
        });

        // Remote XML and availability errors share the maintenance message. Bundle download and
        // malformed index errors share the download-failed message. Disk, out-of-space and unknown
        // errors each have their own message.
        switch(error) {
            case AssetBundleDownloader.Error.FAILED_TO_DOWNLOAD_REMOTE_XML:
            case AssetBundleDownloader.Error.FAILED_TO_PARSE_REMOTE_XML:
            case AssetBundleDownloader.Error.ASSET_BUNDLES_ARE_UNAVAILABLE:
                WinMgr.GetInstance().ShowConfirmPopup(
                    miscMessagesMgr.GetWithLoc("error_maintenance_title"),
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_maintenance"),
                    SoftReset,
                    miscMessagesMgr.GetWithLoc("action_try_again"));
                break;

            case AssetBundleDownloader.Error.FAILED_TO_DOWNLOAD_ASSET_BUNDLE:
            case AssetBundleDownloader.Error.MALFORMED_INDEX_FILE:
                WinMgr.GetInstance().ShowConfirmPopup(
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_title"),
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_download_failed"),
                    SoftReset,
                    miscMessagesMgr.GetWithLoc("action_try_again"));
                break;

            case AssetBundleDownloader.Error.FAILED_TO_NUKE_ASSET_BUNDLES:
                WinMgr.GetInstance().ShowConfirmPopup(
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_title"),
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_disk_error"),
                    SoftReset,
                    miscMessagesMgr.GetWithLoc("action_try_again"));
                break;

            case AssetBundleDownloader.Error.OUT_OF_DISK_SPACE:
                WinMgr.GetInstance().ShowConfirmPopup(
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_title"),
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_out_of_disk_space"),
                    SoftReset,
                    miscMessagesMgr.GetWithLoc("action_try_again")
                    );
                break;

            case AssetBundleDownloader.Error.UNKNOWN:
                WinMgr.GetInstance().ShowConfirmPopup(
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_title"),
                    miscMessagesMgr.GetWithLoc("error_asset_bundle_unknown_error"),
                    SoftReset,
                    miscMessagesMgr.GetWithLoc("action_try_again"));
                break;
        }

        // The persistence error flag is set after the popup for every error kind. String.Concat
        // writes a null exception as an empty string.
        GlobalVars.inPersistenceError = true;
        DBG.Log(String.Concat(new object[] { "Asset Bundles: ", error, "\n\n", exception }), DBG.LogSeverity.ERROR);
        Analytics.GetEvent<ErrorEvent>().Error(
            "asset_bundles_failed_to_sync",
            "OnAssetBundlesFailed",
            error.ToString()
        );
    }

    /// <summary>
    /// Builds a fresh player only outside the login-and-keep flow. It assigns the current userId as
    /// the player's id, creates new models and gives the status model the starting rating. In the
    /// login-and-keep flow the existing player and models stay, so the current world can be saved
    /// under the new account. This must run before LoadPlayer reaches player.Init and pm.id.
    /// </summary>
    private void InitPlayer()
    {
        if(!isInLoginKeep) {
            player = new Player();
            player.id = new PlayerID();
            player.id.id = userId;

            pm = new PlayerModel();
            psm = new PlayerStatusModel();
            psm.rating = GlobalVars.PLAYER_STARTING_TROPHIES;
            player.SetPlayerStatusModel(psm);
        }
	}

	/// <summary>
	/// Returns true at once on any platform other than Android. On Android the first call creates
	/// the checker and requests a key. After that, the method returns true only once the checker is
	/// waiting on neither input nor the server and reports the device as whitelisted. A failed
	/// check restarts the checker with GetKey(true) and returns false. While the checker is still
	/// waiting, it also returns false, so callers have to ask again later.
	/// </summary>
	private bool AndroidWhiteListCheck() {
        if (Application.platform == RuntimePlatform.Android) {
            if (AndroidWhitelist.checker == null) {
                AndroidWhitelist.InitWhitelistCheck();
                AndroidWhitelist.checker.GetKey();
            }

            if (!AndroidWhitelist.checker.IsWhiteListCheckWaitingOnInput() && !AndroidWhitelist.checker.IsWaitingForServer()) {
               if (!AndroidWhitelist.checker.CheckIfWhitelisted()) {
                   AndroidWhitelist.InitWhitelistCheck();
                   AndroidWhitelist.checker.GetKey(true);
                   return false;
               }
               else {
                   return true;
               }
            }
        }
        else {
            return true;
        }
        return false;
    }

	/// <summary>
	/// Compares the local major version with the one in the branch's buildVersion.txt on the CDN.
	/// On mobile, OnComplete runs unless the download works and the local version is older.
	/// </summary>
	void InitVersioningSystem(Action OnComplete) {
		// Non-mobile platforms skip the check and continue at once. The download call returns a
		// finished Response, so the comparison happens in this same call.
		if(Util.IsMobileDevice()) {
			DBG.Log("Attempting load major version from s3",DBG.LogSeverity.INFO);
            Response r = CALLALIOTransferUtility.Download("configs/" + buildVersion.Branch + "/buildVersion.txt", CALLALIOTransferUtility.Server.CDN);
			if(r.Exception == null) {
				DBG.Log("Loaded major version from s3",DBG.LogSeverity.INFO);
				int s3MajorVersion = 0;
				string mv = r.Body;
				// If the body does not parse, TryParse leaves 0, so a bad body never forces an
				// update unless the local major version is negative. For example, local 3 against
				// a remote "4" shows the update screen and never calls OnComplete. Local 3 against
				// a remote "3" continues start-up.
				int.TryParse(mv,out s3MajorVersion);
				DBG.Log("Local version = " + buildVersion.VersionMajor + " S3 version = " + s3MajorVersion,
				        DBG.LogSeverity.INFO,
				        DBG.Category.System);
				if(buildVersion.VersionMajor < s3MajorVersion) {
					Analytics.GetEvent<ErrorEvent>().Error(
						"client_outdated",
						"InitVersioningSystem",
						buildVersion.VersionMajor.ToString()
					);
					ShowAppUpdateScreen();
				}
				else {
					OnComplete();
				}
			} else {
				// On a download failure, start-up goes on without the version check.
				DBG.Log("Failed to load major version from s3 \n" + r.Exception,DBG.LogSeverity.INFO);
				OnComplete();
			}
		}
		else {
			OnComplete();
		}
	}

	/// <summary>
	/// When the player is not at peaceful home, the update is deferred through m_needToForceUpdate.
	/// PreparePlayerWorld checks that field and shows the update screen on the next world
	/// preparation.
	/// </summary>
	public void SetNeedsUpdate() {
		if (IsAtPeacefulHome()) {
			ShowAppUpdateScreen();
		}
		else {
			m_needToForceUpdate = true;
		}
    }

	public void ShowAppUpdateScreen()
	{
		// Everything is stopped before the dialog appears. The flag set next makes
		// PreparePlayerWorld return early for the rest of the session.
		StopEverything();
		
		GlobalVars.isInRequiresAppUpdate = true;

		DBG.Log("Force app update", DBG.LogSeverity.INFO);

		// Only Android gets its own link. Every other platform falls through to the iOS link.
		if(Application.platform == RuntimePlatform.Android) {

			string downloadLink = miscMessagesMgr.GetWithLoc("url_app_android");
			NativeServices.ShowNativeLinkDialog(
				miscMessagesMgr.GetWithLoc("app_update_title"),
				miscMessagesMgr.GetWithLoc("app_update_body"),
				miscMessagesMgr.GetWithLoc("app_update_action"),
				downloadLink
			);
		}
		else {
            string downloadLink = miscMessagesMgr.GetWithLoc("url_app_ios");
			NativeServices.ShowNativeLinkDialog(
                miscMessagesMgr.GetWithLoc("app_update_title"),
                miscMessagesMgr.GetWithLoc("app_update_body"),
                miscMessagesMgr.GetWithLoc("app_update_action"),
				downloadLink
            );
		}
	}

    public void ShowServerMaintenanceScreen(string message)
    {
        // This guard keeps repeated calls from stacking alerts or adding the event handlers twice.
        // It is cleared again in ServerMaintenanceButtonClicked.
        if (!isMaintenanceViewDisplayed) {
            isMaintenanceViewDisplayed = true;

            // Each text uses built-in English when the localized string is null or empty. The body
            // prefers the passed message, then the localized maintenance body, then the built-in
            // sentence.
            string title = miscMessagesMgr.GetWithLoc("error_maintenance_title");
            if(title == null || title.Length == 0)
            {
                title = "Server Maintenance";
            }
            string body = message; 
            if(body == null || body.Length == 0)
            {
                body = miscMessagesMgr.GetWithLoc("error_maintenance_body");
                if(body == null || body.Length == 0)
                {
                    body = "Server maintenance underway, please try again later.";
                }
            }
            string action = miscMessagesMgr.GetWithLoc("action_try_again");
            if(action == null || action.Length == 0)
            {
                action = "Try Again";
            }
            // The handlers are subscribed just before the alert is shown. Both the button path and
            // the cancel path unsubscribe them, so each alert leaves no handler behind.
            EtceteraAndroidManager.alertButtonClickedEvent += ServerMaintenanceButtonClicked;
            EtceteraAndroidManager.alertCancelledEvent += ServerMaintenanceButtonCancel;
            EtceteraAndroid.showAlert(title, body, action);
        }
    }

    void ServerMaintenanceButtonCancel()
    {
        // A cancel is routed through the button handler with a null label, so both kinds of
        // dismissal reset in the same way.
        ServerMaintenanceButtonClicked(null);
    }

    /// <summary>
    /// Unsubscribes both alert handlers and clears the maintenance guard. It also clears the
    /// soft-reset, world-initialization and player-loading flags before calling SoftReset, so the
    /// restart does not find them still set from the interrupted attempt.
    /// </summary>
    void ServerMaintenanceButtonClicked(string buttonString)
    {
        EtceteraAndroidManager.alertButtonClickedEvent -= ServerMaintenanceButtonClicked;
        EtceteraAndroidManager.alertCancelledEvent -= ServerMaintenanceButtonCancel;
        isMaintenanceViewDisplayed = false;
        GlobalVars.isInSoftReset = false;
        GlobalVars.isInWorldInitialization = false;
        GlobalVars.isLoadingPlayer = false;
        SoftReset();
    }

    public void CloseApplication()
    {
        // Quits only on real mobile devices. Everywhere else the call does nothing.
        if (Util.IsReallyMobileDevice()) {
             Application.Quit();
        }
    }

	/// <summary>
	/// ScalabilityMgr.Init has to run first, because the later queries read what it measured. The
	/// fill-rate and memory adjustments are decided independently. The texture manager is set up
	/// last because its cap depends on the compression and quality values.
	/// </summary>
	void InitScalabilitySystem() {
		ScalabilityMgr.Init(GlobalVars.ApplicationMinSystemMemory,GlobalVars.ApplicationMinGPUMemory);
        if (ScalabilityMgr.IsLowFillRate()) {
            AdjustForLowFillRate();
        }
        if (ScalabilityMgr.IsLowMem()) {
            AdjustForLowMemory();
        }
        InitTextureUnloadManager();
	}

    /// <summary>
    /// Sets the texture memory cap in megabytes from device memory. Total memory is interpolated
    /// between a floor and a ceiling, then the largest asset and a placeholder allowance are
    /// subtracted. A 2048 MB PVRTC device gives a factor of 1 and 900 available. Subtracting 275
    /// leaves 625, and subtracting 70 for placeholders leaves 555. The per-unit size is 20, so the
    /// maximum is 555, passed on as 555·1024·1024 bytes.
    /// </summary>
    private void InitTextureUnloadManager()
    {
        int baseAssetSizeMB = 40;
        // PVRTC counts as 4 bits and every other compression as 8. Sizes below are scaled by
        // bits/8, so PVRTC halves them: 140 MB of placeholders become 70.
        int deviceBits = (ScalabilityMgr.GetDeviceCompression() == ScalabilityMgr.CompressionType.PVRTC ? 4 : 8);
        int unitDeviceSizeMB = (ScalabilityMgr.GetAssetQuality() == AssetQuality.HD ? baseAssetSizeMB * 4 : baseAssetSizeMB * 1) * deviceBits/8;
	
	    int totalModel = SystemInfo.systemMemorySize + SystemInfo.graphicsMemorySize;
        int constantRAMUsedMB = 1024;

	    int capMinMB = 560;
	    int capMaxMB = 2048;
	    int TMCapMinAvailAtModel = 900;

	    // The cast makes the division floating point. The factor is not clamped, so a total of
	    // 3072 MB gives a factor of 2 and a cap of 1240. A total below 1024 gives a negative
	    // factor and a cap under 560.
	    float interpolationFactor = (totalModel - constantRAMUsedMB)/(float)(capMaxMB - constantRAMUsedMB);
	
	    int TMCapAvailable = (int)(capMinMB + (TMCapMinAvailAtModel - capMinMB) * interpolationFactor);
        int maxAssetSizeMB = 275;
	    int placeholderSizeMB = 140;
        int unitPlaceholderSizeMB = placeholderSizeMB * deviceBits / 8;
	
	    int roomForCustomizables = TMCapAvailable - maxAssetSizeMB;
	
	    int TMCapForPlaceholders = roomForCustomizables - unitPlaceholderSizeMB;
	
	    // Math.Max keeps the cap at least one unit of asset size, for example 160 MB for HD at 8
	    // bits, even when the subtractions go negative.
	    int TMCapAmount = Math.Max(TMCapForPlaceholders, unitDeviceSizeMB);
        TextureUnloadManager.getInstance().EnableWithCap(TMCapAmount * 1024 * 1024);

    }

    /// <summary>
    /// Wraps an already running Coroutine in a one-item enumerator and starts that enumerator. The
    /// new coroutine yields the given Coroutine, so it finishes only when that one does. The name
    /// matches the MonoBehaviour method, which is why other code here calls base.StartCoroutine.
    /// </summary>
    public void StartCoroutine(Coroutine coroutine)
    {
        StartCoroutine(new object[] { coroutine }.GetEnumerator());
    }

    /// <summary>
    /// Waits the given number of seconds through WaitForSeconds and then calls OnComplete once.
    /// </summary>
    IEnumerator _WaitSeconds(float time, Action OnComplete)
    {
        yield return new WaitForSeconds(time);
        OnComplete();
    }

    public HashSet<EntityController> GetObjectsInSimulation()
    {
        // Returns the live set itself, so any change a caller makes also changes what is in
        // simulation.
        return m_entitiesInSimulation;
    }

    public GameInputArbitrator inputHandler
    {
        get
        {
            return m_inputArbitrator;
        }
    }

    /// <summary>
    /// Sets up a login that keeps the current world: isInLoginKeep stops InitPlayer from replacing
    /// the player and sends LoadPlayer to PreparePlayerWithExistingWorld. A userId of -1 means a
    /// login by device id, and it loads the "default" local profile.
    /// </summary>
    public void LoginAndKeepWorld() {
        isInLoginKeep = true;
        IOUtil.CreateOrLoadLocalProfile("default");
        userId = -1;
        loadDevStartingMap = false;
        ForceReload();
    }

    /// <summary>
    /// Moves the world already in memory onto the newly logged-in player id. The delete is sent
    /// with an empty callback, and InsertNewPlayerState is started right after it rather than from
    /// that callback.
    /// </summary>
    void PreparePlayerWithExistingWorld() {
        GlobalVars.isLoadingPlayer = false;

        // First, reset the player id in the database. Then save the world.
        m_server.DeleteAllPlayerObjects(player.id, () => {});

        InsertNewPlayerState(() => {
            // Persistence is forced on for this one save and then set back to its previous value.
            // isInLoginKeep stays set until the world has been saved.
            bool preEnabled = RailsMgr.Instance.persistenceEnabledThisStep;
            RailsMgr.Instance.persistenceEnabledThisStep = true;
            SaveWorld();
            RailsMgr.Instance.persistenceEnabledThisStep = preEnabled;
            isInLoginKeep = false;
        });
    }

    void SendLoginStats() {
        Analytics.GetEvent<LoginEvent>().Login();
    }

    void SendNewPlayerStats() {
        // The starting gem total is reported both as the amount earned and as the resulting
        // balance.
        int gemQuantity = pm.GetTotalStat(TagEnum.GEMS);

        Analytics.Platform.EarnEvent(
            "init",
            "resource",
            string.Empty,
            TagEnum.GEMS,
            gemQuantity,
            gemQuantity,
            0, // gems used
            0, // cash used
            string.Empty, // item used
            0, // item used quantity
            0, // item used cost
            1, // starterPlayerState
            gemQuantity,
            0 // chartboostCount
        );
        
        Analytics.Platform.UserEvent(TagEnum.change_language);
    }


    /// <summary>
    /// Stores the id and starts ad tracking for it. A login that did not come from the terminal
    /// sends the uid-assigned event and soft-resets. Otherwise it forces a reload.
    /// </summary>
    public void LoginByID(int id, bool notFromTerminal)
    {
        userId = id;
        AdMgr.InitPlayer(userId);
        loadDevStartingMap = false;

        if (notFromTerminal) {
            Analytics.Platform.UidAssignedEvent();
            SoftReset();
        }
        else {
            ForceReload();
        }
    }

    /// <summary>
    /// Coroutine that waits until start-up is ready and then loads the player from the login data.
    /// It reads the blobs dictionary out of data, which can stay null if the key is missing or
    /// holds another type.
    /// </summary>
    private IEnumerator LoadPlayer(int id, bool newUser, Dictionary<string, object> data)
    {
        Dictionary<string, object> blobs = null;
        object blobsObj;
        if (data.TryGetValue("blobs", out blobsObj))
        {
            blobs = blobsObj as Dictionary<string, object>;
        }

        // When bundles are not preloaded, this block decides between a forced sync and marking
        // assets done. A saved STAT_FTUE_INITIAL_FINISHED above 0 counts as past the tutorial. In
        // that case an out-of-sync bundle cache sets ForceSyncBundles and leaves
        // initAssetsComplete unset. Otherwise initAssetsComplete is set here.
        if(!GlobalVars.Install_ShouldPreloadBundles) {
            bool pastFtue = false;
            if(blobs != null) {
                Dictionary<string, object> modelBlob = GetBatchedBlobObject(blobs, Player.PlayerBlobType.Model) as Dictionary<string, object>;
                Dictionary<string, object> statsObj = modelBlob["stats"] as Dictionary<string, object>;
                if(statsObj != null && statsObj.ContainsKey("STAT_FTUE_INITIAL_FINISHED")) {
                    int val = (int) statsObj["STAT_FTUE_INITIAL_FINISHED"];
                    pastFtue = (val > 0);
                }
            }
        
            // yield return 0 resumes on the next frame, so the mapping flag is checked once per
            // frame.
            while (!AssetBundleDownloader.IsMappingReady) {
                yield return 0;
            }

            if(pastFtue && AssetBundleCache.OutOfSync) {
                ForceSyncBundles = true;
            }
            else {
                initAssetsComplete = true;
            }
        }

        // The coroutine polls every frame until all three flags are set, whether by this method or
        // by other start-up code.
        while (!initAssetsComplete || !stuffNeedsHomeReady || !initLocComplete) {
            yield return 0;
        }

        // The guard runs before ResetEverything, so a second call reaching this point returns
        // without resetting the world.
        if (GlobalVars.isLoadingPlayer || GlobalVars.isInWorldInitialization) {
            yield break;
        }
        // The world is reset before player.Init, so the new player's data lands in an emptied
        // world. isLoadingPlayer is set right after the reset.
        ResetEverything();
        GlobalVars.isLoadingPlayer = true;
        player.Init(id, data);
        initPlayerComplete = true;
        m_isPlayerLoaded = true;

        pm.id = player.id;

        // The player's id name is saved under "starting_map" in the local profile.
        IOUtil.WriteValueToLocalProfile("starting_map", player.id.name);

        // Login-and-keep moves the current world. Otherwise a set m_specificNation builds the
        // player at a specific age, and without one the world is built from the blobs.
        // m_specificNation is cleared afterwards, so the next load takes the normal path again.
        if (!isInLoginKeep) {
            if (m_specificNation == null) {
                PreparePlayerWorld(blobs, newUser);
            }
            else {
                PreparePlayerAtSpecificAge(m_specificAge, m_specificNation);
            }
        }
        else {
            PreparePlayerWithExistingWorld();
        }

        pm.SaveTreatyTimes();
        m_specificNation = null;

        // The sync runs inside its own loading-bar step, which is finished even when the sync is
        // skipped.
        WinMgr.GetInstance().StartLoadingBarStep("player_sync", 3);
        // While under attack, don't sync the player right now.
        if (!GlobalVars.isUnderAttack) {
            player.PlayerSyncCallback(data);
        }
        WinMgr.GetInstance().FinishLoadingBarStep("player_sync");

        yield return 0;
    }
    
    /// <summary>
    /// Produces the config hash and seed sent with SingleLogin. The seed starts as the current UTC
    /// ticks. With no local config file, the seed is 0 and the hash is empty. Non-ship builds that
    /// are not on mobile, or that have XML download disabled and are not automated, use a fixed
    /// seed and an empty hash. Every other case runs MD5 over the UTF-8 text of seed, file contents
    /// and seed.
    /// </summary>
    private void GenerateLocalFileHash(out string hash, out long seed) {
		seed = DateTime.UtcNow.Ticks;
		
        string xmlPath = IOUtil.GetLocalFilePath(SAVE_CONFIG_NAME,"Configs");
        if (!File.Exists(xmlPath)) {
            seed = 0;
            hash = string.Empty;
            return;
        }
        if (!GlobalVars.isShipBuild) {
            if (!Util.IsMobileDevice() || (disableXMLConfigDownload && !GlobalVars.isAutomatedBuild)) {
                seed = 12345;
                hash = string.Empty;
                return;
            }
        }
		// Combine file with seed and hash
		StringBuilder sb = new StringBuilder();
		sb.Append(seed.ToString());
		sb.Append(IOUtil.ReadTextFile(xmlPath));
		sb.Append(seed.ToString());
		
        // Convert the input string to a byte array and compute the hash.
        byte[] data = UTF8Encoding.UTF8.GetBytes(sb.ToString());
        byte[] _hash = m_md5.ComputeHash(data);
        
        // Create a new Stringbuilder to collect the bytes and create a string.
        StringBuilder sBuilder = new StringBuilder();
        
        // Loop through each byte of the hashed data 
        // and append each one as a decimal string.
        foreach (byte b in _hash) {
            // Each byte is written in decimal without padding, so the hash length varies. For
            // example, bytes 7 and 200 give "7200".
            sBuilder.Append(b.ToString());
        }
		hash = sBuilder.ToString();
    }

    void SingleLogin()
    {
        // The optional memory check runs first. The bundle downloader is initialized before the
        // request, and LoadPlayer later waits for its mapping.
        if (GlobalVars.allowSingleLoginMemoryCorrection) {
            MemoryCorrectionCheck();
        }
        AssetBundleDownloader.Initialize();

        int minorVersion = dataVersion.VersionMinor;
        // Without a local config file, the minor version sent is replaced with 1.
        if (!File.Exists(IOUtil.GetLocalFilePath(SAVE_CONFIG_NAME,"Configs"))) {
            minorVersion = 1;
        }

        // This loading-bar step is finished in SingleLoginCallback.
        WinMgr.GetInstance().StartLoadingBarStep("login", 1);
        
		string hash;
		long seed;
		GenerateLocalFileHash(out hash, out seed);

        //the id is -1 for just connecting via a udid
        if(userId == -1 && GlobalVars.isShipBuild)
        {
            // Ship builds logging in by device id build the id from a prefix and the device's
            // unique identifier. The prefix depends on whether the device model contains the
            // checked substring.
            m_uniqueDeviceId = (SystemInfo.deviceModel.Contains("Amazon") ? "KIN" : "AND") + SystemInfo.deviceUniqueIdentifier;
        }

        // The reply goes to SingleLoginCallback with an HTTP-style status and the decoded data.
        GetServer().SingleLogin(userId,
                                m_uniqueDeviceId,
                                buildVersion.VersionMajor,
                                minorVersion,
                                hash,
                                seed,
                                S3_BUCKET,
                                buildVersion.AssetBundlesBranch.ToString(),
                                Application.platform.ToBuildTargetString(),
                                ScalabilityMgr.GetDeviceCompression().ToString(),
                                ScalabilityMgr.GetAssetQuality().ToString(),
                                AssetBundleDownloader.CURRENT_VERSION,
                                LocMgr.instance.Language,
                                LocMgr.instance.GetLocVersion(),
                                Analytics.Platform.GetAPIKey(),
                                SingleLoginCallback);
    }

    /// <summary>
    /// Status 200 continues the login, 310 forces an app update and 406 reports that another device
    /// is logged in. Any other status only finishes the loading-bar step.
    /// </summary>
    void SingleLoginCallback(int status, Dictionary<string, object> data)
    {
        WinMgr.GetInstance().FinishLoadingBarStep("login");

		if(status == 200) {
			DBG.Log("SINGLE LOGIN OK");
            bool isReset = false;

            object uidObj;
            if (data != null && data.TryGetValue("userId", out uidObj))
            {
                // The server's userId replaces the local one. Ad tracking is started again only
                // when the reply says the account was recovered.
                userId = (int) uidObj;

                // Initialize ad tracking when the account has been recovered.
                if (data.ContainsKey("recovered_from_device_id")) {
                    AdMgr.InitPlayer(userId);
                }
            }

            bool newUser = false;
            object newUserObj;
            if (data != null && data.TryGetValue("new_user", out newUserObj)) {
                newUser = (bool)newUserObj;
            }

            // When the reply has a minor version, it is stored and the configs load from the
            // reply. isReset becomes true only if a restart is also in progress, and it is passed
            // on to InitLocalization.
            object minorVersionObj;
            if (data != null && data.TryGetValue("minor_version", out minorVersionObj)) {
                DBG.Log("HAVE XML CONFIG");
                dataVersion.VersionMinor = (int) minorVersionObj;
                InitConfigs(true, data);
                if (m_isRestarting) {
                    isReset = true;
                }
            }
            else {
                InitConfigs(false, data);
            }

            object assetHashObj;
            if (data != null && data.TryGetValue("asset_hash", out assetHashObj)) {
                AssetBundleDownloader.SetTargetIndexHash((string)assetHashObj);

                // The index file downloads before this method goes on. A failure is only logged
                // and does not stop the login.
                Exception exception = AssetBundleDownloader.DownloadIndexFile(CALLALIOTransferUtility.Server.CDN);
                if (exception != null) {
                    DBG.Log(exception.ToString(), DBG.LogSeverity.ERROR);
                }
            }

            object locObj;
            string filename = null;
            if (data != null && data.TryGetValue("loc_filename", out locObj)) {
                filename = (string)locObj;
            }

            object timeObj;
            // The server time and local time are saved as a pair, so later times can be measured
            // from login. firstConnectedLoginTime is reset when it was never set or when the gap
            // since the last sync is over AFK_TIME_MILLIS. A missing gap counts as a first login.
            // With no server time at all, the local clock is used.
            if(data != null && data.TryGetValue("time", out timeObj)) {
                serverTimeAtLogin = (long) timeObj;
                localTimeAtLogin = GetLocalTimeMiliseconds();
                timeCheatingDetected = false;

                object firstEverLogin;
                if(data.TryGetValue("timeSinceLastSyncMillis", out firstEverLogin)) {
                    // The value is parsed from its string form, so the numeric type the reader
                    // produced does not matter.
                    long value = long.Parse(firstEverLogin.ToString());                    
                                        
                    if(GlobalVars.firstConnectedLoginTime == 0 || value > GlobalVars.AFK_TIME_MILLIS) {
                        // the player has previously logged in but their last login was a long time ago
                        GlobalVars.firstConnectedLoginTime = serverTimeAtLogin;
                    }
                }
                else {
                    // first time ever login ever
                    GlobalVars.firstConnectedLoginTime = serverTimeAtLogin;
                }

            }
            else {
                GlobalVars.firstConnectedLoginTime = (long)GetLocalTimeMiliseconds();
            }

            InitLeagueRankings();

            // InitPlayer runs between the coroutines so the player exists before LoadPlayer is
            // started. Unity runs a new coroutine up to its first yield at once. LoadPlayer is
            // started only when data is not null.
            var coroutineMgr = initCoroutines;
            coroutineMgr.StartCoroutine(InitLocalization(filename, isReset));
            InitPlayer();
            coroutineMgr.StartCoroutine(InitAssets());
            if (data != null) {
                coroutineMgr.StartCoroutine(LoadPlayer(userId, newUser, data));
            }
            m_isRestarting = false;
            GlobalVars.isResetting = false;

		} else if (status == 310) {
			Analytics.GetEvent<ErrorEvent>().Error(
				"client_outdated",
				"SingleLoginCallback",
				buildVersion.VersionMajor.ToString()
			);
			// The client-outdated event is reported before the update screen stops everything.
			ShowAppUpdateScreen();
		} else if(status == 406) {	//Another device logged into this account
			// Retrying goes through SoftReset. The persistence error flag is set as well, and a
			// forced log records the event.
			WinMgr.GetInstance().ShowConfirmPopup(	miscMessagesMgr.GetWithLoc("error_two_devices_title"),
													miscMessagesMgr.GetWithLoc("error_two_devices_body"),
													SoftReset,
													miscMessagesMgr.GetWithLoc("action_try_again"));
			GlobalVars.inPersistenceError = true;
			Util.ForceSplunkLog("Another device logged into this account");
		}
    }

    void InitLeagueRankings(){
        
        // The request is asynchronous and does not block login. Null ranking data leaves
        // gameConfig unchanged.
        GetInstance().GetServer().GetLeagueRankingData((Dictionary<string, object> rankingData) => {
            if(rankingData != null)
            {
                GameConfig.PopulateLeagueRatings(gameConfig, rankingData);
            }
        });
    }

    /// <summary>
    /// Patches the experiment XML from the server into the source document and reports each
    /// variant. It runs only when experiments are enabled and the reply holds a non-empty
    /// serialized list. Any exception from bad JSON, a missing key or bad XML is logged as a
    /// warning. That ends the loop, so experiments already applied stay patched and later ones are
    /// skipped.
    /// </summary>
    private void ApplyExperiments(Dictionary<string, object> retdata, XmlDocument source)
    {
        try {
            if (retdata == null) {
                return;
            }
            if (EnableExperiments && retdata.ContainsKey("experiments")) {
                string serializedExperiments = retdata["experiments"] as string;
                if (serializedExperiments != null && serializedExperiments != string.Empty) {
                    Dictionary<string, object>[] experiments = JsonFx.Json.JsonReader.Deserialize<Dictionary<string, object>[]>(serializedExperiments);

                    foreach (Dictionary<string, object> exp in experiments) {
                        string experimentData = exp["experiment_data"] as string;
                        int experimentId = (int)exp["experiment_id"];
                        int experimentVariant = (int)exp["experiment_variant"];

                        XmlDocument expXml = new XmlDocument();
                        expXml.LoadXml(experimentData);
                        ABPatcher.Apply(expXml, source);

                        Analytics.GetEvent<ExperimentEvent>().Variant(experimentId, experimentVariant);
                    }
                }
            }
        } catch (Exception e) {
            DBG.Log(e.Message, DBG.LogSeverity.WARN);
        }

    }

    void StartAndroidBetaCheck(Action onComplete) {
        // base.StartCoroutine calls MonoBehaviour's method, not the Coroutine overload defined
        // above.
        base.StartCoroutine(AndroidBetaCheck(onComplete));
    }

    IEnumerator AndroidBetaCheck(Action onComplete) {
        DBG.Log("Android Beta Check Starting");
        // onComplete runs before the first yield, so it is called during StartAndroidBetaCheck
        // itself.
        onComplete();
        yield return 0;
    }

    /// <summary>
    /// Saves the home objects as JSON strings, each tagged with its owner's id. It runs only at
    /// peaceful home and replaces the previous cache.
    /// </summary>
    public void CacheHomeObjects() {
        if(!IsAtPeacefulHome()) {
            return;
        }
        List<string> dictionaries = new List<string>();
        ICollection<EntityController> savableObjects = GetPersistentObjectsFromList(m_entitiesInSimulation);
        foreach (EntityController ec in savableObjects) {
            Dictionary<string, object> entitySerializedDictionary = Util.GameObjectToDictionary(ec);
            entitySerializedDictionary["ownerPlayerId"] = ec.GetOwnerPlayerId().id;
            dictionaries.Add(JsonFx.Json.JsonWriter.Serialize(entitySerializedDictionary));
        }
        homeObjectCache = dictionaries;
    }

    /// <summary>
    /// Rebuilds entities from the cache and hands them to onComplete. If any entry belongs to
    /// another player, the whole list is dropped. An empty or missing cache, or a dropped list,
    /// loads from the server instead. For example, with three entries and a foreign second one, the
    /// server load runs.
    /// </summary>
    public void RestoreHomeObjects(Action<List<EntityController>> onComplete) {
        List<EntityController> entities = new List<EntityController>();
        if(homeObjectCache != null) {
            foreach(string json in homeObjectCache) {
                Dictionary<string, object> dict = JsonFx.Json.JsonReader.Deserialize(json) as Dictionary<string, object>;
                int ownerId = (int) dict["ownerPlayerId"];
                if(ownerId != pm.id.id) {
                    DBG.Log("Found foreign object in the home object cache!", DBG.LogSeverity.ERROR);
                    entities.Clear();
                    break;
                }
                EntityController ec = GameObjectFactory.CreateEntityByConfig(Tag.GetTagFromString((string)dict["entityId"]), pm, dict);
                entities.Add(ec);
            }
        }

        if(entities.Count > 0) {
            onComplete(entities);
        }
        else {
            DBG.Log("The home object cache was invalid! Loading from server instead.", DBG.LogSeverity.WARN);
            m_server.GetPlayerGameObjectsFromPersistence(pm.id, pm, onComplete);
        }
    }

    /// <summary>
    /// data here is the blobs dictionary. A pending forced update or an update screen already shown
    /// stops world preparation first.
    /// </summary>
    void PreparePlayerWorld(Dictionary<string, object> data, bool newUser)
    {
        if (m_needToForceUpdate) {
			ShowAppUpdateScreen();
			return;
		}
        if (GlobalVars.isInRequiresAppUpdate) return;
        DBG.Log("Preparing Player World");
        
        object modelBlob = GetBatchedBlobObject(data, Player.PlayerBlobType.Model);
        
        // A missing model blob is normal for a new user, who goes to PrepareNewPlayer. For an
        // existing user it stops start-up behind a retry popup.
        if (modelBlob == null) {
            if(newUser)
            {
                PrepareNewPlayer();
            }
            else
            {
                DBG.Log("Did not get game data from server for existing user!", DBG.LogSeverity.ERROR, DBG.Category.Server);

                WinMgr.GetInstance().ShowConfirmPopup(  miscMessagesMgr.GetWithLoc("popup_could_not_load_game_data_title"), 
                                                        miscMessagesMgr.GetWithLoc("popup_could_not_load_game_data_body"), 
                                                        SoftReset, 
                                                        miscMessagesMgr.GetWithLoc("action_try_again"));
                StopEverything();
                return;
            }
        }
        else {
            WinMgr.GetInstance().StartLoadingBarStep("existing_player", 5f);
            pm.LoadData(modelBlob);

            object psmData = GetBatchedBlobObject(data, Player.PlayerBlobType.PlayerStatusModel);
            PlayerStatusModel psm = new PlayerStatusModel();
            psm.playerId = player.id;
            Dictionary<string, object> psmDict = psmData as Dictionary<string, object>;
            psm.FromSerializable(psmDict);
            // The new status model replaces the one InitPlayer created, so later code uses the
            // server's values.
            this.psm = psm;

            //Now that the player model is initialized, set it to the player
            player.SetPlayerStatusModel(psm);

            // Unless forceLogin is set, a player under attack may not enter the world. If the
            // attack started t ago and t ≤ W, where W is the chosen wait time, a popup counts down
            // W − t. Past that window, a popup without a timer is shown. Either way everything
            // stops, the start-up flags are cleared for the retry and the world is not built.
            if (!forceLogin && GlobalVars.isUnderAttack)
            {
                double timeSinceAttack = (getUnwarpedTime() - psm.currentAttackerTime);
                double waitTimeToUse = psm.isActuallyUnderAttack ? ATTACK_WAIT_TIME : SHORT_ATTACK_WAIT_TIME;
                if (timeSinceAttack <= waitTimeToUse)
                {
                    GlobalVars.isWaitingForAttackToComplete = true;
                    string title = psm.isActuallyUnderAttack ? "popup_battle_under_attack_title" : "popup_battle_maybe_under_attack_title" ;
                    string body = psm.isActuallyUnderAttack ? "popup_battle_under_attack" : "popup_battle_maybe_under_attack_timer";
                    WinMgr.GetInstance().ShowConfirmPopupWithUpdate(
                        miscMessagesMgr.GetWithLoc(title),
                        (PopupWinController controller) => {
                            // The remaining wait is worked out again on each update. The popup
                            // closes itself through DoAndHide once it reaches zero.
                            double waitTime = waitTimeToUse - (getUnwarpedTime() - psm.currentAttackerTime);
                            if (waitTime > 0) {
                                controller.bodyLabel.text = string.Format(miscMessagesMgr.GetWithLoc(body),
                                    UIMarkup.GetTimeString(waitTime));
                            }
                            else {
                                controller.DoAndHide();
                            }
                        },
                       SoftReset, 
                       miscMessagesMgr.GetWithLoc("action_try_again"));

                    StopEverything();
                    GlobalVars.isInSoftReset = false;
                    GlobalVars.isInWorldInitialization = false;
                    GlobalVars.isLoadingPlayer = false;
                }
                else 
                {
                    WinMgr.GetInstance().ShowConfirmPopup(  miscMessagesMgr.GetWithLoc("popup_battle_maybe_under_attack_title"),
                                                            miscMessagesMgr.GetWithLoc("popup_battle_maybe_under_attack"),
                                                            SoftReset,
                                                            miscMessagesMgr.GetWithLoc("action_try_again"));

                    StopEverything();
                    GlobalVars.isInSoftReset = false;
                    GlobalVars.isInWorldInitialization = false;
                    GlobalVars.isLoadingPlayer = false;
                }
                return;
            }

            // The heartbeat starts only after the attack check has let the login through.
            player.StartPlayerStatusModelHeartbeat(psm);
           
            FTUEOnGoHome();
            AchievementMgr.instance.LoadObject(GetBatchedBlobObject(data, Player.PlayerBlobType.Achievement));
            QuestMgr.instance.LoadData(GetBatchedBlobObject(data, Player.PlayerBlobType.Quest));
            campaignMgr.LoadObject(GetBatchedBlobObject(data, Player.PlayerBlobType.Campaign));
            SpellMgr.instance.LoadObject(GetBatchedBlobObject(data, Player.PlayerBlobType.Spell));

            Dictionary<string, object> objBlob = GetBatchedBlobObject(data, "objects") as Dictionary<string, object>;
            List<EntityController> entities = new List<EntityController>();
            // Each object entry may already be a dictionary or may be a JSON string that needs
            // parsing. A tag that resolves to 0 is skipped with a warning instead of creating an
            // entity.
            foreach (var kv in objBlob) {
                Dictionary<string, object> dict = null;
                if (kv.Value is Dictionary<string, object>)
                {
                    dict = kv.Value as Dictionary<string, object>;
                }
                else
                {
                    dict = JsonFx.Json.JsonReader.Deserialize(kv.Value as string) as Dictionary<string, object>;
                }
                TagEnum entityId = Tag.GetTagFromString((string)dict["entityId"]);
                if (entityId != 0) {
                    EntityController ec = GameObjectFactory.CreateEntityByConfig(entityId, pm, dict);
                    entities.Add(ec);
                }
                else {
                    DBG.Log("Null object in blob detected", DBG.LogSeverity.WARN);
                }
            }

            if (entities.Count == 0) {
                DBG.Log("Player has 0 world objects", DBG.LogSeverity.WARN);
            }

            // Notifications, rails, login stats, UI setup, social connection and the map-edit
            // resume check all run in the completion callback.
            InitializeNewWorld(pm, entities, () => {
                LocalNotificationCenter.Instance.InvalidateLocalNotifications();
                RailsMgr.Instance.LoadObject();

                WinMgr.GetInstance().FinishLoadingBarStep("existing_player");

                SendLoginStats();
                WinMgr.GetInstance().PrepareUIForInitialLogin();

                SocialNetworkMgr.instance.SoftConnect();

                // Notifications are registered only after the initial tutorial. Remote
                // registration happens once, and the push_notif profile value records that it was
                // done.
                if(pm.GetTotalStat(TagEnum.STAT_FTUE_INITIAL_FINISHED) > 0) {
                    NativeServices.RegisterLocalNotifications();

                    if(IOUtil.ReadIntValueFromLocalProfile("push_notif", 0) == 0) {
                        NativeServices.RegisterRemoteNotifications();
                        IOUtil.WriteIntValueToLocalProfile("push_notif", 1);
                    }
                }

                DoMapEditResumeCheck();
            });

            // The batch is flushed right after InitializeNewWorld is started, outside its
            // callback.
            m_server.FlushBatch();
        }
    }

    /// <summary>
    /// The player may or may not have a starter house; if one was purchased but is missing, add it to the map
    /// </summary>
    public void EnsureStarterHouse()
    {
        // The starter house is created only when the purchase stat is exactly 1 and no starter
        // house exists on the map.
        if (pm.GetTotalStat(TagEnum.STAT_STARTER_PACK_PURCHASED) == 1)
        {
            List<EntityController> houses = tagQuery.Get(TagEnum.starter_house);
            if (houses.Count == 0)
            {
                EntityController houseEC = GameObjectFactory.CreateEntityByConfig(TagEnum.starter_house, pm);

                Vector3 pos;
                // The house is placed at a free spot found near the camera's isometric position.
                Util.FindCanPlaceSpot(houseEC, out pos, Util.GetCameraIsoPosition());
                houseEC.ForcePosition(pos);
                GetInstance().InsertEntity(houseEC);

                // After the purchase completes, a message names the building and the world is
                // saved, so the added house is persisted.
                houseEC.OnCompletePurchase(false, 0, true);

                GlobalMessage.Add(String.Format(GetInstance().miscMessagesMgr.GetWithLoc("purchasedresource_building"), houseEC.GetDisplayName()));
                SaveWorld();
            }
        }
    }
}
