/*
 * Holds no settings, and its parameterless constructor sets nothing.
 */
using Zalririo;
using Pathfinding.Serialization.JsonFx;

public class CoolGuyHelperConfig
{
	public CoolGuyHelperConfig()
	{
	}
}
