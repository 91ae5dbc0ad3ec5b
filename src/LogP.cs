/*
 * Writes text lines to log files. By default these sit in the entry assembly's directory and are
 * named by the current date. All state is static, so every instance shares one lock, one current
 * file name and one table of numbered files. Each Log call opens the file for append, writes the
 * line as SJIS with CRLF, and closes it again. StartLogP must run first to create the lock.
 * OpenName fixes a name, OpenNameOF registers numbered files, and LogOF writes to one of those by
 * swapping the current name under the same lock.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Collections;
using System.Text;

namespace nsSvcMHttp
{
    /// <summary>
    /// Instance methods only act on the shared static state, so creating several LogP objects does
    /// not give separate logs.
    /// </summary>
    public class LogP:IDisposable
    {
        /// <summary>
        /// When true, each Log recomputes the dated name, so writing moves to a new file once the
        /// date changes.
        /// </summary>
        static public bool m_blAutoFileNameChange_Date;
        static private Object m_objLock;
        static private String m_strLogFileName;
        static private FileStream m_fsLog;
        /// <summary>
        /// Maps an int file number to the full path registered by OpenNameOF.
        /// </summary>
        static private SortedList m_srtFileList;

        public LogP()
        {
        }

        /// <summary>
        /// Must be called before Log or LogOF, since both enter m_objLock and Monitor.Enter throws
        /// on a null object.
        /// </summary>
        public void StartLogP()
        {
            m_strLogFileName = null;
            m_fsLog = null;
            m_blAutoFileNameChange_Date = true;
            m_objLock = new Object();
            m_srtFileList =null;

        }

        /// <summary>
        /// Closes any open stream, forgets all numbered files and nulls the lock, so no logging can
        /// happen afterwards until StartLogP runs again.
        /// </summary>
        public void ExitLogP()
        {
            m_strLogFileName = null;
            if (m_fsLog != null)
            {
                m_fsLog.Close();
                m_fsLog.Dispose();
                m_fsLog = null;
            }
            m_fsLog = null;
            m_blAutoFileNameChange_Date = true;
            if (m_srtFileList != null)
            {
                IList m_lstKey;
                
                m_lstKey = m_srtFileList.GetKeyList();
                for (int i = 0; i < m_lstKey.Count; i = i + 1)
                {
                    int nFileNum;
                    IDisposable disFileName;

                    nFileNum = (int)m_lstKey[i];
                    disFileName = m_srtFileList[nFileNum] as IDisposable;
                    if (disFileName != null)
                    {
                        disFileName.Dispose();
                    }
                }
                m_lstKey = null;
                m_srtFileList = null;
            }
            m_objLock = null;
        }

        /// <summary>
        /// Only sets the dated name and closes any leftover stream; the file itself is first opened
        /// by Log.
        /// </summary>
        public void Open()
        {
            m_strLogFileName = MakeFileName();
            if (m_fsLog != null)
            {
                m_fsLog.Close();
                m_fsLog.Dispose();
                m_fsLog = null;
            }
            else
            {
                m_fsLog = null;
            }
            m_blAutoFileNameChange_Date = true;
        }

        /// <summary>
        /// The given name is used as-is, without the assembly directory, so File.Open resolves a
        /// relative name against the process's current directory. Turning automatic naming off
        /// stops Log from replacing it.
        /// </summary>
        public void OpenName(String strLogFileName)
        {
            Open();
            if (m_strLogFileName != null)
            {
                m_strLogFileName = null;
            }
            m_strLogFileName = strLogFileName;
            m_blAutoFileNameChange_Date = false;    // 指定した名前のまま (日付の名前に変えない)
        }

        /// <summary>
        /// Prefixes the name with the entry assembly's directory: the location is cut just after
        /// its last separator. Registering a number that is already taken keeps the first path and
        /// writes a dated error line to the current main log instead.
        /// </summary>
        public void OpenNameOF(int nFileNum, String strLogFileName)
        {
            Assembly	self;
            String	strFileName;
            String	strMsg;

            strFileName = null;
            strMsg = null;
            self = Assembly.GetEntryAssembly();
            strFileName = self.Location;
            strFileName = strFileName.Substring(0, strFileName.LastIndexOf(Path.DirectorySeparatorChar) + 1);
            strFileName = strFileName + strLogFileName;

            if (m_srtFileList == null)
            {
                m_srtFileList = new SortedList();
            }
            if (m_srtFileList.ContainsKey(nFileNum) == true)
            {
                strMsg = "file " + ".\\etc\\LogPlus.cpp";
                strMsg = strMsg + ",Line " + 106 + "：  プログラムエラー：指定済みのログファイル番号を指定しています。";
                LogWithDate(strMsg);
            }
            else
            {
                m_srtFileList.Add(nFileNum, strFileName);
            }
        }

        /// <summary>
        /// Clears the current name. With automatic naming on, the next Log rebuilds the dated name.
        /// With it off, File.Open gets a null name, throws, the exception is caught, and nothing is
        /// written.
        /// </summary>
        public void Close()
        {
            if (m_strLogFileName != null)
            {
                m_strLogFileName = null;
            }
            if (m_fsLog != null)
            {
                m_fsLog.Close();
                m_fsLog.Dispose();
                m_fsLog = null;
            }
            m_fsLog = null;
        }

        /// <summary>
        /// An unregistered number is ignored.
        /// </summary>
        public void CloseOF(int nFileNum)
        {
            if (m_srtFileList != null && m_srtFileList.ContainsKey(nFileNum) == true)
            {
                m_srtFileList.Remove(nFileNum);
            }
        }

        /// <summary>
        /// Keeps no file handle between calls: the file is opened, written and closed under the
        /// lock each time. FileShare.Read lets other processes read the log while a line is being
        /// written.
        /// </summary>
        public void Log(String strData)
        {
            Byte[]	bytarLogDat;

            bytarLogDat = null;
            Monitor.Enter(m_objLock);
            try
            {
                String	strNewAutoFileName;
                if (m_blAutoFileNameChange_Date == true)
                {
                    strNewAutoFileName = MakeFileName();
                    if (strNewAutoFileName != m_strLogFileName)
                    {
                        m_strLogFileName = strNewAutoFileName;
                    }
                }
                // Any open failure, such as a missing directory, denied access or a null name, is
                // swallowed, and the line is dropped.
                try
                {
                    m_fsLog = File.Open(m_strLogFileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                }
                catch (Exception)
                {
                    if (m_fsLog != null)
                    {
                        m_fsLog.Close();
                        m_fsLog.Dispose();
                    }
                    m_fsLog = null;
                }

                if (m_fsLog != null)
                {
                    m_fsLog.Seek(0, SeekOrigin.End);
                    strData = strData + "\r\n";
                    bytarLogDat = System.Text.Encoding.GetEncoding("SJIS").GetBytes(strData);
                    m_fsLog.Write(bytarLogDat, 0, bytarLogDat.Length);
                    bytarLogDat = null;

                    m_fsLog.Close();
                    m_fsLog.Dispose();
                    m_fsLog = null;
                }
            }
            finally
            {
                // 書き込みで例外が出てもロックを返し、ファイルを閉じる
                FileStream fsOpen = m_fsLog;
                m_fsLog = null;
                Monitor.Exit(m_objLock);
                if (fsOpen != null)
                    fsOpen.Dispose();
            }
        }

        /// <summary>
        /// Holds the lock across the whole swap so no other thread writes through the swapped name.
        /// Monitor is reentrant, so the nested Log can enter the same lock again. Automatic naming
        /// is switched off during the call so Log keeps the swapped path, and both values are
        /// restored even if Log throws. An unregistered number writes nothing.
        /// </summary>
        public void LogOF(int nFileNum, String strData)
        {
            String	strBackUpFileName;

            strBackUpFileName = null;

            Monitor.Enter(m_objLock);
            try
            {
                if (m_srtFileList != null)
                {
                    if (m_srtFileList.ContainsKey(nFileNum) == true)
                    {
                        bool blAutoFileNameChangeBack;
                        blAutoFileNameChangeBack = m_blAutoFileNameChange_Date;
                        m_blAutoFileNameChange_Date = false;
                        strBackUpFileName = m_strLogFileName;
                        m_strLogFileName =(string) m_srtFileList[nFileNum];

                        try
                        {
                            Log(strData);
                        }
                        finally
                        {
                            m_blAutoFileNameChange_Date = blAutoFileNameChangeBack;
                            m_strLogFileName = strBackUpFileName;
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_objLock);
            }
        }

        /// <summary>
        /// Prefixes the line with GetTimeStr and a space, e.g. "09:05:03 started".
        /// </summary>
        public void LogWithDate(String strData)
        {
            String	strDateData;

            strDateData = null;
            strDateData = GetTimeStr();
            strDateData = strDateData + " " + strData;
            Log(strDateData);
        }

        public void LogOFWithDate(int nFileNum, String strData)
        {
            String	strDateData;

            strDateData = null;
            strDateData = GetTimeStr();
            strDateData = strDateData + " " +  strData;

            LogOF(nFileNum, strDateData);
        }

        public String GetCurrentLogFileName()
        {
            return m_strLogFileName;
        }

        /// <summary>
        /// Builds "&lt;assembly directory&gt;log" plus a two-digit year, month and day and ".txt".
        /// The year is taken modulo 100 and each part is zero-padded, so year remainder 7 becomes
        /// "07" and month 3 becomes "03".
        /// </summary>
        private String MakeFileName()
        {
            int		nDate;
            String	strDate;
            Assembly	self;
            String	strCurrentPath;
            String	strRet;

            strCurrentPath = null;
            strDate = null;
            strRet = null;
            self = Assembly.GetEntryAssembly();
            strCurrentPath = self.Location;
            int		nLastSlashPos;
            nLastSlashPos = strCurrentPath.LastIndexOf(Path.DirectorySeparatorChar);
            strCurrentPath = strCurrentPath.Substring(0, nLastSlashPos + 1);

            nDate = DateTime.Now.Year;
            nDate = nDate % 100;
            strDate = Convert.ToString(nDate);
            if (strDate.Length < 2)
            {
                strDate = "0" + strDate;
            }
            strRet = strDate;

            nDate = DateTime.Now.Month;
            strDate = Convert.ToString(nDate);
            if (strDate.Length < 2)
            {
                strDate = "0" + strDate;
            }
            strRet = strRet + strDate;

            nDate = DateTime.Now.Day;
            strDate = Convert.ToString(nDate);
            if (strDate.Length < 2)
            {
                strDate = "0" + strDate;
            }
            strRet = strRet + strDate;

            strCurrentPath = strCurrentPath + "log" + strRet + ".txt";
            return strCurrentPath;
        }

        /// <summary>
        /// Formats the current time as HH:mm:ss with each part zero-padded, so hour 9, minute 5,
        /// second 3 gives "09:05:03".
        /// </summary>
        private String GetTimeStr()
        {
            int		nDate;
            String	strDate;
            String	strRet;

            strDate = null;
            strRet = "";
            nDate = DateTime.Now.Hour;
            strDate = Convert.ToString(nDate);
            if (strDate.Length < 2)
            {
                strDate = "0" + strDate;
            }
            strRet = strDate;

            nDate = DateTime.Now.Minute;
            strDate = Convert.ToString(nDate);
            if (strDate.Length < 2)
            {
                strDate = "0" + strDate;
            }
            strRet = strRet + ":" + strDate;

            nDate = DateTime.Now.Second;
            strDate = Convert.ToString(nDate);
            if (strDate.Length < 2)
            {
                strDate = "0" + strDate;
            }
            strRet = strRet + ":" + strDate;

            return strRet;
        }

        /// <summary>
        /// ReleaseResources does nothing, so disposing an instance leaves the shared file state and
        /// lock intact; ExitLogP is what tears them down.
        /// </summary>
        virtual protected void Dispose(bool blDisposing)
        {
            if (blDisposing == true)
            {
                ReleaseResources();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void ReleaseResources()
        {
        }
    }
}
