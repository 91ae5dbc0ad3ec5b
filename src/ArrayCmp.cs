/*
 * Finds the first position at or after start where a byte sequence or a single byte occurs in a
 * byte array, returning -1 when there is no match or start is out of range.
 */
namespace nsSvcMHttp
{
	// バイト配列の検索
	public class ArrayCmp
	{
		// start 以降で find が最初に現れる位置。無ければ -1
		public static int ByteFind(byte[] src, int start, byte[] find)
		{
			if (start < 0 || find.Length == 0)
				return -1;
			// The upper bound keeps a match from running past the end of src, so a start beyond it
			// returns -1 without entering the loop.
			for (int i = start; i <= src.Length - find.Length; i++)
			{
				int j = 0;
				while (j < find.Length && src[i + j] == find[j])
					j++;
				if (j == find.Length)
					return i;
			}
			return -1;
		}

		// start 以降で find が最初に現れる位置。無ければ -1
		public static int ByteSearch(byte[] src, int start, byte find)
		{
			if (start < 0 || start >= src.Length)
				return -1;
			return System.Array.IndexOf(src, find, start);
		}
	}
}
