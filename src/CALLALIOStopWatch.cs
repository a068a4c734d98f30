/*
 * A Stopwatch subclass that adds only an empty public constructor.
 */
using System.Diagnostics;

public class CALLALIOStopWatch : Stopwatch
{
	public CALLALIOStopWatch ()
	{
	}
}
