using System.Collections.Generic;

/// <summary>
/// Holds a status code, the raw response text and two parsed JSON dictionaries.
/// </summary>
public struct ServerReturnData {
	public ServerReturnCode StatusCode;
	public string RawString;
	public Dictionary<string,object> jsonRoot;
	public Dictionary<string,object> dataRoot;
}
