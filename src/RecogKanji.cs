/*
 * Guesses the Japanese text encoding of a received byte buffer and returns one of the static
 * result codes for JIS, Shift_JIS, EUC, UTF-8 or unknown. ChkAllChars first looks for a JIS escape
 * sequence; if there is none, it counts how many characters each of
 * IsSJIS_single/IsSJIS_h/IsSJIS_l, IsEUC and IsUTF8 accepts and picks the encoding with the larger
 * count. The result codes are static fields that only the constructor assigns, so until an
 * instance has been constructed all five read as zero. Dispose follows the usual pattern but
 * Managed_Dispose has no body.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace nsSvcMHttp
{
	public class RecogKanji : IDisposable
	{
		// 漢字の判別結果の戻り値
		public static int m_intUNKOWN;
		/// <summary>
		/// These codes are shared by every instance, and each construction writes the same values
		/// again.
		/// </summary>
		public static int m_intJIS;
		public static int m_intSJIS;
		public static int m_intEUC;
		public static int m_intUTF8;

		public RecogKanji()
		{
			// 漢字の判別結果の戻り値
			m_intUNKOWN = -1;
			m_intJIS = 0;
			m_intSJIS = 1;
			m_intEUC = 2;
			m_intUTF8 = 3;
		}
		private void Managed_Dispose()
		{
		}

		/****************************************************
		説明：
			受信データの漢字コード判別処理
		引数：
			byarParseBuff	解析受信バッファ
		戻り値：
			漢字コード
		作成日：2008/06/25
		修正日：2008/06/25
		*****************************************************/
		public int ChkAllChars(byte[] byarParseBuff)
		{
			// 変数=============================================
			int nIcnt;
			int nSJISCnt;
			int nEUCCnt;
			int nUTF8Cnt;
			int nReturn;
			int nResult;
			// 変数=============================================
			nReturn = m_intUNKOWN;

			// JISコードチェック
			if (IsJIS(byarParseBuff) == true)
			{
				// A JIS escape wins outright, and no counts are computed.
				nReturn = m_intJIS;
			}
			else
			{
				// SJISのチェック
				nSJISCnt = 0;
				// Single bytes (0x00-0x7F, half-width kana 0xA1-0xDF) count one each, and a valid
				// lead/trail pair counts one. Bytes that fit neither are skipped without penalty,
				// so the count only measures how much of the buffer fits Shift_JIS.
				for (nIcnt = 0; nIcnt < byarParseBuff.Length; nIcnt++)
				{
					if (true == IsSJIS_single(byarParseBuff[nIcnt]))
					{
						// 半角文字チェック
						nSJISCnt++;
					}
					else
					{
						// 全角文字チェック
						if (true == IsSJIS_h(byarParseBuff[nIcnt]))
						{
							// The length check keeps the trail read in bounds. A lead byte at the
							// very end is not counted.
							if ((nIcnt + 1 < byarParseBuff.Length) && (true == IsSJIS_l(byarParseBuff[nIcnt + 1])))
							{
								// １文字フェッチ
								nSJISCnt++;
								nIcnt++;
							}
						}
					}
				}
				// EUCのチェック
				nEUCCnt = 0;
				for (nIcnt = 0; nIcnt < byarParseBuff.Length; nIcnt++)
				{
					nResult = IsEUC(byarParseBuff, nIcnt);
					if (nResult > 0)
					{
						nEUCCnt++;
						// IsEUC returns the character length (1 to 3) or -1. Adding length-1 plus
						// the loop's ++ steps past the whole character; for example, 0xA4 0xA2
						// returns 2 and moves the index by 2.
						nIcnt += (nResult - 1);
					}
				}
				// UTFチェック
				nUTF8Cnt = 0;
				// This is a byte count, not a character count, and it is -1 if any sequence is
				// malformed. For the UTF-8 bytes E3 81 82, the Shift_JIS count is 1 (E3+81, then a
				// lone lead 82), the EUC count is 0 and the UTF-8 count is 3, so the result is
				// UTF-8.
				nUTF8Cnt = IsUTF8(byarParseBuff);

				// 判定
				if ((nSJISCnt > nEUCCnt) && (nSJISCnt > 0))
				{
					// Shift_JIS needs strictly more hits than EUC, and a larger UTF-8 count still
					// overrides it.
					nReturn = m_intSJIS;
					if (nUTF8Cnt > nSJISCnt)
					{
						nReturn = m_intUTF8;
					}
				}
				else if (nEUCCnt > 0)
				{
					// Equal EUC and UTF-8 counts leave the result unknown. Pure ASCII of length n
					// gives n for all three counts, so it ends here as unknown. An empty buffer
					// falls to the final else as unknown.
					if (nUTF8Cnt > nEUCCnt)
					{
						nReturn = m_intUTF8;
					}
					else if (nEUCCnt > nUTF8Cnt)
					{
						nReturn = m_intEUC;
					}
				}
				else if (nUTF8Cnt > 0)
				{
					nReturn = m_intUTF8;
				}
				else
				{
					nReturn = m_intUNKOWN;
				}
			}
			return nReturn;
		}


		/****************************************************
		説明：
			JISチェック関数
		引数：
			byarParseBuff	変換元の漢字バッファポインタ
		戻り値：
			True			JISコードであった	
			Flase			JISコードではない
		作成日：2008/06/25
		修正日：2008/6/25
		*****************************************************/
		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsJIS(byte[] byarParseBuff)
		{
			// 変数=============================================
			int nIcnt;
			bool blIsJIS;
			// 変数=============================================
			blIsJIS = false;

			// 漢字コードのチェック
			for (nIcnt = 0; nIcnt < byarParseBuff.Length; nIcnt++)
			{
				// Only the first ESC is used. The ESC, 0x24 and 0x40/0x42 bytes are searched in
				// order but need not be adjacent, so ESC 'x' '$' 'B' also returns true.
				if (byarParseBuff[nIcnt] == 0x1b)
				{
					// Escapeコードのみ !?
					nIcnt++;
					blIsJIS = true;
					break;
				}
			}
			if (blIsJIS == false)
			{
				// With no ESC, the method returns false.
				goto VALUE_EXIT;
			}

			blIsJIS = false;
			for (; nIcnt < byarParseBuff.Length; nIcnt++)
			{
				if (byarParseBuff[nIcnt] == 0x24)
				{
					// 2バイト文字開始コードのみ !?
					nIcnt++;
					blIsJIS = true;
					break;
				}
			}
			if (blIsJIS == false)
			{
				goto VALUE_EXIT;
			}

			blIsJIS = false;
			for (; nIcnt < byarParseBuff.Length; nIcnt++)
			{
				if (byarParseBuff[nIcnt] == 0x40 || byarParseBuff[nIcnt] == 0x42)
				{
					// 2バイト文字開始コード (ESC $ @ または ESC $ B)
					nIcnt++;
					blIsJIS = true;
					break;
				}
			}

		VALUE_EXIT:
			return blIsJIS;
		}


		/****************************************************
		説明：
			SJISチェック関数(半角漢字)
		引数：
			byHigh	漢字バイトの上位
		戻り値：
			Ture	バイト型を許可する
			False	バイト型を許可しない
		作成日：2008/06/25
		修正日：2008/06/25
		*****************************************************/
		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsSJIS_single(byte byHigh)
		{
			bool blReturn;

			// Together these ranges accept every byte from 0x00 to 0x7F, plus 0xA1-0xDF.
			if ((byHigh >= 0x00 && byHigh <= 0x1f)
						|| (byHigh == 0x7f)
						|| (byHigh >= 0x20 && byHigh <= 0x7e)
						|| (byHigh >= 0xa1 && byHigh <= 0xdf))
			{
				blReturn = true;
			}
			else
			{
				blReturn = false;
			}
			return blReturn;
		}


		/****************************************************
		説明：
			SJISチェック関数(全角漢字上位8Bit)
		引数：
			byHigh	漢字バイトの上位
		戻り値：
			Ture	SJIS漢字
			False	SJIF漢字ではない
		作成日：2008/06/25
		修正日：2008/06/25
		*****************************************************/
		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsSJIS_h(byte byHigh)
		{
			bool blReturn;
			// These are the Shift_JIS lead byte ranges. 0xA0 and 0xFD-0xFF are excluded.
			if ((byHigh >= 0x81 && byHigh <= 0x9f)
						|| (byHigh >= 0xe0 && byHigh <= 0xfc))
			{
				blReturn = true;
			}
			else
			{
				blReturn = false;
			}
			return blReturn;
		}


		/****************************************************
		説明：
			SJISチェック関数
		引数：
			byLow	漢字バイトの下位
		戻り値：
			Ture	SJIS漢字
			False	SJIF漢字ではない
		作成日：2008/06/25
		修正日：2008/06/25
		*****************************************************/
		[return: MarshalAs(UnmanagedType.U1)]
		private bool IsSJIS_l(byte byLow)
		{
			bool blReturn;
			// These are the trail byte ranges. 0x7F and bytes below 0x40 are rejected.
			if ((byLow >= 0x40 && byLow <= 0x7e) || (byLow >= 0x80 && byLow <= 0xfc))
			{
				blReturn = true;
			}
			else
			{
				blReturn = false;
			}
			return blReturn;
		}


		/****************************************************
		説明：
			EUCチェック関数
		引数：
			byarParse	漢字バイトの上位
		戻り値：
			EUC漢字バイト数
		作成日：2008/06/25
		修正日：2008/06/25
		*****************************************************/
		private int IsEUC(byte[] byarParse, int nSearch)
		{
			ushort sBuff;
			int nReturn;
			nReturn = (-1);
			// The caller guarantees nSearch is in range. ASCII and control bytes are one-byte
			// characters.
			if ((((byarParse[nSearch] >= 0x00) && (byarParse[nSearch] <= 0x1f))
						|| ((byarParse[nSearch] == 0x7f))
						|| ((byarParse[nSearch] >= 0x20) && (byarParse[nSearch] <= 0x7e))))
			{
				nReturn = (1);
			}
			else
			{
				// 2バイトチェック (漢字 0xA1A1~0xFEFE、半角カナ 0x8EA1~0x8EDF)
				if ((((byarParse[nSearch] >= 0xa1) && (byarParse[nSearch] <= 0xfe)) || (byarParse[nSearch] == 0x8e))
					 && (nSearch + 1 < byarParse.Length))
				{
					sBuff = (byarParse[nSearch]);
					sBuff = (ushort)(sBuff << 8);
					sBuff = (ushort)(sBuff | byarParse[(nSearch + 1)]);
					// 0x8E followed by 0xA1-0xDF is half-width kana. Otherwise the pair must be at
					// least 0xA1A1 with its second byte in 0xA1-0xFE. A 0x8E with any other second
					// byte gives a value below 0xA1A1 and fails.
					if (((sBuff >= 0x8ea1) && (sBuff <= 0x8edf))
						|| ((sBuff >= 0xa1a1) && ((sBuff & 0xff) >= 0xa1) && ((sBuff & 0xff) <= 0xfe)))
					{
						nReturn = (2);
						goto VALUE_EXIT;
					}
				}
				// ３バイトチェック
				if ((byarParse[nSearch] == 0x8f) && (nSearch + 2 < byarParse.Length))
				{
					int uiBuff;
					// １文字->4バイトへ変換
					uiBuff = (byarParse[nSearch]);
					uiBuff = uiBuff << 8;
					uiBuff = uiBuff | byarParse[nSearch + 1];
					uiBuff = uiBuff << 8;
					uiBuff = uiBuff | byarParse[nSearch + 2];
					// 最小~最大
					if ((uiBuff >= 0x8FA1A1) && (uiBuff <= 0x8FFEFE))
					{
						nReturn = 3;
						goto VALUE_EXIT;
					}
				}
			}
		VALUE_EXIT:
			return nReturn;
		}


		/****************************************************
		説明：
			UTF8チェック関数
		引数：
			byarParse	漢字バイトの全データ
		戻り値：
			漢字バイト数
		備考：
			これはかなり適当です。
		作成日：2008/06/25
		修正日：2008/06/25
		*****************************************************/
		private int IsUTF8(byte[] byarParse)
		{
			int nBuff;
			int nCount;
			int nIcnt;
			int nReturn;
			byte byIn;
			bool blErrFlag;
			blErrFlag = true;

			// 文字開始のチェック
			nCount = 0;
			for (nIcnt = 0; nIcnt < byarParse.Length; nIcnt++)
			{
				byIn = byarParse[nIcnt];
				
				// 1111111  7bit
				if ((byIn & 0x80) == 0)
				{
					// 1バイト文字
					nCount++;
					continue;
				}

				// 文字判定
				// 110[xxxxx]	5bit   +  1バイト
				// 1110[xxxx]	4bit   +  2バイト
				// 11110[xxx]	3bit   +  3バイト
				// 111110[xx]	2bit   +  4バイト
				// 1111110[x]	1bit   +  5バイト
				nBuff = 0;
				// The lead byte's prefix gives the sequence length, which is added to the count
				// and leaves nBuff continuation bytes to check. A continuation byte (0x80-0xBF) or
				// 0xFE/0xFF in lead position ends the scan as an error.
				if ((byIn & 0xE0) == 0xC0)
				{
					nCount += 2;
					nBuff = 1;
				}
				else if ((byIn & 0xF0) == 0xE0)
				{
					nCount += 3;
					nBuff = 2;
				}
				else if ((byIn & 0xF8) == 0xF0)
				{
					nCount += 4;
					nBuff = 3;
				}
				else if ((byIn & 0xFC) == 0xF8)
				{
					nCount += 5;
					nBuff = 4;
				}
				else if ((byIn & 0xFE) == 0xFC)
				{
					nCount += 6;
					nBuff = 5;
				}
				else
				{
					// ASCIIコード以下
					blErrFlag = false;
					break;
				}

				// １バイト解析
				while (nBuff > 0)
				{
					// A sequence cut off by the end of the buffer is an error.
					if (nIcnt + 1 >= byarParse.Length)
					{
						blErrFlag = false;
						break;
					}

					// Each following byte must have the form 10xxxxxx.
					if (((byarParse[nIcnt + 1]) & 0xC0) != 0x80)
					{
						blErrFlag = false;
						break;
					}
					nIcnt++;
					nBuff--;
				}

				// エラー判定
				if (blErrFlag == false)
				{
					break;
				}
			}

			if (blErrFlag == false)
			{
				// One bad sequence rejects the whole buffer rather than reducing the count.
				nReturn = (-1);
			}
			else
			{
				nReturn = (nCount);
			}
			return nReturn;
		}

		/* Inherited Interface function */
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposeManagedObjects)
		{
			if (disposeManagedObjects == true)
			{
				// Only an explicit Dispose() call passes true here. No finalizer exists, so
				// SuppressFinalize has nothing to cancel.
				Managed_Dispose();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	};
}
