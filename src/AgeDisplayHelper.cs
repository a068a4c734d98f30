/// <summary>
/// Shows an entity in the art of its owner's age: state "level_N", with the nation's building art
/// prefix from nationLevel on when nationSpecific, and a variant suffix "_K" (1..randomAssetNumber)
/// picked from the unique id, so each entity keeps its variant across loads.
/// </summary>
public class AgeDisplayHelper
{
	private EntityController ec;

	public AgeDisplayHelper(EntityController ec)
	{
		this.ec = ec;
	}

	public AgeDisplayHelperConfig Config()
	{
		return ec.c.ageDisplayHelperConfig;
	}

	public void OnAddedToSimulation()
	{
		UpdateAgeDisplay();
	}

	private string GetDisplayState()
	{
		int age = ec.GetAge();
		string state = "level_" + age;
		if (Config().nationSpecific && age >= Config().nationLevel)
		{
			string prefix = NationConfig.GetBuildingArtSetPrefix(ec);
			if (!string.IsNullOrEmpty(prefix))
			{
				state = prefix + "_" + state;
			}
		}
		int count = Config().randomAssetNumber;
		if (count > 0)
		{
			state += "_" + (System.Math.Abs(ec.uniqueId % count) + 1);
		}
		return state;
	}

	/// <summary>
	/// Keeps the current state when the display has no art for this age.
	/// </summary>
	public void UpdateAgeDisplay()
	{
		string state = GetDisplayState();
		if (ec.display.HasState(state))
		{
			ec.display.changeState(state, false, true);
		}
	}
}
