/*
 * Runs a small HTTP server on a TcpListener that is driven by polling, not by its own threads.
 * StartMiniHttp opens the port. Each ReactSession call first services the sessions kept in
 * m_httpReqs and then accepts every pending connection. ReactOneSession reads one burst of bytes,
 * passes it to ReadHttpSession for parsing and to MakeHttpRetData to build the reply, then sends
 * it; its return value tells ReactSession whether to drop, refresh or keep the session.
 * ExitMiniHttp, also reached through Dispose, releases every member.
 */
using System;
using System.Collections;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Xml.XPath;
using System.ServiceProcess;





namespace nsSvcMHttp
{
	//
	//
	//		Miniv3 Http サーバ
	//
	public class MiniHttp:IDisposable 
	{
		/// <summary>
		/// Stays null when the port could not be opened, which makes ReactSession return at once.
		/// </summary>
		private TcpListener		m_server ;
		/// <summary>
		/// Receive buffer shared by all sessions; ReactOneSession replaces it with a fresh
		/// 1024-byte array on each call and may grow it.
		/// </summary>
		private Byte[]			m_pBuff ;
		private ReadHttpSession			m_HttpRead ;
		private MakeHttpRetData			m_HttpRes ;
		private httpSecure		m_phttpSecure;
		private MHttpTray		m_pMTray ;
		/// <summary>
		/// Sessions kept between calls, either keep-alive connections or requests whose contents
		/// are still arriving; the list is created when the first session is kept.
		/// </summary>
		private ArrayList m_httpReqs ;
		public MiniHttp()
		{
			m_server = null ;
			m_pBuff = null ;
			m_HttpRead = null ;
			m_HttpRes = null ;
			m_httpReqs = null ;
			m_phttpSecure = null ;
			m_pMTray = null;
		}

		/// <summary>
		/// Must run before ReactSession; if the port cannot be opened the object disposes itself,
		/// so later ReactSession calls do nothing.
		/// </summary>
		public void StartMiniHttp()
		{
			LogP	LogP1 = null ;
			ValueType	objWk = null ;
			IniInfo	iniinfo = null ;
			Boolean	boolReadIni ;
			
			LogP1 = null ;
			
			objWk = null ;
			
			//
			iniinfo = new IniInfo();

			// ###############
			// ポート番号を取得

			// ###############
			//		INIファイルを読む
			// ###############
			boolReadIni = iniinfo.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_PORT, ref objWk);
            iniinfo.Dispose();
            iniinfo = null;

			// 8080 is used only when the INI read fails; otherwise the port comes back through
			// objWk, which is unboxed as int below.
			if (!boolReadIni) 
			{
				objWk = 8080 ;
			}

			m_HttpRead = new ReadHttpSession();
            m_HttpRes = new MakeHttpRetData();
            m_pMTray = new MHttpTray();

			m_server = new TcpListener(IPAddress.Any, (int)objWk);
			try 
			{
                m_server.Start();
			}
			catch(Exception)
			{
                LogP1 = new LogP();
				LogP1.LogWithDate ("httpd : httpd 用のポートが開けません。" ) ;
				m_pMTray.AddMessage("httpd : httpd 用のポートが開けません。");
                LogP1.Dispose();
				LogP1 = null;
				try 
				{
				    m_server.Stop();
					m_server = null ;
				}
				catch
				{
				}
				// Dispose runs ExitMiniHttp, which releases the reader, reply builder and tray
				// created above.
				Dispose();
				return ;
			}
			m_pBuff = new Byte[1024] ;
			// httpSecure is created only after the listener has started, and ReactOneSession calls
			// it on every session without a null check.
			m_phttpSecure = new httpSecure() ;
			m_phttpSecure.GetIni() ;
		}

