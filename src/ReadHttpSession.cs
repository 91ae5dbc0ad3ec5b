/*
 * Parses one received HTTP request buffer into an HttpRequestData. ParseActionData first walks
 * header lines into a SortedList keyed by the text up to and including the first space or colon,
 * stopping at the blank line. It then reads the body either as multipart/form-data, where file
 * parts become HttpRequestData_Upload entries and plain fields join the list, or as '&'-separated
 * name=value pairs. Finally it classifies the request from the "GET " or "POST " entry and fills
 * file name, CGI argument, POST fields, client type, raw bytes and body. It returns true only on
 * success; the class keeps no state between calls.
 */
using System;
using System.Collections;
using System.Text;

namespace nsSvcMHttp
{
	public class ReadHttpSession : IDisposable
	{
		// Constructor
		//------------------
		public ReadHttpSession()
		{
		}

		private void ReleaseResources()
		{
		}
		//-----------------------
		// HTTP行動データを取得する
		//-----------------------
		// byarRcv -- [I ] : 受信バイト配列
		// strRemoteIp - [I ] : リモートアドレス
		// pHttpReq -- [ O ] : HTTP行動データ格納
		public bool ParseActionData(byte[] byarRcv, string strRemoteIp, int iRemotePort, ref HttpRequestData pHttpReq)
		{
			// ヘッダーから読み取った属性値を格納するハッシュクラス
			SortedList HttpAttr = new SortedList();
			int nWk = 0;	// 本文の長さ
			int wkp, wkp1, wkp2, wkp3, wkpEqual;
			string strwk0, strwk1, strwk2, strwkA, strwkValue, strwkValue2;
			PerEnc perenc1;

			#region 初期値の設定
			string a_strKey	// ヘッダ部分のキーワード

				= null;
			string a_strOpt	// ヘッダ部分のキーワードに対する引数

				= null;
			// Stays false until parsing succeeds, so every early return of it returns false.
			bool bBodyStartFlag = false;
			#endregion

			HttpAttr.Clear();
			//ファイルヘッダ解析
			bool bExistBodyFlag = false;

			// 全部のバイト列について
			int nHead = 0;
			int nBodyNo = -1;

			while (nHead < byarRcv.Length)
			{
				#region ファイルヘッダー読み出し
				// ヘッダ部分のキーワードの長さを取得
				int nSpaceLen = Array.IndexOf(byarRcv, (byte)(' '), nHead);
				// The key ends at whichever comes first, the next space or the next colon,
				// searched across the rest of the buffer, and it includes that byte. "GET /a
				// HTTP/1.1" gives "GET " and "Host: x" gives "Host:". With neither left, nHead
				// moves one byte at a time to the end.
				int nColonLen = Array.IndexOf(byarRcv, (byte)(':'), nHead);
				int nKeyWordLen = nSpaceLen;
				if (nKeyWordLen == -1)
					nKeyWordLen = nColonLen;
				if (nKeyWordLen == -1)
					nHead++;
				else
				{
					if (nSpaceLen != -1 && nKeyWordLen > nSpaceLen)
						nKeyWordLen = nSpaceLen;

					if (nColonLen != -1 && nKeyWordLen > nColonLen)
						nKeyWordLen = nColonLen;
					// ヘッダ部分のキーワードを取得する
					byte[] byKwWk;
					byKwWk = new byte[nKeyWordLen + 1 - nHead];
					Array.Copy(byarRcv, nHead, byKwWk, 0, nKeyWordLen - nHead + 1);
					a_strKey = System.Text.Encoding.ASCII.GetString(byKwWk);
					byKwWk = null;

					// ヘッダ部分のキーワードに対する引数の長さを取得する
					int nNl = Array.IndexOf(byarRcv, (byte)('\n'), nKeyWordLen);
					if (nNl == -1)
						nNl = byarRcv.Length;

					// リターンコードが\n\rだったら長さ-1をとっておく
					if (byarRcv[nNl - 1] == '\r')
						nNl--;

					// ヘッダ部分のキーワードに対する引数を取得する
					byte[] byArgWk;
					// The value runs from just after the key up to the line end, CR excluded, so
					// it keeps the space after a colon: "Host: x\r\n" stores " x".
					byArgWk = new byte[nNl - 1 - (nKeyWordLen + 1) + 1];
					Array.Copy(byarRcv, nKeyWordLen + 1, byArgWk, 0, nNl - 1 - (nKeyWordLen + 1) + 1);

					a_strOpt = System.Text.Encoding.ASCII.GetString(byArgWk);
					byArgWk = null;

					// ヘッダ部分を作る (同じ名前のヘッダは最初の値のまま)
					if (HttpAttr.ContainsKey(a_strKey) == false)
						HttpAttr.Add(a_strKey, a_strOpt);
					// 次のポインタへ
					nHead = nNl + 1;


					// ヘッダ部分のキーワードを作る
					if (nHead < byarRcv.Length)
					{
						// With CRLF endings nNl was on the '\r', so nHead now sits on that line's
						// '\n', which this skips.
						if (byarRcv[nHead] == '\n')
						{
							nHead++;
						}
						else if (nHead + 1 < byarRcv.Length)
						{
							if (byarRcv[nHead] == '\r' && byarRcv[nHead + 1] == '\n')
							{
								nHead = nHead + 2;
							}
						}

						// ０バイトで終了 '\r\n
						if (nHead < byarRcv.Length - 1 && byarRcv[nHead] == '\r' && byarRcv[nHead + 1] == '\n')
						{
							// A CRLF at the start of the next line is the blank line, and the body
							// begins after it. bExistBodyFlag records CRLF style, which later lets
							// a '\r' before a multipart boundary be stripped.
							nHead = nHead + 2;
							bExistBodyFlag = true;
							nBodyNo = nHead;

							nWk = byarRcv.Length - nBodyNo;

							break;
						}
						if (nHead < byarRcv.Length)
						{
							if (byarRcv[nHead] == '\n')
							{
								nHead = nHead + 1;
								nBodyNo = nHead;
								nWk = byarRcv.Length - nBodyNo;
								break;
							}
						}
						else
						{
							// Data ending right after a header line leaves nBodyNo at -1, so the
							// request is rejected.
							break; // 本文が存在しないデータで終われば、ここできりあげる。
						}
					}

				}
				// 次の行へ
				#endregion
			}

			// もしも空行検出できずに終了したなら 不正な行動データと見なす
			if (nBodyNo == -1)
			{
				#region 行動データでないケース
				if (HttpAttr != null)
				{
					HttpAttr = null;
				}

				return bBodyStartFlag;
				#endregion
			}
			else
			{
				#region 行動データである

				// ブランクを検出したのでここから本文として処理する
				bool bCngFlag = false;
				string wk1 = null;
				string strMultipart;
				// HttpStream未割りだしの場合
				if (HttpAttr.ContainsKey("Content-Type:"))
				{
					// type取りだし
					wk1 = (string)HttpAttr["Content-Type:"];
					strMultipart = "multipart/form-data;";
					if (wk1.IndexOf(strMultipart) >= 0)
					// htmlタイプマルチエンコードmime
					{
						bCngFlag = true;
					}
				}


				HttpRequestData_Upload[] pUpLoadDatas;
				pUpLoadDatas = null;

				if (bCngFlag)
				{
					//マルチメディアの場合

					#region データの解析
					int t;
					bool bThreadMimeErr = false;
					string strBodyTag;

					byte[] pbybodysplitter;
					int wkp5;
					int wkpend;
					int wkpdataend;
					int ii;

					byte[] byarPart;
					byte[] byarCrLf = new byte[2];

					byte[] byarFileNameTag;
					byte[] byarNameTag;
					byte[] byarContentTypeTag;
					String wk2;
					String wk3;

					bThreadMimeErr = false;
					strBodyTag = null;
					// The boundary is all text after "boundary=" to the end of the header,
					// prefixed with "--" as in the body. Without it, no parts are read and parsing
					// still succeeds with no uploads.
					if (wk1.IndexOf("boundary=") >= 0)
					{
						strBodyTag = "--" + wk1.Substring(wk1.IndexOf("boundary=") + 9);
					}


					if (strBodyTag != null)
					{
						pbybodysplitter = System.Text.Encoding.ASCII.GetBytes(strBodyTag);

						t = ArrayCmp.ByteFind(byarRcv, nBodyNo, pbybodysplitter);

						byarCrLf[0] = 0x0d;
						byarCrLf[1] = 0x0a;

						byarNameTag = System.Text.Encoding.ASCII.GetBytes("name=");
						byarContentTypeTag = System.Text.Encoding.ASCII.GetBytes("Content-Type: ");
						byarFileNameTag = System.Text.Encoding.ASCII.GetBytes("filename=\"");

						if (t >= 0)
						{
							while (t < byarRcv.Length)
							{
								// Each part runs from boundary t to the next boundary wkpend; a
								// missing next boundary fails the whole parse.
								wkpend = ArrayCmp.ByteFind(byarRcv, t + pbybodysplitter.Length, pbybodysplitter);

								if (wkpend < 0)
								{
									bThreadMimeErr = true;
									break;
								}

								// wkp5 is the end of the part's Content-Disposition line, and
								// "name=" must lie before it.
								wkp5 = ArrayCmp.ByteFind(byarRcv, t + (pbybodysplitter.Length) + 1, byarCrLf);
								if (wkp5 < 0)
								{
									wkp5 = ArrayCmp.ByteSearch(byarRcv, t + (pbybodysplitter.Length) + 1, 0x0a);
								}
								if (wkp5 < 0)
								{
									bThreadMimeErr = true;
									break;
								}
								wkp = ArrayCmp.ByteFind(byarRcv, t, byarNameTag);
								if (wkp < 0)
								{
									bThreadMimeErr = true;
									break;
								}
								if (wkp >= wkp5)
								{
									bThreadMimeErr = true;
									break;
								}


								// The name runs from wkp + 6, just past name=", to the next quote,
								// so wk2 is the bare field name without '='.
								wkp1 = ArrayCmp.ByteSearch(byarRcv, wkp + 6, 0x22);
								if (wkp1 < 0)
								{
									bThreadMimeErr = true;
									break;
								}

								byarPart = null;

								// 2行めの属性値を取得
								byarPart = new byte[wkp1 - 1 - (wkp + 6) + 1];
								Array.Copy(byarRcv, wkp + 6, byarPart, 0, wkp1 - 1 - (wkp + 6) + 1);
								wk2 = Encoding.ASCII.GetString(byarPart);
								byarPart = null;
								wkp1 += 1;
								t = wkp1;
								wkp1 = ArrayCmp.ByteFind(byarRcv, wkp1, byarFileNameTag);
								// Only a filename=" on the same line as name= makes this a file
								// part; the 10 added below is that tag's length.
								if (wkp1 >= 0 && wkp1 < wkp5)	// filename= はこの部分の Content-Disposition 行にあるときのみ
								{

									wkp5 = ArrayCmp.ByteFind(byarRcv, wkp1 + 10, byarCrLf);
									if (wkp5 < 0)
									{
										wkp5 = ArrayCmp.ByteSearch(byarRcv, wkp1 + 10, 0x0a);
										if (wkp5 < 0)
										{
											bThreadMimeErr = true;
											break;
										}
									}

									wkp2 = ArrayCmp.ByteSearch(byarRcv, wkp1 + 10, 0x22);
									if (wkp2 < 0 || wkp2 > wkp5)
									{
										bThreadMimeErr = true;
										break;
									}

									byarPart = new byte[wkp2 - 1 - (wkp1 + 10) + 1];
									Array.Copy(byarRcv, wkp1 + 10, byarPart, 0, wkp2 - 1 - (wkp1 + 10) + 1);

									PerEnc enc = new PerEnc();
									wk3 = enc.GetPerEnc(byarPart);
									byarPart = null;
									if (enc != null) enc.Dispose();
									// A file part needs a Content-Type header. After its line end,
									// one more CRLF or LF, the blank line, is skipped to reach the
									// data.
									wkp1 = ArrayCmp.ByteFind(byarRcv, wkp1, byarContentTypeTag);
									if (wkp1 < 0)
									{
										bThreadMimeErr = true;
										break;
									}

									wkp1 = wkp1 + byarContentTypeTag.Length;

									int wkfind_1st_ret;
									wkfind_1st_ret = ArrayCmp.ByteFind(byarRcv, wkp1, byarCrLf);
									if (wkfind_1st_ret < 0)
									{
										wkfind_1st_ret = ArrayCmp.ByteSearch(byarRcv, wkp1, 0x0a);
										if (wkfind_1st_ret < 0)
										{
											bThreadMimeErr = true;
											break;
										}
										wkp1 = wkfind_1st_ret + 1;
									}
									else
									{
										wkp1 = wkfind_1st_ret + 2;
									}
									if ((wkp1 + 3) < byarRcv.Length && byarRcv[wkp1] == 0x0d && byarRcv[wkp1 + 1] == 0x0a)
									{
										wkp1 = wkp1 + 2;
									}
									else if ((wkp1 + 2) < byarRcv.Length && byarRcv[wkp1] == 0x0a)
									{
										wkp1 = wkp1 + 1;
									}
									if (wkp1 >= byarRcv.Length)
									{
										bThreadMimeErr = true;
										break;
									}
									// The data stops before the next boundary, minus its LF and,
									// with CRLF-style headers, its CR: "\r\n\r\nABC\r\n--b" yields
									// "ABC".
									wkpdataend = wkpend - 1; //本文の附近に\r\nがあるはずなので探索
									if (byarRcv[wkpdataend] == 0x0a)
									{
										wkpdataend--;
									}
									if (bExistBodyFlag == true && byarRcv[wkpdataend] == 0x0d)
									{
										wkpdataend--;
									}

									byarPart = new byte[wkpdataend - wkp1 + 1];
									Array.Copy(byarRcv, wkp1, byarPart, 0, wkpdataend - wkp1 + 1);
									t = wkp1 + wkpend - wkp1 + 1;

									HttpRequestData_Upload[] wkUpLoadDatas;
									wkUpLoadDatas = null;
									// The uploads array grows by one slot per file part, copying
									// earlier entries, so order matches the body.
									if (pUpLoadDatas == null)
									{
										wkUpLoadDatas = new HttpRequestData_Upload[1];
									}
									else
									{
										wkUpLoadDatas = new HttpRequestData_Upload[pUpLoadDatas.Length + 1];
										for (int i = 0; i < pUpLoadDatas.Length; i++)
										{
											wkUpLoadDatas[i] = pUpLoadDatas[i];
										}
									}
									pUpLoadDatas = null;
									pUpLoadDatas = wkUpLoadDatas;
									pUpLoadDatas[pUpLoadDatas.Length - 1] = new HttpRequestData_Upload();

									// 今のがマルチパートである
									HttpRequestData_Upload p = pUpLoadDatas[pUpLoadDatas.Length - 1];
									p.m_byarFileData = byarPart;
									p.m_strAttr = wk2;
									p.m_strFileName = wk3;
									// これを作るのが本業
								}
								else
								{
									// マルチパートのファイルではない項目である
									//
									// 2行めは属性値
									// 3行めに属性値
									// 4行めは改行コード

									// ポインタを加工して
									for (ii = 0; ii < 2; ii++)
									{
										if (t >= byarRcv.Length)
										{
											bThreadMimeErr = true;
											break;
										}
										// The two passes each skip an optional CR then an optional
										// LF, ending first the Content-Disposition line and then
										// the blank line, which leaves t on the value.
										if (byarRcv[t] == 0x0d)
											t = t + 1;
										if (byarRcv[t] == 0x0a)
											t = t + 1;
									}

									wkp5 = ArrayCmp.ByteFind(byarRcv, t, byarCrLf);
									if (wkp5 < 0)
									{
										wkp5 = ArrayCmp.ByteSearch(byarRcv, t, 0x0a);
										if (wkp5 < 0)
										{
											bThreadMimeErr = true;
											break;
										}
									}

									// ここに属性値が入る
									byarPart = new byte[wkp5 - 1 - t + 1];
									Array.Copy(byarRcv, t, byarPart, 0, byarPart.Length);
									wk3 = System.Text.Encoding.ASCII.GetString(byarPart);
									t = t + byarPart.Length;
									byarPart = null;

									if (HttpAttr.ContainsKey(wk2) == false)	// 同じ名前 (ヘッダと同じ名前も) は最初の値のまま
										HttpAttr.Add(wk2, wk3);

								}
								// 終端の区切り文字列なら終了
								if ((wkpend + (pbybodysplitter.Length) + 2 < byarRcv.Length) && byarRcv[wkpend + (pbybodysplitter.Length) + 0] == 0x2D && byarRcv[wkpend + (pbybodysplitter.Length) + 1] == 0x2D)
								{
									// Two '-' right after the next boundary mark the closing
									// boundary; otherwise that boundary starts the next part.
									break;
								}
								t = wkpend;
							}
						}



						if (bThreadMimeErr == true)
						{
							return false;
						}

						strBodyTag = null;
						pbybodysplitter = null;
						byarCrLf = null;
						byarNameTag = null;
						byarFileNameTag = null;
						byarContentTypeTag = null;
					}
					#endregion

				}
				else
				{
					#region  kwdarg是非翻訳

					wkp = nBodyNo;
					while (nHead < byarRcv.Length)
					{
						// Each url-encoded key runs through its '=' inclusive, so "a=1&b=2" stores
						// "a=" with "1" and "b=" with "2". Header keys end in ' ' or ':', so the
						// two kinds cannot collide.
						wkp1 = ArrayCmp.ByteSearch(byarRcv, wkp, 0x3D);
						if (wkp1 < 0)
							break;

						strwk1 = System.Text.Encoding.ASCII.GetString(byarRcv, wkp, wkp1 - wkp + 1);

						// A value ends at the next '&', else CR, else LF, else the buffer end, and
						// is stored without percent decoding.
						wkp2 = ArrayCmp.ByteSearch(byarRcv, wkp, 0x26);
						if (wkp2 < 0)
							wkp2 = ArrayCmp.ByteSearch(byarRcv, wkp, 0x0d);
						if (wkp2 < 0)
							wkp2 = ArrayCmp.ByteSearch(byarRcv, wkp, 0x0a);
						if (wkp2 < 0)
							wkp2 = byarRcv.Length;

						strwk2 = System.Text.Encoding.ASCII.GetString(byarRcv, wkp1 + 1, wkp2 - 1 - (wkp1 + 1) + 1);

						if (HttpAttr.ContainsKey(strwk1) == false)	// 同じ名前の項目 (チェックボックス等) は最初の値のまま
							HttpAttr.Add(strwk1, strwk2);

						if (wkp2 < byarRcv.Length && (byarRcv[wkp2] == 0x0d || byarRcv[wkp2] == 0x0a))
							break;

						wkp2++;
						wkp = wkp2;
						nHead = wkp;
					}
					#endregion
				}

				// パース部分を作る
				pHttpReq.m_srtAttr = HttpAttr;
				// Both are assigned before the request line is checked, so a request that is
				// neither GET nor POST returns false with them already set.
				pHttpReq.m_arUpLoadDatas = pUpLoadDatas;

				// GETコマンドが使われていれば除去

				if (HttpAttr.ContainsKey("GET "))
				{
					// The target is cut at " HTTP". GET_FileName gets it UTF-8 percent-decoded,
					// while the ".cgi" test and CGI_Arg use the raw text: "/a.cgi?x=1" gives type
					// CGI and CGI_Arg "?x=1".
					pHttpReq.RequestType = HttpRequestData.REQUESTType_GET;

					strwk0 = (string)HttpAttr["GET "];
					wkp2 = strwk0.IndexOf(" HTTP");
					if (wkp2 > 0)
						strwk0 = strwk0.Substring(0, wkp2);

					perenc1 = new PerEnc();
					pHttpReq.GET_FileName = perenc1.GetPerEncUTF8(strwk0);
					if (perenc1 != null) perenc1.Dispose();

					// CGI処理（"cgi"があれば取り除く？）
					wkp = strwk0.IndexOf(".cgi");
					if (wkp >= 0)
					{
						pHttpReq.RequestType = HttpRequestData.REQUESTType_CGI;

						pHttpReq.CGI_Arg = strwk0.Substring(wkp + ".cgi".Length);
					}
				}
				else if (HttpAttr.ContainsKey("POST "))
				{
					//POSTの場合は後に続くデータをパース情報に入れる
					pHttpReq.RequestType = HttpRequestData.REQUESTType_POST;
					strwk0 = (string)HttpAttr["POST "];
					wkp1 = strwk0.IndexOf(" HTTP");
					if (wkp1 > 0)
						strwk0 = strwk0.Substring(0, wkp1);
					pHttpReq.GET_FileName = strwk0;

					//配列をKKE形式から分解してデータ部分になる文字列を探す
					IList key_list = HttpAttr.GetKeyList();

					string strKeyValue = "";

					// Walking the sorted keys backwards and prepending rebuilds the fields in
					// ascending key order, each followed by '&', as in "a=1&b=2&". Keys without
					// '=', such as headers and multipart field names, are left out.
					for (int i = key_list.Count - 1; i >= 0; i--)
					{
						strwk1 = (string)key_list[i];
						strwk2 = (string)HttpAttr[strwk1];

						if ((strwk1.IndexOf("=") >= 0))
						{
							// 本文の項目は全て "名前=値&" としてつなぐ
							strKeyValue = strwk1 + strwk2 + "&" + strKeyValue;
						}
					}
					if (key_list is IDisposable) ((IDisposable)key_list).Dispose();

					// 分解処理
					pHttpReq.POST_srtData = new SortedList();
					if (strKeyValue != null)
					{
						wkp3 = 0;
						// Each piece is split at its first '=', which stays in the key. With no
						// fields, strKeyValue is empty and the branch below adds one entry with an
						// empty key and value.
						wkp2 = strKeyValue.IndexOf("&");

						if (wkp2 >= 0)
						{
							while (wkp2 >= 0)
							{
								strwkA = strKeyValue.Substring(wkp3, wkp2 - 1 - wkp3 + 1);
								//分解
								wkpEqual = strwkA.IndexOf("=");
								if (wkpEqual >= 0)
								{
									strwkValue = strwkA.Substring(0, wkpEqual + 1);
									strwkValue2 = strwkA.Substring(wkpEqual + 1);
									pHttpReq.POST_srtData.Add(strwkValue, strwkValue2);
								}
								wkp3 = wkp2 + 1; //次の情報へ

								// もう処理終わって大丈夫！
								if (wkp3 >= strKeyValue.Length)
								{
									break;
								}

								// strKeyValueの次の&のポインタを求める
								wkp2 = strKeyValue.IndexOf("&", wkp3);
								if (wkp2 == -1)
								{
									if (wkp3 < strKeyValue.Length)
									{
										// 穴だらけストリームの場合の奴
										wkp2 = strKeyValue.Length;
									}
									else
									{
										// 次は無いので終了
										break;
									}

								}
							}
						}
						else
						{
							//&が存在しないならこのループはなし
							wkpEqual = strKeyValue.IndexOf("=");
							strwkValue = strKeyValue.Substring(0, wkpEqual + 1);
							strwkValue2 = strKeyValue.Substring(wkpEqual + 1);
							pHttpReq.POST_srtData.Add(strwkValue, strwkValue2);
						}
					}

				}
				else
				{
					return bBodyStartFlag;
				}

				// とりあえずデフォルトのブラウザ
				pHttpReq.UserAppType = HttpRequestData.USERAPPTYPE_ELSE;
				if (HttpAttr.ContainsKey("User-Agent:"))
				{
					// パーソナルかどうかの判定

					strwk0 = (string)HttpAttr["User-Agent:"];

					// The checks are case-sensitive and the PC test comes first, so a string
					// containing both "Windows" and "DoCoMo" counts as PC.
					if (strwk0.IndexOf("Windows") != -1 || strwk0.IndexOf("Macintosh") != -1 || strwk0.IndexOf("UNIX") != -1)
					{
						pHttpReq.UserAppType = HttpRequestData.USERAPPTYPE_PC;
					}
					else if (strwk0.IndexOf("DoCoMo") != -1)
					{
						// Nu2 docomo で使われている文字だが
						pHttpReq.UserAppType = HttpRequestData.USERAPPTYPE_DOCOMO;

					}
				}
				if (pHttpReq.m_byarRcv != null)
				{
					pHttpReq.m_byarRcv = null;
				}

				// The whole buffer is kept, headers included, while m_byarContents gets just the
				// nWk body bytes from nBodyNo.
				pHttpReq.m_byarRcv = new byte[byarRcv.Length];
				Array.Copy(byarRcv, 0, pHttpReq.m_byarRcv, 0, byarRcv.Length);

				// 本体
				if (nWk >= 0)
				{
					if (pHttpReq.m_byarContents != null)
					{
						pHttpReq.m_byarContents = null;
					}

					pHttpReq.m_byarContents = new byte[nWk];

					Array.Copy(byarRcv, nBodyNo, pHttpReq.m_byarContents, 0, nWk);
				}

				pHttpReq.ClientIp = strRemoteIp;
				pHttpReq.ClientPort = iRemotePort;



				bBodyStartFlag = true; // 解析おｋ

				return bBodyStartFlag;
				#endregion
			}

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
