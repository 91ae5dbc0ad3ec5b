/*
 * Holds the state of one HTTP client connection: its socket and address, a raw receive buffer, the
 * header attributes, the body bytes, the upload parts and a deadline for receiving the body. The
 * receive side appends incoming bytes with AddRcieveBuff. IsContentsRecieved compares the body
 * length with the Content-Length attribute, and IsContentsTimeOut polls the 30-second deadline
 * armed by SetTimerContentsRcv. ClearUsedData resets only the per-request fields and leaves the
 * socket and client address in place. Dispose also closes the socket.
 */
using System;
using System.Collections;
using System.Net.Sockets;

namespace nsSvcMHttp
{
    /// <summary>
    /// One uploaded file part: a file name, an attribute string and the raw file bytes.
    /// </summary>
    public class HttpRequestData_Upload : IDisposable
    {
        public String m_strFileName;
        public String m_strAttr;
        public Byte[] m_byarFileData;

        public HttpRequestData_Upload()
        {
            m_strFileName = null;
            m_strAttr = null;
            m_byarFileData = null;
        }

        /// <summary>
        /// No finalizer is declared, so blDisposing is true only when this is reached through
        /// Dispose(); releasing just drops the byte array reference.
        /// </summary>
        virtual protected void Dispose(bool blDisposing)
        {
            if (blDisposing == true)
            {
                ReleaseResources();
            }
        }

        private void ReleaseResources()
        {
            m_byarFileData = null;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


    }

    public class HttpRequestData:IDisposable
    {
        /// <summary>
        /// Holds one of the REQUESTType_ values; 0 means no request type has been set yet, as after
        /// construction or ClearUsedData.
        /// </summary>
        public int RequestType;
        static public int REQUESTType_GET = 1;
        static public int REQUESTType_POST = 2;
        static public int REQUESTType_CGI = 3;
        public string GET_FileName;
        public SortedList POST_srtData;
        public string CGI_Arg;
        /// <summary>
        /// Holds one of the USERAPPTYPE_ values, or 0 when unset.
        /// </summary>
        public int	UserAppType;
        static public int USERAPPTYPE_PC = 1;
        static public int USERAPPTYPE_DOCOMO = 2;
        static public int USERAPPTYPE_ELSE = 3;
        public string ClientIp;
        public System.ValueType ClientPort;
        /// <summary>
        /// Header attributes: string values keyed by the header name including its trailing colon,
        /// e.g. "Connection:" or "Content-Length:"; the methods below look keys up in exactly that
        /// form.
        /// </summary>
        public SortedList m_srtAttr;
        public Socket m_s;
        public DateTime m_dteLastConnection;
        public Byte[] m_byarRcv;
        public Byte[] m_byarContents;
        public HttpRequestData_Upload[] m_arUpLoadDatas;
        /// <summary>
        /// DateTime.MinValue means no body deadline is armed; any other value is the absolute time
        /// at which the wait for the body ends.
        /// </summary>
        DateTime m_dteRcvLast;

        public HttpRequestData()
        {
            RequestType = 0;
            GET_FileName = null;
            POST_srtData = null;
            CGI_Arg = null;
            UserAppType = 0;
            ClientIp = null;
            m_srtAttr = null;
            m_s = null;
            m_byarRcv = null;
            m_byarContents = null;
            m_dteRcvLast = DateTime.MinValue;
            m_arUpLoadDatas = null;
        }