		/// <summary>
		/// Each member is checked for null first, so this can run after a failed start or more than
		/// once.
		/// </summary>
		public void ExitMiniHttp()
		{
			int		iCnt ;
			HttpRequestData httpReq = null ;
			

			m_pBuff  = null ;
			m_pBuff = null ;
			if  ( m_HttpRead != null )
				m_HttpRead.Dispose() ;
			if  ( m_HttpRes != null )
				m_HttpRes.Dispose();
			m_HttpRead  = null ;
			m_HttpRes  = null ;
			if ( m_server != null )
			{
				m_server.Stop();
				m_server = null ;
			}
			// Each kept session is disposed before the list is dropped.
			if  ( m_httpReqs != null )
			{
				for ( iCnt = 0 ; iCnt < m_httpReqs.Count ; iCnt++ )
				{
					httpReq = (HttpRequestData)m_httpReqs[iCnt] ;
					httpReq.Dispose();
				}
				m_httpReqs = null ;
			}
			if  ( m_phttpSecure != null )
			{
				m_phttpSecure.Dispose();
				m_phttpSecure = null ;
			}
			if  ( m_pMTray != null )
			{
				m_pMTray.Dispose();
				m_pMTray = null;
			}
		}

		/// <summary>
		/// One polling pass that does not block on accept, because Pending is checked first; socket
		/// polls wait at most 1 microsecond.
		/// </summary>
		public void ReactSession()
		{
			Int32		iRet ;
			HttpRequestData httpReq = null ;
			HttpRequestData httpReqTemp = null ;
			Socket			pSocket = null ;
			Int32		iCnt ;
			
			
			if ( this.m_server == null )
			{
				return ;
			}
			httpReqTemp = null ;

			if  ( this.m_httpReqs != null && this.m_httpReqs.Count > 0 )
			{
				DateTime	dteTimeOut ;
				Boolean	boolTimeOutSession ;
				Boolean	boolContentsTimeOut ;

				// Kept sessions whose last activity is older than this cutoff, 15 seconds ago, are
				// dropped in the idle branch below.
				dteTimeOut = DateTime.Now ;
				dteTimeOut = dteTimeOut.AddSeconds (-15) ;
				for ( iCnt = 0 ; iCnt < this.m_httpReqs.Count ; iCnt++ )
				{
					// #################
					//	セッションを読む
					// #################
					httpReqTemp = (HttpRequestData)this.m_httpReqs[iCnt] ;
					iRet = 0 ;
					// ReactOneSession runs only when the socket is readable and alive; a readable
					// but dead socket leaves iRet at 0 and is removed by the check below.
					if ( httpReqTemp.m_s.Poll(1,SelectMode.SelectRead) == true )
					{
						if ( IsSessionAlive (httpReqTemp.m_s) == true )
						{
							iRet = this.ReactOneSession(ref httpReqTemp);
						}
					}
					// A negative result means a refused, failed or Connection: close session; the
					// index is stepped back so the element shifted into this slot is not skipped.
					if ( iRet < 0 || IsSessionAlive (httpReqTemp.m_s) == false )
					{
						httpReqTemp.Dispose();
						this.m_httpReqs.RemoveAt(iCnt);
						iCnt = iCnt - 1 ;
						System.Console.WriteLine("******* : old Session is dead : m_httpReqs->Count:{0}" , this.m_httpReqs.Count ) ;
					}
					else if ( iRet > 0 )
					{
						// ###################
						//　最終アクセス日時が更新するかどうかを
						// ここで更新する。
						// ###################
						DateTime	dteWork ;
						// A positive result is the number of bytes received, so any activity
						// restarts the 15-second idle window.
						dteWork = DateTime.Now ;
						httpReqTemp.m_dteLastConnection = dteWork ;
						System.Console.WriteLine("******* : old Session Use : m_httpReqs->Count:{0}" , this.m_httpReqs.Count ) ;
					}
					else
					{
						// Zero means nothing was handled this pass; the session is dropped if idle
						// past the cutoff or if it has waited too long for the rest of a partly
						// received request.
						boolTimeOutSession = false ;
						if ( DateTime.Compare (httpReqTemp.m_dteLastConnection , dteTimeOut) < 0 )
						{
							// ###################
							//タイムアウトセッションの処理
							// ###################
							boolTimeOutSession = true ;
						}
						boolContentsTimeOut = false ;
						// ###################
						//　リクエストの一部を受け取った状態の
						// タイムアウトセッションチェック
						// ###################
						if ( httpReqTemp.IsContentsWaiting() == true )
						{
							if ( httpReqTemp.IsContentsTimeOut() == true )
							{
								boolContentsTimeOut = true ;
							}
						}
						if ( boolTimeOutSession == true || boolContentsTimeOut == true )
						{
							httpReqTemp.Dispose();
							this.m_httpReqs.RemoveAt(iCnt);
							iCnt = iCnt - 1 ;
							if  ( boolTimeOutSession == true )
								System.Console.WriteLine("******* : old Session Kill : m_httpReqs->Count:{0}" , this.m_httpReqs.Count ) ;
							else
								System.Console.WriteLine("******* : old Session Kill(FOMA タイムアウト) : m_httpReqs->Count:{0}" , this.m_httpReqs.Count ) ;
						}
					}
				}
			}

			while (true)
			{
				// #################
				//	ソケットセッションを受け取る
				// #################
				if  ( this.m_server.Pending() == false )
					break ;
				System.Console.WriteLine("*******   : New Session" ) ;
				pSocket = m_server.AcceptSocket();
				// The 100 ms receive timeout makes a Receive in ReactOneSession that finds no data
				// throw quickly, so one quiet client cannot stall the pass.
				pSocket.SendTimeout = 20000 ;
				pSocket.ReceiveTimeout = 100 ;

				httpReq = new HttpRequestData() ;
				httpReq.m_s = pSocket ;
				DateTime	dteWork ;

				dteWork = DateTime.Now ;
				httpReq.m_dteLastConnection = dteWork ;

				iRet = this.ReactOneSession(ref httpReq);
				if ( iRet < 0 )
				{
					// 失敗セッションと Connection: close のセッションは切断して処理を終了する。
					// 成功セッションはm_httpReqsに入れて次回以降面倒見する。
					httpReq.Dispose();
					httpReq = null ;
				}
				else if ( httpReq.IsContentsWaiting() == false )
				{
					// A finished request is kept only on keep-alive; a session still waiting for
					// contents is kept in the else branch regardless of its Connection header.
					if ( httpReq.IsNotKeepAlive() == true )
					{
						httpReq.Dispose() ;
						httpReq = null ;
					}
					else
					{
						if  ( this.m_httpReqs == null )
							m_httpReqs = new ArrayList();
						m_httpReqs.Insert(m_httpReqs.Count , httpReq);
					}
				}
				else
				{
					if  ( this.m_httpReqs == null )
						m_httpReqs = new ArrayList();
					m_httpReqs.Insert(m_httpReqs.Count , httpReq);
				}
			}
		}

