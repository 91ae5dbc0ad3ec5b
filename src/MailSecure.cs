namespace nsSvcMHttp
{
	public class MailSecure : IpSecure
	{
		public MailSecure()
		{
		}


		#region デストラクタ・クローズ

		private void iv()
		{

		}
		#endregion


		#region IpSecure メンバーをオーバーライドします。


		protected override string GetIni_SecName()
		{
			IniInfo		pIniInfo = null;
			string		strPrsValue;
			try
			{
				strPrsValue = "";
				pIniInfo = new IniInfo();
				pIniInfo.ReadIni(SectionKeyName.MAIL_SECURE_SECTION , ref strPrsValue);
				return strPrsValue;
			}
			finally
			{
				if(pIniInfo != null)
				{
					pIniInfo.Dispose();
				}
			}
		}

		protected override string GetIni_KeyName()
		{
			IniInfo		pIniInfo = null;
			string		strPrsValue;
			try
			{
				strPrsValue = "";
				pIniInfo = new IniInfo();
				pIniInfo.ReadIni(SectionKeyName.MAIL_SECURE_KEY , ref strPrsValue);
				return strPrsValue;
			}
			finally
			{
				if(pIniInfo != null)
				{
					pIniInfo.Dispose();
				}
			}
		}



		protected override void Dispose(bool e)
		{
			if(e)
			{
				try
				{
					iv();
				}
				finally
				{

					base.Dispose(e);
				}
				return;
			}
			base.Dispose(e);
		}

		#endregion
	}
}
