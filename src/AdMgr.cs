/// <summary>
/// The game's side of the ad service: it tracks the player the ads are for and whether the app is
/// paused or closed. No ad service is built in, so no ad is ever requested or shown.
/// </summary>
public static class AdMgr
{
	private static int m_userId = -1;
	private static bool m_isPaused = false;
	private static bool m_isClosed = false;

	/// <summary>
	/// An id of -1 means no player is logged in yet.
	/// </summary>
	public static void InitPlayer(int userId)
	{
		m_userId = userId;
		m_isClosed = false;
		DBG.Log("AdMgr: player " + m_userId + ", no ad service", DBG.LogSeverity.INFO);
	}

	public static void Pause(bool isPause)
	{
		m_isPaused = isPause;
	}

	public static void Close()
	{
		m_isClosed = true;
		m_isPaused = false;
		m_userId = -1;
	}
}
