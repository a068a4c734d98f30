using System;
using System.Linq;
using System.Text;

public static class StringBuilderSearching
{
	/// <summary>
	/// Determines whether the specified haystack contains the specified needle.
	/// </summary>
	/// <returns><c>true</c> if the specified haystack contains the specified needle; otherwise, <c>false</c>.</returns>
	/// <param name="haystack">Haystack.</param>
	/// <param name="needle">Needle.</param>
    public static bool Contains(this StringBuilder haystack, string needle)
    {
        return !(haystack.IndexOf(needle) == -1);
    }

	/// <summary>
	/// Finds where in the StringBuilder the specified string appears. 
	/// </summary>
	/// <remarks>
	/// Returns a positive integer indicating the 0-based index at which the string was found or 
	/// -1, properly indicating that the string did not appear within this StringBuilder.
	/// Based entirely on the KnuthMorrisPratt algorithm as adapted from the pseudo-code example
	/// given in
	/// http://en.wikipedia.org/w/index.php?title=Knuth-Morris-Pratt_algorithm&oldid=84926813
	/// as of March 19, 2008.
	/// </remarks>
	/// <param name="haystack">Haystack.</param>
	/// <param name="needle">Value.</param>
    public static int IndexOf(this StringBuilder haystack, string needle)
    {
        if (haystack == null || needle == null)
        {
            throw new ArgumentNullException();
        }

        // An empty needle matches at the start, as string.IndexOf does.
        if (needle.Length == 0)
        {
            return 0;
        }

        // Single-character needles use a plain scan because the table needs at least two entries.
        if (needle.Length == 1)
        {
            char search = needle[0];
            for (int i = 0; i != haystack.Length; ++i)
            {
                if (haystack[i] == search)

                    return i;
            }

            return -1;
        }

        int shiftedOn = 0;
        int testing = 0;
        int[] knuthMorrisPrattTable = KMPTable(needle);

        while (shiftedOn + testing < haystack.Length)
        {
            if (needle[testing] == haystack[shiftedOn + testing])
            {
                if (testing == needle.Length - 1)
                {
                    return shiftedOn;
                }
				
                testing++;
            }
            else
            {
                // Shifts the window by the matched length minus the longest border; with table[0]
                // = -1 a mismatch at the first character moves it on by one.
                shiftedOn = shiftedOn + testing - knuthMorrisPrattTable[testing];
                testing = knuthMorrisPrattTable[testing] > -1 ?
                            knuthMorrisPrattTable[testing] : 0;
            }
        }

        return -1;
    }

    private static int[] KMPTable(string sought)
    {
        int[] table = new int[sought.Length];
        // Starts at 2 since entries 0 and 1 are fixed; the table holds the length of the longest
        // proper prefix that is also a suffix before each position.
        int position = 2, substringBeingConsidered = 0;
        table[0] = -1;
        table[1] = 0;

        while (position < table.Length)
        {
            if (sought[position - 1] == sought[substringBeingConsidered])
            {
                table[position++] = ++substringBeingConsidered;
            }
            else if (substringBeingConsidered > 0)
            {
                substringBeingConsidered = table[substringBeingConsidered];
            }
            else
            {
                table[position++] = 0;
            }
        }

        return table;
    }
}
