/*
 * Shows a tray icon whose context menu can stop a service, open the current log or start the
 * application's own executable. The icon also shows balloon messages and, in its hover text, a
 * periodically refreshed server IP. StartMHttpTray must run first, and ExitMHttpTray tears
 * everything down. ReactSession pumps window messages so that menu and double-click handlers can
 * run, clears balloon text after 20 quiet seconds and refreshes the IP every 60 seconds. The icon,
 * the two deadlines and the IP are static, so they are shared across instances; GetCurrentIpStr
 * can therefore read the IP without an instance.
 */
namespace nsSvcMHttp
{
    using System;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using System.Diagnostics;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Runtime.InteropServices;
    /// <summary>
    /// トレイアイコンの管理クラス
    /// </summary>
    /// <remarks>トレイアイコンの表示とメニュー操作を行う</remarks>
    public class MHttpTray : IDisposable
    {
        /// <summary>トレイ表示アイコン</summary>
        private static NotifyIcon m_ntcIcon;
        /// <summary>バルーン表示をクリアする時刻</summary>
        private static DateTime m_dteLastDisp = new DateTime();
        /// <summary>次にサーバーIPを更新する時刻</summary>
        private static DateTime m_dteLastIpRefresh = new DateTime();
        /// <summary>最後にセットしたIP</summary>
        private static string m_strIp = null;
        /// <summary>ログ管理オブジェクト</summary>
        private LogP       m_pLogP = null;



        /// <summary>
        /// コンストラクタ：定数値代入のみ
        /// </summary>
        public MHttpTray()
        {
            ;
        }


        /// <summary>
        /// トレイアイコン最終処理関数。
        /// </summary>
        private void ReleaseTrayResources()
        {
                // 特になし
        }




        /// <summary>
        /// トレイアイコン生成を行う
        /// </summary>
        public void StartMHttpTray()
        {
            Assembly asm = null;
            Icon hIcon = null;
            ContextMenu menuContext = null;
            MenuItem menuItem = null, menuItemLog = null, menuItemSetup = null;
            string strIconPath = null;

            // The IP stays null until the first refresh in ReactSession, so GetCurrentIpStr
            // returns null until then.
            m_strIp = null;

            // The log object is created before the icon is loaded, so it exists even when this
            // method returns early.
            m_pLogP = new LogP();


            // アイコン生成
            asm = Assembly.GetEntryAssembly();              // 自分情報を取得
                           // xxx.exeですから。。。
            strIconPath = Path.Combine(Path.GetDirectoryName(asm.Location), "MHttp.ico");
            // The icon file must sit in the entry assembly's directory. If it cannot be loaded,
            // the method returns before the menu is attached or the icon made visible.
            try
            {
                m_ntcIcon = new NotifyIcon();
                hIcon = new Icon(strIconPath);            // cppの場合はExtricateIconで取りますが。
                m_ntcIcon.Icon = hIcon;
            }
            catch (Exception)
            {
                return;
            }
            
            // コンテキストメニュー生成
            menuContext = new ContextMenu();
            // 停止メニュー項目
            menuItem = new MenuItem();
            menuItem.Text = "停止";
            menuItem.Click +=new System.EventHandler(ClickStop);
            // Each item is inserted at index 0, so the menu order is the reverse of insertion:
            // setup, latest log, stop.
            menuContext.MenuItems.Add(0, menuItem);
            // ログメニュー項目
            menuItemLog = new MenuItem();
            menuItemLog.Text = "最新ログ表示";
             menuItemLog.Click +=new System.EventHandler(ClickLog);
            menuContext.MenuItems.Add(0, menuItemLog);
            // 設定メニュー項目
            menuItemSetup = new MenuItem();
            menuItemSetup.Text = "設定";
            menuItemSetup.Click +=new System.EventHandler(ClickSetup);
            menuContext.MenuItems.Add(0, menuItemSetup);

            // notifyIconへの反映処理
            m_ntcIcon.ContextMenu = menuContext;
            m_ntcIcon.Visible = true;
            m_ntcIcon.Text = "MiniHttp";             // cppでは必要だが。c#ではレポート作ってないのでいらないかも
            m_ntcIcon.BalloonTipIcon = ToolTipIcon.None;
            m_ntcIcon.BalloonTipTitle = "\0";           // これを設定しないとbook的な音（もしか怒ってんのかな？泣きそうかな？までは判別できない。）がすごい格好悪く鳴る。
            m_ntcIcon.BalloonTipClicked += new EventHandler(this.ToolTipClicked);
            // Double-clicking the icon opens the current log, the same action as the log menu
            // item.
            m_ntcIcon.MouseDoubleClick +=new System.Windows.Forms.MouseEventHandler(this.MouseDoubleClick);

            // アイコン表示間隔を判断するように
            m_dteLastDisp = DateTime.MinValue;
            // Both deadlines start at MinValue, so the first ReactSession clears the balloon text
            // and refreshes the IP at once.
            m_dteLastIpRefresh = MHttpTray.m_dteLastDisp;
            
        }

