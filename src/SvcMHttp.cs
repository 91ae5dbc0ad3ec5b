/*
 * Windows service wrapper. The constructor opens the log and adds debug.txt output when the
 * DEBUG_OUT setting reads true. OnStart creates ThrMHttp once and starts its worker thread, OnStop
 * waits for that thread to stop, and Dispose closes and releases the log.
 */
using System;
using System.ServiceProcess;

namespace nsSvcMHttp
{
	public class SvcMHttp : System.ServiceProcess.ServiceBase
	{
		public	ThrMHttp			m_ThrMHttp;
		public	LogP				m_pLogP;
		public SvcMHttp()
		{
			const bool bolRel = true;
			bool	bolDispose = false;
			try
			{
				ServiceName				= "MT Service テストですよ";
				CanStop					= true;
				CanPauseAndContinue		= false;
				AutoLog					= false;
				m_ThrMHttp				= null;
				m_pLogP					= new LogP();
				m_pLogP.StartLogP();
				m_pLogP.Open();
				if(RetDebugOutFlg() == bolRel)
				{
					m_pLogP.OpenNameOF(0 , "debug.txt");
				}
				// The flag is set only after every step above succeeded. If any step throws, the
				// base Dispose runs in finally before the exception leaves the constructor.
				bolDispose = true;
			}
			finally
			{
				if(bolDispose == false)
				{
					base.Dispose(true);
				}
			}
		}
		private void ReleaseResources()
		{
			m_pLogP.Close();
			m_pLogP.ExitLogP();
			if(m_pLogP != null)
			{
				m_pLogP.Dispose();
			}
			m_pLogP = null;
		}
		protected override void OnStart(string[] args)
		{
			/*
			 * サービスがシステムコントロールマネージャで 開始されるときに実行されます。
			 * サービスで必要とされる開始処理を指定します。
			*/
			m_pLogP.LogWithDate("サービス開始");
			if(m_ThrMHttp == null)
			{
				m_ThrMHttp = new ThrMHttp();
			}
			// BeginTcpThread creates new component objects and a new thread on each call.
			m_ThrMHttp.BeginTcpThread();
		}

		protected override void OnStop()
		{
			/*
			 * サービスがシステムコントロールマネージャで 停止されるときに実行されます。
			 * サービスの終了処理を指定します。
			*/
			m_ThrMHttp.ExitTcpThread();
			m_pLogP.LogWithDate("サービス終了");
		}

		private bool RetDebugOutFlg()
		{
			bool				bolReth;
			IniInfo				pIni;
			string				strTemp;
			strTemp = "false";
			pIni = new IniInfo();
			// A missing setting returns false right away; otherwise only text equal to "true",
			// ignoring case, turns debug output on.
			bolReth = pIni.ReadIni(SectionKeyName.DEBUG_OUT , ref strTemp);
			if(bolReth == false)
			{
				if(pIni != null)
				{
					pIni.Dispose();
				}
				bolReth = false;
				return bolReth;
			}
			strTemp = strTemp.ToLower();
			if(strTemp == "true")
			{
				bolReth = true;
			}
			else
			{
				bolReth = false;
			}
			if(pIni != null)
			{
				pIni.Dispose();
			}
			return bolReth;
		}
		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				try
				{
					ReleaseResources();
				}
				finally
				{

					base.Dispose(disposing);
				}
				return;
			}
			base.Dispose(disposing);
		}
	}
}
