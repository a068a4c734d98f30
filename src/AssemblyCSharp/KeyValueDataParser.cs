/*
 * Declares an empty parser type that holds no state and has no behavior.
 */
namespace AssemblyCSharp
{
	public class KeyValueDataParser
	{
		public KeyValueDataParser ()
		{
		}
	}
}
