/*
 * Settings dialog for an HTTP server that runs as a Windows service. On Load it reads saved values
 * through IniInfo and httpSecure into the tabs, and TextChanged or CheckedChanged handlers then
 * raise m_blModified, which enables OK and Apply. UpdateIni validates the input, writes everything
 * back and restarts the service if it is running. A 500 ms timer calls RefreshControlStatus so the
 * start, stop, install and uninstall buttons follow the service state. The access-control ListView
 * is subclassed with a native window procedure in Load and restored in FormClosing; a left click
 * in it selects a row and opens the shared frmHttp2Edit form, which writes back through
 * SetlvwHttp2_Acl.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Text;

using System.ServiceProcess;

namespace nsSvcMHttp
{
	public partial class frmSetup: System.Windows.Forms.Form
	{
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabStart;
        private System.Windows.Forms.Label lblStart_AppStop2;
        private System.Windows.Forms.ListView lvwStart_Config;
        private System.Windows.Forms.Label lblStart_CurSetting;
        private System.Windows.Forms.Label lblStart_AppStop1;
        private System.Windows.Forms.Button cmdStart_AppStop;
        private System.Windows.Forms.Label lblStart_AppStart3;
        private System.Windows.Forms.Label lblStart_AppStart2;
        private System.Windows.Forms.Label lblStart_AppStart1;
        private System.Windows.Forms.Button cmdStart_AppStart;
        private System.Windows.Forms.TabPage tabHttp1;
        private System.Windows.Forms.TextBox txtHttp1_Port;
        private System.Windows.Forms.TextBox txtHttp1_DefaultFile;
        private System.Windows.Forms.Label lblHttp1_DefaultFile;
        private System.Windows.Forms.Label lblHttp1_Port;
        private System.Windows.Forms.TextBox txtHttp1_Dir;
        private System.Windows.Forms.Label lblHttp1_Dir;
        private System.Windows.Forms.TabPage tabHttp2;
        private System.Windows.Forms.Label lblHttp2_Acl1;
        private System.Windows.Forms.TabPage tabMailCmd;
        private System.Windows.Forms.GroupBox grbMailCmd_Bfa;
        private System.Windows.Forms.TabPage tabInst;
        private System.Windows.Forms.Label lblInst_Inst5;
        private System.Windows.Forms.Label lblInst_Inst4;
        private System.Windows.Forms.Label lblInst_Inst3;
        private System.Windows.Forms.Label lblInst_Inst2;
        private System.Windows.Forms.Label lblInst_Uninst1;
        private System.Windows.Forms.Button cmdInst_Uninst;
        private System.Windows.Forms.Label lblInst_Inst1;
        private System.Windows.Forms.Button cmdInst_Install;
        private System.Windows.Forms.TextBox txtDesc;
        private System.Windows.Forms.Label lblDesc;
        private System.Windows.Forms.GroupBox grbMailCmd_ntt;
        private System.Windows.Forms.CheckBox chkMailCmd_NttActive;
        private System.Windows.Forms.CheckBox chkMailCmd_BfaActive;
        private System.Windows.Forms.Button cmdOK;
        private System.Windows.Forms.Button cmdCancel;
        private System.Windows.Forms.Button cmdApply;
        private System.Windows.Forms.Timer timForm;
        /// <summary>
        /// 必要なデザイナ変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private bool   m_blModified;  //　見た目のデータを変更したかどうか
        private System.Windows.Forms.CheckBox chkHttp2_Deny;
        private bool   m_blRestart;    //　再起動が必要かどうか
                                       //   このフラグを使うのはＯＫ時は画面を
                                       //   閉じずその場で再起動するようにする
                                       //   ため。
        private System.Windows.Forms.ListView lvwHttp2_Acl;
        /// <summary>
        /// Editor for one access-control row. It is created on the first row click, reused for
        /// later clicks, and closed and disposed in frmSetup_FormClosing.
        /// </summary>
        private frmHttp2Edit m_frmHttp2Edit;
        private System.Windows.Forms.Button cmdHttp2_Del;
        private System.Windows.Forms.Button cmdHttp2_New;
        private System.Windows.Forms.Button cmdHttp2_Down;
        private System.Windows.Forms.Button cmdHttp2_Up;
        private int m_nlblHttp2_Acl1_LastIndex; //フォーカスを持っているインデックスを
                                                //記録
		
		
		public frmSetup()
		{
			//
			// Windows フォーム デザイナ サポートに必要です。
			//
			InitializeComponent();
		}

        /// <summary>
        /// Signature of the native window procedure that replaces the ListView's own one in
        /// SetSubclass_lvwHttp2_Acl.
        /// </summary>
        private delegate int WndProcDelegate(IntPtr hwnd, uint msg, uint wParam, int lParam);
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds its function
        /// pointer; if it were collected, the ListView's messages would be dispatched to invalid
        /// code.
        /// </summary>
        private WndProcDelegate m_plvwHttp2_Acl_wndProc;
        private IntPtr m_plvwHttp2_Acl_wndProcPtr;
        /// <summary>
        /// Previous window procedure returned by SetWindowLongW. It is the target for chaining in
        /// lvwHttp2_Acl_WndProc and the value put back in UnsetSubclass_lvwHttp2_Acl.
        /// </summary>
        private int m_lvwHttp2_Acl_uloldWndProc;
            
            
		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}
				
		#region Windows フォーム デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
            this.components = new System.ComponentModel.Container();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabStart = new System.Windows.Forms.TabPage();
            this.lblStart_AppStop2 = new System.Windows.Forms.Label();
            this.lvwStart_Config = new System.Windows.Forms.ListView();
            this.lblStart_CurSetting = new System.Windows.Forms.Label();
            this.lblStart_AppStop1 = new System.Windows.Forms.Label();
            this.cmdStart_AppStop = new System.Windows.Forms.Button();
            this.lblStart_AppStart3 = new System.Windows.Forms.Label();
            this.lblStart_AppStart2 = new System.Windows.Forms.Label();
            this.lblStart_AppStart1 = new System.Windows.Forms.Label();
            this.cmdStart_AppStart = new System.Windows.Forms.Button();
            this.tabHttp1 = new System.Windows.Forms.TabPage();
            this.txtHttp1_Port = new System.Windows.Forms.TextBox();
            this.txtHttp1_DefaultFile = new System.Windows.Forms.TextBox();
            this.lblHttp1_DefaultFile = new System.Windows.Forms.Label();
            this.lblHttp1_Port = new System.Windows.Forms.Label();
            this.txtHttp1_Dir = new System.Windows.Forms.TextBox();
            this.lblHttp1_Dir = new System.Windows.Forms.Label();
            this.tabHttp2 = new System.Windows.Forms.TabPage();
            this.lvwHttp2_Acl = new System.Windows.Forms.ListView();
            this.chkHttp2_Deny = new System.Windows.Forms.CheckBox();
            this.lblHttp2_Acl1 = new System.Windows.Forms.Label();
            this.tabMailCmd = new System.Windows.Forms.TabPage();
            this.chkMailCmd_BfaActive = new System.Windows.Forms.CheckBox();
            this.chkMailCmd_NttActive = new System.Windows.Forms.CheckBox();
            this.grbMailCmd_ntt = new System.Windows.Forms.GroupBox();
            this.grbMailCmd_Bfa = new System.Windows.Forms.GroupBox();
            this.tabInst = new System.Windows.Forms.TabPage();
            this.lblInst_Inst5 = new System.Windows.Forms.Label();
            this.lblInst_Inst4 = new System.Windows.Forms.Label();
            this.lblInst_Inst3 = new System.Windows.Forms.Label();
            this.lblInst_Inst2 = new System.Windows.Forms.Label();
            this.lblInst_Uninst1 = new System.Windows.Forms.Label();
            this.cmdInst_Uninst = new System.Windows.Forms.Button();
            this.lblInst_Inst1 = new System.Windows.Forms.Label();
            this.cmdInst_Install = new System.Windows.Forms.Button();
            this.txtDesc = new System.Windows.Forms.TextBox();
            this.lblDesc = new System.Windows.Forms.Label();
            this.cmdOK = new System.Windows.Forms.Button();
            this.cmdCancel = new System.Windows.Forms.Button();
            this.cmdApply = new System.Windows.Forms.Button();
            this.timForm = new System.Windows.Forms.Timer(this.components);
            this.cmdHttp2_Up = new System.Windows.Forms.Button();
            this.cmdHttp2_Down = new System.Windows.Forms.Button();
            this.cmdHttp2_New = new System.Windows.Forms.Button();
            this.cmdHttp2_Del = new System.Windows.Forms.Button();
            this.tabControl1.SuspendLayout();
            this.tabStart.SuspendLayout();
            this.tabHttp1.SuspendLayout();
            this.tabHttp2.SuspendLayout();
            this.tabMailCmd.SuspendLayout();
            this.tabInst.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Controls.Add(this.tabStart);
            this.tabControl1.Controls.Add(this.tabHttp1);
            this.tabControl1.Controls.Add(this.tabHttp2);
            this.tabControl1.Controls.Add(this.tabMailCmd);
            this.tabControl1.Controls.Add(this.tabInst);
            this.tabControl1.Location = new System.Drawing.Point(6, 5);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(449, 336);
            this.tabControl1.TabIndex = 0;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabStart
            // 
            this.tabStart.Controls.Add(this.lblStart_AppStop2);
            this.tabStart.Controls.Add(this.lvwStart_Config);
            this.tabStart.Controls.Add(this.lblStart_CurSetting);
            this.tabStart.Controls.Add(this.lblStart_AppStop1);
            this.tabStart.Controls.Add(this.cmdStart_AppStop);
            this.tabStart.Controls.Add(this.lblStart_AppStart3);
            this.tabStart.Controls.Add(this.lblStart_AppStart2);
            this.tabStart.Controls.Add(this.lblStart_AppStart1);
            this.tabStart.Controls.Add(this.cmdStart_AppStart);
            this.tabStart.Location = new System.Drawing.Point(4, 21);
            this.tabStart.Name = "tabStart";
            this.tabStart.Padding = new System.Windows.Forms.Padding(3);
            this.tabStart.Size = new System.Drawing.Size(441, 311);
            this.tabStart.TabIndex = 0;
            this.tabStart.Text = "起動/終了";
            this.tabStart.UseVisualStyleBackColor = true;
            // 
            // lblStart_AppStop2
            // 
            this.lblStart_AppStop2.AutoSize = true;
            this.lblStart_AppStop2.Location = new System.Drawing.Point(174, 123);
            this.lblStart_AppStop2.Name = "lblStart_AppStop2";
            this.lblStart_AppStop2.Size = new System.Drawing.Size(209, 12);
            this.lblStart_AppStop2.TabIndex = 8;
            this.lblStart_AppStop2.Text = "※PCを再起動すると自動的に起動します。";
            // 
            // lvwStart_Config
            // 
            this.lvwStart_Config.Location = new System.Drawing.Point(11, 174);
            this.lvwStart_Config.Name = "lvwStart_Config";
            this.lvwStart_Config.Size = new System.Drawing.Size(396, 98);
            this.lvwStart_Config.TabIndex = 7;
            this.lvwStart_Config.UseCompatibleStateImageBehavior = false;
            // 
            // lblStart_CurSetting
            // 
            this.lblStart_CurSetting.AutoSize = true;
            this.lblStart_CurSetting.Location = new System.Drawing.Point(6, 159);
            this.lblStart_CurSetting.Name = "lblStart_CurSetting";
            this.lblStart_CurSetting.Size = new System.Drawing.Size(106, 12);
            this.lblStart_CurSetting.TabIndex = 6;
            this.lblStart_CurSetting.Text = "Mhttp の現在の設定";
            // 
            // lblStart_AppStop1
            // 
            this.lblStart_AppStop1.AutoSize = true;
            this.lblStart_AppStop1.Location = new System.Drawing.Point(131, 106);
            this.lblStart_AppStop1.Name = "lblStart_AppStop1";
            this.lblStart_AppStop1.Size = new System.Drawing.Size(105, 12);
            this.lblStart_AppStop1.TabIndex = 5;
            this.lblStart_AppStop1.Text = "MHttpを停止します。";
            // 
            // cmdStart_AppStop
            // 
            this.cmdStart_AppStop.Location = new System.Drawing.Point(23, 90);
            this.cmdStart_AppStop.Name = "cmdStart_AppStop";
            this.cmdStart_AppStop.Size = new System.Drawing.Size(91, 45);
            this.cmdStart_AppStop.TabIndex = 4;
            this.cmdStart_AppStop.Text = "MHttp を停止";
            this.cmdStart_AppStop.UseVisualStyleBackColor = true;
            this.cmdStart_AppStop.Click += new System.EventHandler(this.cmdStart_AppStop_Click);
            // 
            // lblStart_AppStart3
            // 
            this.lblStart_AppStart3.AutoSize = true;
            this.lblStart_AppStart3.Location = new System.Drawing.Point(131, 59);
            this.lblStart_AppStart3.Name = "lblStart_AppStart3";
            this.lblStart_AppStart3.Size = new System.Drawing.Size(230, 12);
            this.lblStart_AppStart3.TabIndex = 3;
            this.lblStart_AppStart3.Text = "「インストール」タブでインストールを行って下さい。";
            // 
            // lblStart_AppStart2
            // 
            this.lblStart_AppStart2.AutoSize = true;
            this.lblStart_AppStart2.Location = new System.Drawing.Point(131, 41);
            this.lblStart_AppStart2.Name = "lblStart_AppStart2";
            this.lblStart_AppStart2.Size = new System.Drawing.Size(266, 12);
            this.lblStart_AppStart2.TabIndex = 2;
            this.lblStart_AppStart2.Text = "※起動するにはWindowsサービスへの登録が必要です。";
            // 
            // lblStart_AppStart1
            // 
            this.lblStart_AppStart1.AutoSize = true;
            this.lblStart_AppStart1.Location = new System.Drawing.Point(131, 23);
            this.lblStart_AppStart1.Name = "lblStart_AppStart1";
            this.lblStart_AppStart1.Size = new System.Drawing.Size(190, 12);
            this.lblStart_AppStart1.TabIndex = 1;
            this.lblStart_AppStart1.Text = "HTTP サーバー「MHttp」を起動します。";
            // 
            // cmdStart_AppStart
            // 
            this.cmdStart_AppStart.Location = new System.Drawing.Point(20, 23);
            this.cmdStart_AppStart.Name = "cmdStart_AppStart";
            this.cmdStart_AppStart.Size = new System.Drawing.Size(94, 48);
            this.cmdStart_AppStart.TabIndex = 0;
            this.cmdStart_AppStart.Text = "MHttp を 起動";
            this.cmdStart_AppStart.UseVisualStyleBackColor = true;
            this.cmdStart_AppStart.Click += new System.EventHandler(this.cmdStart_AppStart_Click);
            // 
            // tabHttp1
            // 
            this.tabHttp1.Controls.Add(this.txtHttp1_Port);
            this.tabHttp1.Controls.Add(this.txtHttp1_DefaultFile);
            this.tabHttp1.Controls.Add(this.lblHttp1_DefaultFile);
            this.tabHttp1.Controls.Add(this.lblHttp1_Port);
            this.tabHttp1.Controls.Add(this.txtHttp1_Dir);
            this.tabHttp1.Controls.Add(this.lblHttp1_Dir);
            this.tabHttp1.Location = new System.Drawing.Point(4, 21);
            this.tabHttp1.Name = "tabHttp1";
            this.tabHttp1.Size = new System.Drawing.Size(441, 311);
            this.tabHttp1.TabIndex = 2;
            this.tabHttp1.Text = "http 設定(1)";
            this.tabHttp1.UseVisualStyleBackColor = true;
            // 
            // txtHttp1_Port
            // 
            this.txtHttp1_Port.Location = new System.Drawing.Point(189, 90);
            this.txtHttp1_Port.Name = "txtHttp1_Port";
            this.txtHttp1_Port.Size = new System.Drawing.Size(129, 19);
            this.txtHttp1_Port.TabIndex = 5;
            this.txtHttp1_Port.TextChanged += new System.EventHandler(this.txtHttp1_Port_TextChanged);
            this.txtHttp1_Port.Enter += new System.EventHandler(this.SetDesc_tabHttp1);
            // 
            // txtHttp1_DefaultFile
            // 
            this.txtHttp1_DefaultFile.Location = new System.Drawing.Point(189, 65);
            this.txtHttp1_DefaultFile.Name = "txtHttp1_DefaultFile";
            this.txtHttp1_DefaultFile.Size = new System.Drawing.Size(129, 19);
            this.txtHttp1_DefaultFile.TabIndex = 4;
            this.txtHttp1_DefaultFile.TextChanged += new System.EventHandler(this.txtHttp1_DefaultFile_TextChanged);
            this.txtHttp1_DefaultFile.Enter += new System.EventHandler(this.SetDesc_tabHttp1);
            // 
            // lblHttp1_DefaultFile
            // 
            this.lblHttp1_DefaultFile.AutoSize = true;
            this.lblHttp1_DefaultFile.Location = new System.Drawing.Point(15, 72);
            this.lblHttp1_DefaultFile.Name = "lblHttp1_DefaultFile";
            this.lblHttp1_DefaultFile.Size = new System.Drawing.Size(109, 12);
            this.lblHttp1_DefaultFile.TabIndex = 3;
            this.lblHttp1_DefaultFile.Text = "初期表示のファイル名";
            // 
            // lblHttp1_Port
            // 
            this.lblHttp1_Port.AutoSize = true;
            this.lblHttp1_Port.Location = new System.Drawing.Point(15, 95);
            this.lblHttp1_Port.Name = "lblHttp1_Port";
            this.lblHttp1_Port.Size = new System.Drawing.Size(157, 12);
            this.lblHttp1_Port.TabIndex = 2;
            this.lblHttp1_Port.Text = "http 通信に使用するポート番号";
            // 
            // txtHttp1_Dir
            // 
            this.txtHttp1_Dir.Location = new System.Drawing.Point(17, 34);
            this.txtHttp1_Dir.Name = "txtHttp1_Dir";
            this.txtHttp1_Dir.Size = new System.Drawing.Size(374, 19);
            this.txtHttp1_Dir.TabIndex = 1;
            this.txtHttp1_Dir.TextChanged += new System.EventHandler(this.txtHttp1_Dir_TextChanged);
            this.txtHttp1_Dir.Enter += new System.EventHandler(this.SetDesc_tabHttp1);
            // 
            // lblHttp1_Dir
            // 
            this.lblHttp1_Dir.AutoSize = true;
            this.lblHttp1_Dir.Location = new System.Drawing.Point(15, 19);
            this.lblHttp1_Dir.Name = "lblHttp1_Dir";
            this.lblHttp1_Dir.Size = new System.Drawing.Size(99, 12);
            this.lblHttp1_Dir.TabIndex = 0;
            this.lblHttp1_Dir.Text = "html ファイルの場所";
            // 
            // tabHttp2
            // 
            this.tabHttp2.Controls.Add(this.cmdHttp2_Del);
            this.tabHttp2.Controls.Add(this.cmdHttp2_New);
            this.tabHttp2.Controls.Add(this.cmdHttp2_Down);
            this.tabHttp2.Controls.Add(this.cmdHttp2_Up);
            this.tabHttp2.Controls.Add(this.lvwHttp2_Acl);
            this.tabHttp2.Controls.Add(this.chkHttp2_Deny);
            this.tabHttp2.Controls.Add(this.lblHttp2_Acl1);
            this.tabHttp2.Location = new System.Drawing.Point(4, 21);
            this.tabHttp2.Name = "tabHttp2";
            this.tabHttp2.Size = new System.Drawing.Size(441, 311);
            this.tabHttp2.TabIndex = 3;
            this.tabHttp2.Text = "http設定(2)";
            this.tabHttp2.UseVisualStyleBackColor = true;
            // 
            // lvwHttp2_Acl
            // 
            this.lvwHttp2_Acl.LabelWrap = false;
            this.lvwHttp2_Acl.Location = new System.Drawing.Point(21, 82);
            this.lvwHttp2_Acl.MultiSelect = false;
            this.lvwHttp2_Acl.Name = "lvwHttp2_Acl";
            this.lvwHttp2_Acl.Size = new System.Drawing.Size(409, 150);
            this.lvwHttp2_Acl.TabIndex = 4;
            this.lvwHttp2_Acl.UseCompatibleStateImageBehavior = false;
            this.lvwHttp2_Acl.View = System.Windows.Forms.View.Details;
            this.lvwHttp2_Acl.SelectedIndexChanged += new System.EventHandler(this.lvwHttp2_Acl_SelectedIndexChanged);
            this.lvwHttp2_Acl.Click += new System.EventHandler(this.lvwHttp2_Acl_Click);
            // 
            // chkHttp2_Deny
            // 
            this.chkHttp2_Deny.AutoSize = true;
            this.chkHttp2_Deny.Location = new System.Drawing.Point(21, 60);
            this.chkHttp2_Deny.Name = "chkHttp2_Deny";
            this.chkHttp2_Deny.Size = new System.Drawing.Size(189, 16);
            this.chkHttp2_Deny.TabIndex = 3;
            this.chkHttp2_Deny.Text = "指定ドメイン/IPのみアクセスを許可";
            this.chkHttp2_Deny.UseVisualStyleBackColor = true;
            this.chkHttp2_Deny.CheckedChanged += new System.EventHandler(this.SetModified);
            // 
            // lblHttp2_Acl1
            // 
            this.lblHttp2_Acl1.AutoSize = true;
            this.lblHttp2_Acl1.Location = new System.Drawing.Point(8, 19);
            this.lblHttp2_Acl1.Name = "lblHttp2_Acl1";
            this.lblHttp2_Acl1.Size = new System.Drawing.Size(91, 12);
            this.lblHttp2_Acl1.TabIndex = 1;
            this.lblHttp2_Acl1.Text = "Http アクセス制御";
            // 
            // tabMailCmd
            // 
            this.tabMailCmd.Controls.Add(this.chkMailCmd_BfaActive);
            this.tabMailCmd.Controls.Add(this.chkMailCmd_NttActive);
            this.tabMailCmd.Controls.Add(this.grbMailCmd_ntt);
            this.tabMailCmd.Controls.Add(this.grbMailCmd_Bfa);
            this.tabMailCmd.Location = new System.Drawing.Point(4, 21);
            this.tabMailCmd.Name = "tabMailCmd";
            this.tabMailCmd.Size = new System.Drawing.Size(441, 311);
            this.tabMailCmd.TabIndex = 4;
            this.tabMailCmd.Text = "メール応答設定";
            this.tabMailCmd.UseVisualStyleBackColor = true;
            // 
            // chkMailCmd_BfaActive
            // 
            this.chkMailCmd_BfaActive.AutoSize = true;
            this.chkMailCmd_BfaActive.Location = new System.Drawing.Point(14, 14);
            this.chkMailCmd_BfaActive.Name = "chkMailCmd_BfaActive";
            this.chkMailCmd_BfaActive.Size = new System.Drawing.Size(312, 16);
            this.chkMailCmd_BfaActive.TabIndex = 3;
            this.chkMailCmd_BfaActive.Text = "バッファローのログ転送機能を使用してグローバルIPを取得する";
            this.chkMailCmd_BfaActive.UseVisualStyleBackColor = true;
            // 
            // chkMailCmd_NttActive
            // 
            this.chkMailCmd_NttActive.AutoSize = true;
            this.chkMailCmd_NttActive.Location = new System.Drawing.Point(14, 172);
            this.chkMailCmd_NttActive.Name = "chkMailCmd_NttActive";
            this.chkMailCmd_NttActive.Size = new System.Drawing.Size(312, 16);
            this.chkMailCmd_NttActive.TabIndex = 2;
            this.chkMailCmd_NttActive.Text = "NTT レンタルモデム NV3に問合せしてグローバルIPを取得する";
            this.chkMailCmd_NttActive.UseVisualStyleBackColor = true;
            this.chkMailCmd_NttActive.CheckedChanged += new System.EventHandler(this.SetModified);
            // 
            // grbMailCmd_ntt
            // 
            this.grbMailCmd_ntt.Location = new System.Drawing.Point(9, 186);
            this.grbMailCmd_ntt.Name = "grbMailCmd_ntt";
            this.grbMailCmd_ntt.Size = new System.Drawing.Size(402, 85);
            this.grbMailCmd_ntt.TabIndex = 1;
            this.grbMailCmd_ntt.TabStop = false;
            // 
            // grbMailCmd_Bfa
            // 
            this.grbMailCmd_Bfa.Location = new System.Drawing.Point(9, 24);
            this.grbMailCmd_Bfa.Name = "grbMailCmd_Bfa";
            this.grbMailCmd_Bfa.Size = new System.Drawing.Size(402, 109);
            this.grbMailCmd_Bfa.TabIndex = 0;
            this.grbMailCmd_Bfa.TabStop = false;
            // 
            // tabInst
            // 
            this.tabInst.Controls.Add(this.lblInst_Inst5);
            this.tabInst.Controls.Add(this.lblInst_Inst4);
            this.tabInst.Controls.Add(this.lblInst_Inst3);
            this.tabInst.Controls.Add(this.lblInst_Inst2);
            this.tabInst.Controls.Add(this.lblInst_Uninst1);
            this.tabInst.Controls.Add(this.cmdInst_Uninst);
            this.tabInst.Controls.Add(this.lblInst_Inst1);
            this.tabInst.Controls.Add(this.cmdInst_Install);
            this.tabInst.Location = new System.Drawing.Point(4, 21);
            this.tabInst.Name = "tabInst";
            this.tabInst.Padding = new System.Windows.Forms.Padding(3);
            this.tabInst.Size = new System.Drawing.Size(441, 311);
            this.tabInst.TabIndex = 1;
            this.tabInst.Text = "インストール";
            this.tabInst.UseVisualStyleBackColor = true;
            // 
            // lblInst_Inst5
            // 
            this.lblInst_Inst5.AutoSize = true;
            this.lblInst_Inst5.Location = new System.Drawing.Point(177, 133);
            this.lblInst_Inst5.Name = "lblInst_Inst5";
            this.lblInst_Inst5.Size = new System.Drawing.Size(169, 12);
            this.lblInst_Inst5.TabIndex = 7;
            this.lblInst_Inst5.Text = "　インストール情報を保存しません）";
            // 
            // lblInst_Inst4
            // 
            this.lblInst_Inst4.AutoSize = true;
            this.lblInst_Inst4.Location = new System.Drawing.Point(181, 116);
            this.lblInst_Inst4.Name = "lblInst_Inst4";
            this.lblInst_Inst4.Size = new System.Drawing.Size(181, 12);
            this.lblInst_Inst4.TabIndex = 6;
            this.lblInst_Inst4.Text = "(Windowsサービスに登録するのみで、";
            // 
            // lblInst_Inst3
            // 
            this.lblInst_Inst3.AutoSize = true;
            this.lblInst_Inst3.Location = new System.Drawing.Point(156, 88);
            this.lblInst_Inst3.Name = "lblInst_Inst3";
            this.lblInst_Inst3.Size = new System.Drawing.Size(171, 12);
            this.lblInst_Inst3.TabIndex = 5;
            this.lblInst_Inst3.Text = "MHttpを起動する事は出来ません。";
            // 
            // lblInst_Inst2
            // 
            this.lblInst_Inst2.AutoSize = true;
            this.lblInst_Inst2.Location = new System.Drawing.Point(156, 72);
            this.lblInst_Inst2.Name = "lblInst_Inst2";
            this.lblInst_Inst2.Size = new System.Drawing.Size(143, 12);
            this.lblInst_Inst2.TabIndex = 4;
            this.lblInst_Inst2.Text = "インストール操作を行わないと";
            // 
            // lblInst_Uninst1
            // 
            this.lblInst_Uninst1.AutoSize = true;
            this.lblInst_Uninst1.Location = new System.Drawing.Point(156, 215);
            this.lblInst_Uninst1.Name = "lblInst_Uninst1";
            this.lblInst_Uninst1.Size = new System.Drawing.Size(261, 12);
            this.lblInst_Uninst1.TabIndex = 3;
            this.lblInst_Uninst1.Text = "MHttp を Windowsサービスからアンインストールします。";
            // 
            // cmdInst_Uninst
            // 
            this.cmdInst_Uninst.Location = new System.Drawing.Point(23, 201);
            this.cmdInst_Uninst.Name = "cmdInst_Uninst";
            this.cmdInst_Uninst.Size = new System.Drawing.Size(108, 41);
            this.cmdInst_Uninst.TabIndex = 2;
            this.cmdInst_Uninst.Text = "アンインストール";
            this.cmdInst_Uninst.UseVisualStyleBackColor = true;
            this.cmdInst_Uninst.Click += new System.EventHandler(this.cmdInst_Uninst_Click);
            // 
            // lblInst_Inst1
            // 
            this.lblInst_Inst1.AutoSize = true;
            this.lblInst_Inst1.Location = new System.Drawing.Point(156, 33);
            this.lblInst_Inst1.Name = "lblInst_Inst1";
            this.lblInst_Inst1.Size = new System.Drawing.Size(203, 12);
            this.lblInst_Inst1.TabIndex = 1;
            this.lblInst_Inst1.Text = "MHttp を Windowsサービスに登録します。";
            // 
            // cmdInst_Install
            // 
            this.cmdInst_Install.Location = new System.Drawing.Point(23, 19);
            this.cmdInst_Install.Name = "cmdInst_Install";
            this.cmdInst_Install.Size = new System.Drawing.Size(108, 41);
            this.cmdInst_Install.TabIndex = 0;
            this.cmdInst_Install.Text = "インストール";
            this.cmdInst_Install.UseVisualStyleBackColor = true;
            this.cmdInst_Install.Click += new System.EventHandler(this.cmdInst_Install_Click);
            // 
            // txtDesc
            // 
            this.txtDesc.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.txtDesc.Location = new System.Drawing.Point(6, 374);
            this.txtDesc.Multiline = true;
            this.txtDesc.Name = "txtDesc";
            this.txtDesc.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtDesc.Size = new System.Drawing.Size(449, 56);
            this.txtDesc.TabIndex = 1;
            this.txtDesc.Text = "txtDsp";
            // 
            // lblDesc
            // 
            this.lblDesc.AutoSize = true;
            this.lblDesc.Location = new System.Drawing.Point(12, 350);
            this.lblDesc.Name = "lblDesc";
            this.lblDesc.Size = new System.Drawing.Size(29, 12);
            this.lblDesc.TabIndex = 2;
            this.lblDesc.Text = "説明";
            // 
            // cmdOK
            // 
            this.cmdOK.Location = new System.Drawing.Point(185, 438);
            this.cmdOK.Name = "cmdOK";
            this.cmdOK.Size = new System.Drawing.Size(86, 21);
            this.cmdOK.TabIndex = 3;
            this.cmdOK.Text = "OK";
            this.cmdOK.UseVisualStyleBackColor = true;
            this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
            // 
            // cmdCancel
            // 
            this.cmdCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdCancel.Location = new System.Drawing.Point(277, 438);
            this.cmdCancel.Name = "cmdCancel";
            this.cmdCancel.Size = new System.Drawing.Size(86, 21);
            this.cmdCancel.TabIndex = 4;
            this.cmdCancel.Text = "キャンセル";
            this.cmdCancel.UseVisualStyleBackColor = true;
            this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
            // 
            // cmdApply
            // 
            this.cmdApply.Location = new System.Drawing.Point(369, 438);
            this.cmdApply.Name = "cmdApply";
            this.cmdApply.Size = new System.Drawing.Size(86, 21);
            this.cmdApply.TabIndex = 5;
            this.cmdApply.Text = "適用";
            this.cmdApply.UseVisualStyleBackColor = true;
            this.cmdApply.Click += new System.EventHandler(this.cmdApply_Click);
            // 
            // timForm
            // 
            this.timForm.Interval = 500;
            this.timForm.Tick += new System.EventHandler(this.timForm_Tick);
            // 
            // cmdHttp2_Up
            // 
            this.cmdHttp2_Up.Location = new System.Drawing.Point(270, 238);
            this.cmdHttp2_Up.Name = "cmdHttp2_Up";
            this.cmdHttp2_Up.Size = new System.Drawing.Size(77, 28);
            this.cmdHttp2_Up.TabIndex = 5;
            this.cmdHttp2_Up.Text = "上へ";
            this.cmdHttp2_Up.UseVisualStyleBackColor = true;
            this.cmdHttp2_Up.Click += new System.EventHandler(this.cmdHttp2_Up_Click);
            // 
            // cmdHttp2_Down
            // 
            this.cmdHttp2_Down.Location = new System.Drawing.Point(353, 238);
            this.cmdHttp2_Down.Name = "cmdHttp2_Down";
            this.cmdHttp2_Down.Size = new System.Drawing.Size(77, 28);
            this.cmdHttp2_Down.TabIndex = 6;
            this.cmdHttp2_Down.Text = "下へ";
            this.cmdHttp2_Down.UseVisualStyleBackColor = true;
            this.cmdHttp2_Down.Click += new System.EventHandler(this.cmdHttp2_Down_Click);
            // 
            // cmdHttp2_New
            // 
            this.cmdHttp2_New.Location = new System.Drawing.Point(21, 238);
            this.cmdHttp2_New.Name = "cmdHttp2_New";
            this.cmdHttp2_New.Size = new System.Drawing.Size(77, 28);
            this.cmdHttp2_New.TabIndex = 7;
            this.cmdHttp2_New.Text = "新規";
            this.cmdHttp2_New.UseVisualStyleBackColor = true;
            this.cmdHttp2_New.Click += new System.EventHandler(this.cmdHttp2_New_Click);
            // 
            // cmdHttp2_Del
            // 
            this.cmdHttp2_Del.Location = new System.Drawing.Point(104, 238);
            this.cmdHttp2_Del.Name = "cmdHttp2_Del";
            this.cmdHttp2_Del.Size = new System.Drawing.Size(77, 28);
            this.cmdHttp2_Del.TabIndex = 8;
            this.cmdHttp2_Del.Text = "削除";
            this.cmdHttp2_Del.UseVisualStyleBackColor = true;
            this.cmdHttp2_Del.Click += new System.EventHandler(this.cmdHttp2_Del_Click);
            // 
            // frmSetup
            // 
            this.AcceptButton = this.cmdOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cmdCancel;
            this.ClientSize = new System.Drawing.Size(463, 462);
            this.Controls.Add(this.cmdApply);
            this.Controls.Add(this.cmdCancel);
            this.Controls.Add(this.cmdOK);
            this.Controls.Add(this.lblDesc);
            this.Controls.Add(this.txtDesc);
            this.Controls.Add(this.tabControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "frmSetup";
            this.Text = "MHttp 設定画面";
            this.Load += new System.EventHandler(this.frmSetup_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmSetup_FormClosing);
            this.tabControl1.ResumeLayout(false);
            this.tabStart.ResumeLayout(false);
            this.tabStart.PerformLayout();
            this.tabHttp1.ResumeLayout(false);
            this.tabHttp1.PerformLayout();
            this.tabHttp2.ResumeLayout(false);
            this.tabHttp2.PerformLayout();
            this.tabMailCmd.ResumeLayout(false);
            this.tabMailCmd.PerformLayout();
            this.tabInst.ResumeLayout(false);
            this.tabInst.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
		#endregion
		
		/// <summary>
		/// Asks the service named in the literal below to start. A failure shows a message and
		/// skips the refresh, though the timer refreshes the buttons on its next tick anyway.
		/// </summary>
		private void cmdStart_AppStart_Click(System.Object sender, System.EventArgs e)
		{
            //　サービスを起動する
            //  ここでRestartしない。
            using (ServiceController c =
                new ServiceController("MT Service テストですよ"))
            {
                try
                {
                    c.Start();
                }
                catch (Exception exp)
                {
                    MessageBox.Show("サービスの起動に失敗しました。");
                    return;
                }
            }
            // Start does not wait for the service to reach Running, so this refresh often sees
            // StartPending and disables both start and stop until a later tick.
            RefreshControlStatus();
        
        }
		
		
		
		/// <summary>
		/// Counterpart of cmdStart_AppStart_Click: it stops the same named service and handles a
		/// failure the same way.
		/// </summary>
		private void cmdStart_AppStop_Click(System.Object sender, System.EventArgs e)
		{
            using (ServiceController c =
                new ServiceController("MT Service テストですよ"))
            {
                try
                {
                    c.Stop();
                }
                catch (Exception exp)
                {
                    MessageBox.Show("サービスの停止に失敗しました。");
                    return;
                }
            }
            RefreshControlStatus();
        }
		
		
		/// <summary>
		/// The order of steps matters here: values are loaded first, then the state flags are
		/// reset, and then the dependent UI is refreshed.
		/// </summary>
		private void frmSetup_Load(System.Object sender, System.EventArgs e)
		{
			//  画面初期表示
            LoadIni();
			// LoadIni sets control values, which fires the TextChanged and CheckedChanged handlers
			// and sets m_blModified. Clearing it afterwards keeps OK and Apply disabled when
			// nothing has been edited yet.
			m_blModified = false;
			m_blRestart = false;
			m_frmHttp2Edit = null;
			// Called directly with null arguments to fill the description box for the tab selected
			// at startup (index 0).
			tabControl1_SelectedIndexChanged(null, null);
			RefreshControlStatus();
            timForm.Enabled = true;
            //  サブクラスで画面を manipulation するのに必要です
            SetSubclass_lvwHttp2_Acl();

		
		}



        /// <summary>
        /// Recomputes which buttons are enabled from three inputs: the installed service's status,
        /// whether it is installed at all, and m_blModified.
        /// </summary>
        private void RefreshControlStatus()
        {
            const bool cnsTRUE = true;
            const bool cnsFALSE = false;

            bool   blAppStartEnabled = false;
            bool   blAppStopEnabled = false;
            ServiceController service = null;

            //  サービス実行状況
            service = null;
            service = GetServiceInstance();
            if (service != null)
            {
                // Each status maps to a pair (start, stop). For example, Running gives (false,
                // true) and Stopped gives (true, false). PausePending assigns nothing and so keeps
                // the initial (false, false).
                switch (service.Status)
                {
                    case ServiceControllerStatus.Stopped:
                        blAppStartEnabled = cnsTRUE;
                        blAppStopEnabled = cnsFALSE;
                        break;
                    case ServiceControllerStatus.StartPending:
                        blAppStartEnabled = cnsFALSE;
                        blAppStopEnabled = cnsFALSE;
                        break;
                    case ServiceControllerStatus.StopPending:
                        blAppStartEnabled = cnsFALSE;
                        blAppStopEnabled = cnsFALSE;
                        break;
                    case ServiceControllerStatus.Running:
                        blAppStartEnabled = cnsFALSE;
                        blAppStopEnabled = true;
                        break;
                    case ServiceControllerStatus.ContinuePending:
                        blAppStartEnabled = true;
                        blAppStopEnabled = true;
                        break;
                    case ServiceControllerStatus.PausePending:
                        break;
                    case ServiceControllerStatus.Paused:
                        blAppStartEnabled = cnsFALSE;
                        blAppStopEnabled = cnsFALSE;
                        break;
                }
                cmdStart_AppStart.Enabled = blAppStartEnabled;
                cmdStart_AppStop.Enabled = blAppStopEnabled;
            }
            else
            {
                cmdStart_AppStart.Enabled = cnsFALSE;
                cmdStart_AppStop.Enabled = cnsFALSE;
            }

            //  サービスインストール状況
            if (service != null)
            {
                // An installed service cannot be installed again. Uninstall is offered only while
                // the service is not Running.
                cmdInst_Install.Enabled = cnsFALSE;
                if (service.Status == ServiceControllerStatus.Running)
                    cmdInst_Uninst.Enabled = cnsFALSE;
                else
                    cmdInst_Uninst.Enabled = cnsTRUE;
            }
            else
            {
                cmdInst_Install.Enabled = cnsTRUE;
                cmdInst_Uninst.Enabled = cnsFALSE;
            }

            //　内容が Modify されたかどうか
            if (m_blModified == cnsTRUE)
            {
                cmdOK.Enabled = cnsTRUE;
                cmdApply.Enabled = cnsTRUE;
            }
            else
            {
                cmdOK.Enabled = cnsFALSE;
                cmdApply.Enabled = cnsFALSE;
            }
            // GetServiceInstance hands ownership of the controller to the caller, so it is
            // disposed here.
            if (service != null)
                service.Dispose();
        }

        /// <summary>
        /// Fires every 500 ms once Load enables the timer, so a service state changed from outside
        /// the dialog still shows in the buttons.
        /// </summary>
        private void timForm_Tick(System.Object sender, System.EventArgs e)
        {
            //  定期的に画面をリフレッシュし
            //   サービスの状況を反映する
            RefreshControlStatus();
        }

		/// <summary>
		/// Only the first edit sets the flag and refreshes the buttons; later keystrokes find the
		/// flag already set and do nothing.
		/// </summary>
		private void txtHttp1_Dir_TextChanged(System.Object sender, System.EventArgs e)
		{
            if (m_blModified == false)
            {
                m_blModified = true;
                RefreshControlStatus();
            }
		
		}
		
		
		private void txtHttp1_DefaultFile_TextChanged(System.Object sender, System.EventArgs e)
		{
            if (m_blModified == false)
            {
                m_blModified = true;
                RefreshControlStatus();
            }
		}
		
		
		private void txtHttp1_Port_TextChanged(System.Object sender, System.EventArgs e)
		{
            if (m_blModified == false)
            {
                m_blModified = true;
                RefreshControlStatus();
            }
		}

		/// <summary>
		/// Returns true only when the directory exists and the port parses. On the first error it
		/// switches to the http tab, focuses and selects the bad field, and shows a message.
		/// </summary>
		private bool ChkInputData()
		{
            bool blRet = false;        //　戻り値


            //　　tabHttp1 -------------------------------------------
            //　文字列の前後スペースを取る

            txtHttp1_Dir.Text = txtHttp1_Dir.Text.Trim();
			// The trimmed text is written back to the box first, so the value checked is the same
			// one SaveIni stores.
			if (Directory.Exists(txtHttp1_Dir.Text) == false)
			{
				tabControl1.SelectedIndex = 1;
				txtHttp1_Dir.Focus();
				txtHttp1_Dir.SelectAll();
                MessageBox.Show("「html ファイルの場所」 で指定したディレクトリが見つかりません。");
                return blRet;
			}

			txtHttp1_DefaultFile.Text = txtHttp1_DefaultFile.Text.Trim();
			txtHttp1_Port.Text = txtHttp1_Port.Text.Trim();
			int nPort = -1;
			try
			{
				// ToUInt16 throws on empty, non-numeric or out-of-range text. For example, "8080"
				// gives 8080, while "70000" or "-1" throw and fall through to -1. The value 0 is
				// accepted.
				nPort = Convert.ToUInt16(txtHttp1_Port.Text);
			}
			catch (Exception exp)
			{
				nPort = -1;
			}
			if (nPort == -1)
			{
				tabControl1.SelectedIndex = 1;
				txtHttp1_Port.Focus();
				txtHttp1_Port.SelectAll();
                MessageBox.Show("「http 通信に使用するポート番号」 で指定するポート番号は 0 から 65535 を指定して下さい。");
                return blRet;
			}

			return true;
		
		}
		
		/// <summary>
		/// Writes the three http settings as strings through boxed objects passed by ref. It then
		/// sets the caller's restart flag through the pointer, and it does so on every call.
		/// </summary>
		private unsafe void SaveIni(bool* blpRestart)
		{
            IniInfo objIni = null;

            objIni = new IniInfo();

            object objDir = txtHttp1_Dir.Text;
            objIni.WriteIni(IniInfo.KeyTable.STR_HTTPFILE_TOPDIR, ref objDir);
            object objDefaultFile = txtHttp1_DefaultFile.Text;
            objIni.WriteIni(IniInfo.KeyTable.STR_HTTPFILE_DEFAULTNAME, ref objDefaultFile);
            object objPort = txtHttp1_Port.Text;
            objIni.WriteIni(IniInfo.KeyTable.STR_HTTPFILE_PORT, ref objPort);
            objIni.Dispose();

			*blpRestart = true;

		}

        /// <summary>
        /// Fills the controls from saved settings. Each value is assigned only when ReadIni reports
        /// success, so missing keys leave the control unchanged.
        /// </summary>
        private void LoadIni()
        {

            //　画面描画初期設定の読み込み
            IpSecureInf objIpSecure = null;
            StringBuilder strBuf = null;
            ListViewItem objLvw = null;
            string strIni = null;
            bool blRet;
            string strMode = null;
            httpSecure objHttpSec = null;

            objIpSecure = null;
            objLvw = null;
            strMode = null;
            strBuf = null;
            int nLoop = 0;
            int nArCount = 0;
            string strIp = null;


            IniInfo objIni = new IniInfo();
            strIni = null;
            blRet = objIni.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_TOPDIR, ref strIni);
            if (blRet)
                txtHttp1_Dir.Text = strIni;
            strIni = null;
            blRet = objIni.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_DEFAULTNAME, ref strIni);
            if (blRet)
                txtHttp1_DefaultFile.Text = strIni;
            strIni = null;
            blRet = objIni.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_PORT, ref strIni);
            if (blRet)
                txtHttp1_Port.Text = strIni;
            strIni = null;
            blRet = objIni.ReadIni(IniInfo.KeyTable.STR_NV3MODEM_USEPOLLING, ref strIni);
            // The && short-circuits, so strIni is not dereferenced when the read failed. Only the
            // text "true", in any case, checks the box.
            chkMailCmd_NttActive.Checked = (blRet && strIni.ToLower() == "true");
            strIni = null;

            // tabStart: 現在の設定
            lvwStart_Config.Clear();
            // Clear also removed the columns, so they are added again here. The summary captures
            // the text box values at load time and does not follow later edits.
            lvwStart_Config.View = View.Details;
            lvwStart_Config.Columns.Add("項目", 130);
            lvwStart_Config.Columns.Add("設定値", 250);
            lvwStart_Config.Items.Add(new ListViewItem(new string[] { "html ファイルの場所", txtHttp1_Dir.Text }));
            lvwStart_Config.Items.Add(new ListViewItem(new string[] { "最初に表示するファイル", txtHttp1_DefaultFile.Text }));
            lvwStart_Config.Items.Add(new ListViewItem(new string[] { "ポート番号", txtHttp1_Port.Text }));

            // tabHttp2
            httpSecure httpSecinf = new httpSecure();
            httpSecinf.GetIni();
            int nMode = httpSecinf.GetDefaultMode();
            // A default mode equal to IpSecure.m_nMODE_Deny checks the "allow only listed entries"
            // box; any other mode leaves it unchecked.
            if (nMode == IpSecure.m_nMODE_Deny)
                chkHttp2_Deny.CheckState = CheckState.Checked;
            else
                chkHttp2_Deny.CheckState = CheckState.Unchecked;
            lvwHttp2_Acl.Clear();
            lvwHttp2_Acl.View = View.Details;
            lvwHttp2_Acl.Columns.Clear();
            lvwHttp2_Acl.Columns.Add("許可/禁止");
            lvwHttp2_Acl.Columns.Add("IP/ドメイン名(一部)");
            lvwHttp2_Acl.Columns[0].Width = 80;
            lvwHttp2_Acl.Columns[1].Width = 300;
            ArrayList alIpsec = httpSecinf.GetAcl();
            {
                IpSecureInf inf = null;
                // Builds one row per IpSecureInf entry, in stored order. Column 0 holds the mode
                // label and column 1 holds either the address/mask or the domain.
                for (int i = 0; i < alIpsec.Count; i++)
                {
                    inf = (IpSecureInf)alIpsec[i];
                    objLvw = new ListViewItem();
                    {
                        objLvw.SubItems.Clear();
                        objLvw.Checked = false;

                        strMode = null;
                        // These labels are the ones lvwHttp2_Acl_Click and UpdateIni compare
                        // against, so they must match SetlvwHttp2_Acl. Any mode outside 0 to 2
                        // leaves the label null.
                        switch (inf.m_nPermitMode)
                        {
                            case 0:
                                strMode = "－－－";
                                break;
                            case 1:
                                strMode = "許可";
                                break;
                            case 2:
                                strMode = "禁止";
                                break;
                        }
                        objLvw.SubItems[0].Text = strMode;
                    }
                    if (inf.IsHaveIp())
                    {


                        strBuf = new StringBuilder();
                        strBuf.AppendFormat("{0}.", inf.m_byarIp[0]);
                        strBuf.AppendFormat("{0}.", inf.m_byarIp[1]);
                        strBuf.AppendFormat("{0}.", inf.m_byarIp[2]);
                        strBuf.AppendFormat("{0}", inf.m_byarIp[3]);
                        strBuf.AppendFormat("/{0}", inf.RetNetMask());
                        strIp = strBuf.ToString();
                        objLvw.SubItems.Add(strIp);
                    }
                    else


                    {
                        objLvw.SubItems.Add(inf.m_strDomain);
                    }



                    lvwHttp2_Acl.Items.Add(objLvw);
                }
            }
            httpSecinf.Dispose();
            objIni.Dispose();

        }


        /// <summary>
        /// Saves without closing the dialog, so the user can keep editing after the service
        /// restarts.
        /// </summary>
        private void cmdApply_Click(object sender, System.EventArgs e)
        {
            UpdateIni();
        }


        /// <summary>
        /// On invalid input the dialog stays open; otherwise the settings are saved, with a
        /// possible service restart, and the dialog closes.
        /// </summary>
        private void cmdOK_Click(object sender, System.EventArgs e)
        {
            if (ChkInputData() == false)
                return;     // 入力に誤りがあれば保存も終了もせず、画面に残す
            UpdateIni();
            Close();
        }

        /// <summary>
        /// Closes without writing anything, so unsaved edits are dropped.
        /// </summary>
        private void cmdCancel_Click(object sender, System.EventArgs e)
        {
            Close();
        }

        private void tabControl1_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // These constants follow the order in which the pages are added to
            // tabControl1.Controls, which sets SelectedIndex, and not the pages' TabIndex values.
            const int cnTabStart = 0;
            const int cnTabHttp1 = 1;
            const int cnTabHttp2 = 2;
            const int cnTabMailCmd = 3;
            const int cnTabInst = 4;
            string strHttpUrl = null;
            string strUrl = null;

            switch (tabControl1.SelectedIndex)
            {
                case cnTabStart: // 起動/終了     
                    // The URLs come from the saved settings, so a port typed in but not yet
                    // applied is not shown here.
                    strHttpUrl = GetURLPPP();
                    strUrl = GetURLLocal();
                    this.txtDesc.Text = "MHTTP を起動してホームページをブラウザで見れるようにします。\r\n" + "アクセス先URLは\r\n" + "   " + strHttpUrl + "\r\n" + "   " + strUrl + "\r\n" + "です。";
                    break;
                case cnTabHttp1:
                    // Focusing the directory box raises its Enter event, and SetDesc_tabHttp1 then
                    // fills the description for that tab.
                    txtHttp1_Dir.Focus();
                    break;
                case cnTabHttp2: // http2
                    txtDesc.Text = "";
                    break;
                case cnTabMailCmd:
                    txtDesc.Text = "";
                    break;
                case cnTabInst:
                    txtDesc.Text = "MHTTP をインストールします。\r\nMHTTP は、 Windows サービスと呼ばれる\r\n" +
                        "常駐プログラムを管理する OS 機能に登録する\r\n事により初めて起動します。\r\n" +
                        "このためログインしていなくても MHTTP は動作します。\r\n" +
                        "\r\n" +
                        "このためMHTTP の起動や停止はコントロールパネル、管理ツール内の\r\n" +
                        "「サービス」から起動・停止操作を行う事が出来ます。\r\n" +
                        "また一度インストールした MHHTP は、再インストールするまでは\r\n" +
                        "mhttp.exe の位置を変更してはいけません。\r\n" +
                        "MHTTP が正常に停止・起動しなくなります。\r\n" +
                        "\r\n" +
                        "また MHTTP のアンインストールは本ソフト上からのみ可能です。\r\n" +
                        "MHTTP をアンインストール・削除する際には必ず本画面上から行うようにして下さい。\r\n" +
                        "\r\n" +
                        "なおインストール/アンインストール操作はコマンドプロンプトから以下\r\n" +
                        "コマンドを指定する事でも可能です。\r\n" +
                        "    Prompt> mhttp.exe -register               インストール\r\n" +
                        "    Prompt> mhttp.exe -unregister             アンインストール\r\n";
                    break;
            }
        }

        /// <summary>
        /// Shared Enter handler for the three http text boxes. The sender's identity selects which
        /// help text goes into txtDesc.
        /// </summary>
        private void SetDesc_tabHttp1(object sender, System.EventArgs e)
        {
            string strHttpUrl = null;
            string strUrl = null;
            string strHttpUrl2 = null;
            string strUrl2 = null;
            if ((sender.Equals(txtHttp1_Dir)))
            {
                strHttpUrl = GetURLPPP();
                strUrl = GetURLLocal();
                txtDesc.Text = "MHTTP サーバーのＵＲＬ\r\n" + "   " + strHttpUrl + "\r\n" + "   " + strUrl + "\r\n" + "にアクセスした時に表示するＰＣ上の\r\n" + "ディレクトリ位置を指定します。\r\n" + "\r\n" + "URL から他のディレクトリを指定した場合、\r\nここで指定したディレクトリからの\r\n" + "相対位置になります。";
            }
            else if ((sender.Equals(txtHttp1_DefaultFile)))
            {
                strHttpUrl2 = GetURLPPP();
                strUrl2 = GetURLLocal();
                txtDesc.Text = "   " + strHttpUrl2 + "\r\n" + "   " + strUrl2 + "\r\n" + "にアクセスした時に最初のファイル名を指定します。\r\n";

            }
            else if ((sender.Equals(txtHttp1_Port))) // TextHttp1_Port
            {
                txtDesc.Text = "サーバーが受け付ける TCP 接続のポート番号を\r\n" + "0～65535 の間で指定します。\r\n" + "\r\n" + "一般的に HTTP サーバで使用するポート番号は 80 番ですが、\r\n" + "80 番と異なるポート番号を使用する事で格段にセキュリティ性が\r\n" + "向上します。" + "\r\n" + "なお windows 機が標準的に解放しているポート、137-139,445 番や\r\n" + "既に使用されているポート番号を指定しても動作しません。";
            }
        }

        private string GetURLPPP()
        {
            IniInfo objIni;
            bool blRet;
            string strPort = null;
            string strIni = null;
            objIni = null;
            strIni = null;
            string strRet = null;
            strPort = null;
            objIni = new IniInfo();
            blRet = objIni.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_PORT, ref strPort);
            if (!blRet)
            {
                strPort = "8080";
            }
            strIni = null;
            blRet = objIni.ReadIni(IniInfo.KeyTable.STR_SYSLOGD_FIRSTPPPIP, ref strIni); // ipaddr
            if (!blRet)
            {
                strIni = "xx.xx.xx.xx";
            }
            objIni.Dispose();
            strRet = null;
            strRet = "http://" + strIni + ":" + strPort + "/";
            return strRet;
        }

        private string GetURLLocal()
        {
            string strRet;
            IniInfo objIni;
            string strPort = null;
            objIni = null;
            strRet = null;
            strPort = null;
            objIni = new IniInfo();
            bool blRet = objIni.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_PORT, ref strPort);
            if (!blRet)
            {
                strPort = "8080";
            }
            objIni.Dispose();
            strRet = null;
            strRet = "http://" + "localhost" + ":" + strPort + "/";
            return strRet;
        }


        /// <summary>
        /// Opens the row editor for the single selected row and does nothing for zero or several
        /// selections. The index passed is a position, so the editor's callback writes to whichever
        /// row is at that position when it fires.
        /// </summary>
        private void lvwHttp2_Acl_Click(object sender, System.EventArgs e)
        {
            int nSelIdx = 0;

            if (lvwHttp2_Acl.SelectedIndices.Count > 1 || lvwHttp2_Acl.SelectedIndices.Count < 1)
                return;
            nSelIdx = lvwHttp2_Acl.SelectedIndices[0];
            if (m_frmHttp2Edit == null)
            {
                m_frmHttp2Edit = new frmHttp2Edit();
                // Gives the editor this form, so the editor can report its result back through
                // SetlvwHttp2_Acl.
                m_frmHttp2Edit.SetParentForm(this);
            }
            int nMode = 0;
            // Converts the visible label back into a mode constant; anything other than the two
            // labels counts as m_nMODE_None.
            if ((lvwHttp2_Acl.Items[nSelIdx].Text == "許可"))
                nMode = IpSecure.m_nMODE_Permit;
            else if ((lvwHttp2_Acl.Items[nSelIdx].Text == "禁止"))
                nMode = IpSecure.m_nMODE_Deny;
            else
                nMode = IpSecure.m_nMODE_None;

            m_frmHttp2Edit.SetCtrl(nSelIdx, nMode, lvwHttp2_Acl.Items[nSelIdx].SubItems[1].Text);
            // Setting Visible shows the editor without blocking, so this form stays usable while
            // it is open.
            m_frmHttp2Edit.Visible = true;
        }

        /// <summary>
        /// Callback from frmHttp2Edit. Mode 1 becomes "許可", 2 becomes "禁止", and anything else
        /// becomes the placeholder. nIndex must still be a valid row index.
        /// </summary>
        public void SetlvwHttp2_Acl(int nIndex, int nMode, string strIpOrDomain)
        {
            string strMode = null;
            switch (nMode)
            {
                case 1:
                    strMode = "許可";
                    break;
                case 2:
                    strMode = "禁止";
                    break;
                default: // Undefine    
                    strMode = "－－－";
                    break;
            }
            lvwHttp2_Acl.Items[nIndex].Text = strMode;
            lvwHttp2_Acl.Items[nIndex].SubItems[1].Text = strIpOrDomain;
            SetModified(null, null);
        }

        /// <summary>
        /// Also wired to the CheckedChanged events of the two checkboxes. Unlike the text box
        /// handlers, it refreshes the buttons on every call.
        /// </summary>
        private void SetModified(object sender, System.EventArgs e)
        {
            m_blModified = true;
            RefreshControlStatus();
        }

        /// <summary>
        /// Appends a row with the placeholder mode and an empty target, selects it, and opens the
        /// editor on it. If the target is left empty, UpdateIni skips the row when saving.
        /// </summary>
        private void cmdHttp2_New_Click(object sender, System.EventArgs e)
        {
            //  新しい項目を追加し、編集画面を開く
            ListViewItem objLvw = lvwHttp2_Acl.Items.Add(new ListViewItem(new string[] { "－－－", "" }));
            lvwHttp2_Acl.SelectedIndices.Clear();
            objLvw.Selected = true;
            SetModified(null, null);
            lvwHttp2_Acl_Click(null, null);
        }

        private void cmdHttp2_Del_Click(object sender, System.EventArgs e)
        {
            if (lvwHttp2_Acl.SelectedIndices.Count < 1)
                return;
            // MultiSelect is off, so the first selected index is the only one.
            lvwHttp2_Acl.Items.RemoveAt(lvwHttp2_Acl.SelectedIndices[0]);
            SetModified(null, null);
        }

        private void cmdHttp2_Up_Click(object sender, System.EventArgs e)
        {
            MovelvwHttp2_Acl(-1);
        }

        private void cmdHttp2_Down_Click(object sender, System.EventArgs e)
        {
            MovelvwHttp2_Acl(1);
        }

        //  選択項目を上下に移動する (先に一致した項目で判定するため順序が意味を持つ)
        private void MovelvwHttp2_Acl(int nMove)
        {
            if (lvwHttp2_Acl.SelectedIndices.Count < 1)
                return;
            int nIdx = lvwHttp2_Acl.SelectedIndices[0];
            if (nIdx + nMove < 0 || nIdx + nMove >= lvwHttp2_Acl.Items.Count)
                return;
            ListViewItem objLvw = lvwHttp2_Acl.Items[nIdx];
            lvwHttp2_Acl.Items.RemoveAt(nIdx);
            // The same item object is removed and reinserted at the new position, so its text and
            // subitems move with it, and it is then selected again.
            lvwHttp2_Acl.Items.Insert(nIdx + nMove, objLvw);
            objLvw.Selected = true;
            SetModified(null, null);
        }

        /// <summary>
        /// Saves everything only after ChkInputData passes. SaveIni always requests a restart, so
        /// each successful apply restarts a service that is running.
        /// </summary>
        private unsafe void UpdateIni()
        {
            bool blRestart = false;
            if (ChkInputData() == false)
                return;
            SaveIni(&blRestart);
            m_blRestart = blRestart;

            //  tabHttp2: アクセス制御 (IpSecure.GetIni が読む形式)
            StringBuilder strBuf = new StringBuilder();
            // Joins rows with ":" and adds ";permit" or ";deny" from the label. For example, rows
            // (許可, a), (禁止, b), (－－－, c) give "a;permit:b;deny:c". Rows with an empty target are
            // dropped.
            foreach (ListViewItem objLvw in lvwHttp2_Acl.Items)
            {
                string strIpOrDomain = objLvw.SubItems[1].Text.Trim();
                if (strIpOrDomain.Length == 0)
                    continue;
                if (strBuf.Length > 0)
                    strBuf.Append(":");
                strBuf.Append(strIpOrDomain);
                if (objLvw.Text == "許可")
                    strBuf.Append(";permit");
                else if (objLvw.Text == "禁止")
                    strBuf.Append(";deny");
            }
            IniInfo objIni = new IniInfo();
            object objMode = chkHttp2_Deny.Checked ? "deny" : "permit";
            objIni.WriteIni(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_MODE, ref objMode);
            object objDomains = strBuf.ToString();
            objIni.WriteIni(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_DOMAIN, ref objDomains);
            object objNtt = chkMailCmd_NttActive.Checked ? "true" : "false";
            objIni.WriteIni(IniInfo.KeyTable.STR_NV3MODEM_USEPOLLING, ref objNtt);
            objIni.Dispose();
            // Cleared only after every write has run, so an exception thrown earlier in this
            // method leaves the dialog marked as modified.
            m_blModified = false;

            //  再起動が必要で、サービスが動いていれば再起動する
            ServiceController service = GetServiceInstance();
            if (m_blRestart && service != null && service.Status == ServiceControllerStatus.Running)
            {
                try
                {
                    service.Stop();
                    // WaitForStatus throws if the service has not stopped within 30 s. The catch
                    // below then shows a message instead of calling Start.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    service.Start();
                }
                catch (Exception)
                {
                    MessageBox.Show("サービスの再起動に失敗しました。");
                }
            }
            if (service != null)
                service.Dispose();
            m_blRestart = false;
            RefreshControlStatus();
        }

        //  サービスがインストールされていればその ServiceController、無ければ null
        private ServiceController GetServiceInstance()
        {
            // Keeps the first service whose name equals MHttpMain.SERVICE_NAME and disposes every
            // other controller. The caller must dispose the one returned. Any exception yields
            // null, which callers treat as not installed.
            try
            {
                ServiceController serviceFound = null;
                foreach (ServiceController service in ServiceController.GetServices())
                {
                    if (serviceFound == null && service.ServiceName == MHttpMain.SERVICE_NAME)
                        serviceFound = service;
                    else
                        service.Dispose();
                }
                return serviceFound;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// RegisterService(true, ...) installs the service and returns its error text through
        /// strErr. The buttons are refreshed whether or not it succeeds.
        /// </summary>
        private void cmdInst_Install_Click(object sender, System.EventArgs e)
        {
            string strErr;
            if (MHttpMain.RegisterService(true, out strErr) == false)
                MessageBox.Show("サービスのインストールに失敗しました。\r\n" + strErr);
            RefreshControlStatus();
        }

        /// <summary>
        /// Same as the install handler, but passes false to remove the service registration.
        /// </summary>
        private void cmdInst_Uninst_Click(object sender, System.EventArgs e)
        {
            string strErr;
            if (MHttpMain.RegisterService(false, out strErr) == false)
                MessageBox.Show("サービスのアンインストールに失敗しました。\r\n" + strErr);
            RefreshControlStatus();
        }

        /// <summary>
        /// Releases the editor window and restores the ListView's original window procedure while
        /// its handle still exists.
        /// </summary>
        private void frmSetup_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (m_frmHttp2Edit != null)
            {
                m_frmHttp2Edit.Close();
                m_frmHttp2Edit.Dispose();
                m_frmHttp2Edit = null;
            }
            e.Cancel = false;
            //  サブクラスを外す
            UnsetSubclass_lvwHttp2_Acl();
        }

        /// <summary>
        /// Delete, Up and Down apply to the selected row, so they are enabled only while a row is
        /// selected.
        /// </summary>
        private void lvwHttp2_Acl_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (lvwHttp2_Acl.SelectedIndices.Count > 0)
            {
                cmdHttp2_Del.Enabled = true;
                cmdHttp2_Up.Enabled = true;
                cmdHttp2_Down.Enabled = true;
            }
            else
            {
                cmdHttp2_Del.Enabled = false;
                cmdHttp2_Up.Enabled = false;
                cmdHttp2_Down.Enabled = false;
            }
        }

        /// <summary>
        /// Selects the row under the mouse by Y coordinate alone. The cursor position is made
        /// relative to the list, lowered by a header estimate, and matched against each item's
        /// Bounds; if no row matches, the selection stays as it was.
        /// </summary>
        private void SelectlvwHttp2_Acl()
        {
            int nIdx = 0;
            int nIdx1 = 0;

            int nFontHeight = 0;

            //  クリックしたアイテムを選択する
            //  ListViewのGetItemAt で求まるのはSubItemの座標
            //  なので使えない
            Point pt = Cursor.Position;
            pt = this.PointToClient(pt);
            pt.Y = pt.Y - lvwHttp2_Acl.Top;
            pt.X = pt.X - lvwHttp2_Acl.Left;

            // The header estimate is twice the font size, so a 9 pt font gives 18, or the top
            // item's Top when something is selected. With 18, a Y of 40 becomes 40 - 22 = 18.
            nFontHeight = (int)lvwHttp2_Acl.Font.Size * 2;
            if (lvwHttp2_Acl.SelectedIndices.Count > 0)
                nFontHeight = lvwHttp2_Acl.TopItem.Bounds.Top;
            pt.Y = (int)(pt.Y - (nFontHeight + 4.0));

			nIdx = -1;
			for (nIdx1 = 0; nIdx1 < lvwHttp2_Acl.Items.Count; nIdx1++)
			{
				int nTop = 0;
				int nBottom = 0;
				nTop = lvwHttp2_Acl.Items[nIdx1].Bounds.Top;
				nBottom = lvwHttp2_Acl.Items[nIdx1].Bounds.Top + lvwHttp2_Acl.Items[nIdx1].Bounds.Height;
				// Both ends are inclusive, so a Y exactly on a shared border matches the upper row
				// first.
				if ((pt.Y >= nTop && pt.Y <= nBottom))
				{
					nIdx = nIdx1;
					break;
				}
			}

			if (nIdx == -1)
				return ;

            lvwHttp2_Acl.SelectedIndices.Clear();
			lvwHttp2_Acl.Items[nIdx].Selected = true;
		}
		
		
		/// <summary>
		/// Reading Handle creates the window if needed. SetWindowLongW with GWL_WNDPROC installs
		/// the delegate's function pointer and returns the previous procedure, which is stored for
		/// chaining and restoring.
		/// </summary>
		private unsafe void SetSubclass_lvwHttp2_Acl()
		{
            m_plvwHttp2_Acl_wndProc = new WndProcDelegate(lvwHttp2_Acl_WndProc);
            IntPtr ptrLvw = System.Runtime.InteropServices.Marshal.GetFunctionPointerForDelegate(m_plvwHttp2_Acl_wndProc);
            m_plvwHttp2_Acl_wndProcPtr = ptrLvw;


            m_lvwHttp2_Acl_uloldWndProc = User32.SetWindowLongW((lvwHttp2_Acl.Handle).ToInt32(), User32.GWL_WNDPROC, m_plvwHttp2_Acl_wndProcPtr.ToPointer());
		}
		
		
		
		
		/// <summary>
		/// Puts back the procedure saved in SetSubclass_lvwHttp2_Acl, after which the delegate is
		/// no longer called.
		/// </summary>
		private unsafe void UnsetSubclass_lvwHttp2_Acl()
		{
            User32.SetWindowLongW((lvwHttp2_Acl.Handle).ToInt32(), User32.GWL_WNDPROC, m_lvwHttp2_Acl_uloldWndProc);
		}
		
		/// <summary>
		/// Intercepts left-button presses inside the list and passes every other message, and
		/// presses outside it, on to the previous procedure.
		/// </summary>
		private unsafe int lvwHttp2_Acl_WndProc(IntPtr hwnd, uint msg, uint wParam, int lParam)
		{
			switch (msg)
			{
				case 0x0201: // WM_LBUTTONDOWN
					// The low word of lParam is x and the high word is y. For example, 0x00280010
					// gives x = 16 and y = 40.
					int nXpos = lParam & 0xFFFF;
					int nYpos = (lParam >> 16) & 0xFFFF;
					Point pt = new Point();
					pt.X = nXpos;
					pt.Y = nYpos;
					if ((0 <= pt.X && lvwHttp2_Acl.Bounds.Width >= pt.X && 0 <= pt.Y && lvwHttp2_Acl.Bounds.Height >= pt.Y))
					{
						SelectlvwHttp2_Acl();
						lvwHttp2_Acl_Click(null, null);
						// Returning here without chaining means the ListView's default handling of
						// this press is skipped. That is why the row is selected by hand just
						// before.
						return 1;
					}
					break;
			}
			return User32.CallWindowProcW(m_lvwHttp2_Acl_uloldWndProc, hwnd.ToInt32(), msg, wParam, lParam);
		}
	}
}
