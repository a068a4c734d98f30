/// <summary>
/// Settings for server setup: versions, URLs, a tool-server flag and an auth function.
/// </summary>
public struct ServerInitValues {
	public int apiVersion;
	public string appVersion;
	public string configVersion;
	public string buildHash;
	public string appURLPrefix;
	public string baseURL;
	public string s3URL;
	public bool isToolServer;
	public PostAuthFunc auth_func;
}
