using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace nsSvcMHttp
{
    public class Nv3ModemGetIp : IDisposable
    {
        private byte[] m_byarRcv;
        private byte[] m_byarSnd;
        private Socket m_socket;

        public Nv3ModemGetIp()
        {
            this.m_byarRcv = new byte[300];
            this.m_byarSnd = new byte[100];
            this.m_socket = null;
        }

        private void ReleaseBuffers()
        {
            this.m_byarRcv = null;
            this.m_byarSnd = null;
            this.Close();
        }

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
                var socket1 = new Socket(iPEndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket1.Connect(iPEndPoint);
                }
                catch (Exception)
                {
                    socket1.Dispose();
                    return null;
                }
                if (socket1.Connected)
                {
                    socket = socket1;
                    break;
                }
            }
            if (socket == null)
            {
                return socket;
            }
            socket.ReceiveTimeout = 500;
            return socket;
        }

        public string GetIp(string strModemIp, string strUserName, string strPassword)
        {
            string strIp = null;
            m_socket = CreateSocket(strModemIp);
            if (m_socket == null)
            {
                return strIp;
            }
            if (!Rcv(61))
            {
                this.Close();
                return strIp;
            }
            var text2 = System.Text.Encoding.ASCII.GetString(this.m_byarRcv);
            if (text2.Substring(text2.Length - 10) != "login   : ")
            {
                this.Close();
                return strIp;
            }
            this.m_byarSnd = null;
            this.m_byarSnd = System.Text.Encoding.ASCII.GetBytes(strUserName + "\r\n");
            if (!this.Send())
            {
                this.Close();
                return strIp;
            }
            if (!this.Rcv(9))
            {
                this.Close();
                return strIp;
            }
            text2 = System.Text.Encoding.ASCII.GetString(this.m_byarRcv);
            if (text2.Substring(text2.Length - 10, 10) != "Password: ")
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
            text2 = System.Text.Encoding.ASCII.GetString(this.m_byarRcv);
            if (text2.IndexOf("\r\n### Welcome To ADSL MODEM NV3 ###") < 0)
            {
                this.Close();
                return strIp;
            }
            if (text2.IndexOf(">") < 0)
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
            var text7 = "IP ADDRESS       ..... ";
            text2 = System.Text.Encoding.ASCII.GetString(this.m_byarRcv);
            var num11 = text2.IndexOf(text7);
            if (num11 < 0)
            {
                this.Close();
                return strIp;
            }
            var flag7 = false;
            var array = System.Text.Encoding.ASCII.GetBytes(text7);
            var i = 0;
            while (i < this.m_byarRcv.Length - array.Length)
            {
                int j;
                for (j = 0; j < array.Length; j = j + 1)
                {
                    if (array[j] != this.m_byarRcv[i + j])
                    {
                        break;
                    }
                }
                if (j >= array.Length)
                {
                    flag7 = true;
                    break;
                }
                i = i + 1;
            }
            i = i + array.Length;
            array = null;
            if (!flag7)
            {
                return strIp;
            }
            bool flag8 = false;
            var stringBuilder = new System.Text.StringBuilder();
            for (var k = 0; k < 4; k = k + 1)
            {
                var num12 = this.m_byarRcv[i + k * 4];
                switch (num12)
                {
                    case 32:
                    case 48:
                    case 49:
                    case 50:
                        if (num12 == 49 || num12 == 50)
                        {
                            stringBuilder.Append(num12 - 48);
                        }
                        num12 = this.m_byarRcv[i + k * 4 + 1];
                        if (num12 != 32)
                        {
                            if (num12 < 48 || num12 > 57)
                            {
                                flag8 = true;
                                break;
                            }
                        }
                        if (num12 >= 48 && num12 <= 57)
                        {
                            stringBuilder.Append(num12 - 48);
                        }
                        num12 = this.m_byarRcv[i + k * 4 + 2];
                        if (num12 < 48 || num12 > 57)
                        {
                            flag8 = true;
                            break;
                        }
                        stringBuilder.Append(num12 - 48);
                        if (k == 3)
                        {
                            break;
                        }
                        num12 = this.m_byarRcv[i + k * 4 + 3];
                        if (num12 != 46)
                        {
                            flag8 = true;
                            break;
                        }
                        stringBuilder.Append(".");
                        continue;
                    default:
                        flag8 = true;
                        break;
                }
                break;
            }
            if (!flag8)
            {
                var strIpNv3 = stringBuilder.ToString();
                strIp = strIpNv3;
            }

            this.m_byarSnd = null;
            this.m_byarSnd = System.Text.Encoding.ASCII.GetBytes("exit\r\n");
            this.Send();
            this.Close();
            return strIp;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool Rcv(int nCnt)
        {
            byte[] array = null;
            bool blnr = false;
            SocketException exception = null;
            if (this.m_byarRcv == null)
            {
                this.m_byarRcv = new byte[0];
            }
            System.Array.Resize(ref this.m_byarRcv, 0);
            int num = 0;
            var dateTime = System.DateTime.Now.AddMilliseconds(300.0);
            while (System.DateTime.Now < dateTime && num < nCnt)
            {
                int num2;
                try
                {
                    array = new byte[100];
                    num2 = this.m_socket.Receive(array, array.Length, SocketFlags.None);
                }
                catch (SocketException exception2)
                {
                    exception = exception2;
                    array = null;
                    if (exception.SocketErrorCode != SocketError.TimedOut)
                    {
                        return blnr;
                    }
                    continue;
                }
                catch (Exception)
                {
                    array = null;
                    return blnr;
                }
                if (num2 <= 0)
                {
                    continue;
                }
                dateTime = System.DateTime.Now.AddMilliseconds(300.0);
                Array.Resize(ref this.m_byarRcv, num + num2);
                Array.Copy(array, 0, this.m_byarRcv, num, num2);
                num = num + num2;
                array = null;
            }
            if (this.m_byarRcv.Length >= nCnt)
            {
                blnr = true;
            }
            return blnr;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool Send()
        {
            byte[] array = null;
            bool blnr = false;
            int num;
            try
            {
                num = this.m_socket.Send(this.m_byarSnd, this.m_byarSnd.Length, SocketFlags.None);
            }
            catch (Exception)
            {
                return blnr;
            }
            if (num != this.m_byarSnd.Length)
            {
                while (num < this.m_byarSnd.Length)
                {
                    array = new byte[(this.m_byarSnd.Length - num)];
                    Array.Copy(this.m_byarSnd, num, array, 0, this.m_byarSnd.Length - num);
                    int num2;
                    try
                    {
                        num2 = this.m_socket.Send(array, array.Length, SocketFlags.None);
                    }
                    catch (Exception)
                    {
                        array = null;
                        return blnr;
                    }
                    array = null;
                    num = num + num2;
                }
            }
            blnr = true;
            return blnr;
        }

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
