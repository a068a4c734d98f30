/*
 * Lazily created singleton that loads a two-column localization CSV from Unity Resources at
 * Loc/pre-<language> and serves lookups from the resulting key-to-string table. Load must run
 * before TryGetValue can find anything, and a missing resource leaves the table empty.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;

public class PreConfigLocMgr
{
    Dictionary< string,string > m_locs;
    private static PreConfigLocMgr m_instance;

    private PreConfigLocMgr()
    {
        m_locs = new Dictionary<string, string>();
    }

    public static PreConfigLocMgr instance
    {
        get
        {
            if (m_instance == null)
                m_instance = new PreConfigLocMgr();
            return m_instance;
        }
    }

    public void Load( string language )
    {
        TextAsset preconfigLocFile = (TextAsset)Resources.Load( "Loc/pre-" + language  );
        if( preconfigLocFile != null && preconfigLocFile.text != null )
        {
            DBG.Log("Language pre config csv found!");
            StringReader tr = new StringReader(preconfigLocFile.text);
            string line;
            int lineCount = 1;
            while ((line = tr.ReadLine()) != null)
            {
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }
                // Splits only on commas followed by an even number of quotes, so commas inside a
                // quoted value stay in it. A line that yields anything other than two fields stops
                // the whole load, keeping the lines already stored.
                string[] strings = Regex.Split(line, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)");
                if ( strings.Length != 2 )
                {
                    DBG.Log("Line " + lineCount + " is an invalid format!.", DBG.LogSeverity.ERROR, DBG.Category.Localization );
                    return;
                }
                                
                string key = strings[0];
                string value = strings[1];

                if( value.Length < 3 )
                {
                    value = string.Empty;
                    DBG.Log("Line " + lineCount + " is empty!.", DBG.LogSeverity.WARN, DBG.Category.Localization );
                }
                else
                {
                    // Strips the surrounding quotes, so the field "Hi, all" becomes Hi, all.
                    // Fields under three characters cannot hold quotes plus text and become empty
                    // instead.
                    value = value.Substring(1, value.Length-2);
                }

                value = value.Replace( "\\n", "\n" );
                value = value.Replace( "\\u00A0", "\u00A0" );
                
                // A repeated key overwrites the earlier value.
                m_locs[key] = value;
                lineCount++;
            }
            tr.Close();
        }
    }

    public bool TryGetValue( string key, out string value )
    {
        return m_locs.TryGetValue( key, out value );
    }
}
