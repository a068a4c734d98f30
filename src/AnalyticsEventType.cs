/// <summary>
/// Two kinds: Editor, which is 0 and the default, and Device, which is 1.
/// </summary>
public enum AnalyticsEventType
{
	Editor,
	Device
}