        /// <summary>
        /// Full teardown used by Dispose: disposes any POST values that implement IDisposable,
        /// closes and disposes the socket, and disposes every upload part; each element of
        /// m_arUpLoadDatas must be non-null here, since no null check is made.
        /// </summary>
        private void ReleaseResources()
        {
            // ここでクラス内部のマネージオブジェクトの破棄を行う
            if (GET_FileName != null)
            {
                GET_FileName = null;
            }
            if (POST_srtData != null)
            {
                IList lstKey;
                lstKey = POST_srtData.GetKeyList();
                for (int i = lstKey.Count - 1; i >= 0; i = i - 1)
                {
                    String strKey;
                    IDisposable disData;

                    strKey = (String)lstKey[i];
                    disData = POST_srtData[strKey] as IDisposable;
                    if (disData != null)
                    {
                        disData.Dispose();
                    }
                }
                lstKey = null;
                POST_srtData = null;
            }
            if (CGI_Arg != null)
            {
                CGI_Arg = null;
            }
            if (ClientIp != null)
            {
                ClientIp = null;
            }
            if (m_srtAttr != null)
            {
                int i;
                IList lstKey;
                String strKey;
                String strData;

                strKey = null;
                strData = null;
                lstKey = m_srtAttr.GetKeyList();
                for (i = 0; i <lstKey.Count; i = i + 1)
                {
                    strKey = (String)lstKey[i];
                    strData = (String)m_srtAttr[lstKey[i]];
                }
                lstKey = null;
                m_srtAttr = null;
            }
            // The socket is released only here; ClearUsedData leaves m_s untouched, so the
            // connection outlives individual requests until Dispose.
            if ( m_s != null )
            {
                m_s.Close();
                m_s.Dispose();
            }
            m_s = null;
            if ( m_byarRcv != null )
            {
                m_byarRcv = null;
                m_byarRcv = null;
            }
            
            if ( m_byarContents != null )
            {
                m_byarContents = null;
                m_byarContents = null;
            }
            
            if ( m_arUpLoadDatas != null )
            {
                for(int i = 0; i < m_arUpLoadDatas.Length; i = i + 1)
                {
                    m_arUpLoadDatas[i].m_byarFileData = null;
                    m_arUpLoadDatas[i].Dispose();
                }
                m_arUpLoadDatas = null;					
            }
        }

		/// <summary>
		/// Returns true when the Connection attribute contains "close" in any letter case, e.g.
		/// "Close" or "keep-alive, close"; a missing attribute or a null attribute list gives
		/// false.
		/// </summary>
		public bool IsNotKeepAlive()
		{
			String	str;
			bool	blRet;
			String	strData;
			
			blRet = false;
			if ( m_srtAttr != null )
			{
				str = "Connection:";
				if ( m_srtAttr.ContainsKey(str) == true )
				{
					strData = (String)m_srtAttr[str];
					if ( strData.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0 )
					{
						blRet = true;
					}
				}
			}
			return blRet;
		}

		/// <summary>
		/// Decides whether the whole body has arrived: null attributes leave the length at -1 and
		/// give false, a missing Content-Length gives true, and an unparseable value also leaves -1
		/// and gives false. With Content-Length "512", a 300-byte m_byarContents prints a mismatch
		/// line and gives false, while exactly 512 bytes gives true. A null m_byarContents is never
		/// complete, even for "0".
		/// </summary>
		public bool IsContentsRecieved()
		{
			bool	blRet;
			int		nContentLength;
			String	str;
			String	strData;

			strData = null;
			nContentLength = -1;
			if ( m_srtAttr != null )
			{
				str = "Content-Length:";
				if ( m_srtAttr.ContainsKey(str) == true )
				{
					strData = (String)m_srtAttr[str];
					try
					{
						nContentLength = Convert.ToInt32(strData);
					}
					catch (Exception)
					{
					}
				}
				else
				{
					blRet = true;
					return blRet;
				}
			}
			if (nContentLength < 0)
			{
				blRet = false;
			}
			else if (m_byarContents== null)
			{
				blRet = false;
			}
			else if (m_byarContents.Length != nContentLength)
			{
				strData = string.Format("tcp Recieced length : {0}, Content-Length :{1}, ", m_byarContents.Length, nContentLength);
				Console.WriteLine(strData);
				blRet = false;
			}
			else
			{
				blRet = true;
			}
			return blRet;
		}

		/// <summary>
		/// True whenever a body deadline is armed, whether or not it has passed.
		/// </summary>
		public bool IsContentsWaiting()
		{
			bool	blRet;

			if ( m_dteRcvLast != DateTime.MinValue)
			{
				blRet = true;
			}
			else
			{
				blRet = false;
			}
			return blRet;
		}

