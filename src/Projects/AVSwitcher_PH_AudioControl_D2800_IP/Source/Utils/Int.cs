namespace Janus.Utils
{
	internal class Int
	{
		/** 
		 * Parse int or return null if invalid.
		 */
		public static int? ParseOrNull(string value) {
			long? parsed = Long.ParseOrNull(value);
			if (parsed < int.MinValue || parsed > int.MaxValue) {
				return null;
			}
			return (int?)parsed;
		}
	}
}
