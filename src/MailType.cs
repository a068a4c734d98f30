/// <summary>
/// Kinds of mail: four alliance events and a system message.
/// </summary>
public enum MailType {
	ALLIANCE_LEADER,
	ALLIANCE_KICKED,
	ALLIANCE_REJECTED,
	ALLIANCE_INVITE,
	SYSTEM,
}
