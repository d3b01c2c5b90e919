/*
 * Compares strings through shlwapi's StrCmpLogicalW, which orders digit runs by numeric value;
 * StringNaturalComparer exposes this as an IComparer for sorting.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Mivotor.Chromeleon.DDK.IC.Common
{
	public static class StringExtensions
	{
		[DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
		private static extern int StrCmpLogicalW(string psz1, string psz2);

		public static int NaturalCompare(this string x, string y)
		{
			// Null is compared as empty. Example: "file2" sorts before "file10".
			return StrCmpLogicalW(x ?? string.Empty, y ?? string.Empty);
		}
	}//end of StringExtensions

	public class StringNaturalComparer : IComparer<string>
	{
		public int Compare(string x, string y)
		{
			return StringExtensions.NaturalCompare(x, y);
		}
	}//end of StringNaturalComparer
}//end of namespace Mivotor.Chromeleon.DDK.IC.Common
