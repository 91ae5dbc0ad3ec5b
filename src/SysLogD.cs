/*
 * Receives syslog datagrams on UDP port 514, logs each one with its sender, and watches for a
 * "PPPoE1 get IP:" message that announces an IPv4 address. The address is kept in the static
 * m_strPppIp, saved to the INI so StartSysLogD can reload it, and handed out by GetPppIp.
 * ReactSession handles at most one datagram per call and does nothing if the bind failed.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;

using System.Data;
using System.Data.SqlClient;


namespace nsSvcMHttp
{
	//
	//
	//		syslog の受信および、解析を行う
	//
	public class SysLogD:IDisposable
	{


		private String	m_strLogFileName ;
		private Socket m_SockSyslog ;

		/// <summary>
		/// Static, so every instance shares one logger, and any instance's StartSysLogD or
		/// ExitSysLogD replaces or disposes it for all of them.
		/// </summary>
		private static LogP	m_pLogP  ;

		public static String	m_strPppIp ;

		public SysLogD()
		{
			m_strLogFileName = null ;
			m_SockSyslog = null ;
		}

		public void StartSysLogD()
		{
			IPEndPoint newep = null ;
			IniInfo		iniinfo = null ;
			newep = null ;
			
			m_strPppIp = "0.0.0.0" ;
			
			iniinfo = new IniInfo();
			iniinfo.ReadIni(IniInfo.KeyTable.STR_SYSLOGD_FIRSTPPPIP , ref m_strPppIp );
			iniinfo.Dispose() ;
			iniinfo = null ;
			
			m_pLogP = new LogP() ;
			
			Console.WriteLine("fitst PPPoe IP :{0}" , m_strPppIp);
			
			newep = new IPEndPoint(IPAddress.Any, 514);
			m_SockSyslog = new Socket(newep.AddressFamily, SocketType.Dgram , ProtocolType.Udp );
			try 
			{
				m_SockSyslog.Bind ( newep );
			}
			catch ( Exception )
			{
				try 
				{
					m_SockSyslog.Close();
				}
				catch (System.Exception )
				{
				}
				// After a failed bind m_SockSyslog is left null, so ReactSession returns
				// immediately.
				m_SockSyslog.Dispose();
				m_SockSyslog = null ;
				m_pLogP.LogWithDate( "SyslogD  : ポートオープンに失敗しました。");
			}
		}

		public void ExitSysLogD()
		{
			m_strLogFileName = null ;
			if ( m_SockSyslog != null ) 
			{
				m_SockSyslog.Close();
				m_SockSyslog.Dispose() ;
				m_SockSyslog = null ;
			}
			m_strPppIp = null ;

			if ( m_pLogP != null )
				m_pLogP.Dispose() ;
			m_pLogP = null  ;

		}

		public void ReactSession()
		{

			Byte[]	data = null ;
			Int32		iRecvLen ;
			String	strLog = null ;
			Byte[] decdata = null ;
			EndPoint RemoteEndPoint = null ;
			RemoteEndPoint = null ;
			strLog = null ;

			IniInfo	iniinfo = null ;
			if ( m_SockSyslog == null )
			{
				return ;
			}
			if ( m_SockSyslog.Poll(1 , SelectMode.SelectRead)  == true )
			{
			
				data = new Byte[1024] ;
			
				IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
				RemoteEndPoint = sender ;
				// Reads one datagram into a 1024-byte buffer; only the received bytes are decoded
				// as ASCII.
				iRecvLen = m_SockSyslog.ReceiveFrom ( data , ref RemoteEndPoint ) ;
				if ( iRecvLen > 0 ) 
				{
					if ( iRecvLen < data.Length )
						data[iRecvLen] = 0 ;
					decdata = new Byte [iRecvLen];
					Array.Copy ( data , 0 , decdata , 0 , iRecvLen );
					strLog = Encoding.ASCII.GetString(decdata);
					decdata = null ;
					String strTemp = "SyslogD  :FROM " + ((IPEndPoint)RemoteEndPoint).Address.ToString() + " DATA: " + strLog ;

					m_pLogP.LogWithDate ( strTemp );

					/////////////////
					//	PPPoe1 get IP 文字列を捜す。
					// あればPPPoe Address を変更する。
					/////////////////

					Int32 ip_num ;

					ip_num = strLog.IndexOf ("PPPoE1 get IP:");

					// IPv4 アドレスとして読めるものだけを採用する
					IPAddress ipPpp = null ;
					String strPppIp = ( ip_num >= 0 ) ? strLog.Substring (ip_num + 14 ).Trim() : null ;
					if (ip_num >= 0 && IPAddress.TryParse ( strPppIp , out ipPpp ) && ipPpp.AddressFamily == AddressFamily.InterNetwork && ipPpp.ToString() == strPppIp )
					{
						if ( SysLogD.m_strPppIp != null )
							m_strPppIp = null ;
						m_strPppIp = strPppIp ;

						iniinfo = new IniInfo();
						object objWrite = m_strPppIp ;
						iniinfo.WriteIni (IniInfo.KeyTable.STR_SYSLOGD_FIRSTPPPIP , ref objWrite  );
						iniinfo.Dispose();

						m_pLogP.LogWithDate("SyslogD  :PPPOE1 グローバルアドレス情報を更新しました。："  + m_strPppIp );
					}
				}
				data = null ;	
			}	
		
		}

		public static void GetPppIp (ref String strPppIp)
		{
			if ( SysLogD.m_strPppIp != null )
				strPppIp = null ;
			strPppIp = m_strPppIp ;
		}

		#region IDisposeable メンバ

		protected virtual void Dispose(Boolean disposing)
		{
			if ( disposing ) 
			{
				ReleaseResources();
				return ;
			}
		}
		private void ReleaseResources()
		{
		}

		public void Dispose()
		{
			Dispose(true) ;
			GC.SuppressFinalize(this);
		}

		#endregion




	}
}
