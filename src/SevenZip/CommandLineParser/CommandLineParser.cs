/*
 * Data holders for command-line switch parsing: SwitchResult records a switch's ThereIs and
 * WithMinus flags, its PostStrings and a PostCharIndex, while CommandForm pairs an IDString with a
 * PostStringMode flag.
 */
using System.Collections;

namespace SevenZip.CommandLineParser
{
	public class SwitchResult
	{
		public bool ThereIs;
		public bool WithMinus;
		public ArrayList PostStrings = new ArrayList();
		public int PostCharIndex;
		
		public SwitchResult() 
		{
			ThereIs = false;
		}
	}
	
	public class CommandForm
	{
		public string IDString = "";
		public bool PostStringMode;
		
		public CommandForm(string idString, bool postStringMode) 
		{
			IDString = idString;
			PostStringMode = postStringMode;
		}
	}
	
	class CommandSubCharsSet
	{
		public string Chars = "";
		public bool EmptyAllowed;
	}
}
