/// <summary>
/// Request methods, where NULL is 0 and NONE is an alias for it.
/// </summary>
public enum RequestType {
	NULL,
	POST,
	GET,
	MULTIFORMPOST,
	NONE = NULL
}
