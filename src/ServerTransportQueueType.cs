/// <summary>
/// Transport queue kinds, where NULL is 0 and NONE aliases it.
/// </summary>
public enum ServerTransportQueueType {
	NULL,
	CHAT,
	SYNC,
	GAME_ACTIONS,
	NONE = NULL
}
