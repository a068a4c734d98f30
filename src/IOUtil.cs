/*
 * Resolves paths under Unity's persistent data folder, reads and writes text files, keeps one log
 * file, and manages one XML profile at a time in static state. CreateOrLoadLocalProfile must run
 * before any profile read or write, since those use the root element it sets. Each Write method
 * saves the file at once. Read methods may add missing entries in memory only, and these reach
 * disk on the next save or on CloseLocalProfile. Integers are stored with two check attributes so
 * that a changed value can be detected on read.
 */
using UnityEngine;
using System;
using System.IO;
using System.Xml;

public class IOUtil
{
    static XmlDocument m_LocalProfile;
    static XmlElement m_LocalProfileRoot;
    static string m_LocalProfilePath;

    static TextWriter m_LogWriter;
    static string m_LogWriterName;
    static bool m_IsLogOpen;

    private static string s_persistentDataPath;

    /// <summary>
    /// Replacing one character keeps the length, so inserting at the original length appends a
    /// trailing separator. The result is cached after the first read.
    /// </summary>
    public static string PersistentDataPath
    {
        get {
            return s_persistentDataPath ??
                (s_persistentDataPath = Application.persistentDataPath.Replace('/', Path.DirectorySeparatorChar).Insert(Application.persistentDataPath.Length, Path.DirectorySeparatorChar.ToString()));
        }
    }

    /// <summary>
    /// Builds the path with forward slashes and creates every missing directory on it;
    /// GetLocalFilePathString builds the same path without touching disk.
    /// </summary>
    public static string GetLocalFilePath(string filename, string subdir)
    {
        string path = Application.persistentDataPath + "/" + subdir + "/" + filename;
        string fullDir = Path.GetDirectoryName(path);
        Directory.CreateDirectory(fullDir);
        return path;
    }

    public static string GetLocalFilePathString(string filename, string subdir)
    {
        string path = Application.persistentDataPath + "/" + subdir + "/" + filename;
        return path;
    }

    public static string ReadTextFile(string fullFilename)
    {
        TextReader reader = new StreamReader(fullFilename);
        string data = reader.ReadToEnd();
        reader.Close();
        return data;
    }

    /// <summary>
    /// The file is overwritten, not appended, and WriteLine adds a newline after contents.
    /// </summary>
    public static void WriteTextFile(string fullFilename, string contents)
    {
        TextWriter writer = new StreamWriter(fullFilename);
        writer.WriteLine(contents);
        writer.Close();
    }

    /// <summary>
    /// Overwrites any existing log of that name under Logs.
    /// </summary>
    public static void CreateLogFile(string filename)
    {
        string path = GetLocalFilePath(filename, "Logs");
        m_LogWriter = new StreamWriter(path);
        m_LogWriterName = path;
        m_IsLogOpen = true;
        DBG.Log("Created LogFile " + path, DBG.LogSeverity.INFO, DBG.Category.Player);
    }

    /// <summary>
    /// On Android and iOS the writer is closed and reopened for append after each line, which
    /// forces the line to disk; elsewhere lines stay buffered until CloseLogFile.
    /// </summary>
    public static void WriteToLogFile(string output)
    {
        if (!m_IsLogOpen) return;
        m_LogWriter.WriteLine(output);
        if (Application.platform == RuntimePlatform.Android ||
            Application.platform == RuntimePlatform.IPhonePlayer)
        {
            m_LogWriter.Close();
            m_LogWriter = File.AppendText(m_LogWriterName);
        }
        
    }

    public static void CloseLogFile()
    {
        if (m_IsLogOpen)
        {
            m_LogWriter.Close();
        }
        m_IsLogOpen = false;
    }

