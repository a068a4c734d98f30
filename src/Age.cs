/// <summary>
/// Display names of the ages (eras), from the localised misc messages "age_N" that the age-up
/// action already reads; the short name comes from "age_short_N" when the configuration has it,
/// otherwise the full name is used.
/// </summary>
public static class Age
{
	public static string GetAgeName(int age)
	{
		return Main.GetInstance().miscMessagesMgr.GetWithLoc("age_" + age);
	}

	public static string GetShortAgeName(int age)
	{
		string key = "age_short_" + age;
		if (Main.gameConfig != null && Main.gameConfig.miscMessages != null && Main.gameConfig.miscMessages.ContainsKey(key))
		{
			return Main.GetInstance().miscMessagesMgr.GetWithLoc(key);
		}
		return GetAgeName(age);
	}
}
