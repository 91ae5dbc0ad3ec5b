/*
 * Logs in to a modem over TCP port 23 and reads its WAN IP address from the text the modem sends
 * back. GetIp drives the exchange: CreateSocket opens the connection, then GetIp alternates Send,
 * which writes whatever is in m_byarSnd, with Rcv, which refills m_byarRcv. Each reply is checked
 * for the expected prompt before the user name, password, an info command and finally exit are
 * sent, and the fixed-width dotted address after the IP ADDRESS label is parsed. The socket and
 * both buffers are shared fields, so Rcv and Send work only after CreateSocket has set m_socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace nsSvcMHttp
{
    public class Nv3ModemGetIp : IDisposable
    {
        /// <summary>
        /// Receive buffer. Rcv resizes it to exactly the bytes read, so after each call its length
        /// is the reply length, not the 300 allocated here.
        /// </summary>
        private byte[] m_byarRcv;
        /// <summary>
        /// Send buffer; GetIp replaces it with each command's bytes before calling Send.
        /// </summary>
        private byte[] m_byarSnd;
        private Socket m_socket;

        public Nv3ModemGetIp()
        {
            this.m_byarRcv = new byte[300];
            this.m_byarSnd = new byte[100];
            this.m_socket = null;
        }

        /// <summary>
        /// Runs from Dispose(true): drops both buffers and closes any open socket through Close.
        /// </summary>
        private void ReleaseBuffers()
        {
            this.m_byarRcv = null;
            this.m_byarSnd = null;
            this.Close();
        }

        /// <summary>
        /// Writes one dated line through a fresh LogP with a class prefix, then disposes the logger
        /// straight away.
        /// </summary>
        private void DebugOut(string strLog)
        {
            LogP ap;

            ap = null;

            ap = new LogP();
            ap.LogWithDate(" Nv3GetIP : " + strLog);
            ap.Dispose();
            ap = null;

            return;
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            if (bDisposing)
            {
                this.ReleaseBuffers();
            }
        }

        /// <summary>
        /// Returns a connected socket or null. A literal address is used directly; anything else
        /// goes to DNS, and a lookup failure returns null. Each resolved address is tried in order
        /// on port 23 and the first that connects wins; sockets that fail are disposed before the
        /// next try.
        /// </summary>
        private Socket CreateSocket(string strIp)
        {
            Socket socket = null;
            IPAddress ipaddress = null;
            IPHostEntry iphostentry = null;
            var nPort = 23;
            try
            {
                if (!IPAddress.TryParse(strIp, out ipaddress))
                {
                    iphostentry = Dns.GetHostEntry(strIp);
                }
                else
                {
                    ipaddress = IPAddress.Parse(strIp);
                    // Wrapping the parsed address in an IPHostEntry lets both paths feed the same
                    // connect loop.
                    iphostentry = new IPHostEntry();
                    iphostentry.AddressList = new IPAddress[] { ipaddress };
                }
            }
            catch (Exception)
            {
                return null;
            }
            foreach (IPAddress iPAddress in iphostentry.AddressList)
            {
                var iPEndPoint = new IPEndPoint(iPAddress, nPort);
                var sockTry = new Socket(iPEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    sockTry.Connect(iPEndPoint);
                }
                catch (Exception)
                {
                    sockTry.Dispose();
                    continue;       // 次のアドレスを試す
                }
                if (sockTry.Connected)
                {
                    socket = sockTry;
                    break;
                }
            }
            if (socket == null)
            {
                return socket;
            }
            // The 500 ms receive timeout stops a silent modem from blocking Receive indefinitely;
            // Rcv treats that timeout as no data rather than as an error.
            socket.ReceiveTimeout = 500;
            return socket;
        }

        /// <summary>
        /// Returns the dotted address text, or null on any failure: unreachable host, missing
        /// prompt, wrong banner or badly formed address. Any opened socket is closed before
        /// returning.
        /// </summary>
        public string GetIp(string strModemIp, string strUserName, string strPassword)
        {
            string strIp = null;
            m_socket = CreateSocket(strModemIp);
            if (m_socket == null)
            {
                return strIp;
            }
            // Each Rcv count is a minimum for that reply: 61 bytes for the login banner, 10 after
            // the user name, 41 after the password and 320 for the info output.
            if (!Rcv(61))
            {
                this.Close();
                return strIp;
            }
            var strRcv = System.Text.Encoding.ASCII.GetString(this.m_byarRcv);
            // The login prompt must be the last 10 characters of everything received, so any bytes
            // after it make the check fail. A successful 61-byte Rcv guarantees Substring has
            // enough characters.
            if (strRcv.Substring(strRcv.Length - 10) != "login   : ")
            {
                this.Close();
                return strIp;
            }
            this.m_byarSnd = null;
            // Each command ends in CR LF so the modem sees a completed line.
            this.m_byarSnd = System.Text.Encoding.ASCII.GetBytes(strUserName + "\r\n");
            if (!this.Send())
            {
                this.Close();
                return strIp;
            }
            if (!this.Rcv(10))
            {
                this.Close();
                return strIp;
            }
            strRcv = System.Text.Encoding.ASCII.GetString(this.m_byarRcv);
            if (strRcv.Substring(strRcv.Length - 10, 10) != "Password: ")
            {
                this.Close();
                return strIp;
            }
            this.m_byarSnd = null;
            this.m_byarSnd = System.Text.Encoding.ASCII.GetBytes(strPassword + "\r\n");
            if (!this.Send())
            {
                this.Close();
                return strIp;
            }
            if (!this.Rcv(41))
            {
                this.Close();
                return strIp;
            }
            strRcv = System.Text.Encoding.ASCII.GetString(this.m_byarRcv);
            // After the password, the reply must contain both the welcome banner and a '>' prompt
            // anywhere in the text.
            if (strRcv.IndexOf("\r\n### Welcome To ADSL MODEM NV3 ###") < 0)
            {
                this.Close();
                return strIp;
            }
            if (strRcv.IndexOf(">") < 0)
            {
                this.Close();
                return strIp;
            }
            this.m_byarSnd = null;
            this.m_byarSnd = System.Text.Encoding.ASCII.GetBytes("show info wan 22\r\n");
            if (!this.Send())
            {
                this.Close();
                return strIp;
            }
            if (!this.Rcv(320))
            {
                this.Close();
                return strIp;
            }
            // The label includes the dots and trailing space, so the address starts right after
            // it.
            var strIpTitle = "IP ADDRESS       ..... ";
            strRcv = System.Text.Encoding.ASCII.GetString(this.m_byarRcv);
            // IndexOf only confirms the label is present. The byte scan below finds the same
            // position, because ASCII maps one character to one byte, and leaves i on the first
            // byte after the label.
            var nIpTitlePos = strRcv.IndexOf(strIpTitle);
            if (nIpTitlePos < 0)
            {
                this.Close();
                return strIp;
            }
            var blTitleFound = false;
            var byarIpTitle = System.Text.Encoding.ASCII.GetBytes(strIpTitle);
            var i = 0;
            // With this bound, a label ending exactly at the buffer end is not matched and the
            // call fails.
            while (i < this.m_byarRcv.Length - byarIpTitle.Length)
            {
                int j;
                for (j = 0; j < byarIpTitle.Length; j = j + 1)
                {
                    if (byarIpTitle[j] != this.m_byarRcv[i + j])
                    {
                        break;
                    }
                }
                if (j >= byarIpTitle.Length)
                {
                    blTitleFound = true;
                    break;
                }
                i = i + 1;
            }
            i = i + byarIpTitle.Length;
            byarIpTitle = null;
            if (!blTitleFound)
            {
                this.Close();
                return strIp;
            }
            bool blBadFormat = false;
            var stringBuilder = new System.Text.StringBuilder();
            for (var k = 0; k < 4; k = k + 1)
            {
                var byDigit = this.m_byarRcv[i + k * 4];
                // The hundreds character may only be space, '0', '1' or '2' (ASCII 32 and 48 to
                // 50); anything else is a bad format. Space and '0' add nothing, so "010" yields
                // 10.
                switch (byDigit)
                {
                    case 32:
                    case 48:
                    case 49:
                    case 50:
                        if (byDigit == 49 || byDigit == 50)
                        {
                            stringBuilder.Append(byDigit - 48);
                        }
                        // The tens character may be a space or a digit. A space adds nothing, so "
                        // 5" yields 5.
                        byDigit = this.m_byarRcv[i + k * 4 + 1];
                        if (byDigit != 32)
                        {
                            if (byDigit < 48 || byDigit > 57)
                            {
                                blBadFormat = true;
                                break;
                            }
                        }
                        if (byDigit >= 48 && byDigit <= 57)
                        {
                            stringBuilder.Append(byDigit - 48);
                        }
                        // The units character must always be a digit.
                        byDigit = this.m_byarRcv[i + k * 4 + 2];
                        if (byDigit < 48 || byDigit > 57)
                        {
                            blBadFormat = true;
                            break;
                        }
                        stringBuilder.Append(byDigit - 48);
                        // The last octet has no trailing dot, so the switch is left here and the
                        // break after it ends the loop normally.
                        if (k == 3)
                        {
                            break;
                        }
                        byDigit = this.m_byarRcv[i + k * 4 + 3];
                        if (byDigit != 46)
                        {
                            blBadFormat = true;
                            break;
                        }
                        stringBuilder.Append(".");
                        // continue moves the for loop to the next octet. Every break inside the
                        // switch instead falls to the break below and stops the loop, so a bad
                        // character ends parsing with blBadFormat set.
                        continue;
                    default:
                        blBadFormat = true;
                        break;
                }
                break;
            }
            // Only a fully parsed address is returned; otherwise strIp stays null, but exit is
            // still sent.
            if (!blBadFormat)
            {
                strIp = stringBuilder.ToString();
            }

            this.m_byarSnd = null;
            this.m_byarSnd = System.Text.Encoding.ASCII.GetBytes("exit\r\n");
            // The result of sending exit is ignored; the socket is closed either way.
            this.Send();
            this.Close();
            return strIp;
        }

        /// <summary>
        /// Reads until at least nCnt bytes have arrived or 300 ms pass with no new data, because
        /// the deadline is pushed back after each chunk. Earlier contents of m_byarRcv are
        /// discarded first. The buffer grows to exactly the bytes read, which can be more than
        /// nCnt. Returns true only when nCnt or more bytes were read.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool Rcv(int nCnt)
        {
            byte[] byarWk = null;
            bool blnr = false;
            if (this.m_byarRcv == null)
            {
                this.m_byarRcv = new byte[0];
            }
            System.Array.Resize(ref this.m_byarRcv, 0);
            int nRcvTotal = 0;
            var dateTime = System.DateTime.Now.AddMilliseconds(300.0);
            while (System.DateTime.Now < dateTime && nRcvTotal < nCnt)
            {
                int nRcv;
                try
                {
                    byarWk = new byte[100];
                    nRcv = this.m_socket.Receive(byarWk, byarWk.Length, SocketFlags.None);
                }
                catch (SocketException exception)
                {
                    byarWk = null;
                    // A receive timeout is not fatal: the loop re-checks the deadline. Because the
                    // 500 ms socket timeout is longer than the 300 ms window, the deadline has
                    // passed by then and the loop ends. Any other socket error returns false.
                    if (exception.SocketErrorCode != SocketError.TimedOut)
                    {
                        return blnr;
                    }
                    continue;
                }
                catch (Exception)
                {
                    byarWk = null;
                    return blnr;
                }
                // A zero-byte read returns to the deadline check without extending the deadline.
                if (nRcv <= 0)
                {
                    continue;
                }
                // Chunks of up to 100 bytes are appended. For example, 100 then 60 bytes give a
                // 160-byte buffer, and 160 >= 61 passes the login wait.
                dateTime = System.DateTime.Now.AddMilliseconds(300.0);
                Array.Resize(ref this.m_byarRcv, nRcvTotal + nRcv);
                Array.Copy(byarWk, 0, this.m_byarRcv, nRcvTotal, nRcv);
                nRcvTotal = nRcvTotal + nRcv;
                byarWk = null;
            }
            if (this.m_byarRcv.Length >= nCnt)
            {
                blnr = true;
            }
            return blnr;
        }

        /// <summary>
        /// Sends all of m_byarSnd, looping on the remainder when the socket takes only part of it.
        /// For example, if 6 of 18 bytes are sent, the other 12 are copied into byarRest and sent
        /// next. Any exception returns false.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool Send()
        {
            byte[] byarRest = null;
            bool blnr = false;
            int nSent;
            try
            {
                nSent = this.m_socket.Send(this.m_byarSnd, this.m_byarSnd.Length, SocketFlags.None);
            }
            catch (Exception)
            {
                return blnr;
            }
            if (nSent != this.m_byarSnd.Length)
            {
                while (nSent < this.m_byarSnd.Length)
                {
                    byarRest = new byte[(this.m_byarSnd.Length - nSent)];
                    Array.Copy(this.m_byarSnd, nSent, byarRest, 0, this.m_byarSnd.Length - nSent);
                    int nSentMore;
                    try
                    {
                        nSentMore = this.m_socket.Send(byarRest, byarRest.Length, SocketFlags.None);
                    }
                    catch (Exception)
                    {
                        byarRest = null;
                        return blnr;
                    }
                    byarRest = null;
                    nSent = nSent + nSentMore;
                }
            }
            blnr = true;
            return blnr;
        }

        /// <summary>
        /// Does nothing when no socket is open, which lets GetIp's failure paths and ReleaseBuffers
        /// call it without checking. Errors from Close are ignored, so Dispose and clearing the
        /// field still happen.
        /// </summary>
        private void Close()
        {
            if (this.m_socket != null)
            {
                try
                {
                    this.m_socket.Close();
                }
                catch (Exception)
                {
                }
                this.m_socket.Dispose();
                this.m_socket = null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
