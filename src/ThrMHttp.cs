/*
 * Runs the service's single worker thread. The thread starts five components, then calls each
 * one's ReactSession in turn with a 1 ms sleep between passes until told to stop, and finally
 * calls their Exit methods on the same thread. BeginTcpThread creates the components and the
 * thread. ExitTcpThread sets the stop flag, waits for the loop to finish, then disposes the
 * components. Other code can also end the loop through the static StopThreadFromInternal.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace nsSvcMHttp
{
	public class ThrMHttp
	{
		/// <summary>
		/// Static, so it is shared by every ThrMHttp instance; the constructor resets it to false.
		/// </summary>
		public static bool		m_ExitThreadFromInternal;
		private	Thread			m_TcpThread_Main;
		private	bool			m_ExitThread;
		private MiniHttp		m_pMiniHttp;
		private MHttpTray		m_pMHttpTray;
		private SysLogD			m_pSyslogd;
		private MailReactor		m_pMailReactor;
		private IPGetBrowse		m_pIPGetBrowse;
		public ThrMHttp()
		{
			m_pMiniHttp			= null;
			m_pSyslogd			= null;
			m_pMailReactor		= null;
			m_pMHttpTray		= null;
			m_pIPGetBrowse		= null;
			m_ExitThreadFromInternal = false;
		}

		public void BeginTcpThread()
		{
			m_pMiniHttp			= new MiniHttp();
			m_pSyslogd			= new SysLogD();
			m_pMailReactor		= new MailReactor();
			m_pMHttpTray		= new MHttpTray();
			m_pIPGetBrowse		= new IPGetBrowse();

			m_TcpThread_Main	= new Thread(new ThreadStart(SvcThreadMain));
			m_TcpThread_Main.Start();
		}

		public void ExitTcpThread()
		{
			m_ExitThread = true;
			// Join has no timeout and returns only after the loop has run every Exit method, so
			// the disposal below does not overlap with the worker thread.
			m_TcpThread_Main.Join();

			if(m_pMiniHttp != null)
			{
				m_pMiniHttp.Dispose();
			}
			m_pMiniHttp = null;
			if(m_pSyslogd != null)
			{
				m_pSyslogd.Dispose();
			}
			m_pSyslogd = null;
			if(m_pMailReactor != null)
			{
				m_pMailReactor.Dispose();
			}
			m_pMailReactor = null;
			if(m_pMHttpTray != null)
			{
				m_pMHttpTray.Dispose();
			}
			m_pMHttpTray = null;
			if(m_pIPGetBrowse != null)
			{
				m_pIPGetBrowse.Dispose();
			}
			m_pIPGetBrowse = null;
		}

		public void SvcThreadMain()
		{
			m_pMiniHttp.StartMiniHttp();
			m_pSyslogd.StartSysLogD();
			m_pMailReactor.StartMailReactor();
			m_pMHttpTray.StartMHttpTray();
			m_pIPGetBrowse.StartBrowse();
			while(true == !m_ExitThread && true == !m_ExitThreadFromInternal)
			{
				m_pMiniHttp.ReactSession();
				m_pSyslogd.ReactSession();
				m_pMailReactor.ReactSession();
				m_pMHttpTray.ReactSession();
				m_pIPGetBrowse.ReactSession();
				Thread.Sleep(1);
			}
			m_pMiniHttp.ExitMiniHttp();
			m_pSyslogd.ExitSysLogD();
			m_pMailReactor.ExitMailReactor();
			m_pMHttpTray.ExitMHttpTray();
			m_pIPGetBrowse.ExitBrowse();
		}


		/// <summary>
		/// 　この関数をほかのスレッドから呼ぶと、スレッドが終了します。
		/// </summary>
		public static void StopThreadFromInternal()
		{
			m_ExitThreadFromInternal = true;
		}
	}
}
