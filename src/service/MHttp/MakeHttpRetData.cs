using System;

namespace nsSvcMHttp
{
	public class MakeHttpRetData : IDisposable
	{
		private string m_strHttpDir;
		private string m_strHttp_DefaultFile;
		LogP m_pLogP;

		public MakeHttpRetData()
		{
			IniInfo  p = null;
			{
				m_strHttpDir = null;
				m_strHttp_DefaultFile = null;

				p = new IniInfo();

				m_strHttpDir = "";
				bool b = p.ReadIni(0, ref m_strHttpDir);

				m_strHttp_DefaultFile = "Top.htm";
				b = p.ReadIni(1, ref m_strHttp_DefaultFile);

				m_pLogP = new LogP();

				// リソースの解放
				if (p != null) ((IDisposable)p).Dispose();
			}
		}

		void  ReleaseResources()
		{
			if (m_strHttpDir != null)
			{
				m_strHttpDir = null;
			}

			if (m_strHttp_DefaultFile != null)
			{
				m_strHttp_DefaultFile = null;
			}

			if (m_pLogP != null) ((IDisposable)m_pLogP).Dispose();
			m_pLogP = null;

		}

		public void OutputLog(HttpRequestData HttpRcvInf)
		{
			string strWk;
			string strValue;
			int i;
			MHttpTray pMsg = null;

			strValue = null;
			pMsg = null;

			strWk = "Client-IP:" + HttpRcvInf.ClientIp;
			while (strWk.Length < 30)
			{
				strWk = strWk + " ";
			}

			// リクエストタイプ
			switch (HttpRcvInf.RequestType)
			{
				case 1: // GET
					strValue = "GET---" + HttpRcvInf.GET_FileName;
					break;
				case 2: // POST
					strValue = "POST ";
					break;
				case 3: // CGI
					strValue = "CGI  " + HttpRcvInf.CGI_Arg;
					break;
			}
			while (strValue.Length < 30)
			{
				strValue = strValue + " ";
			}
			strWk = strWk + "REQUEST-TYPE : " + strValue + "  ";

			// 端末タイプ
			switch (HttpRcvInf.UserAppType)
			{
				case 1:  // パーソナル
					strValue = "PC     ";
					break;
				case 2:  // ＤＯＣＯＭＯ
					strValue = "DOCOMO ";
					break;
				case 3: // その他
					strValue = "ELSE   ";
					break;
			}
			strWk = strWk + "CLIENT-TYPE : " + strValue;

			// ATTR情報
			strWk = strWk + "           ATTRS   :   ";

			for (i = 0; i < HttpRcvInf.m_srtAttr.Count; i++)
			{
				strValue = (string)HttpRcvInf.m_srtAttr.GetKey(i);
				strWk = strWk + " " + strValue + (string)HttpRcvInf.m_srtAttr[strValue];
			}

			strWk = "httpd : " + strWk;
			m_pLogP.LogWithDate(strWk);

			pMsg = new MHttpTray();
			pMsg.AddMessage(strWk);
			if (pMsg != null) ((IDisposable)pMsg).Dispose();
			pMsg = null;
		}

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
			System.GC.SuppressFinalize(this);
		}
	}
}
