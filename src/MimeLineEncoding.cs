/*
 * Decodes a mail header line. Each encoded word of the form =?ISO-2022-JP?B?...?= is replaced in
 * turn by its Base64-decoded ISO-2022-JP text, and a line with no "=?" is read as raw ISO-2022-JP
 * bytes. Dispose has nothing to release.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace nsSvcMHttp
{
	public class MimeLineEncoding : IDisposable
	{
		public MimeLineEncoding()
		{
		}
		private void Managed_Dispose()
		{
		}

		/*****************************************************
		 * 説明	：Mime Encoding に変換する
		 * 引数	：strData		入力元
		 *			：			エンコーディング済みデータ
		 * 戻り値	：エンコーディング済みデータ
		 * 備考	：漢字コードが含まれた文字列
		 *		：	String   =   "=?ISO-2022-JP?B?GyRCQ1wlcyVGJWIlSCU5ITwlcxsoQg==?=";
		 *作成日：2008/8/10
		 *修正日：2008/11/14
		 *****************************************************/
		public string GetMimeEncoding(string strData)
		{

			int nNowPos;
			int nPos;
			byte[] szSource = null;
			byte[] szBuff;
			nNowPos = 0;
			// 対象文字列の有無
			if (strData.IndexOf("=?") < 0)
			{
				// byte配列へ変換
				szSource = System.Text.Encoding.ASCII.GetBytes(strData);
				// Each char is taken as one ASCII byte ('?' for anything outside ASCII) and the
				// bytes are read as ISO-2022-JP, so escape sequences in the text become kanji.
				szBuff = new byte[szSource.Length];
				// 新規バッファ
				for (nNowPos = 0; nNowPos < szSource.Length; nNowPos++)
				{
					szBuff[nNowPos] = szSource[nNowPos];
				}
				szSource = null;
				// 結果
				strData = Encoding.GetEncoding("iso-2022-jp").GetString(szBuff);
				szBuff = null;
			}
			else
			{
				do
				{
					// Every pass searches from the start of the updated string; the loop ends when
					// no "=?" remains, or the next word is not ISO-2022-JP, or it has no "?=",
					// leaving the rest unchanged.
					nNowPos = strData.IndexOf("=?");
					if (nNowPos < 0)
					{
						break;
					}
					// エンコーディング領域の判定
					
					if (strData.Substring(nNowPos+2,12)== "ISO-2022-JP?" || strData.Substring(nNowPos + 2, 12) == "iso-2022-jp?")
					{
						// Reaching here needs the exact spelling ISO-2022-JP or iso-2022-jp; the
						// 12 compared characters include its trailing '?', and the next two hold
						// B? or Q?.
						bool blIsBase64 = false;
						bool blIsQuotedPrintable = false;

						if (strData.Substring(nNowPos + 14, 2) == "b?" || strData.Substring(nNowPos + 14, 2) == "B?")
						{
							blIsBase64 = true;
						}

						if (strData.Substring(nNowPos + 14, 2) == "q?" || strData.Substring(nNowPos + 14, 2) == "Q?")
						{
							blIsQuotedPrintable = true;
						}

						string strAfter="";
						nPos = strData.IndexOf("?=", nNowPos + 16);
						if (nPos >= 0)
						{
							// For "Re: =?ISO-2022-JP?B?...", nNowPos is 4, the B? sits at 18 and
							// the payload runs from 20 up to, but not including, nPos.
							strAfter = strData.Substring(nNowPos + 16, nPos - 1 - (nNowPos + 16) + 1);

							if (blIsBase64)
							{
								byte[] byteBuff;
								// base64復号化
								byteBuff = Convert.FromBase64String(strAfter);
								// Encoding 変換
								strAfter = Encoding.GetEncoding("iso-2022-jp").GetString(byteBuff);
								byteBuff = null;
							}
							
							// The whole encoded word, from "=?" through "?=", is replaced by the
							// decoded text.
							strData = strData.Substring(0, nNowPos - 1 + 1) + strAfter + strData.Substring(nPos + 2);
						}
						else
						{
							break;
						}
					}
					else
					{
						break;
					}
				} while ( true );
			}

			return strData;
		}


		/* Inherited Interface function */
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposeManagedObjects)
		{
			if (disposeManagedObjects == true)
			{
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
