/// <summary>
/// The game's side of the ad service. No ad service is built in, so no ad is ever requested or
/// shown, and pausing or closing the app has nothing to stop.
/// </summary>
public static class AdMgr
{
	/// <summary>
	/// An id of -1 means no player is logged in yet.
	/// </summary>
	public static void InitPlayer(int userId)
	{
		DBG.Log("AdMgr: player " + userId + ", no ad service", DBG.LogSeverity.INFO);
	}

	public static void Pause(bool isPause)
	{
	}

	public static void Close()
	{
	}
}
