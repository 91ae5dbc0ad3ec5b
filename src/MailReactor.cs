/*
 * Polls a POP3 mailbox on a background thread and answers command mails with the server's URL.
 * ThrMHttp's loop calls ReactSession again and again. It starts a polling thread on the first
 * call, and afterwards once the configured interval (default 300 seconds) has passed since the
 * last start, unless the previous thread is still alive. That thread connects, lists and receives
 * mail, keeps mails whose subject is the configured order code plus a line ending, drops senders
 * the MailSecure domain check rejects, mails the URL back to the rest, then deletes those mails
 * and ends the session. StartMailReactor must run first, because ReactSession and the thread use
 * the MailSecure and LogP objects it creates.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using System.Threading;

namespace nsSvcMHttp
{
	/// <summary>
	/// 　1 スレッドの範囲内で必ず StartMailReactor() と
	/// 　ExitMailReactor と ReactSessionを対で呼んでください。
	/// 　ReactSession は永続的に短い間隔 (ms) で呼んでください。
	/// </summary>
	public class MailReactor : IDisposable
	{
		/// <summary>
		/// 最後にポーリング処理行った時刻
		/// </summary>
		private DateTime	m_dteLastPolling;

		/// <summary>
		/// メール設定情報、アクセス権
		/// </summary>
		private MailSecure	m_pMSecure;

		/// <summary>
		/// メール送信要求ログ情報
		/// </summary>
		private LogP		m_pLogP;

		/// <summary>
		/// ポーリング処理のみの別スレッド
		/// </summary>
		private Thread		m_Thread_MailPolling;


		public MailReactor()
		{
			// MinValue marks that no polling thread has been started yet, which ReactSession
			// treats as due at once.
			m_dteLastPolling	= DateTime.MinValue;
			m_pMSecure			= null;
			m_pLogP				= null;
			m_Thread_MailPolling= null;
		}


		/// <summary>
		/// 　デストラクタです。ExitMailReactor も行います。
		/// </summary>
		private void ReleaseResources()
		{
			// ExitMailReactor already stops the thread and disposes m_pMSecure, so the null check
			// below finds it cleared and MailSecure is disposed only once.
			ExitMailReactor();
			if(m_pMSecure != null)
			{
				m_pMSecure.Dispose();
				m_pMSecure = null;
			}
			if(m_pLogP != null)
			{
				m_pLogP.Dispose();
				m_pLogP = null;
			}
		}

		/// <summary>
		/// 　同一スレッド内で起動スレッドが一度しか実行しないイニシャライズ処理を行います。
		/// </summary>
		public void StartMailReactor()
		{
			m_pMSecure = new MailSecure();
			m_pMSecure.GetIni();
			// ReactSession and the polling thread both write to this log, so ReactSession must not
			// run before this method.
			m_pLogP = new LogP();
		}

		/// <summary>
		/// 　同一スレッド内の起動スレッドが一度しか実行しない終了処理を行います。
		/// </summary>
		public void ExitMailReactor()
		{
			if(m_Thread_MailPolling != null)
			{
				if(m_Thread_MailPolling.IsAlive)
				{
					// Abort raises ThreadAbortException in the polling thread, and Join waits at
					// most 30 ms for it to end.
					m_Thread_MailPolling.Abort();
					m_Thread_MailPolling.Join(30);
				}
			}
			// Nulling the thread and m_pMSecure lets ExitMailReactor run a second time from
			// ReleaseResources without effect.
			m_Thread_MailPolling = null;
			// ポーリングスレッドが使うので、スレッドを止めてから破棄する
			if(m_pMSecure != null)
			{
				m_pMSecure.Dispose();
				m_pMSecure = null;
			}
		}


		/// <summary>
		/// 　サーバメイン処理の関数です。
		/// 　別スレッドで起動します。
		/// </summary>
		public void ReactSession()
		{
			bool		bolStart	= false;
			// MinValue means no thread has been started yet, so polling is due immediately.
			if(DateTime.Compare(m_dteLastPolling , DateTime.MinValue) == 0)
			{
				bolStart = true;
			}
			else
			{
				IniInfo		pIni		= null;
				string		strPrs;
				DateTime	dte;
				double		dblPrsValue;
				Exception	e = null;
				// The interval is in seconds. It starts as "300" and is passed by ref, so the
				// default stands unless ReadIni replaces it, and a non-numeric value also falls
				// back to 300 below.
				strPrs = "300";
				try
				{
					pIni	 = new IniInfo();
					pIni.ReadIni(SectionKeyName.MAIL_POLLING_TIME , ref strPrs);
					try
					{
						dblPrsValue = Convert.ToDouble(strPrs);
					}
					catch(Exception e2)
					{
						e = e2;
						dblPrsValue = 300;
					}
					dte = m_dteLastPolling;
					// Example: a last start at 10:00:00 with 300 gives 10:05:00, and polling is
					// due only once the clock is strictly past that.
					dte = dte.AddSeconds(dblPrsValue);
					DateTime	dteNow;
					dteNow = DateTime.Now;
					if(DateTime.Compare(dte , dteNow) < 0)
					{
						bolStart = true;
					}
				}
				finally
				{
					if(pIni != null)
					{
						pIni.Dispose();
					}
				}
			}
			// When UseFirstPrs300 is true, polling is held back until IpGot reports true, which
			// overrides both triggers above.
			if(IPGetBrowse.UseFirstPrs300() == true)
			{
				if(IPGetBrowse.IpGot() == false)
				{
					bolStart = false;
				}
			}
			if(bolStart)
			{
				// m_dteLastPolling advances only when a new thread actually started. If the
				// previous thread is still alive, bolStart stays true and the next loop pass tries
				// again.
				bool	bolReth	= CheckSvrMail();
				if(bolReth)
				{
					DateTime	dteNow;
					dteNow = DateTime.Now;
					m_dteLastPolling = dteNow;
					Console.WriteLine("Mail : polling start");
					m_pLogP.LogOFWithDate(0 , "Mail : polling start");
				}
			}
		}


		/// <summary>
		/// 　サーバアプリケーションがインストールされた PC のⅠＰアドレスを
		/// 　取得いたします。
		/// 　処理に失敗した場合はエラー文言が返ります。
		/// </summary>
		public static string GetSvrIp()
		{
			IniInfo		pIni		= null;
			string		strReth		= null;
			try
			{
				pIni	= new IniInfo();
				string		strPrsValue;
				string		strTemp;
				strPrsValue = "false";
				strTemp = null;
				// Precedence: PRS300_USE set to true takes the address from IPGetBrowse, or the
				// PRS300_ERROR_IP text when none was got. Otherwise NV3MODEM_USE set to true
				// queries Nv3ModemGetIp. Otherwise the static SysLogD.m_strPppIp is used.
				pIni.ReadIni(SectionKeyName.NV3MODEM_USE , ref strPrsValue);
				// ToLower makes "True" or "TRUE" count as enabled; any other text, including the
				// default "false", leaves the option off.
				strTemp = strPrsValue.ToLower();
				bool	bolPppUse	= false;
				if(strTemp == "true")
				{
					bolPppUse = true;
				}
				strPrsValue = "false";
				bool		bolPrs300Use;
				bolPrs300Use = false;
				pIni.ReadIni(SectionKeyName.PRS300_USE , ref strPrsValue);
				strPrsValue = strPrsValue.ToLower();
				if(strPrsValue == "true")
				{
					bolPrs300Use = true;
				}
				if(bolPrs300Use == true)
				{
					if(IPGetBrowse.IpGot() == true)
					{
						strReth = IPGetBrowse.m_strIpStr;
					}
					else
					{
						strReth = "PRS300IPGetError";
						pIni.ReadIni(SectionKeyName.PRS300_ERROR_IP , ref strReth);
					}
				}
				else
				{
					if(bolPppUse == true)
					{
						string				strModemCommand;
						string				strModemUserID;
						string				strModemUserPassword;
						strModemCommand		= "0.0.0.0";
						strModemUserID		= "user";
						strModemUserPassword= "";
						pIni.ReadIni(SectionKeyName.NV3MODEM_COMMAND , ref strModemCommand);
						pIni.ReadIni(SectionKeyName.GET_IP_USER , ref strModemUserID);
						pIni.ReadIni(SectionKeyName.GET_IP_PASS , ref strModemUserPassword);
						using(Nv3ModemGetIp		pNv3ModemGetIp = new Nv3ModemGetIp())
						{
							strReth = pNv3ModemGetIp.GetIp(strModemCommand , strModemUserID , strModemUserPassword);
							if(strReth == null)
							{
								strReth = "Nv3ModemIpGetError";
							}
						}
					}
					else
					{
						// The value comes from the static field m_strPppIp, not from this
						// instance, which is only created and disposed.
						using(SysLogD		pSyslogd = new SysLogD())
						{
							strReth = SysLogD.m_strPppIp;
						}
					}
				}
			}
			finally
			{
				if(pIni != null)
				{
					pIni.Dispose();
				}
			}
			return strReth;
		}


		/// <summary>
		/// 　メールプロトコル処理を行います。
		/// 　ポーリング処理のみの別スレッドを開始いたします。
		/// </summary>
		private bool CheckSvrMail()
		{
			bool	bolReth;
			// While the previous polling thread is still alive, nothing new starts and false tells
			// ReactSession not to move the last-polling time.
			if(m_Thread_MailPolling != null)
			{
				if(m_Thread_MailPolling.IsAlive)
				{
					bolReth = false;
					return bolReth;
				}
			}
			// PoleMailSvrThreadMain runs ChkPollMSvr once, so each thread does a single polling
			// pass and then ends.
			m_Thread_MailPolling = new Thread(new ThreadStart(this.PoleMailSvrThreadMain));
			m_Thread_MailPolling.Start();
			bolReth = true;
			return bolReth;
		}


		/// <summary>
		/// ポーリング処理のみの別スレッドメイン関数
		/// </summary>
		private void PoleMailSvrThreadMain()
		{
			Exception		e = null;
			bool		bolReth;
			// Any exception from ChkPollMSvr is caught and logged here so it does not escape the
			// thread, and is then reported like a false result.
			try
			{
				bolReth = ChkPollMSvr();
			}
			catch(Exception e2)
			{
				e = e2;
				Console.WriteLine("MailReactor::PoleMailSvrThreadMain : ChkPollMSvr() 内でランタイムエラー発生");
				m_pLogP.LogOFWithDate(0 , "MailReactor::PoleMailSvrThreadMain : ChkPollMSvr() 内でランタイムエラー発生" + e.StackTrace + " : " + e.Message);
				bolReth = false;
			}
			if(bolReth == false)
			{
				Console.WriteLine("MailReactor::PoleMailSvrThreadMain : ChkPollMSvr() で false が返されました");
				m_pLogP.LogOFWithDate(0 , "MailReactor::PoleMailSvrThreadMain : ChkPollMSvr() で false が返されました");
			}
		}


		/// <summary>
		/// ポーリング処理のみの別スレッドのメイン処理を行います。
		/// </summary>
		private bool ChkPollMSvr()
		{
			// Constant true, compared in turn with CheckOrderMailExist (a match), DeletePop3
			// (success) and bolErrHitNow (an error).
			const bool bolErr = true;
			bool		bolReth;
			Pop3Manager		pMPop3 = null;
			ArrayList			arrDelNoList;
			MHttpTray			pMMTray	= null;
			Exception			e = null;
			// This local LogP is separate from m_pLogP and is disposed in finally; the later
			// messages in this method go to m_pLogP.
			LogP				pLogP = new LogP();
			pMPop3 = new Pop3Manager();
			try
			{
				bolReth = pMPop3.ConnectPop3();
				if(bolReth == false)
				{
					return bolReth;
				}
				int[] iarrMailID = null;
				bolReth = pMPop3.GetListPop3(ref iarrMailID);
				if(bolReth == false)
				{
					return bolReth;
				}
				// The loop below indexes m_arMailDatas by position 0 to Length-1, so it relies on
				// RcvPop3 filling one entry per listed message.
				bolReth = pMPop3.RcvPop3(iarrMailID.Length);
				if(bolReth == false)
				{
					return bolReth;
				}
				pLogP.LogOFWithDate(0 , "MailReactor::ChkPollMSvr2 : " + 54 +": CheckOrderMailExist() 呼び出し");
				arrDelNoList = new ArrayList();
				int		i;
				// arrDelNoList collects the positions of matching mails; the same positions are
				// later used for the replies and passed to DeletePop3.
				for(i = 0 ; i < iarrMailID.Length ; i++)
				{
					if(CheckOrderMailExist(pMPop3.m_arMailDatas[i]) == bolErr)
					{
						arrDelNoList.Add(i);
					}
				}
				if(arrDelNoList.Count > 0)
				{
					for(i = 0 ; i < arrDelNoList.Count ; i++)
					{
						int		iDelNo;
						iDelNo = (int)arrDelNoList[i];
						// A rejected mail gets no reply and is not deleted, because it is taken
						// out of arrDelNoList.
						if(m_pMSecure.IsPermitDomain(pMPop3.m_arMailDatas[iDelNo].m_strSender) == false)
						{
							string		strDel;
							strDel = "許可されない宛先からメールコマンドが来たためフィルタしました。:" + pMPop3.m_arMailDatas[iDelNo].m_strSender;
							m_pLogP.LogWithDate(strDel);
							// A failure while posting the tray message is caught so that filtering
							// goes on.
							try
							{
								pMMTray = new MHttpTray();
								pMMTray.AddMessage(strDel);
								pMMTray.Dispose();
							}
							catch(Exception e2)
							{
								e = e2;
							}
							// Removing in place shifts later entries down, so i-- makes the loop
							// check the entry that moved into position i. Example: in [0,2,5] with
							// 2 rejected, 2 is removed, i returns to 1 and 5 is checked next.
							arrDelNoList.RemoveAt(i);
							i--;
						}
					}
				}
				bool		bolErrHitNow;
				bolErrHitNow = false;
				// SendIpAddrInf stops at the first failed send. When it fails, the deletion loop
				// is skipped, so every command mail stays in the mailbox.
				if(arrDelNoList.Count > 0)
				{
					bolReth = SendIpAddrInf(pMPop3.m_arMailDatas , arrDelNoList);
					if(bolReth == false)
					{
						m_pLogP.LogOFWithDate(0 , "MailReactor::CheckSvrMail : SendIpAddrInf 呼び出しで false を返した。");
						bolErrHitNow = true;
					}
				}
				// Reset so that the error path below returns false.
				bolReth = false;
				if(bolErrHitNow == false)
				{
					int	iDelMax = arrDelNoList.Count;
					// Deletion stops at the first DeletePop3 failure and takes the error path.
					for(i = 0 ; i < iDelMax ; i++)
					{
						int		iDelNo;
						iDelNo = (int)arrDelNoList[i];
						m_pLogP.LogOFWithDate(0 , "MailReactor::ChkPollMSvr2 : " + 131 + ": DelMailInPop3() 呼び出し " + iDelNo);
						bool bPop3;
						bPop3 = pMPop3.DeletePop3(iDelNo);
						if(bPop3 != bolErr)
						{
							m_pLogP.LogOFWithDate(0 , "MailReactor::ChkPollMSvr2 : DelMailInPop3 呼び出しでエラー");
							bolErrHitNow = true;
							break;
						}
					}
				}
				// On error the socket is closed directly instead of through ExitPop3, the received
				// mail data is erased, and false is returned.
				if(bolErrHitNow == bolErr)
				{
					pMPop3.m_s.Close();
					pMPop3.m_s.Dispose();
					pMPop3.m_s = null;
					pMPop3.EraseMailData();
					return bolReth;
				}
				// Only after ExitPop3 succeeds does the method report success.
				bolReth = pMPop3.ExitPop3();
				if(bolReth == false)
				{
					return bolReth;
				}
				pMPop3.Dispose();
				bolReth = true;
				return bolReth;
			}
			finally
			{
				// 途中で抜けても POP3 の接続とログを閉じる
				pMPop3.Dispose();
				pLogP.Dispose();
			}
		}


		/// <summary>
		/// 　命令メールの送信者にサーバの URL を返信します。
		/// 　全て送信できれば true を返します。
		/// </summary>
		private bool SendIpAddrInf(MailDataCage[] arMailDatas , ArrayList arrDelNoList)
		{
			string		strPort = "8080";
			using(IniInfo		pIni = new IniInfo())
			{
				pIni.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_PORT , ref strPort);
			}
			string		strUrl = "http://" + GetSvrIp() + ":" + strPort + "/";
			for(int i = 0 ; i < arrDelNoList.Count ; i++)
			{
				MailDataCage	pMailData = arMailDatas[(int)arrDelNoList[i]];
				using(MailSend		pMailSend = new MailSend())
				{
					// Each reply opens its own SMTP connection. A failed connect or send returns
					// false at once, leaving later senders unanswered.
					pMailSend.m_s = pMailSend.CreateMailSendSocket();
					if(pMailSend.m_s == null)
					{
						m_pLogP.LogWithDate("MailReactor::SendIpAddrInf : SMTP サーバに接続できません。");
						return false;
					}
					// Trim strips the line ending that CheckOrderMailExist requires on the
					// subject, so "URLcome\r\n" becomes the subject "Re: URLcome".
					pMailSend.m_strarRcptTo = new string[] { pMailData.m_strSender.Trim() };
					pMailSend.m_strSubject = "Re: " + pMailData.m_strSubject.Trim();
					pMailSend.m_strData = strUrl;
					if(pMailSend.SendMail() == false)
					{
						return false;
					}
				}
			}
			return true;
		}


		/// <summary>
		/// 　メールの件名がサーバ宛ての命令コードと一致するかチェックします。
		/// 　一致すれば true を返します。
		/// </summary>
		private bool CheckOrderMailExist(MailDataCage pMailData)
		{
			string		strdteTemp;
			strdteTemp = null;
			bool		bolReth;
			bolReth = false;
			string			strPhsCode;
			using(IniInfo		pIni = new IniInfo())
			{
				const	string	strDefPhsCode = "URLcome";
				string			strPrsValue;
				strPhsCode	= strDefPhsCode;
				// If MAIL_ORDER_CODE cannot be read, no mail counts as a command, even though
				// "URLcome" was set as the default.
				if(pIni.ReadIni(SectionKeyName.MAIL_ORDER_CODE , ref strPhsCode) == false)
				{
					return bolReth;
				}
				strPrsValue = "300";
				pIni.ReadIni(SectionKeyName.MAIL_POLLING_TIME , ref strPrsValue);
			}
			strdteTemp = pMailData.m_strSubject;
			// The subject must be exactly the code followed by "\r", "\r\n" or "\n". Example: with
			// code "URLcome", "URLcome\r\n" matches, but "URLcome", "urlcome\n" and "URLcome
			// now\n" do not.
			if(strPhsCode + "\r" != strdteTemp && strPhsCode + "\r\n" != strdteTemp && strPhsCode + "\n" != strdteTemp)
			{
				return bolReth;
			}
			bolReth = true;
			return bolReth;
		}
		#region IDisposable メンバ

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
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
