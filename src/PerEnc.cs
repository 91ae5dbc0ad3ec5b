/*
 * Percent-decodes bytes: each %XX with two hex digits becomes one byte and all else is copied,
 * then the result is read as Shift_JIS or, for string input, UTF-8.
 */
using System;
using System.IO;
using System.Text;

namespace nsSvcMHttp
{
	// %XX 形式 (パーセントエンコード) の復号
	public class PerEnc : IDisposable
	{
		public PerEnc()
		{
		}

		// %XX を復号し Shift_JIS として読む (このサーバの Shift_JIS ページからのファイル名)
		public string GetPerEnc(byte[] byarData)
		{
			return Encoding.GetEncoding("shift_jis").GetString(DecodeBytes(byarData));
		}

		// %XX を復号し UTF-8 として読む (GET のパス)
		public string GetPerEncUTF8(string strData)
		{
			return Encoding.UTF8.GetString(DecodeBytes(Encoding.UTF8.GetBytes(strData)));
		}

		private byte[] DecodeBytes(byte[] byarData)
		{
			MemoryStream msOut = new MemoryStream();
			for (int i = 0; i < byarData.Length; i++)
			{
				int nHi, nLo;
				// i + 2 < Length ensures both digits exist; '+' is kept rather than turned into a
				// space, and "%zz" or a trailing "%4" stays literal.
				if (byarData[i] == '%' && i + 2 < byarData.Length
					&& (nHi = HexValue(byarData[i + 1])) >= 0 && (nLo = HexValue(byarData[i + 2])) >= 0)
				{
					// e.g. "%82%a0" gives bytes 0x82 0xA0, which GetPerEnc reads as one Shift_JIS
					// character.
					msOut.WriteByte((byte)(nHi * 16 + nLo));
					i += 2;
				}
				else
				{
					msOut.WriteByte(byarData[i]);
				}
			}
			return msOut.ToArray();
		}

		private static int HexValue(byte b)
		{
			return Uri.IsHexDigit((char)b) ? Uri.FromHex((char)b) : -1;
		}

		private void ReleaseResources()
		{
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
