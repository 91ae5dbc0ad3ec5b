/*
 * Polls an HTTP server over raw TCP sockets to read the WAN-side IP address shown on its status
 * page, and stores the address as text in the static m_strIpStr. IPGetBrowse is a state machine
 * that moves one step per ReactSession call, so the host must call it repeatedly. The nested
 * Sender class starts asynchronous sends and receives and exposes their progress as flags, which
 * the state handlers poll on later calls. A cycle waits 300 seconds (or is cut short by
 * StartBrowse) and connects. It then requests "/", drops that connection and reconnects to send an
 * authenticated request. It reads Content-Length from the first part of the response, receives the
 * remaining bytes and parses the page, then returns to the wait.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

namespace nsSvcMHttp
{
    partial class IPGetBrowse : IDisposable
    {
        /// <summary>
        /// Public failure codes stored in m_nError; the field keeps the most recent failure, and
        /// only the constructor sets it back to NONE.
        /// </summary>
        public enum enmError
        {
            NONE = 0,
            CONNECT_FAILED = 1,
            SEND_GET_TOP_WAIT_SENDTIMEOUT = 2,
            RCV__GET_TOP_WAIT_RCVTIMEOUT = 3,
            RECONNECT_FAILED = 4,
            SEND_GET_BASE64URL_WAIT_SNDTIMEOUT = 5,
            RCV__GET_BASE64URL_HEADER_WAIT_RCVTIMEOUT = 6,
            RCV__GET_BASE64URL_HEADER_WAIT_NO_CONTENTS_LENGTH = 7,
            RCV__GET_BASE64URL_HEADER_WAIT_BAD_CONTENTS_LENGTH = 8,
            RCV__GET_BASE64URL_CONTENTS_WAIT_RCVTIMEOUT = 9,
        }

        /// <summary>
        /// Steps of the polling cycle; ReactSession dispatches on the current value and stores
        /// whatever the step handler returns as the next state.
        /// </summary>
        private enum enmStatus
        {
            POLL_WAITSTART = 0,
            POLL_WAIT = 1,
            CONNECT = 2,
            SEND_GET_TOP = 3,
            SEND_GET_TOP_WAIT = 4,
            RCV__GET_TOP_WAIT = 5,
            RECONNECT = 6,
            SEND_GET_BASE64URL = 7,
            SEND_GET_BASE64URL_WAIT=8,
            RCV__GET_BASE64URL_HEADER_WAIT = 9,
            RCV__GET_BASE64URL_CONTENTS_WAIT = 10,
        }

        private enmStatus m_nState;
        private enmError m_nError;
        /// <summary>
        /// Absolute time after which POLL_WAIT moves on to CONNECT; set by ExeStStartWaitSet to the
        /// current time plus 300 seconds.
        /// </summary>
        private DateTime m_dteKickTime;

        /// <summary>
        /// Static, so it is shared by all instances and overwritten by each constructor; it is read
        /// once at construction and gates StartBrowse.
        /// </summary>
        private static bool m_blFirstUsePrs300;
        /// <summary>
        /// Static result shared by all instances; null until a cycle finishes parsing a page, and
        /// cleared again by every constructor.
        /// </summary>
        public static string m_strIpStr;

        private Socket m_s;
        private byte[] m_byarRcv;
        private byte[] m_byarSnd;
        private Sender m_objSender;
        /// <summary>
        /// Also passed to CreateSocket as the DNS name, so the Host header always matches the host
        /// that was actually connected to.
        /// </summary>
        private string m_strHostName;       // Host ヘッダに載せる PRS300 のアドレス

        /// <summary>
        /// Starts in POLL_WAITSTART, so the first ReactSession call arms the 300-second wait rather
        /// than connecting at once.
        /// </summary>
        public IPGetBrowse()
        {
            m_s = null;
            this.m_nState = enmStatus.POLL_WAITSTART;
            this.m_nError = enmError.NONE;
            m_strIpStr = null;
            m_objSender = new Sender();
            m_byarSnd = null;
            m_byarRcv = null;

            m_blFirstUsePrs300 = this.IsUsePrs300();
        }

        /// <summary>
        /// Closes and disposes the socket, then disposes the Sender; afterwards m_objSender is
        /// null, so ReactSession must not be called on a disposed instance.
        /// </summary>
        private void ReleaseResources()
        {
            if (m_s != null)
            {
                if (m_s.Connected)
                {
                    m_s.Close();
                }

                m_s.Dispose();
            }

            m_s = null;

            if (m_byarRcv != null)
            {
                m_byarRcv = null;
            }
                
            m_byarRcv = null;
            if (m_byarSnd != null)
            {
                m_byarSnd = null;
            }
                
            m_byarSnd = null;
            if (m_objSender != null)
            {
                m_objSender.Dispose();
            }
            m_objSender = null;
        }
        #region public処理
        /// <summary>
        /// Skips the remaining wait by jumping straight to CONNECT, but only when the ini flag was
        /// true at construction and no exchange is in progress; in any other state it does nothing.
        /// Returns true in every case.
        /// </summary>
        public bool StartBrowse()
        {
            if (m_blFirstUsePrs300)
            {
                if (m_nState == enmStatus.POLL_WAITSTART || m_nState == enmStatus.POLL_WAIT)
                {
                    m_nState = enmStatus.CONNECT;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs exactly one step of the cycle and returns without blocking on network I/O; the send
        /// and receive wait states only check flags that Sender updates from its completion
        /// callbacks.
        /// </summary>
        public void ReactSession()
        {
            bool blRet = true;
            enmStatus enmStatusRet = m_nState;

            // States not handled here (none at present) would keep m_nState unchanged, because
            // enmStatusRet starts as the current state.
            switch (m_nState)
            {
                case enmStatus.POLL_WAITSTART:
                    enmStatusRet = this.ExeStStartWaitSet();
                    break;

                case enmStatus.POLL_WAIT:
                    enmStatusRet = this.ExeStStartWait();
                    break;

                case enmStatus.CONNECT:
                    enmStatusRet = ExeStConnect();
                    break;

                case enmStatus.SEND_GET_TOP:
                    enmStatusRet = this.ExeStSendFirst();
                    break;

                case enmStatus.SEND_GET_TOP_WAIT:
                    // Once the request has gone out, starts a receive into a 10000-byte buffer. If
                    // TryRcv refuses because a receive is still running, the state stays put and
                    // the receive is retried on the next call.
                    if (m_objSender.IsSent() == blRet)
                    {
                        bool blRxBegin = this.m_objSender.TryRcv(10000);
                        if (blRxBegin == true)
                        {
                            enmStatusRet = enmStatus.RCV__GET_TOP_WAIT;
                        }
                    }
                    else if (m_objSender.IsSendErr())
                    {
                        this.CloseSocket();
                        enmStatusRet = enmStatus.CONNECT;
                        m_nError = enmError.SEND_GET_TOP_WAIT_SENDTIMEOUT;
                    }
                    break;

                case enmStatus.RCV__GET_TOP_WAIT:
                    // Only the completion of this first response matters; its content is copied
                    // into m_byarRcv but never parsed. The connection is closed and a new one is
                    // opened for the authenticated request.
                    if (m_objSender.IsRcved(ref m_byarRcv) == blRet)
                    {
                        this.CloseSocket();

                        enmStatusRet = enmStatus.RECONNECT;
                    }
                    else if (m_objSender.IsRcvErr() == true)            // 受信タイムアウト
                    {
                        this.CloseSocket();
                        enmStatusRet = enmStatus.CONNECT;
                        m_nError = enmError.RCV__GET_TOP_WAIT_RCVTIMEOUT;
                    }
                    break;

                case enmStatus.RECONNECT:
                    enmStatusRet = this.ExeStReConnect();
                    break;

                case enmStatus.SEND_GET_BASE64URL:
                    enmStatusRet = ExeStSendBase64Url();
                    break;

                case enmStatus.SEND_GET_BASE64URL_WAIT:
                    if (m_objSender.IsSent() == blRet)
                    {
                        // Receives the response header into a 300-byte buffer, so the
                        // Content-Length line must lie within the first 300 bytes or
                        // ExeStRcvBase64UrlHeader reports NO_CONTENTS_LENGTH.
                        m_s.ReceiveTimeout = 500;

                        bool blRxBegin = m_objSender.TryRcv(300);
                        if (blRxBegin == true)
                        {
                            enmStatusRet = enmStatus.RCV__GET_BASE64URL_HEADER_WAIT;
                        }
                    }
                    else if (m_objSender.IsSendErr() == true)
                    {
                        this.CloseSocket();
                        enmStatusRet = enmStatus.CONNECT;
                        m_nError = enmError.SEND_GET_BASE64URL_WAIT_SNDTIMEOUT;
                    }
                    break;

                case enmStatus.RCV__GET_BASE64URL_HEADER_WAIT:
                    enmStatusRet = ExeStRcvBase64UrlHeader();
                    break;

                case enmStatus.RCV__GET_BASE64URL_CONTENTS_WAIT:
                    enmStatusRet = ExeStRcvBase64UrlContents();
                    break;
            }

            // The handlers' return value is always written back here; a handler that wants to stay
            // in its state must return that same state.
            m_nState = enmStatusRet;
        }

        public void ExitBrowse()
        {
        }

        /// <summary>
        /// Reports the ini polling flag as it was read by the most recent constructor.
        /// </summary>
        public static bool UseFirstPrs300()
        {
            return m_blFirstUsePrs300;
        }

        public static bool IpGot()
        {
            return (m_strIpStr != null);
        }
        #endregion
        #region private処理

        /// <summary>
        /// Resolves the name and tries each returned address on TCP port 80 in order, keeping the
        /// first socket that connects. Returns null if DNS lookup throws or no address connects.
        /// </summary>
        private Socket CreateSocket( string strHostName)
        {
            Socket scRet;
            IPHostEntry objHost = null;
            try
            {
                objHost= Dns.GetHostEntry( strHostName );
            }
            catch(Exception)
            {
                return (null);
            }

            int nPort = 80;

            IPAddress objAddress = null;
            IPEndPoint objIpEndPoint = null;
            Socket scTemp=null;
            scRet = null;

            foreach(IPAddress objAdr in objHost.AddressList)
            {
                //IP+Port でスキーマを作る。
                objAddress= objAdr;
                objIpEndPoint= new IPEndPoint(objAddress,nPort);
                

                //オブジェクト生成
                scTemp= new Socket( objIpEndPoint.AddressFamily
                    ,SocketType.Stream
                    ,ProtocolType.Tcp );

            

                //connect する。
                try
                {
                    // A refused or failing connect is swallowed here; the Connected check below
                    // decides whether to keep the socket or move to the next address.
                    scTemp.Connect(objIpEndPoint);
                }
                catch (Exception)
                {
                    scTemp.Dispose();
                }
                if (scTemp.Connected)           // 正常
                {
                    scRet = scTemp;
                    break;
                }


                // あかん
                scTemp.Dispose();
            }

            // ひとつもつながらなかったら
            if (scRet == null)
            {
                // あかん
                if (scTemp != null)
                {
                    scTemp.Dispose();
                }

                return null;
            }

            // socketのrcv待ちのtimeout設定
            int nWaitMSec = 1000;
            // Callers may overwrite this value; ExeStConnect sets 500 ms right after this returns.
            scRet.ReceiveTimeout = nWaitMSec;

            return scRet;

        }

        /// <summary>
        /// Leaves Sender's own reference to the closed socket in place; the next ExeStConnect
        /// replaces it through SetSocket before any further send.
        /// </summary>
        private void CloseSocket()
        {
            if (m_s == null)
            {
                return;
            }

            if (m_s.Connected == true)
            {
                m_s.Disconnect( false );
            }

            m_s.Close();            //貸与中止
            m_s = null;

           return;
        }

        /// <summary>
        /// POLL_WAITSTART
        /// POLL_WAITSTARTState 指示値取得
        /// </summary>
        private enmStatus ExeStStartWaitSet()
        {
            // Called again on every ReactSession tick while polling is disabled, so the ini file
            // is re-read until the flag becomes true.
            bool blOn = true;

            // 使わないのなら抜ける
            if (this.IsUsePrs300() != blOn)
            {
                return enmStatus.POLL_WAITSTART;
            }

            //時間取得
            m_dteKickTime= DateTime.Now;

            //300秒待 について、絶対時刻を使うことにしている。
            m_dteKickTime= m_dteKickTime.AddSeconds(300);


            return enmStatus.POLL_WAIT;
        }
        /// <summary>
        /// POLL_WAIT
        /// 起床時刻待ちはここ
        /// </summary>
        private enmStatus ExeStStartWait()
        {
            enmStatus enmStRet;
            DateTime dteNow;
            dteNow = DateTime.Now;

            // Compare returns a negative value only once the deadline is strictly earlier than
            // now, so the wait lasts at least the full 300 seconds.
            if (DateTime.Compare( this.m_dteKickTime, dteNow) < 0)
            {
                enmStRet = enmStatus.CONNECT;
            }
            else
            {
                enmStRet = enmStatus.POLL_WAIT;
            }

            return enmStRet;
        }
        /// <summary>
        /// CONNECT
        /// </summary>
        private enmStatus ExeStConnect()
        {
                // Also used by ExeStReConnect, which relies on the SEND_GET_TOP return value to
                // detect success.
                IniInfo iniPin=null;

                string    strName=null;

                iniPin= new IniInfo();
                // Default host name; ReadIni replaces it when the ini holds a modem address entry.
                strName = "ntt.setup";
                iniPin.ReadIni(IniInfo.KeyTable.STR_PRS300MODEM_IPADDRESS, ref strName);       // ntt.setupを取りに行ってみる
            
                // The empty using block only disposes iniPin after the read.
                using ( iniPin )
                {
                }

                m_strHostName = strName;
                m_s= this.CreateSocket(strName);         //ntt.setupをDNS引きし、socket化する
                if (m_s == null)
                {
                    this.m_nError = enmError.CONNECT_FAILED;
                    // A failed connect sets CONNECT_FAILED and falls back to a full 300-second
                    // wait. ExeStReConnect overwrites the error with RECONNECT_FAILED when it is
                    // the caller.
                    return enmStatus.POLL_WAITSTART;       // デフォルト値でやり直し
                }
            
                // rcv waitタイムアウト ＝500msec
                this.m_s.ReceiveTimeout= 500;
            
                // sendはここに渡している
                this.m_objSender.SetSocket( ref m_s);       // sendのhandler

            return enmStatus.SEND_GET_TOP;
        }

        /// <summary>
        /// SEND_GET_TOP
        /// 
        /// トップページ要求
        /// </summary>
        private enmStatus ExeStSendFirst()
        {
            // This first request carries no credentials; its only effect on the state machine is
            // that a response (or timeout) arrives before the reconnect.
            byte[] byarSnd = null;

            byarSnd
                 = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\n"
                + "Accept: image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*\r\n"
                + "Accept-Language: ja\r\n"
                + "Accept-Encoding: gzip, deflate\r\n"
                + "User-Agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727)\r\n"
                + "Host: " + m_strHostName + "\r\n"
                +"Connection: Keep-Alive\r\n"
                +"\r\n");


            // TrySend returns false only while an earlier send is still in flight; in that case
            // the state stays SEND_GET_TOP and the request is rebuilt and retried on the next
            // tick.
            bool blRet=this.m_objSender.TrySend(ref byarSnd);
            byarSnd = null;

            if (blRet)
            {
                return enmStatus.SEND_GET_TOP_WAIT;
            }
                    
            // 送信要求失敗
            return enmStatus.SEND_GET_TOP;
        }

        /// <summary>
        /// ExeStReConnect
        /// </summary>
        private enmStatus ExeStReConnect()
        {
            // The socket from the top-page exchange was already closed, so a fresh connection is
            // made with the same host lookup and 500 ms receive timeout.
            enmStatus enmRecon = this.ExeStConnect();
            if ( enmRecon!= enmStatus.SEND_GET_TOP )
            {
                this.m_nError = enmError.RECONNECT_FAILED;
                // Returns to POLL_WAITSTART rather than CONNECT so that a failed reconnect waits
                // another 300 seconds before trying again.
                return enmStatus.POLL_WAITSTART;    // 300秒待つ (起床時刻は POLL_WAITSTART で決める)
            }

            return enmStatus.SEND_GET_BASE64URL;
        }

        /// <summary>
        /// ExeStSendBase64Url
        /// 
        /// 認証付き情報ページ要求
        /// </summary>
        private enmStatus ExeStSendBase64Url()
        {
            // Defaults apply only when the ini has no user name or password entry; both values are
            // read again on every cycle.
            IniInfo objIniInfo=new IniInfo();
            string strId="user";
            string strPwd="password";

            objIniInfo.ReadIni(IniInfo.KeyTable.STR_PRS300MODEM_USERNAME, ref strId);
            objIniInfo.ReadIni(IniInfo.KeyTable.STR_PRS300MODEM_PASSWORD, ref strPwd);
            
            using ( objIniInfo )
            {
            }


            // Forms the Basic credential as "id:pwd"; for example, id "a" and password "b" give
            // "a:b", which is then Base64-encoded into the Authorization header.
            string strOrg= strId + ":" + strPwd;

            // ASCII encoding turns every non-ASCII character in the id or password into '?', so
            // such credentials are not sent as entered.
            byte[]  byarBase64 =Encoding.ASCII.GetBytes(strOrg);
            
            string strGet = "GET /index.cgi/info_main HTTP/1.1\r\n"
                +"Accept: image/gif, image/x-xbitmap, image/jpeg, image/pjpeg, application/x-shockwave-flash, application/vnd.ms-excel, application/vnd.ms-powerpoint, application/msword, */*\r\n"
                 + "Accept-Language: ja\r\n"+"Authorization: Basic " + Convert.ToBase64String(byarBase64) + "\r\n";

            strGet = strGet
                +"Accept-Encoding: gzip, deflate\r\n"+"User-Agent: Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1; SV1; .NET CLR 2.0.50727)\r\n"
                +"Host: " + m_strHostName + "\r\n"
                +"Connection: Keep-Alive\r\n"
                +"\r\n";

            byarBase64 =null;

            byte[] byarSnd =Encoding.ASCII.GetBytes(strGet);


            // できたの送る。
            bool blRet=this.m_objSender.TrySend(ref byarSnd);
            byarSnd = null;

            if (blRet)
            {
                return enmStatus.SEND_GET_BASE64URL_WAIT;
            }
                            
            // 送信要求失敗
            return enmStatus.SEND_GET_BASE64URL;
        }

        /// <summary>
        /// ExeStRcvBase64UrlHeader
        /// </summary>
        private enmStatus ExeStRcvBase64UrlHeader()
        {            
            string strGet;
            int nPos;
            int nKeta=0;
            string strSzLen=null;

            // 受信できない
            if (m_objSender.IsRcved( ref m_byarRcv) == false)
            {
                return enmStatus.RCV__GET_BASE64URL_HEADER_WAIT;   
            }
            
            // 受信エラー発生
            if (m_objSender.IsRcvErr() == true)
            {
                this.CloseSocket();
                m_nError = enmError.RCV__GET_BASE64URL_HEADER_WAIT_RCVTIMEOUT;
                return enmStatus.CONNECT;                   //再起動
            }
               
            strGet= Encoding.ASCII.GetString(m_byarRcv);                         //文字列化
            // The search text is 16 characters long ("Content-Length: "), which is where the +16
            // offsets below come from.
            nPos= strGet.IndexOf("Content-Length: ");       // マイナス１は未発見の印
            // A match at index 0 is treated like no match, since nKeta stays 0 and only nPos < 0
            // is tested below.
            if (nPos > 0)
            {
                nKeta = nPos + 16;
                // Worked example: with "Content-Length: 1234\r\n" found at nPos 100, the digits
                // start at 116 and the search from 116 finds "\r\n" at 120.
                nKeta= strGet.IndexOf("\r\n", nKeta);                       //数値取得
            }

            if ( nPos <0 || nKeta <0 )
            {
                this.CloseSocket();
                m_nError = enmError.RCV__GET_BASE64URL_HEADER_WAIT_NO_CONTENTS_LENGTH;
                return enmStatus.POLL_WAITSTART;                   //デフォルトへ
            }

            nPos= nPos + 16;
            // The length (nKeta-1)-nPos+1 simplifies to nKeta-nPos. In the example, Substring(116,
            // 4) gives "1234".
            strSzLen = strGet.Substring(nPos, (nKeta-1)- nPos + 1 );

            int nAddSize;
            // A non-numeric or out-of-range Content-Length abandons the cycle and goes back to the
            // 300-second wait rather than reconnecting.
            if (Int32.TryParse(strSzLen, out nAddSize) != true)
            {
                this.CloseSocket();
                m_nError = enmError.RCV__GET_BASE64URL_HEADER_WAIT_BAD_CONTENTS_LENGTH;
                return enmStatus.POLL_WAITSTART;                   //デフォルトへ
            }

            // rcvに足りないデータを追加
            this.m_objSender.TryRcvAppendFull(nAddSize);

            return enmStatus.RCV__GET_BASE64URL_CONTENTS_WAIT;
        }

        /// <summary>
        /// ExeStRcvBase64UrlContents
        /// </summary>
        private enmStatus ExeStRcvBase64UrlContents()
        { 
            // 受信できない
            if (m_objSender.IsRcved( ref m_byarRcv) == false)
            {
                return enmStatus.RCV__GET_BASE64URL_CONTENTS_WAIT;   
            }
            else if (m_objSender.IsRcvErr() == true)        // 交信の途中でエラー
            {
                this.CloseSocket();
                this.m_nError= enmError.RCV__GET_BASE64URL_CONTENTS_WAIT_RCVTIMEOUT;
                return enmStatus.CONNECT;                   //再起動
            }


            // 正常交信結果の解釈
            string strRet= System.Text.Encoding.GetEncoding("EUC-jp").GetString(m_byarRcv);
                    

            // ソケットはもう切る
            this.CloseSocket();

            // IPAddressを解析する エラーはない
            int nStPos=0;
            int nRetPos;
            string strWanside = "WAN側IPアドレスを表示します";
            bool blWanIpFound= false;
            IPAddress ipResault= new IPAddress(0);

            string strWanBefore= null;

            string strWanAfter= null;

            // Tries each occurrence of the marker in turn until one yields an address or the page
            // runs out.
            while ( blWanIpFound== false && nStPos < strRet.Length)
            {
                // wanポイントを発見
                nRetPos = strRet.IndexOf(strWanside, nStPos);
                    
                if (nRetPos <0)         //終了判定
                {
                     break;
                }

                // The marker is 16 characters long, so this takes the 150 characters that follow
                // it. The Substring call needs at least 150 characters to remain after the marker.
                strWanBefore = strRet.Substring(nRetPos+16, 150);        //最大150文字取る

                bool blEndFlag = false;

                while (true)
                {
                    // タグの終わりを読み飛ばす
                    int nReadPos = strWanBefore.IndexOf('>');

                    if (nReadPos >= 0)          // タグの終わりがあれば
                    {
                        strWanBefore = strWanBefore.Substring(nReadPos+1);
                    }
                    else                    // タグの終わりがなければ
                    {
                             // With no '>' left, the '<' test below still runs once on the
                             // remaining text, and then the loop ends.
                             blEndFlag=true;
                    }
                                

                    // アドレスを発見
                    nReadPos= strWanBefore.IndexOf('<');
                    // Text shorter than 3 characters before '<' is never tried as an address; this
                    // also skips the empty text between adjacent tags.
                    if (nReadPos>=3)
                    {
                        strWanAfter= strWanBefore.Substring(0, nReadPos);
                        IPAddress ipParsed;
                        if (IPAddress.TryParse(strWanAfter, out ipParsed))       // パース成功
                        {
                            ipResault= ipParsed;
                            blWanIpFound= true;
                            break;
                        }
                    }


                    if (blEndFlag)
                    {
                        break;
                    }
                }
                    
                // Resumes the search after the marker's 16 characters plus the 150-character
                // window already examined.
                nStPos= nRetPos+166;
            }

            // ipAddress を文字型に書いて出力する。
            m_strIpStr= ipResault.ToString();

            //最後はスタートポイントを戻る。
            return enmStatus.POLL_WAITSTART;
        }


        /// <summary>
        /// IsUsePrs300
        /// 
        /// サーチするかどうかの起動指標読出し
        /// </summary>
        /// <returns></returns>
        private bool IsUsePrs300()
        {
            // Reads the polling switch from the ini, defaulting to "false". The comparison is
            // case-insensitive, so only some casing of "true" enables polling; any other value
            // disables it.
            string strUsePrs300=null;
            strUsePrs300 = "false";

            IniInfo objInfo = new IniInfo();
            objInfo.ReadIni(IniInfo.KeyTable.STR_PRS300MODEM_USEPOLLING, ref strUsePrs300);  //usePrs300に興味あり

            strUsePrs300 = strUsePrs300.ToLower();

            bool blRet = false;
            if (strUsePrs300 == "true")                //trueならtrue
            {
                blRet = true;
            }
            else                        //その他の場合はfalse
            {
                blRet = false;
            }

            using (objInfo)
            {
            }
            return blRet;
        }

        #endregion

        #region IDisposable メンバ


        /// <summary>
        /// Dispose
        /// indirectゴミとり器
        /// 
        /// リソース開放
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Releases resources only on the explicit Dispose path; no finalizer is declared in
            // this class.
            if (disposing)
            {
                this.ReleaseResources();

            }
        }
        /// <summary>
        /// Dispose
        /// direct ゴミとり器
        /// 
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region クラス　ソケット送受信機

        //Sender クラス
        // ソケット送受信に用いるクラス データバッファ、メソッドを包括する
        private partial class Sender : IDisposable
        {
            /// <summary>
            /// Send progress flag: TrySend sets SENDING and SendCompleteEvent sets SENDED or
            /// SEND_ERR, which the outer states read through IsSent and IsSendErr.
            /// </summary>
            private enum enmSendStatus
            {
                NONE = 0,
                SENDING = 1,
                SENDED = 2,
                SEND_ERR = 3,
            }

            /// <summary>
            /// Receive progress flag: TryRcv and TryRcvAppendFull set RCVING, IsRcved may set
            /// RCV_ERR on timeout, and SetRcved sets RCVED or RCV_ERR.
            /// </summary>
            private enum enmRcvStatus
            {
                NONE = 0,
                RCVING = 1,
                RCVED = 2,
                RCV_ERR = 3,
            }

            /// <summary>
            /// A copy of the outer m_s reference, replaced by SetSocket on each new connection.
            /// </summary>
            private Socket m_scSocket;                 // ソケットハンドラ

            private SocketAsyncEventArgs m_evSend;
            private SocketAsyncEventArgs m_evRcv;

            /// <summary>
            /// Created lazily on the first receive and reused for every later BeginReceive call on
            /// this Sender.
            /// </summary>
            private AsyncCallback m_dltRcvCallBack;

            private enmSendStatus m_nSendState;
            private enmRcvStatus m_nRcvState;

            private Byte[] m_byarSendData;
            private Byte[] m_byarRcvData;

            /// <summary>
            /// False for a fresh receive from TryRcv and true for the appending receive started by
            /// TryRcvAppendFull.
            /// </summary>
            private bool m_blRcvFullMode;
            /// <summary>
            /// Offset of the next free byte in m_byarRcvData; TryRcv resets it to 0, and
            /// TryRcvAppendFull and TryRcvMore receive at this offset.
            /// </summary>
            private int m_nRcvCount;
            private DateTime m_dteSndTimeOut;
            private DateTime m_dteRcvTimeOut;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public Sender()
            {
                m_nSendState = enmSendStatus.NONE;
                this.m_nRcvState = enmRcvStatus.NONE;

                this.m_evSend = new SocketAsyncEventArgs();
                this.m_evRcv = new SocketAsyncEventArgs();

                // Only the send uses SocketAsyncEventArgs; receives go through BeginReceive with
                // m_dltRcvCallBack.
                this.m_evSend.Completed += new EventHandler<SocketAsyncEventArgs>( this.SendCompleteEvent);
                this.m_evRcv.UserToken = this;

                this.m_dltRcvCallBack = null;

                this.m_blRcvFullMode = false;
            }

            /// <summary>
            /// ReleaseResources
            /// ゴミ収集器
            /// </summary>
            private void ReleaseResources()
            { 
                // 送信確認
                DateTime dteComp = new DateTime();
                // Spins for up to 500 ms while a send is still in progress before disposing the
                // send arguments; after the deadline it proceeds whatever the state.
                DateTime dteNow = DateTime.Now;
                dteComp = dteNow.AddMilliseconds(500);
                while (true)
                {
                    if (DateTime.Compare(DateTime.Now, dteComp) <= 0)       //0.5秒 待って
                    {
                        if (this.m_nSendState == enmSendStatus.SENDING)          // 送信未完了
                        {
                            continue;
                        }                
                    }
                    break;
                }

                if (this.m_evSend.BufferList != null)
                {
                    using (this.m_evSend.BufferList as IDisposable)
                    {
                    }
                }
                using (m_evSend)
                {

                }


                if (this.m_byarSendData != null)
                {
                    m_byarSendData = null;
                }
                m_byarSendData = null;

 
                this.m_evSend = null;


 

                // 受信
                if (m_evRcv.BufferList != null)
                {
                    using (this.m_evRcv.BufferList as IDisposable)
                    {
                    }
                }
                using (m_evRcv)
                {

                }
                if (this.m_byarRcvData != null)
                {
                    m_byarRcvData = null;
                }
                m_byarRcvData = null;

                this.m_evRcv = null;
            }

            #region send/rcv 処理

            /// <summary>
            /// TrySend
            /// 送信処理
            /// </summary>
            /// <param name="byarData">送信byte配列</param>
            /// <returns>是非送信開始に持ち込めたか</returns>
            public bool TrySend( ref byte[] byarData)
            {
                // Only one send may be in flight; the outer state machine treats false as "retry
                // next tick".
                if (this.m_nSendState == enmSendStatus.SENDING)
                {
                    return false;
                }

                // リリース可能なものはリリースする
                if (m_byarSendData != null)
                {
                    m_byarSendData = null;
                }

                int nTrueSize = byarData.Length;
                m_byarSendData = new byte[nTrueSize];

                // The caller's array is copied into a buffer owned by Sender, so the caller may
                // null or reuse its own array as soon as this returns.
                Array.Copy(byarData, m_byarSendData, nTrueSize);
                this.m_evSend.SetBuffer(m_byarSendData, 0, nTrueSize);
                
                m_nSendState = enmSendStatus.SENDING;
                bool blRet;

                //timeout算出
                DateTime dteNow= DateTime.Now;
                dteNow = dteNow.AddMilliseconds(500);
                m_dteSndTimeOut = dteNow;


                // SendAsync returns false when the send finished synchronously, and the Completed
                // event is not raised in that case. The handler is therefore called directly so
                // the state still leaves SENDING.
                blRet = m_scSocket.SendAsync(m_evSend);

                if (blRet == false)
                {
                    SendCompleteEvent(this, m_evSend);      // 同期で完了した
                }

                return true;
            }

            /// <summary>
            /// TryRcv
            /// 
            /// 受信を開始する
            /// rcvのバッファ確保している
            /// </summary>
             public bool TryRcv(int nSize)
             {
                // Refuses to start while a receive is running; otherwise it discards the previous
                // buffer and allocates nSize bytes. The response is therefore limited to nSize
                // bytes per receive.
                if (m_nRcvState == enmRcvStatus.RCVING)
                {
                    return false;
                }

                if (m_byarRcvData != null)
                {
                    m_byarRcvData = null;
                }
                m_byarRcvData = new byte[nSize];

                if (m_dltRcvCallBack == null)
                {
                    m_dltRcvCallBack = new AsyncCallback(this.RcvCompleteEvent);
                }
               
                // timeout算出
                DateTime dteNow = DateTime.Now;
                dteNow = DateTime.Now;
                // The 5-second deadline is checked only when IsRcved is polled; nothing here
                // cancels the pending BeginReceive.
                m_dteRcvTimeOut
                    = dteNow.AddSeconds(5);             // 5秒を取る

                // 準備
                m_nRcvCount = 0;
                m_nRcvState = enmRcvStatus.RCVING;
                m_blRcvFullMode = false;

                // 受信開始
                System.Threading.Thread.Sleep(0);
                // Passes this Sender as the state object, so the completion callback can reach it.
                m_scSocket.BeginReceive( m_byarRcvData, 0
                    , nSize, SocketFlags.None, m_dltRcvCallBack, this);     // 受信開始
                
                return true;
            }

            /// <summary>
            /// TryRcvAppendFull
            /// 
            /// 受信を開始する ただしAppendする受信である。
            /// Getの途中で切れたら、改めて取りに行くのです。
            /// 
            /// rcvのバッファ確保している
            /// </summary>
            /// <param name="nAddSize"></param>
            /// <returns></returns>
            public bool TryRcvAppendFull( int nAddSize )
            {
                if (m_nRcvState == enmRcvStatus.RCVING)
                {
                    return false;
                }

                // メンバーのバッファの拡張
                byte[] byarOldBuf=null;
                // Worked example: with 280 bytes already received and nAddSize 1200, the new
                // buffer is 1480 bytes. The first 280 are copied over and the receive fills
                // offsets 280 to 1479.
                byarOldBuf = new byte[m_nRcvCount + nAddSize];

                Array.Copy(m_byarRcvData, byarOldBuf, m_nRcvCount);
                m_byarRcvData= null;
                m_byarRcvData = byarOldBuf;
                                

                // callback指定
                if (m_dltRcvCallBack == null)   
                {
                    m_dltRcvCallBack = new AsyncCallback(this.RcvCompleteEvent);
                }

                // 準備
                m_nRcvState = enmRcvStatus.RCVING;
                m_blRcvFullMode = true;

                // timeout算出
                DateTime dteNow = DateTime.Now;
                m_dteRcvTimeOut
                    = dteNow.AddSeconds(5);             // 5秒を取る

                // 受信開始
                System.Threading.Thread.Sleep(0);
                m_scSocket.BeginReceive(m_byarRcvData, m_nRcvCount       //継続に注意
                    , nAddSize, SocketFlags.None, m_dltRcvCallBack, this);     // 受信開始

                return true;

            }

            /// <summary>
            /// TryRcvMore
            /// 
            /// 次を欲しがる
            /// </summary>
            public void TryRcvMore()
            {
                // 受信開始
                m_scSocket.BeginReceive(m_byarRcvData, m_nRcvCount
                    , m_byarRcvData.Length - m_nRcvCount, SocketFlags.None, m_dltRcvCallBack, this);     // 受信開始
            }

            #endregion

            #region いんでば処理

            //送信の
            //Private変数m_nSendState参照のはずです
            public bool IsSent()
            {
                // True only after a completed, successful send; SENDING and SEND_ERR both give
                // false.
                if (this.m_nSendState != enmSendStatus.SENDED)
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// IsSendErr
            /// 
            /// </summary>
            /// <returns></returns>
            public bool IsSendErr()
            {
                return ( this.m_nSendState== enmSendStatus.SEND_ERR);
            }


            /// <summary>
            /// m_byarRcvData取り出し
            /// </summary>
            /// <returns>
            /// ture: 受信完了（取り出し成功）
            /// false: 受信完了していない</returns>
            public bool IsRcved( ref byte[] byarRcv)
            {
                // 受信が済んでない
                if (this.m_nRcvState == enmRcvStatus.RCVING)
                {
                    // timeoutしたか
                    DateTime dteNow = DateTime.Now;
                    // A receive still running past its deadline is marked RCV_ERR here, and false
                    // is returned for this call. The next call sees the state is no longer RCVING
                    // and returns true with the buffer contents.
                    if (DateTime.Compare(this.m_dteRcvTimeOut, dteNow) < 0)
                    {
                        m_nRcvState = enmRcvStatus.RCV_ERR;
                    }

                    return false;
                }

                // 受信が済んだ
                if (byarRcv == null)            // 自分でバッファかいてない -需要アリ
                {
                    // When the caller supplies an array, Array.Resize reallocates it to the buffer
                    // length; either way the caller ends up with its own copy.
                    byarRcv= new byte[m_byarRcvData.Length];
                }
                else
                {
                    Array.Resize(ref byarRcv, m_byarRcvData.Length);

                }
                Array.Copy(m_byarRcvData, byarRcv, m_byarRcvData.Length);

                return true;
            }



            /// <summary>
            /// IsRcvErr
            /// 
            /// 受信がタイムアウトしたかどうかを教えます。
            /// </summary>
            /// <returns></returns>
            public bool IsRcvErr()
            {
                // Becomes true either through IsRcved detecting the 5-second timeout or through
                // SetRcved(true).
                return ( this.m_nRcvState == enmRcvStatus.RCV_ERR);
            }

            /// <summary>
            /// 受信文字の数を取得／設定する
            /// </summary>
            public int RcvCnt
            {
                get
                {
                    return m_nRcvCount;
                }
                set
                {
                    m_nRcvCount = value;
                }
            }

            /// <summary>
            /// RcvBufSize
            /// 
            /// バッファサイズ
            /// </summary>
            public int RcvBufSize
            {
                get
                {
                    // Reports the allocated length, which after TryRcvAppendFull includes the
                    // appended capacity.
                    return this.m_byarRcvData.Length;
                }
            }


            /// <summary>
            /// 受信するときだけバッファ全体を使うように設定(1)/しないように設定(0)する
            /// </summary>
            public void RcvBufFullMode(bool blMode)
            {
                m_blRcvFullMode = blMode;
            }

            /// <summary>
            /// 現在受信するときは全体を使っているか
            /// </summary>
            /// <returns>true:受信するときはバッファ全体を使う　/ false:設定しない　/ エラー無</returns>
            public bool RcvBufFullMode()
            {
                return this.m_blRcvFullMode;
            }

            /// <summary>
            /// m_nRcvStateを設定するメソッド
            /// 受信処理中である　から使用可能な受信文字を見つける行為に進む
            /// </summary>
            /// <param name="blError">false: 正常完了／true: 受信中断命令を指示するなど</param>
            public void SetRcved(bool blError )
            {
                // This is the only shown path to RCVED, which makes IsRcved hand out the buffer
                // without a timeout.
                if (blError == false)
                {
                    this.m_nRcvState = enmRcvStatus.RCVED;
                }
                else
                {
                    this.m_nRcvState = enmRcvStatus.RCV_ERR;
                }
            }

            #endregion

            /// <summary>
            /// SendCompleteEvent
            /// 送信が終わったよ
            /// </summary>
            /// <param name="e"></param>
            public void SendCompleteEvent(object sender, SocketAsyncEventArgs e)
            {
                // Any socket error, including a closed connection, becomes SEND_ERR, which the
                // outer state machine treats as a send timeout.
                this.m_nSendState = (e.SocketError == SocketError.Success) ? enmSendStatus.SENDED : enmSendStatus.SEND_ERR;
            }

            /// <summary>
            /// SetSocket
            /// 
            /// ソケットを参照で渡す
            /// </summary>
            public void SetSocket( ref Socket socket)
            {
                // The ref parameter is only read; Sender keeps its own reference, and later
                // changes to the caller's variable do not reach it.
                this.m_scSocket = socket;
            }

            #region IDisposable メンバ

            /// <summary>
            /// Dispose
            /// indirect ゴミとり機
            /// 
            /// リソース開放
            /// </summary>
            /// <param name="disposing"></param>
            protected virtual void Dispose(bool disposing)
            {
                // Waits briefly for an in-flight send before disposing the event arguments and
                // dropping both buffers.
                if (disposing)
                {
                    this.ReleaseResources();

                }
            }
            /// <summary>
            /// Dispose
            /// direct ゴミとり機
            /// </summary>
            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            #endregion
        }

        #endregion

    }
}
