/*
 * Holds one access-restriction entry: either an IPv4 address with a prefix mask, or a domain name.
 * SetIpOrDomain parses the configured text once and fills either m_byarIp with m_byarIpMask, or
 * m_strDomain. IsHitIp and IsHitDomain compare against whichever part is set and return false when
 * it is not. IsHaveIp and IsHaveDomain report which kind was parsed, and RetNetMask reads the
 * prefix length back out of the mask.
 */
using System;
using System.Text;
using System.Collections;
using System.Text.RegularExpressions;
namespace nsSvcMHttp
{
	/**
	 * IP制限情報+取得端末設定情報クラス
	 */
	public class IpSecureInf : IDisposable
	{
		// ＩＰアドレス情報
		public byte[] m_byarIp;
		// ＩＰアドレスのマスク
		public byte[] m_byarIpMask;
		// ドメイン情報
		public string m_strDomain;
		public int m_nPermitMode;
		public IpSecureInf()
		{
			m_byarIp = null;
			m_byarIpMask = null;
			m_strDomain = null;
		}

		void  ReleaseResources()
		{
			if (m_byarIp != null)
			{
				m_byarIp = null;
				m_byarIp = null;
			}
			if (m_byarIpMask != null)
			{
				m_byarIpMask = null;
				m_byarIpMask = null;
			}
			if (m_strDomain != null)
			{
				m_strDomain = null;
			}
		}

		// ＩＰまたはドメイン情報を登録する
		public void SetIpOrDomain(string strIp)
		{
			int i;

			byte[] byarwk;
			byarwk = null;

			byte redix;
			bool bIsNotDomain = true;

			System.Collections.ArrayList 
listip;	// ＩＰ情報

			listip = new System.Collections.ArrayList();
			byarwk = System.Text.Encoding.ASCII.GetBytes(strIp.ToLower());

			// 点とスラッシュを解析する状態判定
			i = 0;
			int nCount;
			int nRange = 0;

			nCount = 0;
			nRange = -1;
			redix = 0;
			while (i < byarwk.Length)
			{
				if ((byarwk[i] >= 0x30) && (byarwk[i] <= 0x39))
				{
					if (nCount >= 3)
					{
						bIsNotDomain = false;
						break;
					}
					redix *= 10;
					redix += (byte)(byarwk[i] - 0x30);
					nCount++;
				}
					// '.'come
				else if (byarwk[i] == 0x2e)
				{
					listip.Add(redix);
					redix = 0;
					nCount = 0;
					// '/'come
				}
				else if (byarwk[i] == 0x2f)
				{
					if (nRange >= 0)
					{
						bIsNotDomain = false;
						break;
					}
					nRange = 0;
					int j;
					j = 0;
					i += 1;
					// Consumes the rest of the string as the prefix; non-digit bytes are skipped
					// here, and the outer loop then ends because i has reached the end.
					while (i < byarwk.Length)
					{
						if ((byarwk[i] >= 0x30) && (byarwk[i] <= 0x39))
						{
							if (j >= 3)
							{
								bIsNotDomain = false;
								break;
							}
							nRange = (nRange * 10) + (byarwk[i] - 0x30);
							j++;
						}
						i += 1;
					}
					if (bIsNotDomain == false)
					{
						break;
					}
				}
				else
				{
					bIsNotDomain = false;
					break;
				}
				i += 1;
			}
			// The last octet has no following '.', so it is added here; a trailing '.' leaves
			// nCount at 0 and adds nothing.
			if (nCount > 0)
			{
				listip.Add(redix);
			}

			byarwk = null;

			// ドメイン判定
			if (bIsNotDomain == false)
			{
				// A domain is kept as given, not lowercased, and m_byarIp is left as it was.
				m_strDomain = strIp;
			}
			else
			{
				if (m_byarIp != null)
				{
					m_byarIp = null;
				}

				m_byarIp = (byte[])listip.ToArray(typeof(byte));
				if (nRange == -1)
				{
					nRange = 32;
				}

				m_byarIpMask = new byte[4];

				byte c = 0;
				int nAdd;
				int nPointer;
				// プレフィックス長からビットマスクを用意
				if (nRange >= 24)
				{
					// Whole prefix bytes become 0xFF, nPointer picks the byte that takes the
					// remaining nAdd bits, and later bytes stay 0 from the new array. Example /20:
					// bytes 0 and 1 are 0xFF, nPointer is 2, nAdd is 4, so the mask is FF FF F0
					// 00.
					m_byarIpMask[0] = 0xFF;
					m_byarIpMask[1] = 0xFF;
					m_byarIpMask[2] = 0xFF;
					nPointer = 3;
					nAdd = nRange - 24;
				}
				else if (nRange >= 16)
				{
					m_byarIpMask[0] = 0xFF;
					m_byarIpMask[1] = 0xFF;
					m_byarIpMask[3] = 0x00;
					nPointer = 2;
					nAdd = nRange - 16;
				}
				else if (nRange >= 8)
				{
					m_byarIpMask[0] = 0xFF;
					m_byarIpMask[2] = 0x00;
					m_byarIpMask[3] = 0x00;
					nPointer = 1;
					nAdd = nRange - 8;
				}
				else
				{
					m_byarIpMask[1] = 0x00;
					m_byarIpMask[2] = 0x00;
					m_byarIpMask[3] = 0x00;
					nPointer = 0;
					nAdd = nRange;
				}
				// nAdd becomes a byte with that many leading one bits. 8 occurs only for /32 and
				// fills byte 3; a value above 8 matches no case and leaves c at 0.
				switch (nAdd)
				{
					case 0:
						c = 0x00;
						break;
					case 1:
						c = 0x80;
						break;
					case 2:
						c = 0xC0;
						break;
					case 3:
						c = 0xE0;
						break;
					case 4:
						c = 0xF0;
						break;
					case 5:
						c = 0xF8;
						break;
					case 6:
						c = 0xFC;
						break;
					case 7:
						c = 0xFE;
						break;
					case 8:
						c = 0xFF;
						break;
				}

				m_byarIpMask[nPointer] = c;
			}
		}

