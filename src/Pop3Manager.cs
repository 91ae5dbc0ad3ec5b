/*
 * Runs a POP3 session over a plain TCP socket, with the server name, port, user and password read
 * through IniInfo. ConnectPop3 opens the socket, checks the greeting and logs in with USER and
 * PASS. GetListPop3 sends LIST and builds m_arMailDatas with one entry per listed message. RcvPop3
 * then sends RETR for each entry, splits the reply into headers and body bytes, and decodes them.
 * DeletePop3 sends DELE and ExitPop3 sends QUIT and closes. Every later step uses m_s, and most
 * also use m_arMailDatas, without null checks, so the calls must follow that order, and most
 * failure paths close m_s and set it to null.
 */
using System;
using System.Text;

namespace nsSvcMHttp
{
	public class Pop3Manager : System.IDisposable
	{
		/// <summary>
		/// One entry per line of the last LIST reply, in listing order. The index is a position,
		/// and the server's message number is kept in m_MessageNo. GetListPop3 rebuilds it,
		/// RcvRawMailInPop3 fills headers and body, and EraseMailData disposes it.
		/// </summary>
		public MailDataCage[] m_arMailDatas;
		/// <summary>
		/// Connection made by ConnectPop3. It is set to null after ExitPop3 and on most error
		/// paths, so any later call needs a new successful ConnectPop3 first.
		/// </summary>
		public System.Net.Sockets.Socket m_s;