		/// <summary>
		/// Returns true once the armed deadline lies before the current time; e.g. armed at t, so
		/// the deadline is t+30s, then polled at t+31s gives true. No armed deadline gives false.
		/// </summary>
		public bool IsContentsTimeOut()
		{
			bool	blRet;
			
			if ( m_dteRcvLast == DateTime.MinValue)
			{
				blRet = false;
			}
				
			else
			{
				DateTime dteTimeOut;
				
				dteTimeOut = DateTime.Now;
				if (System.DateTime.Compare(m_dteRcvLast, dteTimeOut) < 0)
				{
					blRet = true;
				}
				else
				{
					blRet = false;
				}
			}
			return blRet;
		}


		/// <summary>
		/// Stores now plus 30 seconds, so calling it again restarts the full window.
		/// </summary>
		public void SetTimerContentsRcv()
		{
			m_dteRcvLast = DateTime.Now;
			m_dteRcvLast = m_dteRcvLast.AddSeconds(30);
		}

		public void DelTimerContentsRcv()
		{
			m_dteRcvLast = DateTime.MinValue;
		}

		/// <summary>
		/// Appends to m_byarRcv by growing it with Array.Resize and copying the new bytes into the
		/// tail. For example, 100 existing bytes plus 40 new ones gives 140 bytes, with the new
		/// data starting at index 100. On the first call a fresh array is filled, so the caller's
		/// array is not kept. A null byarNewRcv throws.
		/// </summary>
		public void AddRcieveBuff(ref Byte[] byarNewRcv)
		{
			if ( m_byarRcv != null )
			{
				int nArrayLength;
				nArrayLength = m_byarRcv.Length;
				Array.Resize(ref m_byarRcv, m_byarRcv.Length + byarNewRcv.Length);
				Array.Copy( byarNewRcv, 0, m_byarRcv, nArrayLength, byarNewRcv.Length);
			}
			else
			{
				m_byarRcv = (Byte[])Array.CreateInstance(typeof(Byte), byarNewRcv.Length);
				Array.Copy(byarNewRcv, 0, m_byarRcv, 0, byarNewRcv.Length);
			}
		}

		/// <summary>
		/// Resets the per-request fields for the next request on the same connection, leaving m_s,
		/// ClientIp, ClientPort and m_dteLastConnection as they are. With blRcvBufClear false,
		/// bytes already in m_byarRcv are kept. POST values are dropped without being disposed,
		/// upload parts are disposed with nulls skipped, and the body deadline is disarmed.
		/// </summary>
		public void ClearUsedData(bool blRcvBufClear)
		{
			String StrKey;
			String strValue;
			strValue = null;
		
			RequestType = 0;
			if ( GET_FileName != null )
			{
				GET_FileName = null;
			}
			if ( POST_srtData != null )
			{
				POST_srtData = null;
			}
			if ( CGI_Arg != null )
			{
				CGI_Arg = null;
			}
			UserAppType = 0;
			if ( m_srtAttr != null )
			{
				for ( int i = 0; i < m_srtAttr.Count; i = i + 1 )
				{
					StrKey = (String)m_srtAttr.GetKey(i);
					strValue = (String)m_srtAttr[StrKey];
				}
				m_srtAttr = null;
			}
			
			if (blRcvBufClear == true)
			{
				if ( m_byarRcv != null )
				{
					m_byarRcv = null;
					m_byarRcv = null;
				}
			}
			if ( m_byarContents != null )
			{
				m_byarContents = null;
				m_byarContents = null;
			}
			if ( m_arUpLoadDatas != null )
			{
				for (int i = 0;i < m_arUpLoadDatas.Length; i = i + 1 )
				{
					HttpRequestData_Upload	hru;
					hru = m_arUpLoadDatas[i];
					if (hru != null)
					{
						hru.Dispose();
					}
				}
				m_arUpLoadDatas = null;
				m_arUpLoadDatas = null;
			}
			m_dteRcvLast = DateTime.MinValue;
		}

        /// <summary>
        /// Same dispose pattern as the upload part: teardown happens only through Dispose().
        /// </summary>
        virtual protected void Dispose(bool blDisposing)
        {
            if (blDisposing == true)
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
