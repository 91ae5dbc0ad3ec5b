/*
 * Carries one received mail as public fields that callers fill and read directly: message number,
 * attribute list, sender, recipients, subject, raw and text body, and a date value. The class only
 * initialises the fields and follows the standard dispose pattern.
 */
using System;
using System.Collections;
using System.Security.Cryptography;

namespace nsSvcMHttp
{
	public class MailDataCage : System.IDisposable
	{
		// メールのポップ3番号
		public	int			m_MessageNo;

		public	SortedList	m_srtAttr;

		// メールアクションと必要情報
		public	string		m_strSender;
		public	string[]	m_strarReciver;
		public	string		m_strSubject;
		public	byte[]		m_byarData;
		public	string		m_strData;
		public	ValueType	m_dteDate;


		/// <summary>
		/// All reference fields start null, either here or by default, so each reader must
		/// null-check them before use.
		/// </summary>
		public MailDataCage()
		{
			m_srtAttr		=null;
			m_strSender			=null;
			m_strarReciver		=null;
			m_strSubject		=null;
			m_byarData			=null;
		}

		private void ReleaseResources()
		{
			if(m_srtAttr != null)
			{
				m_strarReciver = null;
			}
			if(m_srtAttr != null)
			{
				m_byarData = null;
			}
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
