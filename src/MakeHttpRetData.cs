/*
 * Builds the complete HTTP response bytes for a parsed request and writes an access-log line for
 * it. The constructor reads the document root and default file name through IniInfo.
 * ExeAndMakeRetData then chooses among a directory listing, saving uploaded files, running a CGI
 * program or serving a file, checking listing, CGI and file paths against that root. A non-200
 * result swaps the body for a short HTML error page before the status line and headers are
 * prepended.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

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
				// Both values are seeded before ReadIni receives them by ref; "Top.htm" is the
				// file served when a directory is requested.
				bool b = p.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_TOPDIR, ref m_strHttpDir);

				m_strHttp_DefaultFile = "Top.htm";
				b = p.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_DEFAULTNAME, ref m_strHttp_DefaultFile);

				m_pLogP = new LogP();

				// リソースの解放
				if (p != null) p.Dispose();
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

			if (m_pLogP != null) m_pLogP.Dispose();
			m_pLogP = null;

		}

		/// <summary>
		/// The client and request parts are padded to 30 characters so columns line up. Each
		/// attribute is then appended as its key directly followed by its value, since header and
		/// url-encoded keys already end in ':', ' ' or '='. The line goes to LogP with a date and
		/// to an MHttpTray message.
		/// </summary>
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
			if (pMsg != null) pMsg.Dispose();
			pMsg = null;
		}

		// リクエストを実行し、返す HTTP 応答全体を byarRetData に作る
		public void ExeAndMakeRetData(HttpRequestData pHttpReq, ref byte[] byarRetData)
		{
			// A missing file name is treated as "/", the document root.
			string strName = (pHttpReq.GET_FileName == null) ? "/" : pHttpReq.GET_FileName;
			byte[] byarBody = null;
			string strType = "text/html";
			int nCode = 200;

			// The marker selects the directory listing wherever it appears in the name, whatever
			// the request type.
			if (strName.IndexOf("mttp?=GetFileList") >= 0)
			{
				// ディレクトリ一覧 (CurDir と ShowDir はフォームの値)
				string strDir = GetFormValue(pHttpReq, "CurDir=");
				string strShowDir = GetFormValue(pHttpReq, "ShowDir=");
				if (strDir == null)
					strDir = m_strHttpDir;
				// ShowDir is joined to CurDir, or to the root when CurDir is absent, and
				// normalised so that ".." is resolved before the root check. A result outside the
				// root gives 403.
				if (strShowDir != null)
					strDir = Path.GetFullPath(Path.Combine(strDir, strShowDir));
				// HttpTopDir の外は一覧しない
				if (IsInHttpDir(Path.GetFullPath(strDir)) == false)
					nCode = 403;
				else
				{
					using (MakeFileListHtm pList = new MakeFileListHtm())
					{
						byarBody = pList.RetFileListHtm(strDir);
					}
				}
				strType = "text/html; charset=Shift_JIS";
			}
			else if (pHttpReq.RequestType == HttpRequestData.REQUESTType_POST && HasUploadFile(pHttpReq))
			{
				// アップロード：ファイル毎に保存し、その結果を返す
				MemoryStream msBody = new MemoryStream();
				byte[] byarWk = Encoding.ASCII.GetBytes("<html><body>\r\n");
				msBody.Write(byarWk, 0, byarWk.Length);
				using (UploadAFile pUpload = new UploadAFile())
				{
					// Parts without a file name are plain form fields and are skipped, the same
					// test HasUploadFile uses to choose this branch.
					foreach (HttpRequestData_Upload pData in pHttpReq.m_arUpLoadDatas)
					{
						if (string.IsNullOrEmpty(pData.m_strFileName))
							continue;
						byarWk = pUpload.Upload(pData.m_strFileName, pData.m_byarFileData);
						msBody.Write(byarWk, 0, byarWk.Length);
					}
				}
				byarWk = Encoding.ASCII.GetBytes("\r\n</body></html>\r\n");
				msBody.Write(byarWk, 0, byarWk.Length);
				byarBody = msBody.ToArray();
			}
			else if (pHttpReq.RequestType == HttpRequestData.REQUESTType_CGI)
			{
				// The script path is cut right after the first ".cgi"; whatever follows reaches
				// ExeCgi only through CGI_Arg.
				nCode = ExeCgi(strName.Substring(0, strName.IndexOf(".cgi") + 4), pHttpReq.CGI_Arg, ref byarBody);
			}
			else
			{
				// ファイル：クエリを除き、":UpDir" を ".." に戻す
				if (strName.IndexOf('?') >= 0)
					strName = strName.Substring(0, strName.IndexOf('?'));
				// ":UpDir" becomes ".." before resolving, so GetLocalPath's root check applies to
				// the result. A path outside the root comes back null, which both Exists calls
				// treat as missing, giving 404.
				string strPath = GetLocalPath(strName.Replace(":UpDir", ".."));
				if (Directory.Exists(strPath))
					strPath = Path.Combine(strPath, m_strHttp_DefaultFile);
				if (File.Exists(strPath))
				{
					byarBody = File.ReadAllBytes(strPath);
					strType = GetContentType(strPath, byarBody);
				}
				else
				{
					nCode = 404;
				}
			}
			// Any non-200 result discards the body so far for a page such as "<html><body>404 Not
			// Found</body></html>".
			if (nCode != 200)
			{
				byarBody = Encoding.ASCII.GetBytes("<html><body>" + nCode + " " + GetStatusText(nCode) + "</body></html>\r\n");
				strType = "text/html";
			}
			byte[] byarHead = Encoding.ASCII.GetBytes("HTTP/1.1 " + nCode + " " + GetStatusText(nCode) + "\r\n"
				+ "Content-Type: " + strType + "\r\n"
				+ "Content-Length: " + byarBody.Length + "\r\n\r\n");
			byarRetData = new byte[byarHead.Length + byarBody.Length];
			Array.Copy(byarHead, byarRetData, byarHead.Length);
			Array.Copy(byarBody, 0, byarRetData, byarHead.Length, byarBody.Length);
		}

		// CGI の実行 (ExeFilePermit と ExeFilePermitNamePart で許可されたときのみ)
		private int ExeCgi(string strCgiName, string strArg, ref byte[] byarBody)
		{
			// The permit flag must read "true" in any case, and the file name must contain the
			// configured fragment; an empty fragment matches every name because IndexOf("") is 0.
			// A refused or out-of-root path gives 403, and a missing file gives 404.
			string strPermit = "false";
			string strNamePart = "";
			using (IniInfo p = new IniInfo())
			{
				p.ReadIni(IniInfo.KeyTable.STR_EXEFILE_PERMIT, ref strPermit);
				p.ReadIni(IniInfo.KeyTable.STR_EXEFILE_PERMITFILENAMEPART, ref strNamePart);
			}
			string strPath = GetLocalPath(strCgiName);
			if (strPath == null || strPermit.ToLower() != "true" || Path.GetFileName(strPath).IndexOf(strNamePart) < 0)
				return 403;
			if (File.Exists(strPath) == false)
				return 404;
			// The text after ".cgi", minus any leading '?', becomes the command line: CGI_Arg
			// "?x=1" is passed as "x=1".
			ProcessStartInfo psi = new ProcessStartInfo(strPath, (strArg == null) ? "" : strArg.TrimStart('?'));
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.WorkingDirectory = Path.GetDirectoryName(strPath);
			using (Process proc = Process.Start(psi))
			using (MemoryStream msOut = new MemoryStream())
			{
				// All standard output is read before WaitForExit, so a child filling the pipe is
				// not left waiting. The exit code is not examined and 200 is returned.
				proc.StandardOutput.BaseStream.CopyTo(msOut);
				proc.WaitForExit();
				byarBody = msOut.ToArray();
			}
			return 200;
		}

		// URL のパスを HttpTopDir の下のパスにする。HttpTopDir の外になれば null
		private string GetLocalPath(string strUrlPath)
		{
			// Separators are converted and leading ones stripped so Path.Combine does not treat
			// the URL as rooted, and GetFullPath resolves "..". Example: root C:\www and
			// "/a/../../x" give C:\x, which is outside, so null.
			string strRel = strUrlPath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
			string strPath = Path.GetFullPath(Path.Combine(m_strHttpDir, strRel));
			return IsInHttpDir(strPath) ? strPath : null;
		}

		// 絶対パスが HttpTopDir そのものかその下にあるか
		private bool IsInHttpDir(string strFullPath)
		{
			string strTop = Path.GetFullPath(m_strHttpDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return (strFullPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(strTop, StringComparison.Ordinal);
		}

		// フォームの値 ('+' は空白、%XX は Shift_JIS)。無ければ null
		private static string GetFormValue(HttpRequestData pHttpReq, string strKey)
		{
			// The parser stores url-encoded body keys with their '=', which is why callers pass
			// "CurDir=".
			if (pHttpReq.m_srtAttr == null || pHttpReq.m_srtAttr.ContainsKey(strKey) == false)
				return null;
			string strValue = ((string)pHttpReq.m_srtAttr[strKey]).Replace('+', ' ');
			using (PerEnc pEnc = new PerEnc())
			{
				return pEnc.GetPerEnc(Encoding.ASCII.GetBytes(strValue));
			}
		}

		private static bool HasUploadFile(HttpRequestData pHttpReq)
		{
			if (pHttpReq.m_arUpLoadDatas == null)
				return false;
			foreach (HttpRequestData_Upload pData in pHttpReq.m_arUpLoadDatas)
			{
				if (string.IsNullOrEmpty(pData.m_strFileName) == false)
					return true;
			}
			return false;
		}

		// 拡張子からの Content-Type。html とテキストには漢字コードの charset を付ける
		private static string GetContentType(string strPath, byte[] byarData)
		{
			// Only .htm, .html and .txt get a charset, chosen by inspecting the bytes; unknown
			// extensions become application/octet-stream.
			switch (Path.GetExtension(strPath).ToLower())
			{
				case ".htm":
				case ".html":
					return "text/html" + GetCharset(byarData);
				case ".txt":
					return "text/plain" + GetCharset(byarData);
				case ".css":
					return "text/css";
				case ".js":
					return "application/javascript";
				case ".gif":
					return "image/gif";
				case ".jpg":
				case ".jpeg":
					return "image/jpeg";
				case ".png":
					return "image/png";
			}
			return "application/octet-stream";
		}

		private static string GetCharset(byte[] byarData)
		{
			using (RecogKanji pKanji = new RecogKanji())
			{
				int nKanji = pKanji.ChkAllChars(byarData);
				if (nKanji == RecogKanji.m_intJIS)
					return "; charset=ISO-2022-JP";
				if (nKanji == RecogKanji.m_intSJIS)
					return "; charset=Shift_JIS";
				if (nKanji == RecogKanji.m_intEUC)
					return "; charset=EUC-JP";
				if (nKanji == RecogKanji.m_intUTF8)
					return "; charset=UTF-8";
			}
			return "";
		}

		/// <summary>
		/// Every code other than 200 and 403 is reported as Not Found.
		/// </summary>
		private static string GetStatusText(int nCode)
		{
			switch (nCode)
			{
				case 200:
					return "OK";
				case 403:
					return "Forbidden";
			}
			return "Not Found";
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
