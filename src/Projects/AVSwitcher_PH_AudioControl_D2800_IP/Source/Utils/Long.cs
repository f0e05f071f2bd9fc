/*
 * Parses a string into a nullable 64-bit integer, giving null for null input, anything but an
 * optional minus and digits, or out-of-range values.
 */
using System;
using System.Text.RegularExpressions;

namespace Janus.Utils
{
	internal class Long
	{
		/** 
		 * Parse long or return null if invalid.
		 */
		public static long? ParseOrNull(string value) {
			if (value == null) {
				return null;
			} else {
				Regex reg = new Regex(@"^(-)?\d+$");
				MatchCollection matches = reg.Matches(value);
				if (matches.Count == 1) {
					try {
						// An overflowing digit string throws here; the catch swallows it so the
						// method returns null.
						return Convert.ToInt64(value);
					} catch {
						//ignore
					}
				}
			}
			return null;
		}
	}
}
