/// <summary>
/// Three ranks, where RECRUIT and ELDER are aliases equal to ALLY and COUNCIL.
/// </summary>
public enum AllianceRank
{
	ALLY,
	COUNCIL,
	LEADER,
	RECRUIT = ALLY,
	ELDER = COUNCIL
}