    public static void CreateOrLoadLocalProfile(string profile_name)
    {
        string filename = "Profile_" + profile_name + ".xml";
        string path = GetLocalFilePath(filename, "Profiles");
        // CloseLocalProfile sets the path to empty rather than null, so this check then fails for
        // any real path and the profile is reopened.
        if (m_LocalProfilePath != null && m_LocalProfilePath.Equals(path))
        {
            // Same profile. Do nothing.
            return;
        }
        else if (m_LocalProfileRoot != null)
        {
            // Different profile. Close the open profile.
            CloseLocalProfile();
        }
        m_LocalProfilePath = path;
        m_LocalProfile = new XmlDocument();
        bool fileLoaded = false;
        if (File.Exists(m_LocalProfilePath))
        {
            try
            {
                m_LocalProfile.Load(m_LocalProfilePath);
                m_LocalProfileRoot = m_LocalProfile.DocumentElement;
                fileLoaded = true;
            }
            catch (XmlException exc)
            {
                string errMsg = "Exception: " + profile_name + " : " + exc.Message + ":" + exc.StackTrace;
                DBG.Log(errMsg, DBG.LogSeverity.SEVERE);
            }
            // A file that fails to parse is logged in full, deleted, and then rebuilt below as an
            // empty profile, so its old values are lost. Only XmlException is caught, so other
            // load errors propagate.
            if (!fileLoaded)
            {
                try
                {
                    // Dump the whole file contents to the log
                    string logValue = File.ReadAllText(m_LocalProfilePath);
                    DBG.Log("Corrupt profile text: " + logValue, DBG.LogSeverity.SEVERE);
                }
                catch (Exception e)
                {
                    string errMsg = "Exception: " + e.Message + ":" + e.StackTrace;
                    DBG.Log(errMsg, DBG.LogSeverity.SEVERE);
                }
                // Delete the profile. We'll recreate it
                try
                {
                    File.Delete(m_LocalProfilePath);
                }
                catch (Exception) { }
            }
        }
        // Reached when no file existed and after a corrupt one was removed; the new ROOT is saved
        // at once.
        if (!fileLoaded)
        {
            m_LocalProfileRoot = m_LocalProfile.CreateElement("ROOT");
            m_LocalProfileRoot.SetAttribute("profilename", profile_name);
            m_LocalProfile.AppendChild(m_LocalProfileRoot);
            m_LocalProfile.Save(m_LocalProfilePath);
        }
        DBG.Log("Created/Opened Local Profile " + m_LocalProfilePath, DBG.LogSeverity.INFO, DBG.Category.System);
    }

    public static void WriteBoolToLocalProfileRoot(string key, bool val)
    {
        
        // bool.ToString writes True or False, which ReadBoolFromLocalProfileRoot parses back.
        m_LocalProfileRoot.SetAttribute(key, val.ToString());
        m_LocalProfile.Save(m_LocalProfilePath);
    }

    /// <summary>
    /// A missing attribute reads as an empty string, which fails to parse and returns defVal.
    /// </summary>
    public static bool ReadBoolFromLocalProfileRoot(string key, bool defVal)
    {
        string value = m_LocalProfileRoot.GetAttribute(key);
        bool output = defVal;
        bool res = false;
        if (bool.TryParse(value, out res)) output = res;
        return output;
    }
    
    public static void WriteValueToLocalProfile(string key, string val)
    {
        // The indexer returns the first child element with that name, or null.
        XmlElement element = m_LocalProfileRoot[key];
        if(element == null)
        {
            element = m_LocalProfile.CreateElement(key);
            m_LocalProfileRoot.AppendChild(element);
        }
        
        element.InnerText = val;
        m_LocalProfile.Save(m_LocalProfilePath);
    }

    /// <summary>
    /// Edits Profile_default.xml even while another profile is open. If that file is missing, a
    /// new ROOT element is created in doc before the value is written.
    /// </summary>
    public static void WriteValueToDefaultProfile(string key, string val)
    {
        string filename = "Profile_default.xml";
        string path = GetLocalFilePath(filename, "Profiles");

        XmlDocument doc;
        // Reusing the open document means this save also writes its other unsaved changes, such as
        // elements added by ReadValueFromLocalProfile.
        if (m_LocalProfilePath != null && m_LocalProfilePath.Equals(path))
        {
            // it's already our profile, just use it
            doc = m_LocalProfile;
            Debug.Log("Already on default profile");
        }
        else 
        {
            doc = new XmlDocument();
            // A load failure is not caught here and propagates to the caller.
            if (File.Exists(path))
            {
                // load our data from the profile file
                doc.Load(path);
                Debug.Log("Loading default profile");
            }
            else 
            {
                DBG.Log("Profile_default does not exist.", DBG.LogSeverity.ERROR, DBG.Category.Player);
                Debug.Log("Default profile does not exist");
                XmlElement root = doc.CreateElement("ROOT");
                root.SetAttribute("profilename", "default");
                doc.AppendChild(root);
            }
        }

        XmlElement element = doc.DocumentElement[key];
        if (element == null)
        {
            // add a new element if one doesn't exist
            element = doc.CreateElement(key);
            doc.DocumentElement.AppendChild(element);
        }
        element.InnerText = val;
        Debug.Log("Saving default profile");
        // A failed save is only logged, so the caller cannot tell that the value was not written.
        try
        {
            doc.Save(path);
        }
        catch (Exception e)
        {
            Debug.Log(e.Message);
        }

    }