		public Pop3Manager()
		{
			m_s = null;
			m_arMailDatas = null;
		}
		/// <summary>
		/// Exceptions from Close or Dispose are caught, so the socket reference is still cleared
		/// and the mail data still erased.
		/// </summary>
		private void ReleaseResources()
		{
			System.Exception eWk1 = null;
			if(null != m_s) {
				try {
					m_s.Close();
					m_s.Dispose();
				} catch( System.Exception eWk2 ){
					eWk1 = eWk2;
				}
				m_s = null;
			}
			EraseMailData();
		}
		/// <summary>
		/// Returns true only when the greeting, the USER reply and the PASS reply each match their
		/// expected text. Every failure closes the socket, nulls m_s and returns false.
		/// </summary>
		public bool ConnectPop3() 
		{
			System.Net.Sockets.Socket s = null;
			byte[] byarRcv = null;
			string sWk2 = null;
			int nWk1;
			bool blBool1;
			string sUser = null;
			byte[] byarSnd = null;
			byte[] byarUser = null;
			byte[] byarPswd = null;
			bool blRetVal = false;
			LogP elogp = null;

			elogp = new LogP();
			elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : "+46+": CreateReadSocket 呼び出し");
			s = CreateMailReadSocket();
			if(null == s)
			{
				elogp.Dispose();
				return blRetVal;
			}
			m_s = s;

			byarRcv = null;
			elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : "+70+": 初回接続のRecieve 呼び出し");
			// Waits 2 seconds in dot-end mode. A greeting such as "+OK x POP3 server ready.\r\n"
			// ends the read because '.' is the third byte from the end.
			nWk1 = RcvDataInPop3(ref byarRcv,2,true);
			if(nWk1 < 0)
			{
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarRcv = null;
				return blRetVal;
			}
			sWk2 = Encoding.ASCII.GetString(byarRcv);
			byarRcv = null;
			blBool1 = false;
			// This length check keeps the Substring below from throwing on a short reply.
			if(sWk2.Length < 4)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : 接続直後に +OK より短い文字が返ってきた。エラー。");
				blBool1 = true;
			}
			if((blBool1 == false) && (sWk2.Substring(0,4) != "+OK "))
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : 接続直後に +OK 以外がサーバーから戻って来た。エラー。");
				blBool1 = true;
			}
			if((blBool1 == false))
			{
				// The greeting from the first " POP3 " to the end must be exactly " POP3 server
				// ready." plus CRLF or LF, so any trailing text after it fails.
				nWk1 = sWk2.IndexOf(" POP3 ");
				if(nWk1 < 0)
				{
					elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : 接続直後の受信データに文字列\" POP3 \"が無い。エラー 。");
					blBool1 = true;
				}
			}
			if((false == blBool1) && (sWk2.Substring(nWk1) != " POP3 server ready.\r\n") && (sWk2.Substring(nWk1) != " POP3 server ready.\n"))
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : 接続直後の受信データに文字列\" POP3 server ready.\\n\"が無い 。エラー。");
				blBool1 = true;
			}
			if(blBool1 == true)
			{
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				return blRetVal;
			}

			// Builds "USER <name>\r\n": the 5-byte prefix is grown by the name length plus 2. For
			// a 3-byte name the array is 10 bytes, with CR at index 8 and LF at index 9.
			byarSnd = new byte[5];
			byarSnd[0] = (byte)'U';
			byarSnd[1] = (byte)'S';
			byarSnd[2] = (byte)'E';
			byarSnd[3] = (byte)'R';
			byarSnd[4] = (byte)' ';
			sUser = GetUserNameFromIni();
			byarUser = Encoding.ASCII.GetBytes(sUser);
			System.Array.Resize<byte>(ref byarSnd, byarSnd.Length+byarUser.Length+2);
			System.Array.Copy(byarUser,0,byarSnd,5,byarUser.Length);
			byarSnd[byarUser.Length+5] = (byte)'\r';
			byarSnd[byarUser.Length+6] = (byte)'\n';
			byarUser = null;
			elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : "+186+": USER xxx 送信");
			// A short Send is treated as an error and nothing is resent.
			nWk1 = m_s.Send(byarSnd);
			if(nWk1 != byarSnd.Length)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : USER 送信をしようとして全て送れずエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarSnd = null;
				return blRetVal;
			}
			byarSnd = null;
			elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : "+224+": USER xxx 後の Recive 呼び出し");
			// Not in dot-end mode, so the first chunk that ends in '\n' finishes the read.
			nWk1 = RcvDataInPop3(ref byarRcv,2,false);
			if(nWk1 < 0)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : "+231+": USER xxx 後の Recive 呼び出しでエラー");
				m_s.Close();
				s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarRcv = null;
				return blRetVal;
			}
			sWk2 = Encoding.ASCII.GetString(byarRcv);
			byarRcv = null;
			// From here blBool1 has the opposite meaning: true means the reply is still
			// acceptable.
			blBool1 = true;
			// 28 is the length of "+OK please send PASS command". Only this prefix is compared, so
			// text after it is allowed.
			if(sWk2.Length < 28)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : USER xxx 送信後の受信データが短過ぎてエラー。");
				blBool1 = false;
			}
			if((blBool1 == true) && (sWk2.Substring(0,28) != "+OK please send PASS command"))
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : USER xxx 送信後の受信データ \"OK please send PASS command\" が無い。エラー。");
				blBool1 = false;
			}
			if(blBool1 == false)
			{
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				return blRetVal;
			}
			// "PASS <password>\r\n" is built with the same layout as the USER command.
			byarSnd = new byte[5];
			byarSnd[0] = (byte)'P';
			byarSnd[1] = (byte)'A';
			byarSnd[2] = (byte)'S';
			byarSnd[3] = (byte)'S';
			byarSnd[4] = (byte)' ';
			sWk2 = GetPasswordFromIni();
			byarPswd = Encoding.ASCII.GetBytes(sWk2);
			System.Array.Resize<byte>(ref byarSnd, byarSnd.Length+byarPswd.Length+2);
			System.Array.Copy(byarPswd,0,byarSnd,5,byarPswd.Length);
			byarSnd[byarPswd.Length+5] = (byte)'\r';
			byarSnd[byarPswd.Length+6] = (byte)'\n';
			byarPswd = null;
			elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : "+308+": PASS xxx 送信");
			nWk1 = m_s.Send(byarSnd);
			if(nWk1 != byarSnd.Length)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : PASS xxx 送信をしようとして全て送れずエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarSnd = null;
				return blRetVal;
			}
			byarSnd = null;
			elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : "+347+": PASS xxx 送信後の Recceive 呼び出し");
			nWk1 = RcvDataInPop3(ref byarRcv,2,false);
			if(nWk1 < 0)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : OK sample-user is welcome here 受信時にエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarRcv = null;
				return blRetVal;
			}
			sWk2 = Encoding.ASCII.GetString(byarRcv);
			byarRcv = null;
			// The login reply must equal "+OK <user> is welcome here" followed by CRLF or LF,
			// using the configured user name.
			sUser = GetUserNameFromIni();
			string sWk4 = "+OK " + sUser + " is welcome here" + "\r\n";
			string sWk3 = "+OK " + sUser  + " is welcome here" + "\n";
			if((sWk2 != sWk4)&&(sWk2 != sWk3))
			{
				elogp.LogOFWithDate(0,"Pop3Manager::ConnectPop3 : PASS 送信後の受信データに \""+sUser+"\" が見つからないためエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				return blRetVal;
			}
			elogp.Dispose();

			return true;
		}
		/// <summary>
		/// Returns true after the message count and every listing line parsed. nMailCnt is replaced
		/// by a new array of the server's message numbers, and m_arMailDatas gets the same numbers.
		/// On any format mismatch the socket is closed, the data erased and nMailCnt set to null.
		/// </summary>
		public bool GetListPop3(ref int[] nMailCnt)
		{
			LogP elogp = null;
			byte [] byarRcv = null;
			bool blRetCode = true;
			int nWk1;
			int nWk3;
			byte[] byarSnd = null;
			int nMailNum = 0;
			int nWk4;

			elogp = new LogP();
			byarSnd = new byte[6];
			byarSnd[0] = (byte)'L';
			byarSnd[1] = (byte)'I';
			byarSnd[2] = (byte)'S';
			byarSnd[3] = (byte)'T';
			byarSnd[4] = (byte)'\r';
			byarSnd[5] = (byte)'\n';
			elogp.LogOFWithDate(0,"Pop3Manager::GetListPop3 : "+561+": LIST 送信");
			nWk1 = m_s.Send(byarSnd);
			if(nWk1 != byarSnd.Length)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::GetListPop3 : LIST が全て送れずエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarSnd = null;
				return false;
			}
			byarSnd = null;

			elogp.LogOFWithDate(0,"Pop3Manager::GetListPop3 : "+604+": LIST 送信後のデータ受信");
			byarRcv = null;
			// Uses a 20-second budget in dot-end mode, because the listing is a multi-line reply
			// ending in ".".
			nWk1 = RcvDataInPop3(ref byarRcv,20,true);
			if(nWk1 < 0)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::GetListPop3 : LIST 送信後の受信待ちでタイムアウトエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarRcv = null;
				return false;
			}
			string sWk2;
			sWk2 = Encoding.ASCII.GetString(byarRcv);
			nMailNum = 0;

			// Starts at byte 4 to skip "+OK " without checking it. For "+OK 3 messages\r\n" the
			// digits give 3 and the scan stops at the space at index 5, where " messages" must
			// follow.
			for(nWk1=4; nWk1<byarRcv.Length; nWk1++)
			{
				if((byarRcv[nWk1] >= (byte)'0')&&(byarRcv[nWk1] <= (byte)'9'))
				{
					nMailNum *= 10;
					nMailNum += (byarRcv[nWk1] - '0');
				} else {
					break;
				}
			}
			if(sWk2.Substring(nWk1,9) != " messages")
			{
				elogp.LogOFWithDate(0,"Pop3Manager::GetListPop3 : LIST 送信後の受信データ内に messages が無くてエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarRcv = null;
				return false;
			}

			// The caller's array is replaced, not filled in place, and its new length is the
			// announced count.
			if(nMailCnt != null)
			{
				nMailCnt = null;
			}
			nMailCnt = new int[nMailNum];
			// The previous entries are disposed before the new array is built.
			EraseMailData();
			m_arMailDatas = new MailDataCage[nMailNum];
			for(nWk1 = 0; nWk1<nMailNum; nWk1++)
			{
				m_arMailDatas[nWk1] = new MailDataCage();
			}
			// Moves past " messages" and one line end, either LF or CRLF, to the first listing
			// line.
			nWk1 = sWk2.IndexOf(" messages");
			nWk1 += 9;
			if(sWk2.Substring(nWk1,1) == "\n")
			{
				nWk1++;
			}
			else if(sWk2.Substring(nWk1,2) == "\r\n")
			{
				nWk1 += 2;
			}
			// From here blRetCode true means the listing is malformed.
			blRetCode = false;
			for(nWk3 = 0; nWk3<nMailNum; nWk3++)
			{
				if(nWk1 >= byarRcv.Length)
				{
					blRetCode = true;
					break;
				}
				// Each listing line gives its leading digits as the message number, and the rest
				// of the line (the size) is skipped. For "1 120\r\n2 340\r\n.\r\n" the numbers are
				// 1 and 2, and the scan stops on the final '.'.
				nWk4 = 0;
				while(nWk1 < byarRcv.Length)
				{
					if((byarRcv[nWk1] < (byte)'0')||(byarRcv[nWk1] > (byte)'9'))
					{
						break;
					}
					nWk4 *= 10;
					nWk4 += (byarRcv[nWk1]- '0');
					nWk1++;
				}
				if(nWk1 >= byarRcv.Length)
				{
					blRetCode = true;
					break;
				}
				m_arMailDatas[nWk3].m_MessageNo = nWk4;
				nMailCnt[nWk3] = nWk4;
				while(nWk1 < byarRcv.Length)
				{
					// A CR not followed by LF is stepped back over and treated as an ordinary byte
					// of the line.
					if(byarRcv[nWk1] == '\r')
					{
						nWk1++;
						if((nWk1 < byarRcv.Length) && (byarRcv[nWk1] == '\n'))
						{
							nWk1++;
							break;
						}
						nWk1--;
					}
					if(byarRcv[nWk1] == '\n')
					{
						nWk1++;
						break; // while
					}
					nWk1++;
				}
			}
			
			// After exactly the announced number of lines, the next byte must be the terminating
			// '.'. Extra lines, or data that ends early, count as an error.
			if(nWk1 < byarRcv.Length)
			{
				if(byarRcv[nWk1] != '.')
				{
					blRetCode = true;
				}
			} else {
				blRetCode = true;
			}
			byarRcv = null;
			if(blRetCode == true)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::GetListPop3 : LIST 送信後の受信データ内を精査して認識出来ない形式のためエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				EraseMailData();
				nMailCnt = null;
				nMailCnt = null;
				return false;
			}
			elogp.Dispose();
			return true;
		}
		/// <summary>
		/// Fetches entries 0 to nMailNum-1 of m_arMailDatas, so nMailNum must not exceed the length
		/// set by GetListPop3. The return value of FormatMailDataCages is not checked.
		/// </summary>
		public bool RcvPop3(int nMailNum)
		{
			LogP elogp = null;

			elogp = new LogP();
			elogp.LogOFWithDate(0,"Pop3Manager::RcvPop3 : "+824+": RcvRawMailInPop3() 呼び出し");
			if(false == RcvRawMailInPop3(nMailNum))
			{
				elogp.LogOFWithDate(0,"Pop3Manager::RcvPop3 : RcvRawMailInPop3 呼び出しでエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				return false;
			}
			elogp.LogOFWithDate(0,"Pop3Manager::RcvPop3 : "+842+": FormatMailDataCages() 呼び出し");
			FormatMailDataCages(ref m_arMailDatas);
			elogp.Dispose();

			return true;
		}
		/// <summary>
		/// nMailCnt is an index into m_arMailDatas, not a server message number. On failure the
		/// socket is left open and nothing is logged.
		/// </summary>
		public bool DeletePop3(int nMailCnt)
		{
			byte[] byarSnd = null;
			bool blRetVal = false;
			string sWk1=String.Empty,sWk2=String.Empty;
			byte[] byarRcv = null;

			byarSnd = Encoding.ASCII.GetBytes("DELE "+System.Convert.ToString(m_arMailDatas[nMailCnt].m_MessageNo)+"\r\n");
			int nWk1 = m_s.Send(byarSnd);
			if(nWk1 != byarSnd.Length)
			{
				byarSnd = null;
				return blRetVal;
			}
			byarSnd = null;

			byarRcv = null;
			int nWk2 = RcvDataInPop3(ref byarRcv,2,false);
			if(nWk2 < 0)
			{
				return blRetVal;
			}
			sWk2 = Encoding.ASCII.GetString(byarRcv);
			byarRcv = null;
			sWk1 += "+OK";
			// The reply must be exactly "+OK" plus CRLF or LF, so any text after "+OK" makes the
			// result false.
			if((sWk2 != sWk1+"\r\n")&&(sWk2 != sWk1 + "\n"))
			{
				blRetVal = false;
			}
			else
			{
				blRetVal = true;
			}
			return blRetVal;
		}
		/// <summary>
		/// The signing-off reply must equal "+OK &lt;user&gt; POP3 server signing off." plus a line
		/// end. It ends in ".\r\n", which also ends the dot-end read early.
		/// </summary>
		public bool ExitPop3()
		{
			LogP elogp = null;
			byte[] byarSnd = null;
			byte[] byarRcv = null;
			bool blRetVal = false;
			string sWk2;
			string sUser = null;
			string sResWk1 = null;
			string sResWk2 = null;
			elogp = new LogP();

			byarSnd = Encoding.ASCII.GetBytes("QUIT"+"\r\n");
			elogp.LogOFWithDate(0,"Pop3Manager::CheckSvrMail : "+1739+": QUIT 送信");
			int nWk1 = m_s.Send(byarSnd);
			if(nWk1 != byarSnd.Length)
			{
				elogp.LogOFWithDate(0,"Pop3Manager::CheckSvrMail : QUIT を送信しようとして全て送信出来ずエラー");
				m_s.Close();
				m_s.Dispose();
				m_s = null;
				elogp.Dispose();
				byarSnd = null;
				return blRetVal;
			}
			byarSnd = null;

			byarRcv = null;
			elogp.LogOFWithDate(0,"Pop3Manager::CheckSvrMail : "+1784+": QUIT 送信後の Receive 呼び出し");
			int nWk2 = RcvDataInPop3(ref byarRcv,3,true);
			if(nWk2 < 0)
			{
				// タイムアウトしても構わない。最後のデータを受信と共にいきなりTCPがクローズする 感じだったから。
			} else {
				elogp.LogOFWithDate(0,"Pop3Manager::CheckSvrMail : "+1825+": QUIT 送信後の Receive 呼び出し完了");
				sWk2 = Encoding.ASCII.GetString(byarRcv);
				sUser = GetUserNameFromIni();
				sResWk1 = "+OK " + sUser   + " POP3 server signing off." + "\r\n";
				sResWk2 = "+OK " + sUser + " POP3 server signing off." + "\n";
				if((sWk2 != sResWk1) && (sWk2 != sResWk2 ))
				{
					elogp.LogOFWithDate(0,"Pop3Manager::CheckSvrMail : QUIT を送信後の受信データ内に"+sResWk1+"が見つからずエラー");
					byarRcv = null;
					m_s.Close();
					m_s.Dispose();
					m_s = null;
					return blRetVal;
				}
			}
			byarRcv = null;
			// An exception from Close is ignored, and the socket is still disposed and cleared.
			try{
				m_s.Close();
			} catch (System.Exception eWk1){
			}
			m_s.Dispose();
			m_s = null;
			elogp.Dispose();

			return true;
		}

		/// <summary>
		/// Disposes each non-null entry and drops the array. It does nothing when no array exists.
		/// </summary>
		public void EraseMailData()
		{
			int nWk1;

			if(null != m_arMailDatas)
			{
				for(nWk1=0;nWk1<m_arMailDatas.Length; nWk1++)
				{
					m_arMailDatas[nWk1]?.Dispose();
				}
				m_arMailDatas = null;
			}
			m_arMailDatas = null;
		}
		/// <summary>
		/// Returns null when reading the server name or port fails, when DNS lookup throws, or when
		/// no resolved address accepts a connection. The host name starts as "localhost" and is
		/// passed to ReadIni by ref.
		/// </summary>
		private System.Net.Sockets.Socket CreateMailReadSocket()
		{
			System.Net.Sockets.Socket GetSocket = null;
			IniInfo p3Ini = null;
			string wkHostName = null;
			System.ValueType wkObj1 = null;
			System.Net.IPHostEntry hostKobetuDns = null;
			System.Exception eWk1 = null;
			System.Collections.IEnumerator  wkEnm = null;
			System.Net.IPAddress wkDnsEntry;
			System.Net.IPEndPoint point = null;
			System.Exception excp = null;

			GetSocket = null;

			wkHostName = "localhost";
			wkObj1 = null;
			p3Ini = new IniInfo();
			if(false == p3Ini.ReadIni(IniInfo.KeyTable.STR_MAILMANAGE_POLLMAILSVR_SVRNAME,ref wkHostName)){
				p3Ini.Dispose();
				return GetSocket;
			}
			// The port arrives as a boxed value, and the unboxing cast below needs it to be a
			// boxed int.
			if(p3Ini.ReadIni(IniInfo.KeyTable.STR_MAILMANAGE_POLLMAILSVR_SVRPORT,ref wkObj1) == false)
			{	
				p3Ini.Dispose();
				return GetSocket;
			}
			try
			{
				hostKobetuDns = System.Net.Dns.GetHostEntry(wkHostName);
			} catch(System.Exception eWk2) {
				eWk1 = eWk2;			// デバッグ用にグレー対策
				return GetSocket;
			}
			// Addresses are tried in the order DNS returns them, and the first one that connects
			// is kept.
			wkEnm = hostKobetuDns.AddressList.GetEnumerator();
			// DNSが返した名前の通りのIPアドレスを持つ機器にコネクトする
			// パーソナルファイヤーウォールがローカルホストのコネクトを禁止しており
			// 「ローカルホスト」では繋がらない事に注意が必要
			while(wkEnm.MoveNext() == true)
			{
				wkDnsEntry = (System.Net.IPAddress) wkEnm.Current;
				point = new System.Net.IPEndPoint(wkDnsEntry,(int)wkObj1);
				// (AddressFamlyは通信方式の指定)
				// SocketType.Streamは、信頼性確立、双方向、バイトの流れに基いた通信方式をとれる
				// ProtocolType.Tcpはそのための手段指定
				System.Net.Sockets.Socket wkSock;
				wkSock = new System.Net.Sockets.Socket(point.AddressFamily, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
				try
				{
					wkSock.Connect(point);
				} catch(System.Exception excpWk ) {
					excp = excpWk;	// デバッグ時のグレー回避
					wkSock.Dispose();
					continue;	// 次のアドレスを試す (全て駄目なら下で null を返す)
				}
				if(true == wkSock.Connected)
				{
					GetSocket = wkSock;
					break;
				}
			}
			if(GetSocket == null)
			{
				p3Ini.Dispose();
				return GetSocket;
			}
			// Each Receive blocks for at most about one second, so the receive loops recheck their
			// deadlines at about that interval.
			GetSocket.ReceiveTimeout = 1000;
			p3Ini.Dispose();

			return GetSocket;
		}
		/// <summary>
		/// Runs over every entry in the array, not only the fetched ones. It decodes header values,
		/// collects Received headers, sets sender, subject and date, and decodes the body by
		/// charset. blRetVal is never changed, so the result is false on every path.
		/// </summary>
		private bool FormatMailDataCages(ref MailDataCage[] arMail)
		{
			bool blRetVal = false;

			int nWk1,nWk2,nWk3 = 0,nWk5,nWk6;
			MailDataCage MailDat = null;

			System.Collections.IList kList;
			string sWk1;
			MimeLineEncoding MimeConv = null;
			MimeConv = new MimeLineEncoding();

			for(nWk1 = 0; nWk1<arMail.Length;nWk1++)
			{
				MailDat = arMail[nWk1];
				// Keys include the trailing ": " as stored by RcvRawMailInPop3. SetByIndex only
				// replaces values, so the key list stays valid during the loop.
				kList = MailDat.m_srtAttr.GetKeyList();

				for(nWk2=0;nWk2<kList.Count;nWk2++)
				{
					sWk1 = (string) kList[nWk2];
					string stWk1;
					stWk1 = (string)MailDat.m_srtAttr[sWk1];
					stWk1 = MimeConv.GetMimeEncoding(stWk1);
					MailDat.m_srtAttr.SetByIndex(MailDat.m_srtAttr.IndexOfKey(sWk1),stWk1);
				}

				// Collects "Received: ", "Received: 2", "Received: 3" and so on until the first
				// missing number, which keeps the order the headers had in the mail.
				for(nWk2 = 1; ; nWk2++)
				{
					sWk1 = "Received: ";	// 2つめからは "Received: 2" のように格納されている
					if(nWk2 > 1)
						sWk1 += System.Convert.ToString(nWk2);
					if(MailDat.m_srtAttr.Contains(sWk1) == true)
					{
						if(MailDat.m_strarReciver == null)
						{
							MailDat.m_strarReciver = new string[1];
							MailDat.m_strarReciver[0] = (string) MailDat.m_srtAttr[sWk1];
						} else {
							System.Array.Resize<string>(ref MailDat.m_strarReciver ,MailDat.m_strarReciver.Length+1);
							MailDat.m_strarReciver[MailDat.m_strarReciver.Length-1] = (string) MailDat.m_srtAttr[sWk1];
						}
					} else break;
				}
				// From is preferred and Return-Path is the fallback. If neither exists,
				// m_strSender is left as it was.
				sWk1 = "From: ";
				if(MailDat.m_srtAttr.Contains(sWk1) == true)
				{
					MailDat.m_strSender = (string)MailDat.m_srtAttr[sWk1];
				} else {
					sWk1 = "Return-Path: ";
					if(MailDat.m_srtAttr.Contains(sWk1) == true)
					{
						MailDat.m_strSender = (string)MailDat.m_srtAttr[sWk1];
					}
				}
				sWk1 = "Subject: ";
				if(MailDat.m_srtAttr.Contains(sWk1) == true)
				{
					MailDat.m_strSubject = (string)MailDat.m_srtAttr[sWk1];
				}
				System.DateTime dWk1 = System.DateTime.MinValue;
				int nWk4;

				sWk1 = "Date: ";
				if(MailDat.m_srtAttr.Contains(sWk1))
				{
					// 読めない Date は m_dteDate を設定しない
					try
					{
						string sWk2;
						int nWk;

						sWk2 = (string)MailDat.m_srtAttr[sWk1];
						byte[] byarWk;
						byarWk = System.Text.Encoding.ASCII.GetBytes(sWk2);
						// Parsing is positional: day digits up to a space, three month letters,
						// year digits up to a space, then hour:minute:second up to a space. A zone
						// suffix is ignored. For a day "5" followed by "Mar" the month becomes 3.
						nWk = (sWk2.IndexOf(',') >= 0) ? sWk2.IndexOf(',') + 2 : 0;	// 曜日 ("Tue, ") は省略できる
						int nWMonDay;
						nWMonDay = 0;
						while(byarWk[nWk] != ' ')
						{
							nWMonDay *= 10;
							nWMonDay += (byarWk[nWk] -(byte) '0');
							nWk++;
						}
						nWk++;

						byte[] byarWk2;
						byarWk2 = new byte[3];
						System.Array.Copy(byarWk,nWk,byarWk2,0,3);
						string swkMonthName;
						swkMonthName = System.Text.Encoding.ASCII.GetString(byarWk2);
						swkMonthName = swkMonthName.ToLower();
						nWk3 = 0;
						string [] sarMon = {"jan","feb","mar","apr","may",
							                   "jun","jul","aug","sep","oct",
											   "nov","dec"};
						// Month names are matched in lower case. An unknown name leaves nWk3 at 0,
						// the DateTime constructor then throws, and the catch leaves m_dteDate
						// unset.
						for(nWk4 = 1; nWk4<=12; nWk4++)
						{
							if(swkMonthName == sarMon[nWk4-1])
							{
								nWk3 = nWk4;
								break;
							}
						}
						sarMon = null;
						byarWk2 = null;
						sarMon = null; // デバッグ用グレー対策
						// Skips the three month letters and the space after them.
						nWk += 4;
						int nWYear;
						nWYear = 0;
						while(byarWk[nWk] != ' ')
						{
							nWYear *= 10;
							nWYear += (byarWk[nWk] -(byte) '0');
							nWk++;
						}
						nWk++;
						int nWHour;
						nWHour = 0;
						while(byarWk[nWk] != ':')
						{
							nWHour *= 10;
							nWHour += (byarWk[nWk] - (byte)'0');
							nWk++;
						}
						nWk++;
						int nWMin;
						nWMin = 0;
						while(byarWk[nWk] != ':')
						{
							nWMin *= 10;
							nWMin += (byarWk[nWk] - (byte)'0');
							nWk++;
						}
						nWk++;
						int nWSec;
						nWSec = 0;
						while(byarWk[nWk] != ' ')
						{
							nWSec *= 10;
							nWSec += (byarWk[nWk] - (byte)'0');
							nWk++;
						}
						nWk++;
						// The time is used as written, with no offset applied.
						dWk1 = new System.DateTime(nWYear,nWk3,nWMonDay,nWHour,nWMin,nWSec);
						MailDat.m_dteDate = dWk1;
					}
					catch(System.Exception)
					{
					}
				}
				// With a Content-Type but no "charset=", m_strData is not set at all. Without a
				// Content-Type, the body is decoded as iso-2022-jp.
				sWk1 = "Content-Type: ";
				if(MailDat.m_srtAttr.Contains(sWk1) == true)
				{
					string sWk2;
					string sWk3;
					int nWk;
					sWk2 = (string)MailDat.m_srtAttr[sWk1];
					sWk2 = sWk2.ToLower();
					nWk = sWk2.IndexOf("charset=");
					if(nWk >= 0)
					{
						// The charset name runs to the first space, ';', ':', '.', ',', CR or LF,
						// and the header was lower-cased above.
						nWk+=8;
						sWk3 = "";
						while( nWk < sWk2.Length)
						{
							string sChar;
							sChar = sWk2.Substring(nWk,1);
							if((sChar == " ")||(sChar == ";")||(sChar == ":")||(sChar == ".")||(sChar == ",")||(sChar == "\r")||(sChar == "\n"))
								break;
							sWk3 += sChar;
							nWk++;
						}
						// A leading quote removes both the first and the last character of the
						// name.
						if(sWk3.Substring(0,1) == "\"")
						{
							sWk3 = sWk3.Substring(1,sWk3.Length-2);
						}
						try
						{
							byte [] byarWk;
							// Decodes a copy of the body bytes. An unknown or unsupported charset
							// is logged and leaves m_strData unset.
							byarWk = new byte[MailDat.m_byarData.Length];
							for(nWk6 = 0; nWk6<byarWk.Length; nWk6++)
							{
								byarWk[nWk6] = MailDat.m_byarData[nWk6];
							}
							MailDat.m_strData = System.Text.Encoding.GetEncoding(sWk3).GetString(byarWk);
							byarWk = null;
						} catch(System.Exception eWk1){
							using(LogP elogp = new LogP())
								elogp.LogWithDate("Pop3Manager::FormatMailDataCages : 本文の charset " + sWk3 + " を読めません : " + eWk1.Message);
						}
					}
				} else {
					try
					{
						byte [] byarWk;
						byarWk = new byte[MailDat.m_byarData.Length];
						for(nWk5 = 0; nWk5<byarWk.Length; nWk5++)
						{
							byarWk[nWk5] = MailDat.m_byarData[nWk5];
						}
						// A failure in this default decoding is swallowed without logging.
						MailDat.m_strData = System.Text.Encoding.GetEncoding("iso-2022-jp").GetString(byarWk);
						byarWk = null;
					} catch(System.Exception eWk2){
					}
				}
			}
			MimeConv.Dispose();
			return blRetVal;
		}
		/// <summary>
		/// Appends chunks of up to 512 bytes to byarRcv until an end condition is met or nTimeOut
		/// seconds pass. Returns the bytes added in this call, or -1 on timeout or error.
		/// </summary>
		private int RcvDataInPop3(ref byte[] byarRcv, int nTimeOut, bool blDotEnd)
		{
			byte[] byarWk3 = null;
			int nRetCode = 0;
			int nWk1;
			System.Net.Sockets.SocketException sockEx = null;
			int nBufPoint;
			nRetCode = 0;
			byarWk3 = null;
			System.DateTime dtWk = System.DateTime.Now;
			dtWk = dtWk.AddSeconds(nTimeOut);
			while(true)
				{
					System.DateTime dtCompWk;
					dtCompWk = System.DateTime.Now;
					if(System.DateTime.Compare(dtWk, dtCompWk) < 0)
						{
							nRetCode = -1;
							break;
						}
					byarWk3 = new byte[512];
					nWk1 = 0;
					try
						{
							nWk1 = m_s.Receive(byarWk3,byarWk3.Length,System.Net.Sockets.SocketFlags.None);
						} 
						catch(System.Net.Sockets.SocketException sockExWk)
						{
							sockEx = sockExWk;
							// A receive timeout is retried only before any data has arrived. Once
							// data has been received, a timeout ends the read with -1.
							if((sockEx.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut
							  )&&(nRetCode == 0))
							{
								byarWk3 = null;
								continue;
							}
							byarWk3 = null;
							nRetCode = -1;
							break;
						}
						catch(System.Exception ex)
						{
							byarWk3 = null;
							nRetCode = -1;
							break;
						}
					// If the peer closes, Receive returns 0, nothing is added, and the loop
					// repeats until the deadline makes it return -1.
					if(byarRcv == null)
						{
							byarRcv = new byte[nWk1];
							System.Array.Copy(byarWk3,0,byarRcv,0,nWk1);
						} else {
							nBufPoint = byarRcv.Length;
							System.Array.Resize<byte>(ref byarRcv, nBufPoint + nWk1);
							System.Array.Copy(byarWk3, 0, byarRcv, nBufPoint, nWk1);
						}
					nRetCode += nWk1;
					byarWk3 = null;
					// Without dot-end, any chunk ending in '\n' finishes the read. With dot-end, a
					// '.' must also sit 2 or 3 bytes from the end, matching ".\n" or ".\r\n".
					if((byarRcv.Length >= 1)&&(byarRcv[byarRcv.Length-1]=='\n'))
						{
							if(blDotEnd == false)
								{
									break;
								}
							if(((byarRcv.Length >= 3)&&(byarRcv[byarRcv.Length-3] == (byte)'.'))
							   ||((byarRcv.Length >= 2)&&(byarRcv[byarRcv.Length-2] == (byte)'.')))
								{
									break;
								}
						}
				}
			return nRetCode;
		}
		/// <summary>
		/// Performs one successful Receive per call and asks for at most nSize minus the bytes
		/// byarRcv already holds. Returns only the bytes added now, or -1.
		/// </summary>
		private int RcvDataInPop3MainData(int nSize, ref byte[] byarRcv, int nTimeOut)
		{
			byte[] byarWk3 = null;
			int nRetCode = 0;
			int nWk1;
			System.Net.Sockets.SocketException sockEx = null;
			int nBufPoint;
			byte[] byarWk4;
			byarWk4 = null;
			nRetCode = 0;
			byarWk3 = null;
			System.DateTime dtWk = System.DateTime.Now;
			dtWk = dtWk.AddSeconds(nTimeOut);
			int	nWk5 = nSize;
			if(byarRcv != null)
			{
				nWk5 -= byarRcv.Length;
			}
			while(true)
				{
					System.DateTime dtCompWk;
					dtCompWk = System.DateTime.Now;
					if(System.DateTime.Compare(dtWk, dtCompWk) < 0)
						{
							nRetCode = -1;
							break;
						}
					byarWk3 = new byte[nWk5];
					nWk1 = 0;
					try
					{
						nWk1 = m_s.Receive(byarWk3,byarWk3.Length,System.Net.Sockets.SocketFlags.None);
					} 
					catch(System.Net.Sockets.SocketException sockExWk)
					{
						sockEx = sockExWk;
						if((sockEx.SocketErrorCode == System.Net.Sockets.SocketError.TimedOut
							)&&(nRetCode == 0))
						{
							byarWk3 = null;
							continue;
						}
						byarWk3 = null;
						nRetCode = -1;
						break;
					}
					catch(System.Exception ex)
					{
						byarWk3 = null;
						nRetCode = -1;
						break;
					}
					if(null == byarRcv)
					{
						byarRcv = new byte[nWk1];
						System.Array.Copy(byarWk3,0,byarRcv,0,nWk1);
					} else {
						nBufPoint = byarRcv.Length;
						byarWk4 = new byte[nBufPoint + nWk1];
						System.Array.Copy(byarRcv,0,byarWk4,0,nBufPoint);
						System.Array.Copy(byarWk3, 0, byarWk4, nBufPoint, nWk1);
						byarRcv = null;
						byarRcv = byarWk4;
					}
					nRetCode += nWk1;
					byarWk3 = null;
					break;
				}
			byarWk3 = null; // デバッグ時のグレー対策
			byarWk4 = null;
			return nRetCode;
		}
		/// <summary>
		/// For each entry up to nMaxMsgNo, sends RETR and keeps reading into one buffer, re-parsing
		/// it from the start after each read, until it holds the whole reply ending in ".", or 120
		/// seconds pass. Returns false at the first short send or timed-out message, and later
		/// entries stay unfetched.
		/// </summary>
		private bool RcvRawMailInPop3(int nMaxMsgNo)
		{
			bool blRetVal = true;
			byte[] byarWk5 = null;
			int nWk1, nWk2;
			int nWk3 = 0;
			int nWk4;
			int nMailSize;
			string sWk5=String.Empty;
			int nMsgNo;
			int nCurPos = 0;
			bool blTimeOut;
			LogP elogp = null;
			byarWk5 = null;
			byte[] byarWk3 = null;
			int nLineCnt;
			string sWk7 = null;
			string sWk8 = null;
			string sWk9 = null;
			bool blRecvOK = false;
			elogp = new LogP();
			blRetVal = false;

			for(nMsgNo = 0; nMsgNo < nMaxMsgNo; nMsgNo++)
			{
				string sRcvString;
				sRcvString = "RETR ";
				sRcvString += System.Convert.ToString(m_arMailDatas[nMsgNo].m_MessageNo);
				sRcvString += "\r\n";
				byarWk5 = System.Text.Encoding.ASCII.GetBytes(sRcvString);

				nWk2 = m_s.Send(byarWk5);
				if(nWk2 != byarWk5.Length)
				{
					blRetVal = true;
					break;
				}
				byarWk5 = null;
				byarWk3 = null;
				sWk5 = null;
				blTimeOut = true;
				System.DateTime dtWk;
				dtWk = System.DateTime.Now;
				dtWk = dtWk.AddSeconds(120);
				byarWk3 = new byte[0];
				// The first read asks for 20 bytes. Once "+OK N octets" parses, the target becomes
				// N+500. For example, "+OK 1200 octets" gives 1700, so with 20 bytes held the next
				// read asks for up to 1680.
				nWk1 = 20;
				while(true)
				{
					System.DateTime dtCompWk;
					dtCompWk = System.DateTime.Now;
					if(System.DateTime.Compare(dtWk, dtCompWk) <= 0)
					{
						break;
					}
					// Each pass waits 50 ms. A "continue" below means the buffer is still
					// incomplete or malformed, so more data is read and everything is parsed
					// again.
					System.Threading.Thread.Sleep(50);
					if(sWk5 != null)
					{
						sWk5 = null;
					}
					// Each read gets 5 seconds. An error is only logged, and the loop goes on
					// until the 120-second deadline.
					nWk3 = RcvDataInPop3MainData(nWk1, ref byarWk3, 5);
					if(nWk3 < 0)
					{
						// エラー対策
						elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :RcvDataInPop3MainData 呼び出しでエラー(リトライ)");
						continue;
					}
					sWk5 = Encoding.ASCII.GetString(byarWk3);
					nCurPos = 0;
					if(sWk5.Length < 4)
					{
						elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+OK NNN octets サイズエラー(リトライ)");
						continue;
					}
					if(sWk5.Substring(0,4) != "+OK ")
					{
						elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+OK NNN octets +OK がなくてエラー(リトライ)");
						continue;
					}
					nCurPos += 4;
					nMailSize = 0;
					while(nCurPos < byarWk3.Length)
					{
						if((byarWk3[nCurPos] < (byte)'0')||(byarWk3[nCurPos] > (byte)'9'))
						{
							break;
						}
						nMailSize *= 10;
						nMailSize += byarWk3[nCurPos] - '0';
						nCurPos++;
					}
					// Requires room after the digits for " octets" plus a line end before parsing
					// further.
					if(nCurPos + 8 >= byarWk3.Length)
					{
						elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+OK NNN octets ２度目のサイズエラー(リトライ)");
						continue;
					}
					if(nWk1 == 20)
					{
						nWk1 = nMailSize + 500;
					}
					if(sWk5.Substring(nCurPos,7) != " octets")
					{
						elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+OK NNN octets octets がなくてエラー(リトライ)");
						continue;
					}
					// From here blRecvOK true means the parse failed and the next pass must retry.
					blRecvOK = true;
					nCurPos += 7;
					if(byarWk3[nCurPos] == '\n')
					{
						blRecvOK = false;
						nCurPos++;
					} 
					if((byarWk3[nCurPos] == (byte)'\r')&&(byarWk3[nCurPos+1] == (byte)'\n'))
					{
						blRecvOK = false;
						nCurPos += 2;
					}
					if(blRecvOK == true)
					{
						elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+OK NNN octets octets の後改行がなくてエラー(リトライ)");
						continue;
					}
					// リトライ時は前回読んだヘッダを捨てて読み直す
					if(m_arMailDatas[nMsgNo].m_srtAttr != null)
						m_arMailDatas[nMsgNo].m_srtAttr.Clear();
					// Each header runs from nCurPos to the end of its logical line. The name is
					// the text up to and including ": ", and the value is the rest of that line.
					while(nCurPos < byarWk3.Length)
					{
						int nNewLineWk;
						int nNewLinePrev;
						int nEnterPos;
						nNewLineWk = nCurPos;
						// Finds the end of the logical line. A following line is joined as a
						// continuation when it starts with a tab or a space, or when its second
						// byte is a space.
						while(true)
						{
							nNewLinePrev = nNewLineWk;
							nNewLineWk = sWk5.IndexOf("\n",nNewLineWk);
							if(nNewLineWk < 0)
							{
								nNewLineWk = sWk5.IndexOf("\r\n",nNewLinePrev);
								if(nNewLineWk < 0)
								{
									elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+属性読み取り中に改行がなくてエラー(リトライ)");
									blRecvOK = true;
									break;
								}
								nNewLineWk++;
							}
							if(blRecvOK == true)
							{
								break;
							}
							if(nNewLineWk + 2 < sWk5.Length)
							{
								if((byarWk3[nNewLineWk+1] != (byte)'\t')&&
								   (byarWk3[nNewLineWk+1] != (byte)' ')&&
								   (byarWk3[nNewLineWk+2] != (byte)' '))
								{
									break;
								}
								nNewLineWk++;  // 行結合
							} else {
								break;
							}
						}
						if(blRecvOK == true)
						{
							break;
						}
						// The first ": " after the line start must come before the line end,
						// otherwise the header is malformed.
						nEnterPos = sWk5.IndexOf(": ",nCurPos);
						if(nEnterPos < 0)
						{
							elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+属性読み取り中に : がなくてエラー(リトライ)");
							blRecvOK = true;
							break;
						}
						if(nNewLineWk < nEnterPos)
						{
							elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+属性読み取り中に : の位置が改行より前でエラー(リトライ)");
							blRecvOK = true;
							break;
						}
						// For "Subject: hi\r\n" the key is "Subject: " and the value is "hi\r",
						// because the value stops just before the LF. Folded values keep their
						// inner line breaks.
						sWk7 = sWk5.Substring(nCurPos,(nEnterPos+1-nCurPos+1));
						sWk9 = sWk5.Substring(nEnterPos+2, (nNewLineWk-1)-(nEnterPos+2)+1);
						if(m_arMailDatas[nMsgNo].m_srtAttr == null)
						{
							m_arMailDatas[nMsgNo].m_srtAttr = new System.Collections.SortedList();
						}
						// A repeated name gets a numeric suffix, giving "Received: 2", "Received:
						// 3" and so on, which FormatMailDataCages relies on.
						if(m_arMailDatas[nMsgNo].m_srtAttr.Contains(sWk7))
						{
							for(nWk4 = 2; nWk4 < 32766; nWk4++)
							{
								sWk8 = sWk7;
								sWk8 += System.Convert.ToString(nWk4);
								if(!m_arMailDatas[nMsgNo].m_srtAttr.Contains(sWk8)) 
									break;
							}
							sWk7 = sWk8;
						}
						m_arMailDatas[nMsgNo].m_srtAttr.Add(sWk7,sWk9);
						// If the next line is empty, the headers end there and nCurPos moves to
						// the first body byte. For "...\r\n\r\nbody", nCurPos lands on 'b'.
						nLineCnt = nNewLineWk+1;
						// At least 3 more bytes are needed to decide. With fewer, the buffer
						// counts as incomplete and more is read.
						if(nLineCnt + 2 >= byarWk3.Length)
						{
							elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+属性読み取り直後にデータ不足でエラー(リトライ)");
							blRecvOK = true;
							break;
						}
						if(byarWk3[nLineCnt] == '\r')
						{
							nLineCnt++;
						}
						if(byarWk3[nLineCnt]  == (byte)'\n')
						{
							nCurPos = nLineCnt + 1;
							break;
						} 
						if((byarWk3[nLineCnt] == (byte)'\r')&&(byarWk3[nLineCnt+1]  == (byte)'\n'))
						{
							nCurPos = nLineCnt + 2;
							break;
						}
						// Otherwise moves to the next header line, skipping a stray CR or LF if
						// one is present.
						nCurPos = nNewLineWk+1;
						if(nCurPos >= byarWk3.Length)
						{
							elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+属性読み取り直後にデータ不足でエラー(リトライ)");
							blRecvOK = true;
							break;
						}
						if(byarWk3[nCurPos] == '\r')
						{
							nCurPos++;
						}
						if(nCurPos < byarWk3.Length)
						{
							if(byarWk3[nCurPos] == '\n')
							{
								nCurPos++;
							}
						} else {
							elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :+属性読み取り直後に改行が消えたためでエラー(リトライ)");
							blRecvOK = true;
							break;
						}
					}
					if(blRecvOK == true)
					{
						continue;
					}
					// The buffer must end with '\n', optionally preceded by '\r', and then '.',
					// which is the terminator line. Anything else means more data is needed.
					nWk3 = byarWk3.Length-1;
					if(byarWk3[nWk3] == '\n')
					{
						nWk3--;
					} else {
						elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :本文終端検索中に、最後に\\nが無いためエラー(リトライ)");
						continue;
					}
					if(byarWk3[nWk3] == '\r')
					{
						nWk3--;
					}
					if(byarWk3[nWk3] == '.')
					{
						nWk3--;
						blTimeOut = false;
						break;
					}
					elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 :本文終端検索中に、最後に . が無いためエラー(リトライ)");
				}
				// Trims the line end before the dot, so the body spans from the header end to the
				// last content byte. For a body "hi\r\n.\r\n", nWk3 stops on 'i'.
				if(blTimeOut == false)
				{
					if(byarWk3[nWk3] == '\n')
					{
						nWk3--;
					}
					if(byarWk3[nWk3] == '\r')
					{
						nWk3--;
					}
					m_arMailDatas[nMsgNo].m_byarData = new byte[nWk3-nCurPos+1];
					System.Array.Copy(byarWk3,nCurPos,m_arMailDatas[nMsgNo].m_byarData,0,nWk3-nCurPos+1);
				}
				if(byarWk3 != null)
				{
					byarWk3 = null;
				}
				sWk5 = null; // デバッグ時のグレー対策
				byarWk3 = null;
				// A timed-out message stops the whole loop, and the method returns false.
				if(blTimeOut == true)
				{
					elogp.LogOFWithDate(0,"Pop3Manager::RcvRawMailInPop3 : 受信データパーシング中のタイムアウトエラー");
					blRetVal = true;
					break;
				}
			}
			if(blRetVal == true)
			{
				return false;
			}
			elogp.Dispose();

			return true;
		}
		/// <summary>
		/// The result of ReadIni is ignored, so the preset name is returned unless ReadIni replaces
		/// it.
		/// </summary>
		private string GetUserNameFromIni()
		{
			IniInfo p3Ini = null;
			string wkObj1 = null;

			p3Ini = new IniInfo();
			wkObj1 = "anomous";
			p3Ini.ReadIni(IniInfo.KeyTable.STR_MAILMANAGE_POLLMAILSVR_USER,ref wkObj1);
			p3Ini.Dispose();

			return wkObj1;
		}
		/// <summary>
		/// Like GetUserNameFromIni, this returns the preset default unless ReadIni replaces it.
		/// </summary>
		private string GetPasswordFromIni()
		{
			IniInfo p3Ini  = null;
			string wkObj1 = null;

			p3Ini = new IniInfo();
			wkObj1 = "password";
			p3Ini.ReadIni(IniInfo.KeyTable.STR_MAILMANAGE_POLLMAILSVR_PASSWORD,ref wkObj1);
			p3Ini.Dispose();

			return wkObj1;
		}

		#region IDisposable メンバ
		/// <summary>
		/// Only the disposing path runs ReleaseResources, which closes the socket and erases the
		/// mail data.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if(disposing) ReleaseResources();
		}
		public void Dispose()
		{
			Dispose( true );
			System.GC.SuppressFinalize(this);
		}
		#endregion
	}
}
