/// <summary>
/// Extension methods that format numbers with the "N0" pattern in the LocMgr culture, giving group
/// separators and no decimals, so fractional floats and doubles are rounded. A string that does not
/// parse as an int is logged and returned unchanged.
/// </summary>
public static class NumericFormatter
{
	public static string ToDelimitedString(this int i)
	{
		return i.ToString("N0", LocMgr.instance.cultureInfo);
	}

	public static string ToDelimitedString(this float i)
	{
		return i.ToString("N0", LocMgr.instance.cultureInfo);
	}

	public static string ToDelimitedString(this double i)
	{
		return i.ToString("N0", LocMgr.instance.cultureInfo);
	}

	public static string ToDelimitedString(this string s)
	{
		int num;
		bool flag = int.TryParse(s, out num);
		string result;
		if (flag)
		{
			result = num.ToString("N0", LocMgr.instance.cultureInfo);
		}
		else
		{
			DBG.Log("Cannot convert non-numeric string to delmited string", DBG.LogSeverity.WARN);
			result = s;
		}
		return result;
	}
}
