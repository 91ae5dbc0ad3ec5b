/*
 * Stores an uploaded byte array as a file in the directory named by the INISND2 ini key and
 * returns a short HTML fragment in ASCII reporting the outcome. Only the file-name part of the
 * given name is kept. Any failure along the way returns the same fixed error fragment.
 */
namespace nsSvcMHttp
{
	using System;
	using System.IO;
	using System.Text;

	// ファイルのアップロードを行うためのクラス
	public class UploadAFile : IDisposable
	{
		// ***********************************************************
		// コンストラクタ
		// ***********************************************************
		public UploadAFile()
		{
		}

		// ***********************************************************
		// 後処理
		// ***********************************************************
		private void ReleaseResources()
		{
		}


		// 受けとったファイルを保存して、ファイルのアップロードが成功したかどうか<br>
		// を指定した文字コードでクライアント側に伝えるhtmを作成、<br>
		// 返す用バッファに入れて返す関数
		// 引    数：byte[] byarData	ファイルバッファーを持つバッファー先頭ポインタ
		//			string	strFileName	ファイル名（パス名）
		// 戻 り 値：戻り用バッファー		結果を格納したクライアントに送るデータ<br>
		//									[完了か、完了していなければエラーコード]
		public byte[] Upload(string strFileName, byte[] byarData)
		{

			string strPath = null;
			BinaryWriter binWriter;
			FileInfo file;
			int	nCount;
			byte[] binOut = null;

			// ********************************* //
			// ********** iniﾌｧｲﾙの取得 ********** //
			// ********************************* //
			IniInfo cIniInfo = new IniInfo();
			// The ini reader is disposed before the result is checked, so it is released on both
			// paths.
			bool bIni = cIniInfo.ReadIni(nsDef.INISND2,ref strPath);
			if (cIniInfo != null)
				cIniInfo.Dispose();
			if (bIni == false)	// 保存先が読めなければ保存しない
				return RetUploadErrorHtm();

			strPath = strPath + Path.DirectorySeparatorChar;

			// ********************************* //
			// ******* ﾌｧｲﾙ名の取得と作成 ******* //
			// ********************************* //
			bool bErase = false;

			file = null;
			try
			{
				file = new FileInfo(strFileName);
			}
			catch	// ファイル名に異常があった場合、ﾌｧｲﾙ名を取得できない
			{
				return RetUploadErrorHtm();
			}
			// Only the last path segment is kept, so "dir/sub/a.txt" is saved as "a.txt" in the
			// configured directory.
			strPath = strPath + file.Name;

			try
			{
				file = new FileInfo(strPath);
			}
			catch	// ファイル名に異常があった
			{
				return RetUploadErrorHtm();
			}

			// An existing file is deleted first, and bErase records this so the reply can mention
			// the overwrite.
			if (file.Exists)
			{
				bErase = true;
				try
				{
					file.Delete();
				}
				catch // ファイルが削除できなくてファイル作成できない（異常終了）
				{
					return RetUploadErrorHtm();
				}
			}

			// ********************************* //
			// ******* ﾌｧｲﾙ作成ﾊﾞｲﾅﾘ対応 ******* //
			// ********************************* //

			binWriter = null;
			try
			{
				// A null byarData throws inside this try and ends in the error fragment.
				binWriter = new BinaryWriter(File.Open(strPath, FileMode.Create));
				byte[] binWriteFile = new byte[byarData.Length];
				// 当初、バイトの配列をコピーなしで、直接ﾌｧｲﾙに書き込もうとしたが、
				// らちがあかなくなったので、１個ずつバイト列をコピーして書き込んだ。

				for(nCount=0; nCount<byarData.Length; nCount++)
				{
					binWriteFile[nCount] = byarData[nCount];
				}

				binWriter.Write(binWriteFile);
				binWriteFile = null;

				binWriter.Close();
				if (binWriter != null)
					binWriter.Dispose();
			}
			catch	// 作成中バイナリ作成中に異常終了
			{
				if (binWriter != null)
					binWriter.Dispose();
				return RetUploadErrorHtm();
			}


			// ********************************* //
			// ********** 戻り用ﾊﾞｯﾌｧの作成 ****** //
			// ********************************* //
			string strSrc;
			strSrc = string.Format("file upload successed.<BR> : {0}<BR>", strPath);
			if (bErase)
			{
				strSrc = strSrc + "<BR>(same file exsits,Overwrited)";
			}
			// ASCII encoding turns any non-ASCII character in the path into '?'.
			binOut = Encoding.ASCII.GetBytes(strSrc);
			return binOut;
		}

		// アップロード失敗をクライアント側に伝えるhtmを返す
		private byte[] RetUploadErrorHtm()
		{
			return Encoding.ASCII.GetBytes("<BR>server upload error.<BR>");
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
