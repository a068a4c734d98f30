using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class Enums
{
	// Enums
	public static IEnumerable<T> GetValues<T>() {
		return (T[])Enum.GetValues(typeof(T));
	}

	// Gets an enum out of a string
	public static T Str2Enum<T>(string str) {
		// Matching is case-sensitive, and an unknown name throws instead of returning a default.
		T result = (T)Enum.Parse(typeof(T), str);
		return result;
	}
}