		/// <summary>
		/// Returns a negative value to close the session, 0 when the peer closed, and otherwise the
		/// number of bytes received, including for a request whose contents are still incomplete.
		/// </summary>
		private int ReactOneSession ( ref HttpRequestData pHttpReq) 
		{
			int		iRet ;
			Boolean	boolPermit ;
			Boolean	boolRet ;
			int		iLoop = 0 ;
			int		iSizeBuf = 0 ;
			int		iRecieves ;
			String	strLog ;
			Byte[] byarRetData = null ;
			Byte[] byarBuffForTaiiou = null ;
			String	strIp ;
			iRet = 0 ;
			strLog = null ;
			strIp = null ;
			byarBuffForTaiiou = null ;
			boolRet = false ;
			// The remote address is checked against httpSecure on every call, not only when the
			// connection is accepted.
			boolPermit = this.m_phttpSecure.RetHttpPermit (((IPEndPoint)pHttpReq.m_s.RemoteEndPoint).Address) ;
			if ( boolPermit == false )
			{
				this.OutLogSecureWarning(( (IPEndPoint)pHttpReq.m_s.RemoteEndPoint).Address.ToString());
				iRet = -1 ;
			}
			else
			{
				boolPermit = false ;
				if  ( this.m_pBuff != null )
					this.m_pBuff  = null ;
				this.m_pBuff = new Byte [1024 ];

				iRecieves = -1 ;
				try 
				{
					iRecieves = pHttpReq.m_s.Receive (this.m_pBuff);
					boolRet = true ;
				}
				catch(Exception)
				{
				}

				if ( iRecieves <= 0 || boolRet == false )
				{
					this.m_pBuff = null ;
					this.m_pBuff = null ;
					// Only a Receive exception is logged as a bad session; iRet then becomes -1,
					// while an orderly close from the peer returns 0.
					if ( boolRet == false )
					{
						strIp = ( (IPEndPoint)pHttpReq.m_s.RemoteEndPoint).Address.ToString() ;
						this.OutLogBadSession(strIp , m_pBuff);
					}
					iRet = iRecieves ;
				}
				else 
				{
					int	iAddRecieves = 1 ;
					// A completely filled first buffer means more data may be queued, so further
					// reads are appended until Receive returns 0, throws (for example on the 100
					// ms receive timeout) or 200 ms have passed.
					if  ( this.m_pBuff.Length == iRecieves )
					{
						Int32	iCntLoops = 0 ;
						byarBuffForTaiiou = new Byte[1024 ];

						DateTime dteStart = DateTime.Now ;
						DateTime dteTimeOut = dteStart.AddMilliseconds (200) ;
						
						while (iAddRecieves > 0 )
						{
							iAddRecieves = 0 ;
							try 
							{
								iAddRecieves = pHttpReq.m_s.Receive (byarBuffForTaiiou);
							}
							catch(Exception)
							{
								break ;
							}
							if  ( iAddRecieves >  0 )
							{
								Int32	iOldLen = this.m_pBuff.Length;
								Array.Resize(ref this.m_pBuff , this.m_pBuff.Length + iAddRecieves);
								Array.Copy(byarBuffForTaiiou , 0 , this.m_pBuff , iOldLen , iAddRecieves);
								iRecieves = iRecieves + iAddRecieves ;
								// Only reads that fill the chunk completely are counted; the 3rd,
								// 6th and 9th such read grow the chunk to 16384, 131072 and 262144
								// bytes, so the first 4096 bytes arrive in 1024-byte pieces.
								if ( iAddRecieves == byarBuffForTaiiou.Length )
								{
									iCntLoops = iCntLoops + 1 ;
									switch ( iCntLoops )
									{
										case 3 :
										case 6 :
										case 9 :
											if  ( iCntLoops == 3 )
												iSizeBuf = 16384 ;
											if  ( iCntLoops == 6 )
												iSizeBuf = 131072 ;
											if  ( iCntLoops == 9 )
												iSizeBuf = 262144 ;
											byarBuffForTaiiou = null ;
											byarBuffForTaiiou = new Byte[iSizeBuf] ;
											break ;
									}
								}
							}
							if ( dteTimeOut < DateTime.Now )
							{
								// 受信済みの分で解析する (残りは次回以降 m_httpReqs で受ける)
								break ;
							}
						}
						byarBuffForTaiiou = null ;
					}
					// 必要なくなったバッファの切り捨て
					Array.Resize(ref this.m_pBuff , iRecieves);
					// Console echo only, cut to the first 1024 characters.
					strLog = Encoding.ASCII.GetString(m_pBuff) ;
					if  ( strLog.Length > 1024 )
					{
						strLog = strLog.Substring(0 ,1024);
					}
					System.Console.WriteLine("" );
					System.Console.WriteLine("*************************************" );
					System.Console.WriteLine("{0}" ,  strLog);
					System.Console.WriteLine("*************************************");
					System.Console.WriteLine("" );
					// #########################################
					// サーバ動作
					//　入力データを解析して、データ抜き出し実行
					// #########################################

					pHttpReq.AddRcieveBuff(ref m_pBuff);
					// Parsing is given the session's m_byarRcv after AddRcieveBuff has taken this
					// call's bytes, not m_pBuff alone.
					boolRet = m_HttpRead.ParseActionData(pHttpReq.m_byarRcv, ((IPEndPoint)pHttpReq.m_s.RemoteEndPoint).Address.ToString() ,
						((IPEndPoint)pHttpReq.m_s.RemoteEndPoint).Port , ref pHttpReq  );

					// Incomplete contents return the positive byte count so ReactSession keeps the
					// session, and SetTimerContentsRcv starts the contents wait.
					if  ( pHttpReq.IsContentsRecieved () == false )
					{
						pHttpReq.ClearUsedData(false );
						pHttpReq.SetTimerContentsRcv();
						iRet = iRecieves ;
						byarRetData = null ;
					}
					else 
					{
						pHttpReq.DelTimerContentsRcv();

						// A parse failure is acted on only once the contents are complete; it is
						// logged with the received data and the session is closed by returning -1.
						if ( boolRet == false )
						{
							strIp = ( (IPEndPoint)pHttpReq.m_s.RemoteEndPoint).Address.ToString() ;
							this.OutLogBadSession(strIp , m_pBuff);
							this.m_pBuff  = null ;
							this.m_pBuff = null ;
							iLoop = -1 ;
							iRet = iLoop ;
							return iRet ;
						}

						//############
						// ログ
						//############
						this.m_HttpRes.OutputLog(pHttpReq) ;

						byarRetData = null ;

						this.m_HttpRes.ExeAndMakeRetData(pHttpReq , ref byarRetData );

						boolRet = false ;
						try 
						{
							// A send exception returns -1 before the reply is logged, so
							// ReactSession closes the session.
							iLoop = pHttpReq.m_s.Send ( byarRetData , byarRetData.Length , SocketFlags.None);
							boolRet = true ;
						}
						catch(Exception)
						{
							System.Console.WriteLine("sending data Error!!");
							iLoop = -1 ;
							iRet = iLoop ;
							return iRet ;
						}
						OutLogSendData(byarRetData);
						// Connection: close なら送信後に切断する (ヘッダは ClearUsedData で消える)
						if ( pHttpReq.IsNotKeepAlive() == true )
							iRecieves = -1 ;
						pHttpReq.ClearUsedData(true );
						iRet = iRecieves ;
					}
				}
			}
			return iRet ;
		}

