using System.Collections.Generic;

/// <summary>
/// An alliance as the server returns it with its member list. Either part may be null when the
/// server sent none.
/// </summary>
public class Alliance
{
	public Clan2 info;
	public List<ClanMember> members;

	public Alliance(Clan2 info, List<ClanMember> members)
	{
		this.info = info;
		this.members = members;
	}
}
