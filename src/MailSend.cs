/*
 * Sends one plain-text mail over SMTP on a socket the caller opens. CreateMailSendSocket connects
 * to the configured server and port and returns the socket without storing it. The caller places
 * it in m_s and fills the recipient, subject and body fields, then calls SendMail. SendMail walks
 * HELO, MAIL FROM, RCPT TO, DATA and QUIT, and waits for one reply after each command through
 * SocketReadL. SocketReadL gives up after about two seconds. Dispose closes m_s if it is still set
 * and clears the fields.
 */
namespace nsSvcMHttp
{
	using System;
	using System.Net.Sockets;
	using System.Net;
	using System.Text;
	

	// メールsend処理を担当するクラス
	public class MailSend : IDisposable
	{
		// pop3または同一ドメインのメールServerとの接続使用としているsocket
		public Socket m_s;
		/// <summary>
		/// SendMail reads Length and calls IndexOf on each entry, so the array and every element
		/// must be non-null before sending.
		/// </summary>
		public string[] m_strarRcptTo;	// 複数人のメール宛先を格納する複数バイト型のﾎﾟｲﾝﾀ
		public string m_strSubject;			// メール件名を格納する文字型ﾎﾟｲﾝﾀ
		/// <summary>
		/// Must be non-null, since SendMail calls StartsWith on it before dot-stuffing.
		/// </summary>
		public string m_strData;			// メール内容を格納する文字型ﾎﾟｲﾝﾀ


		public MailSend()
		{
			m_s = null;
			m_strarRcptTo = null;
			m_strSubject = null;
			m_strData = null;
		}


		/// <summary>
		/// Closes and disposes m_s and clears all fields, so a disposed instance has nothing left
		/// to send with.
		/// </summary>
		private void ReleaseResources()
		{
			if (m_s != null)
			{
				m_s.Close();
				if (m_s != null)
					m_s.Dispose();
				m_s = null;
			}
			if (m_strarRcptTo != null)
			{
				m_strarRcptTo = null;
			}

			if (m_strSubject != null)
				m_strSubject = null;

			if (m_strData != null)
				m_strData = null;
		}