        /// <summary>
        /// トレイアイコンを停止させる。
        /// </summary>
        public void ExitMHttpTray()
        {
            ContextMenu menuContext =null;

            // This requires StartMHttpTray to have attached a menu. The menu is cleared and
            // detached before it is disposed, and disposing the icon removes it from the tray.
            menuContext = m_ntcIcon.ContextMenu;
            menuContext.MenuItems.Clear();
            m_ntcIcon.ContextMenu = null;
            menuContext.Dispose();
            menuContext = null;
            m_ntcIcon.Dispose();
            // With the icon null, later AddMessage calls return at once.
            m_ntcIcon = null;
            if (m_strIp != null)
            {
                m_strIp = null;
            }


            m_pLogP.Dispose();
            m_pLogP = null;
        }



        /// <summary>
        /// DoEvents processes pending window messages, so the tray's menu and double-click handlers
        /// run inside this call, on the calling thread.
        /// </summary>
        public void ReactSession()
        {
            IniInfo pIniInfo = null;
            object objIp = null;

            Application.DoEvents();
            if (m_dteLastDisp < DateTime.Now)
            {
                // Example: a message added at t=0 sets the deadline to t=20. A call at t=21 clears
                // the text and sets the next deadline to t=41, so text accumulates until 20
                // seconds pass without a new message.
                m_dteLastDisp = DateTime.Now.AddSeconds(20);
                m_ntcIcon.BalloonTipText = null;
            }
            // IP情報の更新判断処理
            if (m_dteLastIpRefresh < DateTime.Now)
            {
                // The server IP is fetched at most once per 60 seconds. It is stored in the
                // configuration and shown in the icon's hover text.
                m_strIp = MailReactor.GetSvrIp();
                // IPテーブルの書き出し作成
                pIniInfo = new IniInfo();
                objIp = m_strIp;
                // WriteIni takes the value as an object passed by reference, hence the copy into
                // objIp.
                pIniInfo.WriteIni(IniInfo.KeyTable.STR_SYSLOGD_FIRSTPPPIP, ref objIp);
                pIniInfo.Dispose();
                m_ntcIcon.Text = "MiniHttp\n" + m_strIp;

                m_dteLastIpRefresh = DateTime.Now.AddSeconds(60);
            }
        }

        /// <summary>
        /// メッセージを追加し、表示を更新する
        /// </summary>
        /// <param name="strMsg">string:表示追加したい文字</param>
        public void AddMessage(string strMsg)
        {

            // ブレーク
            if (m_ntcIcon == null)
            {
                // This returns silently before StartMHttpTray creates the icon and after
                // ExitMHttpTray clears it.
                return;
            }
            // 時間確認
            m_dteLastDisp = DateTime.Now.AddSeconds(20);
            // 追加処理
            m_ntcIcon.BalloonTipText = m_ntcIcon.BalloonTipText + "\n" + strMsg;
            // Each message is appended after a newline, so text that starts out null becomes "\n"
            // plus the message. The balloon is requested for 10000 ms.
            m_ntcIcon.ShowBalloonTip(10000);
        }


        /// <summary>
        /// 現在のサーバーIPの文字列コードを返す
        /// </summary>
        /// <returns>string:char*:サーバーIPの文字列コード</returns>
        public static string GetCurrentIpStr()
        {
            // This is the value last fetched by ReactSession. It is null before the first refresh
            // and after ExitMHttpTray.
            return m_strIp;
        }


        private void ToolTipClicked(object sender, System.EventArgs e)
        {
        }

        private void MouseDoubleClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            string strLogName = null;

            strLogName = null;
            strLogName = m_pLogP.GetCurrentLogFileName();
            // Process.Start opens the log file with the program the shell associates with its
            // type.
            Process.Start(strLogName);
        }

        private void ClickSetup(object sender, System.EventArgs e)
        {
            Assembly asm = null;

            asm = null;
            asm = Assembly.GetExecutingAssembly();
            // This starts a new process from the executing assembly's own file.
            Process.Start(asm.Location);
        }
        private void ClickStop(object sender, System.EventArgs e)
        {
            ServiceController sc = null;

            try
            {
                sc = null;
                // The service is addressed by this fixed name. Reading Status throws if no such
                // service exists, and control then reaches the catch.
                sc = new ServiceController("MT Service テストですよ");
                if (sc.ServiceName == "")
                {
                    sc.Dispose();
                    // An empty name is turned into an exception so that it takes the same error
                    // path as a lookup failure.
                    throw new Exception();
                }
                if (sc.Status == ServiceControllerStatus.Running)
                {
                    // Stop is requested only while the service is running. The call does not wait
                    // for the service to reach the stopped state.
                    sc.Stop();
                }
            }
            catch (Exception)
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
                // Any failure is reported to the user through the tray balloon.
                AddMessage("停止 : サービスを停止できません。");
                return;
            }
            sc.Dispose();
        }
        private void ClickLog(object sender, System.EventArgs e)
        {
            // The double-click handler ignores its arguments, so nulls are enough here.
            MouseDoubleClick(null, null);
        }





















            /// <summary>
            /// Clean up any resources being used.
            /// </summary>
            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
            {
                if ( disposing )
                {
                    // The icon and log object are not released here; ExitMHttpTray does that.
                    ReleaseTrayResources();
                }
            }


            public void Dispose()
            {
                //
                // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
                //
                Dispose(true);
                GC.SuppressFinalize(this);
            }
    }
}