		/// <summary>
		/// The socket counts as alive only if a zero-byte Send does not throw and it is not
		/// readable with zero bytes available, which is how a peer's close shows up.
		/// </summary>
		private Boolean IsSessionAlive ( Socket s )
		{
			byte[] byarTest = null ;
			Boolean	boolRet ;
			boolRet = false ;
			byarTest = new byte [0] ;
			try 
			{
				s.Send (byarTest , 0 , SocketFlags.None ) ;
			}
			catch (Exception)
			{
				byarTest = null ;
				return boolRet ;
			}
			byarTest = null ;
			// 相手が閉じたソケットは、読めるのにデータが無い
			if ( s.Poll(0, SelectMode.SelectRead) == true && s.Available == 0 )
				return boolRet ;
			boolRet = true ;
			return boolRet ;
		}

		/// <summary>
		/// Digits, letters and symbols are logged as they are, any other byte as "-(" plus two
		/// lowercase hex digits and ") ", so byte 0x0D becomes "-(0d) ". The loop stops once the
		/// message passes 4096 characters, and the result goes to LogP and the tray.
		/// </summary>
		private void OutLogBadSession ( String strIp , Byte[] byarRcvErrData )
		{
			String	sHex = null ;
			
			StringBuilder	sbMsg = null;
			Int32		iLen ;
			Int32		iCnt ;
			sHex = null ;
			Char		cWork ;
			uint		uintWk ;
			LogP LogP1 = null ;
			String	strMessage = null ;
			LogP1 = null ;
			
			sbMsg = new StringBuilder () ;
			sbMsg.Append("httpd : 受信エラーのため切断します。 FromIP: ");
			sbMsg.Append(strIp);
			sbMsg.Append("    Data: ");


			if  ( byarRcvErrData  != null)
			{
				iLen = byarRcvErrData.Length ;
				for ( iCnt = 0 ; iCnt < iLen ; iCnt++ )
				{
					sHex = null ;
					cWork = Convert.ToChar(byarRcvErrData[iCnt]);

					if ( char.IsNumber(cWork) == true  || char.IsLetter(cWork) == true ||
						char.IsSymbol(cWork) == true )
					{
						sHex = cWork.ToString() ;
					}
					else
					{
						sHex = "-" ;
					}
					if ( sHex.Equals ("-") )
					{
						sHex = sHex + "(" ;
						uintWk = byarRcvErrData[iCnt] &  0xF0u ;
						uintWk = uintWk >> 4 ;
						sHex = sHex + String.Format ("{0:x}",uintWk );
						uintWk = byarRcvErrData[iCnt] &  0x0fu ;
						sHex = sHex + String.Format ("{0:x}",uintWk );
						sHex = sHex + ") " ;
					}
					sbMsg.Append(sHex) ;
					if  ( sbMsg.Length > 4096 ) 
					{
						break ;
					}
				}
			}
			strMessage = sbMsg.ToString() ;
			LogP1 = new LogP();
			LogP1.LogWithDate(strMessage );
			m_pMTray.AddMessage ( strMessage );
			LogP1.Dispose() ;
			LogP1 = null ;
		}

