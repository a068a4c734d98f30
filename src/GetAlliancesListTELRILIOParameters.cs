/*
 * Collects alliance-list query parameters in a dictionary, with one setter per key. GetParameters
 * returns that same dictionary rather than a copy. Calling a setter again overwrites the earlier
 * value, and keys that were never set are absent.
 */
using System.Collections.Generic;

/// <summary>
/// Names should be in sync with TELRILIO service. 
/// You can take a look at TELRILIO code for validation rules.
/// </summary>
public class GetAlliancesListTELRILIOParameters
{

    /// <summary>
    /// Shared by reference with whoever calls GetParameters, so later setter calls also show up in
    /// a dictionary fetched earlier.
    /// </summary>
    private Dictionary<string, object> queryParameters;

    public GetAlliancesListTELRILIOParameters ()
    {
        queryParameters = new Dictionary<string, object>();
    }

    public Dictionary<string, object> GetParameters()
    {
        return queryParameters;
    }  

    public void SetReturnSize(int size)
    {
        queryParameters ["return_size"] = size;
    }

    public void SetMaxMemberCount(int count)
    {
        queryParameters ["member_count"] = count;
    }

    public void SetPrivacy(Privacy privacy)
    {
        // Stored as the enum's name, not its number; for example, Privacy.HIDDEN becomes "HIDDEN",
        // not 2.
        queryParameters ["privacy"] = privacy.ToString();
    }

    public void SetSearch(string search)
    {
        queryParameters ["search_like"] = search;
    }
    
    public void SetClean(bool clean)
    {
        queryParameters ["clean"] = clean;
    }
    
    public void SetRatingRequirement(int rating)
    {
        queryParameters ["rating_requirement"] = rating;
    }

    public enum Privacy 
    {
        PUBLIC = 0,
        PRIVATE = 1,
        HIDDEN = 2,
    };
}
