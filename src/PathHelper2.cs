/// <summary>
/// An empty class with only a parameterless constructor and no state.
/// </summary>
public class PathHelper2
{
	public PathHelper2()
	{
	}
}