		private void OutLogSecureWarning ( String strIp )
		{
			LogP LogP1 = null ;
			String	strMessage = null ;
			LogP1 = null ;
			strMessage = "httpd : セキュリティ設定による接続切断  FromIP: " + strIp ;
			LogP1 = new LogP();
			LogP1.LogWithDate(strMessage );
			m_pMTray.AddMessage ( strMessage );
			LogP1.Dispose() ;
			LogP1 = null ;
		}
		/// <summary>
		/// Same rendering as OutLogBadSession, but punctuation and whitespace also pass through.
		/// The 4132-character cap is checked before the prefix is inserted, and the message goes
		/// only to LogP, not to the tray.
		/// </summary>
		private void OutLogSendData ( Byte[] byarRcvErrData )
		{
			String	sHex = null ;
			Char	cWork;
			Int32	iCnt ;

			StringBuilder	sbMsg = null;
			sHex = null ;
			uint uintWk ;
			LogP LogP1 = null ;
			String	strMessage = null ;
			LogP1 = null ;

			sbMsg = new StringBuilder () ;
			if  ( byarRcvErrData  != null)
			{
				for ( iCnt = 0 ; iCnt < byarRcvErrData.Length ; iCnt++ )
				{
					sHex = null ;
					cWork = Convert.ToChar(byarRcvErrData[iCnt]);
					if ( char.IsNumber(cWork) == true  || char.IsLetter(cWork) == true ||
						char.IsPunctuation(cWork) == true || char.IsWhiteSpace(cWork) == true ||
						char.IsSymbol(cWork) == true )
					{
						sHex = cWork.ToString() ;
					}
					else
					{
						sHex = "-" ;
					}
					if ( sHex.Equals ("-") )
					{
						sHex = sHex + "(" ;
						uintWk = byarRcvErrData[iCnt] &  0xF0u ;
						uintWk = uintWk >> 4 ;
						sHex = sHex + String.Format ("{0:x}",uintWk );
						uintWk = byarRcvErrData[iCnt] &  0x0fu ;
						sHex = sHex + String.Format ("{0:x}",uintWk );
						sHex = sHex + ") " ;
					}
					sbMsg.Append(sHex) ;
					if ( sbMsg.Length >= 4132 ) 
					{
						sbMsg.Append ( "\n\n....   \n");
						break ;
					}
				}
			}
			sbMsg.Insert ( 0 , "httpd : 次のデータを送信しました ：");
			LogP1 = new LogP();
			strMessage = sbMsg.ToString();
			LogP1.LogWithDate(strMessage );
			LogP1.Dispose() ;
			LogP1 = null ;
		}

		private void ReleaseResources()
		{
			this.ExitMiniHttp();
			
		}


		#region IDisposeable メンバ

		/// <summary>
		/// Only the disposing path does anything: it runs ExitMiniHttp through ReleaseResources.
		/// </summary>
		protected virtual void Dispose(Boolean disposing)
		{
			if ( disposing ) 
			{
				ReleaseResources();
				return ;
			}
		}

		public void Dispose()
		{
			Dispose(true) ;
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
