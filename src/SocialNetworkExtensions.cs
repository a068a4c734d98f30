/// <summary>
/// SocialNetwork helpers. The account-sync flow is offered only for networks used to recover an
/// account on another device.
/// </summary>
public static class SocialNetworkExtensions
{
	public static bool IsUsedForRecovery(this SocialNetwork network)
	{
		return network == SocialNetwork.GOOGLEPLAY || network == SocialNetwork.GAMECENTER;
	}
}
