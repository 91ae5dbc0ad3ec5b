namespace nsSvcMHttp
{
	using System;
	using System.IO;
	using System.Text;

	// ディレクトリ情報を表示するためのhtmを作成するクラス
	public class MakeFileListHtm : IDisposable
	{
		// ***********************************************************
		// コンストラクタ
		// ***********************************************************
		public MakeFileListHtm()
		{
		}

		// ***********************************************************
		// 後処理
		// ***********************************************************
		private void ReleaseResources()
		{
		}


		/// <summary>
		/// strPath must be non-empty because its last character is read. The page lists the path,
		/// file links, a form with CurDir, a ".." button except at a root, and subdirectory
		/// buttons. Names are encoded as SJIS under a Shift_JIS meta tag.
		/// </summary>
		public byte[] RetFileListHtm(string strPath)		// ディレクトリ一覧を作る関数
		{
			byte[] binArray = null;

			// ***********************************************************
			// 引数で指定されたパスのディレクトリ情報を取得して<br>
			// html形式のディレクトリ一覧（目次のようなもの）を作成する
			// 引    数：string strPath	ディレクトリ一覧を作る指定されたパス
			// 戻 り 値：byte[]			ディレクトリ一覧のhtmデータ
			// ***********************************************************
		
			byte[] binSrc;

			binSrc =  Encoding.ASCII.GetBytes
				("<html>\r\n\r\n<head>\r\n\r\n"
				+ "<META http-equiv=\"Content-Type\" content=\"text/html;charset=Shift_JIS\">\r\n\r\n"
				+ "<title>mhttp result</title>\r\n\r\n"
				+"</head>\r\n\r\n<body>\r\n\r\n");

			binArray = binSrc;

			// GetPathRoot returns a root unchanged, so "C:\" keeps its separator while "C:\a\"
			// becomes "C:\a".
			if (strPath[strPath.Length - 1] == Path.DirectorySeparatorChar)
			{
				if (Path.GetPathRoot(strPath) != strPath)
					strPath = strPath.Substring(0, strPath.Length - 1);
			}

			DirectoryInfo dirname = new DirectoryInfo(strPath);	// 指定したパスのディレクトリ情報取得

			// A missing directory yields the page frame with only "NG.<br>".
			if (!dirname.Exists)	// ディレクトリがない場合	
			{
				byte[] bin;
				bin = Encoding.ASCII.GetBytes("NG.<br>");

				int before = binArray.Length;
				Array.Resize(ref binArray, binArray.Length + bin.Length);
				Array.Copy(bin, 0, binArray, before, bin.Length);
				bin = null;
			}
			else	// ディレクトリが存在するとき
			{
				string strTmp;
				strPath = dirname.FullName;

				strTmp = strPath + "<BR><BR>\r\n";
				byte[] bin;

				bin = Encoding.GetEncoding("SJIS").GetBytes(strTmp);

				int before = binArray.Length;
				Array.Resize(ref binArray, before + bin.Length);
				Array.Copy(bin, 0, binArray, before, bin.Length);

				String[] fileList;
				fileList = Directory.GetFiles(strPath);

				foreach(string strDir in fileList)	// ファイル一覧を作成
				{
					// Files are linked by their path relative to the INIURL directory.
					string strText = strGetRelativePath(strDir);
					//以下は件名用にディレクトリの"/../"を":UpDir/"に変換している。
					strText = strText.Replace("/../", "/:UpDir/");
					// Replace skips runs that share a slash, so "/../../x" becomes "/:UpDir/../x"
					// after one pass; the second pass converts the rest.
					strText = strText.Replace("/../", "/:UpDir/");
							
					FileInfo newfile = new FileInfo(strDir);
					byte[] tmp = RetFileHtm(newfile.Name, strText);

					before = binArray.Length;
					Array.Resize(ref binArray, binArray.Length + tmp.Length);
					Array.Copy(tmp, 0, binArray, before, tmp.Length);
					tmp = null;
				}
				fileList = null;

				string strSrc;
				// The ShowDir buttons added after this post back with CurDir holding the full
				// current path.
				strSrc = "\r\n\r\n"
					+ "<form action=\"/mhttpHP/mttp?=GetFileList\" method=POST>\r\n"
					+ "<input type=\"hidden\" name=\"CurDir\" value=\"" + strPath + "\">\r\n";
		
				byte[] tmpbuf;
		
				tmpbuf = Encoding.GetEncoding("SJIS").GetBytes(strSrc);

				before = binArray.Length;
				Array.Resize(ref binArray, before + tmpbuf.Length);
				Array.Copy(tmpbuf, 0, binArray, before, tmpbuf.Length);

				tmpbuf = null;

				// No ".." button is written at a drive root.
				if (Directory.GetDirectoryRoot(strPath) != strPath)
				{
					string strDir;
					strDir = "..";

					byte[] tmp;
					tmp = RetDirHtm(strDir);

					before = binArray.Length;
					Array.Resize(ref binArray, binArray.Length + tmp.Length);
					Array.Copy(tmp, 0, binArray, before, tmp.Length);

					tmp = null;
				}

				string[] dirList;
				dirList = Directory.GetDirectories(strPath);

				foreach(string strDir in dirList)	// ディレクトリ一覧を作成
				{
					DirectoryInfo newdir = new DirectoryInfo(strDir);
					byte[] tmp = RetDirHtm(newdir.Name);

					before = binArray.Length;
					Array.Resize(ref binArray, binArray.Length + tmp.Length);
					Array.Copy(tmp, 0, binArray, before, tmp.Length);
					tmp = null;
				}
				dirList = null;
			}
			dirname = null;

			byte[] tmpTailer = Encoding.ASCII.GetBytes("\r\n\r\n</body>\r\n</html>\r\n");
			int before2 = binArray.Length;
			Array.Resize(ref binArray, binArray.Length + tmpTailer.Length);
			Array.Copy(tmpTailer, 0, binArray, before2, tmpTailer.Length);

			tmpTailer = null;

			return binArray;
		}
		// ルートを指定して指定したパスを相対パスに直す関数
		// 引    数：string strToPath	相対パスの直接名指定されたパスを入手する
		// 戻 り 値：相対パス
		private string strGetRelativePath(string strToPath)
		{
			// Matches the INIURL path case-insensitively against strToPath, but keeps strToPath's
			// casing in the result. With INIURL "C:\www\" and "C:\www\a\b.txt", this returns
			// "/a/b.txt".
			int i;
			string strPath = null;
			string strFromPath;
			string strToPathLower;

			int iTmp;
			int iWk;
			string strRvPath;


			// ********************************* //
			// ********** iniﾌｧｲﾙの取得 ********** //
			// ********************************* //
			IniInfo cIniInfo = new IniInfo();

			strFromPath = "";
			bool b = cIniInfo.ReadIni(nsDef.INIURL,ref strFromPath);
			if (cIniInfo != null)
				cIniInfo.Dispose();

			// ********************************* //
			// *********** 参照先の作成 ********** //
			// ********************************* //
			i = 0;
			strPath = strFromPath.ToLower();
			strToPathLower = strToPath.ToLower();
			while (strPath[i] == strToPathLower[i])
			{
				i++;
				if (i >= strFromPath.Length)
					break;
				if (i >= strToPath.Length)
					break;
			}
			i--;

			// ********************************* //
			// ********** 一致部分の確認 ********** //
			// ********************************* //
			if (i < 0)
				return  strToPath;

			// ********************************* //
			// *********** ﾌｧｲﾙ名指定に対応 ****** //
			// ********************************* //
			if (strToPath[i] != Path.DirectorySeparatorChar)
			{
				iTmp = strToPath.LastIndexOf(Path.DirectorySeparatorChar, i);
				if (iTmp != i)
					i = iTmp;
				else
					i++;
			}

			// ********************************* //
			// *********** 相対ﾊﾟｽ作成開始 ******** //
			// ********************************* //

			strPath = "";
			strRvPath = strFromPath.Substring(i+1);

			if (strRvPath.Length >0)
			{
				// ********************************* //
				// ********** 上位ﾌｫﾙﾀ数ｶｳﾝﾄ開始 ***** //
				// ********************************* //

				iTmp = 0;
				iWk = -1;
				while (true)
				{

					iWk = strRvPath.IndexOf(Path.DirectorySeparatorChar, iTmp);
					if (iWk < 0)
						break;
					strPath += "../";
					iTmp = iWk + 1;
				}
				strPath += "../";
			}

			if (strPath != "")
				i++;	// i は取得したルートディレクトリの長さ：'\\'やpthをなくす

			if (strToPath.Length > i)
				strPath += strToPath.Substring(i);	// 相対パスが存在すれば付加する

			strPath = strPath.Replace(Path.DirectorySeparatorChar, '/');
			if (strPath.Length >0)
			{
				if (strPath[0] != '/')
				strPath = "/" + strPath;		// 先頭に'/'を加える
			}

			return strPath;
		}	// strGetRelativePath

		private byte[] RetFileHtm(string strShowPath, string strLinkPath)	// ファイル名を返す
		{
			byte[] tmp = null;
			byte[] bin;
			byte[] show;
			bin = null;
			tmp = null;


			show = Encoding.GetEncoding("SJIS").GetBytes(strShowPath);
			bin = Encoding.GetEncoding("SJIS").GetBytes(strLinkPath);

			// The buffer holds 9 bytes of `<a href="`, the link, `">` (2), the name, then 11 bytes
			// of `</a> <br>\r\n`. A 5-byte link with a 3-byte name gives 30 bytes.
			tmp = new byte[bin.Length + 11 + show.Length + 11];

			tmp[0] = 0x3c;	// <
			tmp[1] = 0x61;	// a
			tmp[2] = 0x20;	// 
			tmp[3] = 0x68;	// h
			tmp[4] = 0x72;	// r
			tmp[5] = 0x65;	// e
			tmp[6] = 0x66;	// f
			tmp[7] = 0x3d;	// =
			tmp[8] = 0x22;	// "

			Array.Copy(bin, 0, tmp, 9, bin.Length);

			tmp[bin.Length + 9] = 0x22;	// "
			tmp[bin.Length + 10] = 0x3e;	// >

			Array.Copy(show, 0, tmp, bin.Length + 11, show.Length);

			tmp[bin.Length + 11 + show.Length] = 0x3c;	// <
			tmp[bin.Length + 11 + show.Length + 1] = 0x2f;	// /
			tmp[bin.Length + 11 + show.Length + 2] = 0x61;	// a
			tmp[bin.Length + 11 + show.Length + 3] = 0x3e;	// >
			tmp[bin.Length + 11 + show.Length + 4] = 0x20;	//  
			tmp[bin.Length + 11 + show.Length + 5] = 0x3c;	// <
			tmp[bin.Length + 11 + show.Length + 6] = 0x62;	// b
			tmp[bin.Length + 11 + show.Length + 7] = 0x72;	// r
			tmp[bin.Length + 11 + show.Length + 8] = 0x3e;	// >
			tmp[bin.Length + 11 + show.Length + 9] = 0x0d;	// \r
			tmp[bin.Length + 11 + show.Length + 10] = 0x0a;	// \n

			return tmp;
		}
		private byte[] RetDirHtm(string strShowPath)	// ディレクトリ名を返す
		{
			byte[] bin;
			byte[] tmp = null;

			bin = null;
			tmp = null;
			tmp = Encoding.ASCII.GetBytes("<input type=submit name=ShowDir value=\"");
			bin = Encoding.GetEncoding("SJIS").GetBytes(strShowPath);

			int before = tmp.Length;
			// The +8 is the length of the ASCII tail `"><br>\r\n` copied in below.
			Array.Resize(ref tmp, before + bin.Length + 8);
			Array.Copy(bin, 0, tmp, before, bin.Length);

			byte[] tmp2 = null;
			tmp2 = Encoding.ASCII.GetBytes("\"><br>\r\n");
			Array.Copy(tmp2, 0, tmp, before+bin.Length, tmp2.Length);

			bin = null;
			tmp2 = null;

			return tmp;
		}


		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Dispose() から呼ばれた場合
				ReleaseResources();
			}
		}

		#region IDisposable メンバ

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion
	}
}
