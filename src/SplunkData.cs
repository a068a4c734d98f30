/*
 * Pairs a log string with a DateTime timestamp.
 */
using System;

public struct SplunkData {
	public DateTime timestamp;
	public string log;
}
