/*
 * Reads build settings from the version text asset in Resources, parsed as XML, and exposes them
 * through properties. Init must run before they are read; until then the numbers are 0, the
 * strings are empty and both branches are Dev. A missing asset is treated as an empty root
 * element, so every attribute takes its default. Any exception during parsing is logged and stops
 * Init at that point, so only the fields set before the failure change.
 */
using System;
using System.Xml;
using UnityEngine;

public class BuildVersion : MonoBehaviour {

    public BuildVersion()
    {

    }

    private int m_buildVersion = 0;
    private int m_buildRev = 0;
    private int m_versionMajor = 0;
    private int m_versionMinor = 0;
    private bool m_locWithID   = false;
    private string m_bucket = string.Empty;
    private string m_bundleId = string.Empty;
    private string m_language = string.Empty;
    private string m_commitVer = string.Empty;

    public BuildVersion.BuildBranch Branch { get; set; }
    public BuildVersion.BuildBranch AssetBundlesBranch { get; set; }
    /// <summary>
    /// DataVersion's major and minor take priority over this object's own. Build 7, rev 3, major
    /// 12, minor 5 and commit abc format as 07-03-012-005_abc.
    /// </summary>
    public string MasterVersionString 
    {
        get
        {
            DataVersion dv = DataVersion.GetInstance();
            if(dv != null)
            {
                return string.Format("{0:D2}-{1:D2}-{2:D3}-{3:D3}_{4}", m_buildVersion, m_buildRev, dv.VersionMajor, dv.VersionMinor, m_commitVer);
            }
            else
            {
                return string.Format("{0:D2}-{1:D2}-{2:D3}-{3:D3}_{4}", m_buildVersion, m_buildRev, m_versionMajor, m_versionMinor, m_commitVer);
            }
        }
    }
    public int VersionMajor { get { return m_versionMajor; } }
    public int VersionMinor { get { return m_versionMinor;} }
    public string Bucket { get { return m_bucket; } }
    /// <summary>
    /// Returns an empty string instead of null when m_bundleId is null.
    /// </summary>
    public string BundleId { get { return (m_bundleId == null) ? string.Empty : m_bundleId; } }
    public string Language { get { return m_language; } }
    public bool LocWithID { get { return m_locWithID;} }

