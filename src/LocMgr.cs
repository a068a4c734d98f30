/*
 * Keeps the active game language and a map from numeric loc ids to translated strings, and looks
 * up text by id. The language list comes from the Config/languages resource when the singleton is
 * first created. SetLanguage must run before Load, because Load reads the CSV file named after the
 * current language. Get then returns the translation, or the caller's fallback text when the id is
 * missing. LoadNewLanguage chains these steps after the player confirms a popup, then soft-resets
 * the game.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using UnityEngine;

public class LocMgr
{
	public const string LOCALIZATION_GAME_LOCATION = "Loc";
	public const string ID_SUFFIX = "ID";
	
	private const int MIN_COLUMNS = 2;
	private const int MAX_COLUMNS = 4;
	
	/// <summary>
	/// Static and re-read from the local profile on every Load, so a saved "locWithID" value
	/// overrides the build default.
	/// </summary>
	private static bool WITH_ID = false;
	
	private static LocMgr m_instance;
	private Dictionary<int, string> m_locs;
	private string m_language = "default";
	
	private Dictionary<string, string> m_languages;
	/// <summary>
	/// Language ids in XML document order; the integer index used by GetLanguageById and
	/// LoadNewLanguage is a position in this list.
	/// </summary>
	private List<string> m_languageKeys;
	
	private bool loaded = false;

	public static LocMgr instance
	{
		get
		{
			if(m_instance == null)
			{
				m_instance = new LocMgr();
			}
			return m_instance;
		}
	}

	public string GetLanguageById(int id)
	{
		return m_languageKeys[id];
	}
	
	private LocMgr()
	{
		m_locs = new Dictionary<int, string>();
		
		m_languages = new Dictionary<string, string>();
		m_languageKeys = new List<string>();
		
		XmlDocument doc = new XmlDocument();
		TextAsset tmp_text = Resources.Load( "Config/languages" ) as TextAsset;
		doc.LoadXml( tmp_text.text );
		
		// Each language node gives an id and a displayName; a repeated id makes Dictionary.Add
		// throw.
		foreach (XmlNode node in doc.SelectNodes("languages/language"))
		{
			string id = node.Attributes["id"].Value;
			m_languages.Add(id, node.Attributes["displayName"].Value);
			m_languageKeys.Add(id);
		}
	}
	
	public string Language {
		get {
			return m_language;
		}
	}
	
	public CultureInfo cultureInfo
	{
		get;
		private set;
	}

	public ICollection Languages {
		get { return m_languageKeys; }
	}
	
	// Returns .NET friendly CultureInfo
	public CultureInfo GetCultureInfo()
	{
		try
		{
			return CultureInfo.GetCultureInfo(Language);
		}
		catch (System.ArgumentException)
		{
			return CultureInfo.GetCultureInfo("en-US");
		}
	}

    /// <summary>
    /// Any code other than these four counts as Latin, including codes not in the config.
    /// </summary>
    public bool IsLatinLanguage()
    {
        return m_language != "ko-kr" && m_language != "zh-cn" && m_language != "ja-jp" && m_language != "ru-ru";
    }

    public static bool IsAsianLanguage(string language)
    {
        return language == "ja-jp" || language == "ko-kr" || language == "zh-cn";
    }

    public static bool Is1337(string language)
    {
        return language == "1337";
    }

	public string GetLanguageDisplayName(string languageId) {
		return m_languages[languageId];
	}

	public void SetLanguage(string language) {

		DBG.Log("Set Language");
		Debug.Log ("Set Language");
		
		m_language = language;

		// load the culture info matching the language
		try
		{ 
			// Unknown culture names throw ArgumentException, so the cached cultureInfo falls back
			// to en-US, as GetCultureInfo does without caching.
			cultureInfo = CultureInfo.GetCultureInfo(Language);
		}
		catch (System.ArgumentException) 
		{
			DBG.Log(string.Format("Culture info {0} not found, defaulting to english", Language), DBG.LogSeverity.WARN);
			cultureInfo = CultureInfo.GetCultureInfo("en-US");
		}
	}

	public string GetDeviceLanguage()
	{
		string deviceLanguage = Main.GetInstance().buildVersion.Language;
		
		if (GlobalVars.UnlockLanguages)
		{
			switch(Application.systemLanguage)
			{
			case SystemLanguage.Chinese:
				if (GlobalVars.UnlockAsianLanguages) { deviceLanguage = "zh-cn";}
				break;
			
			case SystemLanguage.English:
				// English keeps the build's language, as does any unlisted system language.
				break;
			
			case SystemLanguage.French:
				deviceLanguage = "fr-fr";
				break;
			
			case SystemLanguage.German:
				deviceLanguage = "de-de";
				break;
			
			case SystemLanguage.Japanese:
				if (GlobalVars.UnlockAsianLanguages) { deviceLanguage = "ja-jp";}
				break;
			
			case SystemLanguage.Korean:
				if (GlobalVars.UnlockAsianLanguages) { deviceLanguage = "ko-kr";}
				break;
			
			case SystemLanguage.Portuguese:
				deviceLanguage = "pt-br";
				break;
			
			case SystemLanguage.Russian:
				deviceLanguage = "ru-ru";
				break;
			
			case SystemLanguage.Spanish:
				deviceLanguage = "es-latm";
				break;
			
			default:
				break;
			}
		}
		
		return deviceLanguage;
	}
	
	public int GetLocVersion()
	{
		var path = IOUtil.GetLocalFilePath(m_language + ".csv", LOCALIZATION_GAME_LOCATION);
		
		if (!File.Exists(path))
		{
			DBG.Log("Could not find localization file " + path + ". Passing up 0 as loc version", DBG.LogSeverity.INFO, DBG.Category.Localization);
		}
		else
		{
			DBG.Log("Language csv found!");
			using (StreamReader reader = new StreamReader(path))
			{
				var firstLine = reader.ReadLine();
				int version;
				// The CSV's first line holds an integer version; a missing file, an empty file or
				// a non-numeric first line all yield 0.
				if (firstLine != null && int.TryParse(firstLine, out version))
				{
					return version;
				}
				DBG.Log("Invalid loc version", DBG.LogSeverity.WARN, DBG.Category.Localization);
			}
		}
		
		return 0;
	}

	public bool IsLoaded()
	{
		return loaded;
	}

	public bool Load(bool defaultWithID)
	{
		WITH_ID = bool.Parse(IOUtil.ReadValueFromLocalProfile("locWithID", defaultWithID.ToString()));
		m_locs.Clear();
		// With "default", no file is read and the map stays empty, so every Get returns its
		// fallback text.
		if (m_language != "default")
		{
			var path = IOUtil.GetLocalFilePath(m_language + ".csv", LOCALIZATION_GAME_LOCATION);
			if (!File.Exists(path))
			{
				DBG.Log("Could not find localization file " + path + ". Will use in xml values.", DBG.LogSeverity.INFO, DBG.Category.Localization);
			}
			else
			{
				DBG.Log("Language csv found!");
				using (StreamReader reader = new StreamReader(path))
				{
					// First line is version
					reader.ReadLine();
					
					string line;
					int lineNumber = 1;
					while ((line = reader.ReadLine()) != null)
					{
						// Splits on commas that have an even number of quotes after them, so
						// commas inside quoted fields are kept; 12,"Hello, world" gives 12 and
						// "Hello, world".
						string[] split = Regex.Split(line, @",(?=(?:[^""]*""[^""]*"")*[^""]*$)");

						// Two to four columns are accepted, but only the first two are used; any
						// other count stops loading, returns false and leaves loaded unset.
						if( split.Length > MAX_COLUMNS || split.Length < MIN_COLUMNS)
						{
							DBG.Log("Line " + lineNumber + " is an invalid format!.", DBG.LogSeverity.ERROR, DBG.Category.Localization);
							return false;
						}
						
						// LOC ID
						int locId = int.Parse(split[0]);
						// Translation
						string translation = split[1];
						// A field shorter than three characters cannot hold a quoted character; ""
						// becomes empty with a warning, and "Play" has its quotes stripped to
						// Play.
						if (translation.Length < 3) 
						{
							translation = string.Empty;
							DBG.Log("Line " + lineNumber + " is empty!.", DBG.LogSeverity.WARN, DBG.Category.Localization);
						} 
						else 
						{
							translation = translation.Substring(1, translation.Length-2);
						}
						translation = translation.Replace("\\n", "\n").Replace(@"\u00A0", "\u00A0");
						// Indexer assignment, so a repeated id keeps the later line.
						m_locs[locId] = translation;
						lineNumber++;
					}
				}
			}
		}

		loaded = true;
		return true;
	}
	
	/// <summary>
	/// Loading the new language requires a game restart.
	/// Showing a popup and RELOADING all the stuff.
	/// </summary>
	/// <param name="languageId">Language index.</param>
	public void LoadNewLanguage(int languageId) {
		System.Action yes = () =>
		{
			var languageCode = m_languageKeys[languageId];
			
			// write language to file
			IOUtil.WriteValueToLocalProfile("language", languageCode);
			
			// Reset loc mgr so it can reload the language file.
			SetLanguage(languageCode);
			// Cleared so Get warns until the Load below finishes.
			loaded = false;
			
			PreConfigLocMgr.instance.Load(languageCode);
			
			Analytics.Platform.UserEvent(TagEnum.change_language);
			
			// SetLanguage has already run, so Load reads the CSV for the new language code.
			Load(Main.GetInstance().buildVersion.LocWithID);
			Main.GetInstance().SoftReset(true);
		};
		
		// Nothing changes unless the player confirms; cancel passes null.
		WinMgr.GetInstance().ShowOkCancelPopup(Main.GetInstance().miscMessagesMgr.GetWithLoc("language_change_title"),
		                                       Main.GetInstance().miscMessagesMgr.GetWithLoc("language_change_body"),
		                                       yes, null);
	}
	
	public string Get(XmlNode config, string name)
	{
		// Reads the text under name and the id under name plus "ID", e.g. "title" and "titleID".
		return Get(Util.XmlString(config, name), Util.XmlInt(config, name + ID_SUFFIX));
	}
	
	public string Get(string text, int locID)
	{
		if (!IsLoaded())
		{
			DBG.Log("Trying to get LOC for '" + text + "' before LOC has been loaded!", DBG.LogSeverity.WARN, DBG.Category.Localization);
		}
		
		string locText;
		if (m_locs.TryGetValue(locID, out locText))
		{
			// In ID mode, id 42 with text Play returns "(42)Play".
			return WITH_ID ? "(" + locID + ")" + locText : locText;
		}
		// Reached for ids missing from the map, including all ids before a language file is
		// loaded.
		return text;
	}
}
