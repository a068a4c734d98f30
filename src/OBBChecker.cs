/*
 * Checks at startup whether the Android main expansion (OBB) file is present and, if it is
 * missing, downloads it, writes it into the expansion directory and asks a native Android plugin
 * to restart the activity. Awake either loads the "main" scene or starts the DoDownloadOBB
 * coroutine. The coroutine and Update share only the mOBBDownload request and the flags mRestart,
 * mOBBLoaded and mTryDownloadAgain. Each frame, Update checks those flags in a fixed order:
 * launch, restart, retry, then progress display. After a failure, WaitAndRestartDownload pauses
 * three seconds and then runs DoDownloadOBB again.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class OBBChecker : MonoBehaviour 
{	
	private const string TELRILIO_DEV_OBB_SERVER     = "https://obb-dev.example/";
    private const string CALLALIO_QA_OBB_SERVER        = "https://obb-cdn.example/obb/QA/";
    private const string CALLALIO_LIVE_OBB_SERVER      = "https://obb-cdn.example/obb/Live/";
    private const string TELRILIO_OBB_SERVER       = "https://obb-cdn.example/obb/Internal/";
	
	
	/// <summary>
	/// When false, the expansion check is skipped and the main scene loads straight away.
	/// </summary>
	[SerializeField] private bool IS_OBB = true;
	[SerializeField] UISlider progressBar;
	[SerializeField] UILabel progressLabel;
	private bool mOBBLoaded = false;
	private bool 	mRestart = false;
	/// <summary>
	/// The download in flight: DoDownloadOBB creates and clears it, and Update reads its progress.
	/// Null means nothing is downloading.
	/// </summary>
	WWW mOBBDownload = null;
	bool mTryDownloadAgain = false;
	private bool mHaveLaunchedMainScene = false;
	/// <summary>
	/// Stays at default(DateTime) until a restart is requested, so the 7-second gate in Update lets
	/// the first frames through.
	/// </summary>
	System.DateTime mActivityRestartTime;
	
	private void Awake() 
	{
		Screen.sleepTimeout = SleepTimeout.NeverSleep;
		if (IS_OBB)
		{
			// A non-empty path means the main OBB is already in the expansion directory, so no
			// download is needed.
			string expPath = GooglePlayDownloader.GetMainOBBPath(GooglePlayDownloader.GetExpansionFilePath());
			if (!string.IsNullOrEmpty(expPath))
			{
				LaunchMainScene(true);
			}
			else
			{
				StartCoroutine(DoDownloadOBB());
			}
		}
		else
		{
			LaunchMainScene(true);
		}
	}
	
	/// <summary>
	/// Returns a fixed message for the keys "error", "unpacking", "downloaded", "downloading" and
	/// "invalid" in six languages, with English for any other system language. An unknown key
	/// leaves the switch and returns an empty string. The "downloading" text is a format string for
	/// one integer, padded by {0:D2}, so 7 is shown as 07.
	/// </summary>
	public string GetLocalizedString(String text)
	{
		switch( Application.systemLanguage )
		{
		case SystemLanguage.French:
			{
				switch (text)			
				{
				case "error": return "Erreur lors du téléchargement des données de jeu. Veuillez réessayer ultérieurement.";
				case "unpacking": return "Décompression du contenu, veuillez patienter...";
				case "downloaded": return "Contenu téléchargé\u00A0! Redémarrage de l'application...";
				case "downloading": return "Téléchargement de contenu supplémentaire - {0:D2}\u00A0% effectués";
				case "invalid": return "Contenu non valide, nouvelle tentative...";
				}
			}
			break;
		case SystemLanguage.German:
			{
				switch (text)			
				{
				case "error": return "Spieldaten konnten nicht geladen werden. Bitte versuche es später erneut.";
				case "unpacking": return "Inhalte werden entpackt, bitte warten ...";
				case "downloaded": return "Inhalte heruntergeladen! App wird neu gestartet ...";
				case "downloading": return "Lade zusätzliche Inhalte herunter - {0:D2} % abgeschlossen";
				case "invalid": return "Inhalte ungültig, versuche es erneut ...";
				}
			}
			break;
		case SystemLanguage.Korean:
			{
				switch (text)			
				{
				case "error": return "게임 데이터 다운로드 중 오류가 발생했습니다. 잠시 후 다시 시도해주세요.";
				case "unpacking": return "압축을 푸는 중. 잠깐만 기다리세요...";
				case "downloaded": return "다운로드 완료했어요! 앱 다시 시작 중...";
				case "downloading": return "추가 콘텐츠를 다운로드 중 - {0:D2}% 완료";
				case "invalid": return "콘텐츠 팩이 잘못 되었습니다. 다시 시도 중...";
				}
			}
			break;
		case SystemLanguage.Portuguese:
			{
				switch (text)			
				{
				case "error": return "Error ao baixar os dados do jogo. Tente novamente mais tarde.";
				case "unpacking": return "Descompactando o conteúdo, aguarde um momento...";
				case "downloaded": return "Conteúdo baixado! Reiniciando o app...";
				case "downloading": return "Baixando conteúdo adicional - {0:D2}% concluído";
				case "invalid": return "Pacote de conteúdo inválido. Tentando novamente...";
				}
			}
			break;
		case SystemLanguage.Russian:
			{
				switch (text)			
				{
				case "error": return "Ошибка загрузки данных игры. Попробуйте повторить позднее.";
				case "unpacking": return "Распаковка контента, подождите...";
				case "downloaded": return "Контент загружен! Перезапуск приложения...";
				case "downloading": return "Загрузка дополнительного контента – завершено {0:D2}%";
				case "invalid": return "Неправильный пакет контента, повторная попытка...";
				}
			}
			break;
		case SystemLanguage.Spanish:
			{
				switch (text)			
				{
				case "error": return "Error al descargar datos del juego. Inténtalo de nuevo más tarde.";
				case "unpacking": return "Preparando el contenido, un momento...";
				case "downloaded": return "¡Contenido descargado! Reiniciando la app...";
				case "downloading": return "Descargando contenidos adicionales - {0:D2}%";
				case "invalid": return "El paquete de contenidos no es válido. Reintentando...";
				}
			}
			break;
		default:
			{
				switch (text)
				{
				case "error": return "Error downloading the game data. Please try again later."; 
				case "unpacking": return "Unpacking content, one moment please...";
				case "downloaded": return "Content downloaded! Restarting app...";
				case "downloading": return "Downloading additional content - {0:D2}% complete";
				case "invalid": return "Content pack invalid, retrying...";
				}
			}
			break;
		}
		
		return String.Empty;		
	}
	
	IEnumerator DoDownloadOBB()
	{
		int obb_version = 0;
		string obb_package = null;
		
		// The version code and package name are read from the running activity, and both go into
		// the OBB file name, so that name follows the installed package.
		using (AndroidJavaClass unity_player = new AndroidJavaClass("com.unity3d.player.UnityPlayer"))
		{		
			AndroidJavaObject current_activity = unity_player.GetStatic<AndroidJavaObject>("currentActivity");
		
			obb_package = current_activity.Call<String>("getPackageName");
			
			AndroidJavaObject package_manager = current_activity.Call<AndroidJavaObject>("getPackageManager");
			AndroidJavaObject package_info = package_manager.Call<AndroidJavaObject>("getPackageInfo", obb_package, 0);
			obb_version = package_info.Get<int>("versionCode");
		}
		
		string expansionPath = GooglePlayDownloader.GetExpansionFilePath();
		if(!Directory.Exists(expansionPath))
		{
			Directory.CreateDirectory(expansionPath);
		}
		
		string host = string.Empty;
		host = CALLALIO_LIVE_OBB_SERVER;
		
		string obbFile = string.Empty;

        // The remote name adds the lowercased compression type. For example, version 12, package
        // a.b and type X give "main.12.a.b.x.obb". The local file at 191 leaves the suffix out.
        String obb_compression_postfix = ((ScalabilityMgr.CompressionType)ScalabilityMgr.GetCompressionType()).ToString().ToLower();
        obbFile = "main." + obb_version + "." + obb_package + "." + obb_compression_postfix + ".obb";

		Debug.Log("Downloading OBB: " + host + obbFile);
		
		// A request that already exists is reused instead of starting a second one.
		if (mOBBDownload == null)
		{
			mOBBDownload = new WWW(host + obbFile);
		}
    	
    	// Yielding a WWW suspends the coroutine until the request has finished.
    	yield return mOBBDownload;

		// A failure only sets mTryDownloadAgain. Update then picks up the flag and schedules the
		// retry.
		if (!String.IsNullOrEmpty(mOBBDownload.error) || !mOBBDownload.isDone)
		{
			Debug.Log("Error occurred downloading OBB: " + mOBBDownload.error.ToString());
			progressLabel.text = GetLocalizedString("error");
			mTryDownloadAgain = true;
		}
		else
		{
			AndroidJavaClass javaAndroidOBBChecker = new AndroidJavaClass("com.nexonm.ct.plugin.android.AndroidOBBCheckerActivity");
			AndroidJavaObject currentActivityObject = javaAndroidOBBChecker.CallStatic<AndroidJavaObject>("getInstance");
			// The native restart service is started before the file is written. The actual
			// restartActivity call happens later in Update, once it sees mRestart.
			currentActivityObject.Call("startRestartService");
			
			string obbFullPath = expansionPath + "/main." + obb_version + "." + obb_package + ".obb";
			
			// FileMode.Create overwrites any earlier file at this path. The whole response,
			// already held in memory, is written in one call.
			BinaryWriter fileWriter = new BinaryWriter(File.Open(obbFullPath, FileMode.Create));
			fileWriter.Write(mOBBDownload.bytes);
			fileWriter.Flush();
			fileWriter.Close();
			
			mRestart = true;
		}
		
		// Cleared on both outcomes, so Update's progress branch stops running.
		mOBBDownload = null;
	}
	
	void Update()
	{
		// After a restart request, Update does nothing for 7 seconds, which gives the native
		// restart time before the mOBBLoaded branch launches the scene.
		if ((System.DateTime.Now - mActivityRestartTime).TotalSeconds < 7)
		{
			return;
		}
		
		if (mOBBLoaded)
		{
			LaunchMainScene(false);
		}
		else if (mRestart)
		{
			progressLabel.text = GetLocalizedString("unpacking");
			
			// Setting mOBBLoaded and stamping the time means the next branch to run, once the gate
			// opens, is LaunchMainScene(false).
			AndroidJavaClass javaAndroidOBBChecker = new AndroidJavaClass("com.nexonm.ct.plugin.android.AndroidOBBCheckerActivity");
			AndroidJavaObject currentActivityObject = javaAndroidOBBChecker.CallStatic<AndroidJavaObject>("getInstance");
			currentActivityObject.Call("restartActivity");
			mRestart = false;
			mOBBLoaded = true;
			mActivityRestartTime = System.DateTime.Now;
		}
		else if (mTryDownloadAgain)
		{
			mTryDownloadAgain = false;
			// Stops any running coroutine so that only one download loop is active.
			StopAllCoroutines();
			StartCoroutine(WaitAndRestartDownload());
		}
		else if (!mTryDownloadAgain && mOBBDownload != null && !mOBBDownload.isDone) // if I don't do this, it nulls my percentages out...
		{
			// Above 98% the "downloaded" message replaces the percentage.
			if (mOBBDownload.progress > 0.98f)
			{
				progressLabel.text = GetLocalizedString("downloaded");
			}
			else
			{
				// For example, progress 0.456 times 100 is 45.6, which truncates to 45.
				progressLabel.text = string.Format(GetLocalizedString("downloading"), (int)(mOBBDownload.progress * 100));
			}
			
			// meter & bar
			progressBar.value = mOBBDownload.progress;
		}
	}
	
	IEnumerator WaitAndRestartDownload()
	{
		yield return new WaitForSeconds(3.0f);
		// Cancels any other pending coroutine before a fresh download starts.
		StopAllCoroutines();
		StartCoroutine(DoDownloadOBB());
	}
	
	/// <summary>
	/// Always loads "main". When called from Awake (initialLoad true), or on any call after the
	/// first, it also shows "invalid" and sets the retry flag. Update(false) on the first launch
	/// only records mHaveLaunchedMainScene.
	/// </summary>
	void LaunchMainScene(bool initialLoad)
	{
    	Application.LoadLevel("main");
        
		if (mHaveLaunchedMainScene || initialLoad)
		{		
			progressLabel.text = GetLocalizedString("invalid");
			mOBBLoaded = false;
			mTryDownloadAgain = true;
			mRestart = false;
		}
		
		mHaveLaunchedMainScene = true;
	}
}