		// ***********************************************************
		// sendmailからの外部へのメールsend依頼を処理するための
		// メール送信処理統合関数
		// 引    数：なし
		// 戻 り 値：処理結果					送出成功ならtrue, 失敗ならfalse
		// ***********************************************************
		public bool SendMail()
		{
			// ***********************************************************
			// 引数の処理で確定した、宛先からの情報転送先を読み、
			// 確定した内容でメールsend処理を行う。
			// 引    数：なし
			// 戻 り 値：処理結果					送出成功ならtrue, 失敗ならfalse
			// ***********************************************************

			byte[] binReply;
			byte[] binSrc = null;
			string strFormat;
			int before;
			bool bRet;
			string strText;
			string strIni;
			bool bIni;
			byte[] binSrcText;
			int nCount;
			LogP cLog;

			// Without a connected socket from CreateMailSendSocket there is nothing to talk to, so
			// it fails at once.
			if (m_s == null)
				return false;

			IniInfo cIniInfo = new IniInfo();
			bRet = false;
			strText = "";
			strIni = "";

			// strText first holds the sender address for MAIL FROM and is later reused for each
			// recipient.
			bIni = cIniInfo.ReadIni(nsDef.INISNDADDR, ref strText);	//mhttp.iniのSENDADDRを取り出す
			if (bIni == false)
			{
				if (cIniInfo != null)
					cIniInfo.Dispose();
				return bRet;
			}
			// INISNDHOST is the same key CreateMailSendSocket uses as the server host name; here
			// it becomes the HELO argument.
			bIni = cIniInfo.ReadIni(nsDef.INISNDHOST, ref strIni);		// INISENDHOST取出し（入れ替え用の文字列）
			if (bIni == false)
			{
				if (cIniInfo != null)
					cIniInfo.Dispose();
				return bRet;
			}

			if (cIniInfo != null)
				cIniInfo.Dispose();

			// 本来は、pop3、SMTPサーバからの「+」、「-」のReplyを処理すること
			// 「+」：続いて処理できることを伝える
			// 「-」：処理に異常があったことを伝える。
			// 今回はDefaultGatewayのみをSMTPサーバにしているので、データをそのまま受け、
			// エラーで処理を打ち切ることしか行っていない。

			binReply = SocketReadL();

			// The server greeting has just been consumed above, so each later read lines up with
			// the reply to the command just sent.
			strFormat = "HELO " + strIni + "\r\n";						// SMTPサーバに対するPseudo ﾄﾞﾒｲﾝ名を送る
			binSrc = Encoding.ASCII.GetBytes(strFormat);
			m_s.Send(binSrc, binSrc.Length, SocketFlags.None);

			binReply = null;
			binReply = SocketReadL();								// HELOのreplyを読む
			strFormat = "MAIL FROM: <" + strText + ">\r\n";			// メール送信元アドレスを送る

			binSrc = Encoding.ASCII.GetBytes(strFormat);
			m_s.Send(binSrc, binSrc.Length, SocketFlags.None);

			binSrc = null;
			binReply = null;
			binReply = SocketReadL();								// メール送信元アドレスのreplyを読む

			// One RCPT TO is sent and one reply is read per recipient, in array order.
			for (nCount=0; nCount<m_strarRcptTo.Length; nCount++)
			{
				strText = m_strarRcptTo[nCount];
				if (strText.IndexOf('<') >= 0)
				{
					// Anything before the first '<' is dropped, so "Name <addr>" becomes "<addr>".
					// A bare "addr" is wrapped as "<addr>" instead.
					strText = strText.Substring(strText.IndexOf('<'));		// メール宛先アドレスを送る
				}
				else
					strText = "<" + strText + ">";

				strFormat = "RCPT TO: " + strText + "\r\n";
				binSrc = Encoding.ASCII.GetBytes(strFormat);
				m_s.Send(binSrc, binSrc.Length, SocketFlags.None);

				binSrc = null;
				binReply = null;
				binReply = SocketReadL();							// メール宛先アドレスのreplyを読む
			}

			// *********************************************************
			// DATA部分を送る。
			// ただし Content-Typeについては現在Humanの後に続く文字集合は却下して
			// 日本語に固定してある。欧米に送る可能性があるなら考直す事
			// *********************************************************
			strFormat = "DATA\r\n";									// データ頭出しコード送る
			binSrc = Encoding.ASCII.GetBytes(strFormat);
			m_s.Send(binSrc, binSrc.Length, SocketFlags.None);

			binSrc = null;
			binReply = null;
			binReply = SocketReadL();								// DATA処理のreplyを読む

			byte[] binTmp;
			byte[] binSrc2;
			strFormat = "X-Mailer: Nekodemo_wakaru-Mailer\r\nSubject: " 
						+ m_strSubject
						+ "\r\nContent-Type: text/plain;charset=\"iso-2022-jp\";\r\n";

			// Only the header prefix is ASCII. The subject, the Content-Type line and the blank
			// line that ends the headers are encoded as iso-2022-jp and appended behind it.
			binTmp = Encoding.ASCII.GetBytes("X-Mailer: Nekodemo_wakaru-Mailer\r\nSubject: ");
			binSrc2 = Encoding.GetEncoding("iso-2022-jp").GetBytes(m_strSubject
						+ "\r\nContent-Type: text/plain;charset=\"iso-2022-jp\";\r\n\r\n");
			before = binTmp.Length;
			Array.Resize(ref binTmp, binTmp.Length + binSrc2.Length);
			Array.Copy(binSrc2, 0, binTmp, before, binSrc2.Length);
			binSrc2 = null;

			// 行頭の . は .. にする (ドットスタッフィング: . だけの行は本文の終わりになるため)
			binSrcText = Encoding.GetEncoding("iso-2022-jp").GetBytes((m_strData.StartsWith(".") ? "." : "") + m_strData.Replace("\n.", "\n.."));

			before = binTmp.Length;
			// Seven extra bytes follow the body: CR LF ends the last body line, CR LF adds an
			// empty line, and "." CR LF is the SMTP end-of-data marker. A 100-byte body thus fills
			// offsets 100 to 106 of the new tail.
			Array.Resize(ref binTmp, binTmp.Length + binSrcText.Length + 7);		// メール件名には文字列の後に本文を区切るCr、Ln、Crln（改行コードが入る）と<br>
			Array.Copy(binSrcText, 0, binTmp, before, binSrcText.Length);			// ﾃﾞｰﾀを送出し、僅かにあるかもしれないFlow制御が反応するタイミングを
			binTmp[before + binSrcText.Length] = 0x0d;
			binTmp[before + binSrcText.Length + 1] = 0x0a;

			binTmp[before + binSrcText.Length + 2] = 0x0d;	
			binTmp[before + binSrcText.Length + 3] = 0x0a;

			binTmp[before + binSrcText.Length + 4] = 0x2e;	
			binTmp[before + binSrcText.Length + 5] = 0x0d;	
			binTmp[before + binSrcText.Length + 6] = 0x0a;

			m_s.Send(binTmp, binTmp.Length, SocketFlags.None);						// 先送りしているが、演出という事でご了承頂きたく・・・

			binSrc = null;
			binReply = null;
			binReply = SocketReadL();													//データ処理のreplyを読む

			strFormat = "QUIT\r\n"; 													//終了コード送信
			binSrc = Encoding.ASCII.GetBytes(strFormat);
			m_s.Send(binSrc, binSrc.Length, SocketFlags.None);

			binSrc = null;
			binReply = null;
			binReply = SocketReadL();													//終了処理のreplyを読む
			binReply = null;

			// The socket is closed here but m_s keeps the reference, so a later Dispose closes it
			// again.
			m_s.Close();

			// Reaching this point yields true; the reply contents are never inspected, only read.
			bRet = true;

			// ***********************************************************
			// ﾛｸﾞ出力
			// ***********************************************************
			cLog= new LogP();
			// One log line per recipient is written, and only after a completed exchange.
			for(nCount=0; nCount<m_strarRcptTo.Length; nCount++)
			{
				cLog.LogWithDate("メールの送信  : To " + m_strarRcptTo[nCount]);
			}
			if (cLog != null)
				cLog.Dispose();
			return bRet;
		}

/****************************************************************/
/* 機能： ソケットを作成し、作成初期設定を行う					*/
/* 引数：なし													*/
/* 戻値：結果													*/
/****************************************************************/
		public Socket CreateMailSendSocket ()
		{
			// Returns a connected socket or null. Null is returned if either ini key cannot be
			// read or no resolved address accepts a connection.
			Socket		s = null;
			IniInfo		pcIniInfo;
			string		strURL;
			ValueType	urlValue;

			// ********************************* //
			// ********** iniﾌｧｲﾙの取得 ********** //
			// ********************************* //
			strURL = "localhost";
			urlValue = null;

			pcIniInfo = new IniInfo();
			// strURL starts as "localhost" but that value is not used if ReadIni fails, because
			// the method returns at once.
			if (pcIniInfo.ReadIni(nsDef.INISNDHOST, ref strURL) == false)	//SMTPサーバ読込み
			{
				if (pcIniInfo != null)
					pcIniInfo.Dispose();
				return s;													// 止む終えない場合はできることをするっきゃないんだ。
			}

			// The port arrives boxed in a ValueType and is unboxed as int below.
			if (pcIniInfo.ReadIni(nsDef.INISNDPORT, ref urlValue) == false)	// SMTPサーバのポート読込み
			{
				if (pcIniInfo != null)
					pcIniInfo.Dispose();
				if (urlValue != null)
					urlValue = null;

				return s;													// 止む終えない場合はできることをするっきゃないんだ。
			}



			// ********************************* //
			// ********** ソケットの作成 ********** //
			// ********************************* //
			// MailServerが２つあったら、通信できるほうを使う

			IPHostEntry ipHE = Dns.GetHostEntry(strURL);					//SMTPサーバのIPアドレスを取得
			// Addresses are tried in the order DNS returns them. A failed Connect disposes that
			// socket and moves on, and the first connected one wins.
			foreach(IPAddress ip in ipHE.AddressList)
			{
				IPEndPoint ipe;

				ipe = new IPEndPoint(ip, (int)urlValue);

				Socket sc = new Socket(ipe.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
				try{
					sc.Connect(ipe);
				}
				catch	// 接続できなければ次のアドレスを試す
				{
					if (sc != null)
						sc.Dispose();
					continue;
				}

				if(sc.Connected)
				{
					s = sc;

					break;
				}
			}
						// 止む終えない場合はできることをするっきゃないんだ。

			if (s == null)
			{
				if (pcIniInfo != null)
					pcIniInfo.Dispose();
				if (urlValue != null)
					urlValue = null;

				return s;
			}

			// ********************************* //
			// ********** TimeOut設定 *********** //
			// ********************************* //

			int nTimeOut = 1000;

			// The 1000 ms receive timeout lets SocketReadL wake up and check its own two-second
			// deadline instead of blocking indefinitely.
			s.ReceiveTimeout = nTimeOut;// 受信Timeout設定[ms]



			// ********************************* //
			// *************** 戻 り ************ //
			// ********************************* //

			if (pcIniInfo != null)
				pcIniInfo.Dispose();
			if (urlValue != null)
				urlValue = null;

			return s;
		}

		// SMTPサーバからのReplyを一行単位で受ける
		private byte[] SocketReadL()
		{
			// Accumulates received chunks until the data ends in a line feed, the peer closes, or
			// two seconds pass.
			byte[] binTmp = null;

			binTmp = null;

			int iLen,iCount;

			Byte[] bin = null;
			DateTime start = DateTime.Now;													// 現在時刻を取得
			// The deadline is fixed once at entry, so the whole reply, not each chunk, has two
			// seconds.
			start = start.AddSeconds(2);														// 2秒後のｶｳﾝﾄを取得
			bool bTimeout = false;
			while(true)
			{
				// On the deadline any partial data is discarded and null is returned.
				if (DateTime.Compare(start, DateTime.Now) < 0)								// 指定の時間（2秒）経過したかどうか
				{
					if (binTmp != null)
					{
						binTmp = null;
						bin = null;
					}
					bTimeout = true;
					break;
				}
				bin = new byte[1024 * 16];
				try
				{
					iLen = m_s.Receive(bin, bin.Length, SocketFlags.None);
				}
				catch (SocketException e)	// 受信Timeout は 2秒まで待ち直す
				{
					// Only receive timeouts are retried. Any other socket error propagates to the
					// caller of SendMail.
					if (e.SocketErrorCode != SocketError.TimedOut)
						throw;
					continue;
				}
				// A zero-length receive means the peer closed; whatever arrived so far is
				// returned, or null if nothing did.
				if (iLen == 0)	// サーバが切断した
					break;
				if (binTmp == null)
				{
					binTmp = new byte[iLen];
					Array.Copy(bin, 0, binTmp, 0, iLen);
				}
				else
				{
					iCount = binTmp.Length;
					Array.Resize(ref binTmp, iCount + iLen);
					Array.Copy(bin, 0, binTmp, iCount, iLen);
				}
				bin = null;

				// A chunk ending in CR LF completes the reply. A chunk ending in a bare LF also
				// completes it, as checked next.
				if ((binTmp.Length >= 2) && (binTmp[binTmp.Length-2] == 0x0d) && (binTmp[binTmp.Length-1] == 0x0a))
					break;

				if ((binTmp.Length >= 1) && (binTmp[binTmp.Length-1] == 0x0a))
					break;

			}
			return binTmp;
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Dispose() から呼ばれた場合
				ReleaseResources();
			}
		}

		#region IDisposable メンバ

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
