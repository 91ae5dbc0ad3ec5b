/*
 * Dialog that edits one access-control entry for frmSetup. SetParentForm and SetCtrl load it. OK
 * sends the mode and trimmed text back through SetlvwHttp2_Acl and then hides the form, so the
 * same instance can be shown again.
 */
using System;
using System.Windows.Forms;

namespace nsSvcMHttp
{
	// アクセス制御の 1 項目 (許可/禁止 と IP/ドメイン名) を編集する画面
	public class frmHttp2Edit : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblHttp2Edit_Mode;
		private System.Windows.Forms.ComboBox cmbHttp2Edit_Mode;
		private System.Windows.Forms.Label lblHttp2Edit_IpOrDomain;
		private System.Windows.Forms.TextBox txtHttp2Edit_IpOrDomain;
		private System.Windows.Forms.Button cmdOK;
		private System.Windows.Forms.Button cmdCancel;

		private frmSetup m_frmParent;
		private int m_nIndex;

		public frmHttp2Edit()
		{
			InitializeComponent();
			m_frmParent = null;
			m_nIndex = -1;
		}

		#region Windows フォーム デザイナで生成されたコード
		private void InitializeComponent()
		{
			this.lblHttp2Edit_Mode = new System.Windows.Forms.Label();
			this.cmbHttp2Edit_Mode = new System.Windows.Forms.ComboBox();
			this.lblHttp2Edit_IpOrDomain = new System.Windows.Forms.Label();
			this.txtHttp2Edit_IpOrDomain = new System.Windows.Forms.TextBox();
			this.cmdOK = new System.Windows.Forms.Button();
			this.cmdCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblHttp2Edit_Mode
			// 
			this.lblHttp2Edit_Mode.AutoSize = true;
			this.lblHttp2Edit_Mode.Location = new System.Drawing.Point(12, 15);
			this.lblHttp2Edit_Mode.Name = "lblHttp2Edit_Mode";
			this.lblHttp2Edit_Mode.Text = "許可/禁止";
			// 
			// cmbHttp2Edit_Mode
			// 
			this.cmbHttp2Edit_Mode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cmbHttp2Edit_Mode.Items.AddRange(new object[] { "許可", "禁止", "－－－" });
			this.cmbHttp2Edit_Mode.Location = new System.Drawing.Point(130, 12);
			this.cmbHttp2Edit_Mode.Name = "cmbHttp2Edit_Mode";
			this.cmbHttp2Edit_Mode.Size = new System.Drawing.Size(100, 20);
			this.cmbHttp2Edit_Mode.TabIndex = 0;
			// 
			// lblHttp2Edit_IpOrDomain
			// 
			this.lblHttp2Edit_IpOrDomain.AutoSize = true;
			this.lblHttp2Edit_IpOrDomain.Location = new System.Drawing.Point(12, 45);
			this.lblHttp2Edit_IpOrDomain.Name = "lblHttp2Edit_IpOrDomain";
			this.lblHttp2Edit_IpOrDomain.Text = "IP/ドメイン名(一部)";
			// 
			// txtHttp2Edit_IpOrDomain
			// 
			this.txtHttp2Edit_IpOrDomain.Location = new System.Drawing.Point(130, 42);
			this.txtHttp2Edit_IpOrDomain.Name = "txtHttp2Edit_IpOrDomain";
			this.txtHttp2Edit_IpOrDomain.Size = new System.Drawing.Size(220, 19);
			this.txtHttp2Edit_IpOrDomain.TabIndex = 1;
			// 
			// cmdOK
			// 
			this.cmdOK.Location = new System.Drawing.Point(194, 78);
			this.cmdOK.Name = "cmdOK";
			this.cmdOK.Size = new System.Drawing.Size(75, 25);
			this.cmdOK.TabIndex = 2;
			this.cmdOK.Text = "OK";
			this.cmdOK.Click += new System.EventHandler(this.cmdOK_Click);
			// 
			// cmdCancel
			// 
			this.cmdCancel.Location = new System.Drawing.Point(275, 78);
			this.cmdCancel.Name = "cmdCancel";
			this.cmdCancel.Size = new System.Drawing.Size(75, 25);
			this.cmdCancel.TabIndex = 3;
			this.cmdCancel.Text = "キャンセル";
			this.cmdCancel.Click += new System.EventHandler(this.cmdCancel_Click);
			// 
			// frmHttp2Edit
			// 
			this.AcceptButton = this.cmdOK;
			this.CancelButton = this.cmdCancel;
			this.ClientSize = new System.Drawing.Size(364, 115);
			this.ControlBox = false;
			this.Controls.Add(this.lblHttp2Edit_Mode);
			this.Controls.Add(this.cmbHttp2Edit_Mode);
			this.Controls.Add(this.lblHttp2Edit_IpOrDomain);
			this.Controls.Add(this.txtHttp2Edit_IpOrDomain);
			this.Controls.Add(this.cmdOK);
			this.Controls.Add(this.cmdCancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "frmHttp2Edit";
			this.ShowInTaskbar = false;
			this.Text = "アクセス制御の編集";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion

		public void SetParentForm(frmSetup frmParent)
		{
			m_frmParent = frmParent;
		}

		// nMode: 1 許可 / 2 禁止 / 0 －－－
		public void SetCtrl(int nIndex, int nMode, string strIpOrDomain)
		{
			m_nIndex = nIndex;
			// Any mode other than 1 or 2 selects the "－－－" item, so an item is always selected
			// after SetCtrl.
			switch (nMode)
			{
				case 1:
					cmbHttp2Edit_Mode.SelectedIndex = 0;
					break;
				case 2:
					cmbHttp2Edit_Mode.SelectedIndex = 1;
					break;
				default:
					cmbHttp2Edit_Mode.SelectedIndex = 2;
					break;
			}
			txtHttp2Edit_IpOrDomain.Text = strIpOrDomain;
		}

		private void cmdOK_Click(object sender, EventArgs e)
		{
			// The reverse of SetCtrl's mapping: combo indexes 0, 1 and 2 become modes 1, 2 and 0.
			int[] narMode = { 1, 2, 0 };
			m_frmParent.SetlvwHttp2_Acl(m_nIndex, narMode[cmbHttp2Edit_Mode.SelectedIndex], txtHttp2Edit_IpOrDomain.Text.Trim());
			Hide();
		}

		private void cmdCancel_Click(object sender, EventArgs e)
		{
			Hide();
		}
	}
}
