/// <summary>
/// The team challenge of a Clan. Clan creates one and exposes it as Challenge; no challenge data is
/// read or written anywhere yet.
/// </summary>
public class TeamChallenge
{
}