    public void Init()
    {


        try
        {
            

            XmlDocument doc = new XmlDocument();
            // A null resolver means no external DTD or entity is fetched while the document loads.
            doc.XmlResolver = null;
            XmlElement root;
            const string path = "version";
            // Resources.Load returns null when no asset named version exists, and the else branch
            // handles that case.
            TextAsset txt = (TextAsset) UnityEngine.Resources.Load(path);
            if(txt != null)
            {
                doc.LoadXml(txt.text);
                root = doc.DocumentElement;
            }
            else
            {
                root = doc.CreateElement("ROOT");
                doc.AppendChild(root);
            }

            // When building from editor, normally set to Dev.  
            if (root.HasAttribute("branch"))
            {
                string s = root.GetAttribute("branch");
                // Enum.Parse throws on a name that is not a BuildBranch member. That ends Init
                // here, with Branch unchanged and the version numbers not yet set, so a first Init
                // leaves major at 0 rather than 9999.
                Branch = (BuildVersion.BuildBranch) Enum.Parse(typeof(BuildVersion.BuildBranch), s);
            }
            else
            {
                Branch = BuildVersion.BuildBranch.Dev;
            }

            // When building from editor, normally set to Dev ... but this is superceded 
            // by the asset pipeline - i.e. anything (including editor) can test on QA client assets.
            if (root.HasAttribute("assetBundlesBranch"))
            {
                string s = root.GetAttribute("assetBundlesBranch");
                // Parsed separately from branch, so client assets can come from a different branch
                // than the build itself.
                AssetBundlesBranch = (BuildVersion.BuildBranch)Enum.Parse(typeof(BuildVersion.BuildBranch), s);
            }
            else
            {
                AssetBundlesBranch = BuildVersion.BuildBranch.Dev;
            }

            if (root.HasAttribute("language"))
            {
                m_language = root.GetAttribute("language");
            }
            else
            {
                m_language = "en-us";
            }

            if (root.HasAttribute("locWithID"))
            {
                // bool.Parse accepts true or false in any case; any other text throws and ends
                // Init.
                m_locWithID = bool.Parse(root.GetAttribute("locWithID"));
            }
            else
            {
                m_locWithID = false;
            }

            string buildMonth  = root.GetAttribute("BuildMonth");
            string buildDay    = root.GetAttribute("BuildDay");
            string buildYear   = root.GetAttribute("BuildYear");
            string buildHour   = root.GetAttribute("BuildHour");
            string buildMinute = root.GetAttribute("BuildMinute");
            string buildSecond = root.GetAttribute("BuildSecond");

            int m = 0;
            int d = 0;
            int y = 0;
            int H = 0;
            int M = 0;
            int S = 0;
            int.TryParse(buildMonth, out m);
            int.TryParse(buildDay, out d);
            int.TryParse(buildYear, out y);
            int.TryParse(buildHour, out H);
            int.TryParse(buildMinute, out M);
            int.TryParse(buildSecond, out S);

            // CommitVersion is assigned only when present, so a missing one leaves the suffix of
            // MasterVersionString empty.
            if (root.HasAttribute("CommitVersion"))
            {
                m_commitVer = root.GetAttribute("CommitVersion");
            }

            if (root.HasAttribute("ShipBuild"))
            {
                // Only the exact text True sets the global flag, and nothing here ever clears it.
                if (root.GetAttribute("ShipBuild") == "True")
                {
                    GlobalVars.isShipBuild = true;
                }
            }

            if (root.HasAttribute("automatedBuild"))
            {
                if (root.GetAttribute("automatedBuild") == "True")
                {
                    GlobalVars.isAutomatedBuild = true;
                }
            }

            // These defaults are written only once parsing gets this far; an absent major then
            // stays 9999.
            m_buildVersion = 0;
            m_versionMajor = 9999;
            m_versionMinor = 0001;
            m_buildRev = 0;

            if(root.HasAttribute("BuildVersion"))
            {
                string s = root.GetAttribute("BuildVersion");
                // TryParse writes 0 on failure, so an attribute that is present but not numeric
                // yields 0 rather than the default set above; BuildMajor of x gives major 0.
                int.TryParse(s, out m_buildVersion);
            }

            if(root.HasAttribute("BuildRev"))
            {
                string s = root.GetAttribute("BuildRev");
                int.TryParse(s, out m_buildRev);
            }

            if (root.HasAttribute("BuildMajor"))
            {
                string s = root.GetAttribute("BuildMajor");
                int.TryParse(s, out m_versionMajor);
            }

            if (root.HasAttribute("BuildMinor"))
            {
                string s = root.GetAttribute("BuildMinor");
                int.TryParse(s, out m_versionMinor);
            }

            if (root.HasAttribute("BundleIdentifier"))
            {
                m_bundleId = root.GetAttribute("BundleIdentifier");
            }
        }
        catch (System.Exception ex)
        {
            Debug.Log("Exception caught in version init: " + ex.Message);
            // no version? ok.
        }
    }

    /// <summary>
    /// Both branch attributes are parsed by member name, so renaming a member changes which
    /// attribute values are accepted. Dev is the first member and therefore the default of both
    /// properties.
    /// </summary>
    public enum BuildBranch
    {
        Dev,
        QA,
        QAADK,  // not used
        QAPROD, // not used
        Automation,
        Art,
        Art2,
        Live,
        LiveADK,
        ThirtyThirty,
        FFBETA,
        VTrinh,
        Internal,
        FFHOTFIX,
        TagDev,
        AndyDev,
        ScottDev,
        Alex,
        TELRILIO,
        QA1,
        QA1ADK,
        QA2,
        QA2ADK,
        One0One,
        OneOne,
        OneTwo,
        OneThree,
        OneFour,
        SteveDev
    }
}