		// HTTPリクエスト情報にドメインが含まれているか調べる
		public bool IsHitDomain(string strChkStr)
		{
			bool retValue;

			string strStandardDomain = null;
			string strCheckDomain;
			strCheckDomain = null;

			retValue = false;

			if (m_strDomain == null)
			{
				return retValue;
			}

			strStandardDomain = strChkStr.ToLower();
			strCheckDomain = m_strDomain.ToLower();

			// ラベルの途中からは一致させず、名前の末尾まで一致する場合のみ (xxx.example.com は example.com に一致)
			string strLabelStart = Regex.IsMatch(strCheckDomain, @"^[a-z0-9\-]") ? @"(?<![a-z0-9\-])" : "";
			if (Regex.IsMatch(strStandardDomain, strLabelStart + Regex.Escape(strCheckDomain) + @"(?![a-z0-9\-.])"))
			{
				retValue = true;
			}

			return retValue;
		}

		// リモートＩＰアドレスが制限対象を満たしているか調べる
		public bool IsHitIp(byte[] byarIp)
		{
			int i;
			bool bret = false;

			if (m_byarIp == null)
			{
				return bret;
			}


			bret = true;
			for (i = 0; i < 4; i++)
			{
				byte b1;
				byte b2;
				b1 = (byte)(m_byarIp[i] & m_byarIpMask[i]);
				b2 = (byte)(byarIp[i] & m_byarIpMask[i]);
				if (b1 != b2)
				{
					bret = false;
					break;
				}
			}
			return bret;
		}

		// ネットマスクのプレフィックス長 (先頭から連続する 1 のビット数)
		public int RetNetMask()
		{
			int nBits = 0;
			foreach (byte b in m_byarIpMask)
			{
				// Counts leading one bits and stops after the first byte that is not 0xFF; for FF
				// FF F0 00 that is 8 + 8 + 4 = 20.
				for (int nBit = 0x80; nBit > 0 && (b & nBit) != 0; nBit >>= 1)
					nBits++;
				if (b != 0xFF)
					break;
			}
			return nBits;
		}

		// このオブジェクトはＩＰ
		public bool IsHaveIp()
		{
			bool retValue;

			// A fresh object, with neither part set, is neither an IP entry nor a domain entry.
			if ((m_strDomain == null) && (m_byarIp != null))
				retValue = true; 
			else
				retValue = false ;

			return retValue;
		}

		// このオブジェクトはドメイン
		public bool IsHaveDomain()
		{
			bool retValue;

			if ((m_strDomain != null) && (m_byarIp == null))
				retValue = true; 
			else
				retValue = false ;

			return retValue;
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
			System.GC.SuppressFinalize(this);
		}
	}
}