    /// <summary>
    /// Blends val with a fresh random key: secretBits is the random key XOR a fixed constant, and
    /// valueBits is val XOR the random key. key1 takes the high 16 bits of secretBits and the low
    /// 16 of valueBits; key2 takes the other halves. With secretBits 0xAAAABBBB and valueBits
    /// 0xCCCCDDDD, key1 is 0xAAAADDDD and key2 is 0xCCCCBBBB. The same val gets different keys on
    /// each call.
    /// </summary>
    static void GetSecurityKeysForValue(int val, out int key1, out int key2)
    {
        int randKey = UnityEngine.Random.Range(123456, 123456789);
        long secretBits = randKey ^ 3026929332;
        long valueBits = val ^ randKey;
        // take least significant bits from value and blend them into key1 and key2
        key1 = (int)((secretBits & 0xFFFF0000) | (valueBits & 0xFFFF));
        key2 = (int)((valueBits & 0xFFFF0000) | (secretBits & 0xFFFF));
    }
    /// <summary>
    /// Swaps the halves back to rebuild secretBits and valueBits, recovers the random key with the
    /// same constant, then XORs it out of valueBits.
    /// </summary>
    static int GetValueFromSecurityKeys(int key1, int key2)
    {
        long secretBits = (key1 & 0xFFFF0000) | (key2 & 0xFFFF);
        long randKey = secretBits ^ 3026929332;
        long valueBits = (key2 & 0xFFFF0000) | (key1 & 0xFFFF);
        int retVal = (int)(valueBits ^ randKey);
        return retVal;
    }
    public static void WriteIntValueToLocalProfile(string key, int val)
    {
        int key1, key2;
        GetSecurityKeysForValue(val, out key1, out key2);
        
        XmlElement element = m_LocalProfileRoot[key];
        if (element == null)
        {
            element = m_LocalProfile.CreateElement(key);
            m_LocalProfileRoot.AppendChild(element);
        }
        // The value stays readable as plain text; k1 and k2 only let a read check it.
        element.InnerText = val.ToString();
        element.SetAttribute("k1", key1.ToString());
        element.SetAttribute("k2", key2.ToString());
        m_LocalProfile.Save(m_LocalProfilePath);

    }

    public static int ReadIntValueFromLocalProfile(string key, int default_value)
    {
        XmlElement element = m_LocalProfileRoot[key];
        
        // Don't bother keeping secure and checking for hands reassurance for unvetted beta release for now.
        if (Main.GetInstance().buildVersion.Branch == BuildVersion.BuildBranch.FFBETA)
        {
            if (element==null) return default_value;

            // int.TryParse sets its out value to 0 on failure, so unparseable text returns 0, not
            // default_value. The keys are not checked on this branch.
            int elementFinalInt = default_value;
            int.TryParse(element.InnerText, out elementFinalInt);
            return elementFinalInt;
        }
        else
        {
            // A missing element, or one lacking either key, gets a new element appended that holds
            // default_value with fresh keys; it is not saved here.
            if (element == null || !element.HasAttribute("k1") || !element.HasAttribute("k2"))
            {
                element = m_LocalProfile.CreateElement(key);
                m_LocalProfileRoot.AppendChild(element);
                int k1, k2;
                GetSecurityKeysForValue(default_value, out k1, out k2);
                element.InnerText = default_value.ToString();
                element.SetAttribute("k1", k1.ToString());
                element.SetAttribute("k2", k2.ToString());
            }
            int val;
            int.TryParse(element.InnerText, out val);
            int key1;
            int.TryParse(element.Attributes["k1"].Value, out key1);
            int key2;
            int.TryParse(element.Attributes["k2"].Value, out key2);
            int v = GetValueFromSecurityKeys(key1, key2);
            // Text that disagrees with the value rebuilt from k1 and k2 returns default_value
            // instead of the stored number.
            if (v != val)
            {
                return default_value;
            }
            return val;
        }
    }

    public static string ReadValueFromLocalProfile(string key, string default_value)
    {
        // A missing element is created with default_value in memory only; it reaches disk on the
        // next save.
        XmlElement element = m_LocalProfileRoot[key];
        if (element == null)
        {
            element = m_LocalProfile.CreateElement(key);
            m_LocalProfileRoot.AppendChild(element);
            element.InnerText = default_value;
        }
        return element.InnerText;
    }

    /// <summary>
    /// Reads the value for attribute of given name.
    /// If value does not exist, creates attribute and initialises it.
    /// </summary>
    /// <returns>string value.</returns>
    /// <param name="key">Key.</param>
    /// <param name="default_value">Default value.</param>
    public static string ReadValueFromLocalProfileRoot(string key, string default_value)
    {
        // An existing attribute is returned unchanged; a new one stays in memory until the next
        // save of the profile.
        if (m_LocalProfileRoot.HasAttribute(key))
            return m_LocalProfileRoot.GetAttribute(key);

        //no such attribute already exists, initialise it and return
        m_LocalProfileRoot.SetAttribute(key, default_value);
        return default_value;
    }

    public static void CloseLocalProfile()
    {
        DBG.Log("Closing Local Profile " + m_LocalProfilePath, DBG.LogSeverity.INFO, DBG.Category.System);
        // Saving first writes any entries the Read methods added. The document object is kept
        // while root and path are cleared, so profile reads and writes need a profile to be opened
        // again.
        if (m_LocalProfile != null) m_LocalProfile.Save(m_LocalProfilePath);
        m_LocalProfileRoot = null;
        m_LocalProfilePath = string.Empty;
    }
}
