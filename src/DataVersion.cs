/*
 * Keeps a single DataVersion holding the data major and minor version, stored as attributes on a
 * ROOT element in an XML file under the "Version" local path. Init loads that file, or creates it
 * with the build's major version and minor 0. Setting VersionMinor writes both values back at
 * once. Setting VersionMajor changes only memory until the next save.
 */
using System;
using System.Xml;
using System.IO;

public class DataVersion
{
    private const string m_file = "data_version.xml";
    private const string roottag = "ROOT";
    private const string majorAttribute = "DataMajor";
    private const string minorAttribute = "DataMinor";

    public int VersionMajor
    {
        get { return m_versionMajor; }
        set { m_versionMajor = value; }
    }

    public int VersionMinor
    {
        get { return m_versionMinor; }
        set 
        { 
            m_versionMinor = value;
            Save(); 
        }
    }

    public void Init() 
    {  
        XmlDocument doc = new XmlDocument();       
        // A null resolver stops XmlDocument from resolving external resources while loading.
        doc.XmlResolver = null;
        XmlElement root;
        string directory = IOUtil.GetLocalFilePath(m_file, "Version");
        DBG.Log("Trying to load data version file from " + directory);

        if (!File.Exists(directory))
        {       
            BuildVersion buildVersion = Main.GetInstance().buildVersion;
            
            root = doc.CreateElement(roottag);
            doc.AppendChild(root);
            m_versionMajor = buildVersion.VersionMajor;
            m_versionMinor = 0;
            root.SetAttribute(majorAttribute, m_versionMajor.ToString());           
            root.SetAttribute(minorAttribute, m_versionMinor.ToString());
            doc.Save(directory);
        } 
        else 
        {
            doc.Load(directory);
            root = doc.DocumentElement;            
            string major = root.GetAttribute(majorAttribute);
            string minor = root.GetAttribute(minorAttribute);

            // TryParse yields 0 on failure, and a missing attribute comes back as an empty string,
            // so either case reads as version 0.
            int.TryParse(major, out m_versionMajor);
            int.TryParse(minor, out m_versionMinor);
        }
    }

    /// <summary>
    /// Creates the instance on first use. Init is a separate call, and both versions read 0 until
    /// it runs.
    /// </summary>
    public static DataVersion GetInstance() 
    {
        if (m_instance == null) 
        {
            m_instance = new DataVersion();
        }

        return m_instance;
    }

    private void Save()
    {
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        XmlElement root;
        string directory = IOUtil.GetLocalFilePath(m_file, "Version");

        // An existing file is reloaded so that anything else in it is kept; only the two
        // attributes are overwritten.
        if (File.Exists(directory))
        {
            doc.Load(directory);
            root = doc.DocumentElement;
        }
        else
        {
            root = doc.CreateElement(roottag);
            doc.AppendChild(root);
        }

        root.SetAttribute(majorAttribute, m_versionMajor.ToString());
        root.SetAttribute(minorAttribute, m_versionMinor.ToString());
        doc.Save(directory);
    }

    private DataVersion() { }    
    private static DataVersion m_instance;


    private int m_versionMajor;
    private int m_versionMinor;
}
