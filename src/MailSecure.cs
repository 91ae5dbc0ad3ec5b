/*
 * Specialises IpSecure for mail by supplying the ini section and key names it reads, taken from
 * the MAIL_SECURE_SECTION and MAIL_SECURE_KEY settings. MailReactor uses it through GetIni and
 * IsPermitDomain to filter senders.
 */
namespace nsSvcMHttp
{
	public class MailSecure : IpSecure
	{
		public MailSecure()
		{
		}


		#region デストラクタ・クローズ

		private void ReleaseResources()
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



		/// <summary>
		/// Releases this class's own resources, then hands on to IpSecure's Dispose in finally, so
		/// the base runs even if ReleaseResources throws.
		/// </summary>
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

		#endregion
	}
}
