/*
 * Maps each setting index from KeyTable to an INI section and key name, and offers typed read and
 * write calls over that table. The constructor allocates one clsKeyAndSecs per index up to
 * KeyTable.STR_INI_MAX. It fills in the section and key for every index, grouped under AppInfo,
 * MailCommand and Debug. ReadIni and WriteIni pass the caller's index and a string to IOIni, with
 * false for reads and true for writes, and convert the string they get back. Dispose clears every
 * entry and drops the table.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace nsSvcMHttp
{
    public partial class IniInfo : IDisposable
    {
        /// <summary>
        /// Setting table indexed by the KeyTable values: slot n holds the section and key name for
        /// setting n. Its length comes from STR_INI_MAX, so every KeyTable index used in the
        /// constructor must stay below that value or the assignment throws
        /// IndexOutOfRangeException.
        /// </summary>
        private clsKeyAndSecs[] m_clsarKeySecInfo;
        private string m_strIniFileName;


        // メソッド(publick)
        public IniInfo()
        {
            int i, j0;


            // Sizing from STR_INI_MAX (29) gives slots 0 to 28, exactly the indices assigned
            // below. Filling every slot first means an index with no assignment still has an
            // entry, with a null section and key, rather than a null element.
            j0 = KeyTable.STR_INI_MAX;

            m_clsarKeySecInfo = new clsKeyAndSecs[j0];
            for(int j1 = 0; j1 < m_clsarKeySecInfo.Length; j1 = j1 + 1)
            {
                m_clsarKeySecInfo[j1] = new clsKeyAndSecs();
            }

            //[AppInfo]
            i = KeyTable.STR_HTTPFILE_TOPDIR;
            // Each setting takes two steps: i is set to its KeyTable index, then the section and
            // key name are stored in that slot. Indices 0 to 5, through HttpUploadDir, all sit in
            // the AppInfo section.
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "HttpTopDir";
            i = KeyTable.STR_HTTPFILE_DEFAULTNAME;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "HttpDefaultFileName";
            i = KeyTable.STR_HTTPFILE_PORT;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "HttpPort";
            i = KeyTable.STR_HTTPFILE_ACCEPT_MODE;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "HttpAcceptPermitMode";
            i = KeyTable.STR_HTTPFILE_ACCEPT_DOMAIN;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "HttpAcceptDomains";
            i = KeyTable.STR_HTTPFILE_UPLOADDIR;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "HttpUploadDir";

            // Index 6 is the single SyslogFirstPppIpAddress entry, also in AppInfo.
            i = KeyTable.STR_SYSLOGD_FIRSTPPPIP;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "SyslogFirstPppIpAddress";

            // The two modem prefixes repeat the same four-key pattern at indices 7 to 10 and 11 to
            // 14: IpAskEnable, IpAddress, UserName and Password.
            i = KeyTable.STR_NV3MODEM_USEPOLLING;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "NV3Modem_IpAskEnable";
            i = KeyTable.STR_NV3MODEM_IPADDRESS;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "NV3Modem_IpAddress";
            i = KeyTable.STR_NV3MODEM_USERNAME;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "NV3Modem_UserName";
            i = KeyTable.STR_NV3MODEM_PASSWORD;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "NV3Modem_Password";

            i = KeyTable.STR_PRS300MODEM_USEPOLLING;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "PRS300Modem_IpAskEnable";
            i = KeyTable.STR_PRS300MODEM_IPADDRESS;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "PRS300Modem_IpAddress";
            i = KeyTable.STR_PRS300MODEM_USERNAME;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "PRS300Modem_UserName";
            i = KeyTable.STR_PRS300MODEM_PASSWORD;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "PRS300Modem_Password";

            i = KeyTable.STR_EXEFILE_PERMIT;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "ExeFilePermit";
            i = KeyTable.STR_EXEFILE_PERMITFILENAMEPART;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "ExeFilePermitNamePart";

            // Indices 15 to 24 are still in AppInfo; only the key name prefixes change.
            i = KeyTable.STR_MAILMANAGE_PO3POLLINGTIME_SEC;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "Pop3PollingIntervalSEC";

            i = KeyTable.STR_MAILMANAGE_POLLMAILSVR_SVRNAME;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "MailWatch_WatchPop3ServerName";
            i = KeyTable.STR_MAILMANAGE_POLLMAILSVR_SVRPORT;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "MailWatch_WatchPop3ServerPort";
            i = KeyTable.STR_MAILMANAGE_POLLMAILSVR_USER;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "MailWatch_WatchPop3UserName";
            i = KeyTable.STR_MAILMANAGE_POLLMAILSVR_PASSWORD;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "MailWatch_WatchPop3Password";

            i = KeyTable.STR_MAILMANAGE_RETURN_MAILSVR_SVRNAME;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "MailReturn_SMTPServerName";
            i = KeyTable.STR_MAILMANAGE_RETURN_MAILSVR_SVRPORT;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "MailReturn_SMTPServerPort";
            i = KeyTable.STR_MAILMANAGE_RETURN_MAILSVR_MAILADDRESS;
            m_clsarKeySecInfo[i].strSection = "AppInfo";
            m_clsarKeySecInfo[i].strKey = "MailReturn_SMTPMailAddress";

            //[MailCommand]
            i = KeyTable.STR_MAILCMD_MAILREACT_GETURL_SUBJECT;
            // Indices 25 to 27 are the only entries in the MailCommand section.
            m_clsarKeySecInfo[i].strSection = "MailCommand";
            m_clsarKeySecInfo[i].strKey = "CMD_GetHttpUrl_Subject";
            i = KeyTable.STR_MAILCMD_MAILREACT_PERMIT_MODE;
            m_clsarKeySecInfo[i].strSection = "MailCommand";
            m_clsarKeySecInfo[i].strKey = "PermitMode";
            i = KeyTable.STR_MAILCMD_MAILREACT_PERMIT_DOMAIN;
            m_clsarKeySecInfo[i].strSection = "MailCommand";
            m_clsarKeySecInfo[i].strKey = "AccessDomains";

            //[Debug]
            i = KeyTable.STR_DEBUG_DEBUGOUPUT;
            // Index 28, the last slot, is the sole Debug entry. A new setting goes after it, with
            // STR_INI_MAX raised to match.
            m_clsarKeySecInfo[i].strSection = "Debug";
            m_clsarKeySecInfo[i].strKey = "DebugLogOutput";

            m_strIniFileName = null;
            return ;
        }
        /// <summary>
        /// Index constants for the setting table. They are public static int fields, not const, so
        /// they can be reassigned, but a change made after an IniInfo is built does not reach that
        /// instance's already-filled table. Each must be unique and below STR_INI_MAX.
        /// </summary>
        public class KeyTable
        {
           public static int STR_HTTPFILE_TOPDIR = 0;
           public static int STR_HTTPFILE_DEFAULTNAME = 1;
           public static int STR_HTTPFILE_PORT = 2;
           public static int STR_HTTPFILE_ACCEPT_MODE = 3;
           public static int STR_HTTPFILE_ACCEPT_DOMAIN = 4;
           public static int STR_HTTPFILE_UPLOADDIR = 5;

           public static int STR_SYSLOGD_FIRSTPPPIP = 6;

           public static int STR_NV3MODEM_USEPOLLING = 7;
           public static int STR_NV3MODEM_IPADDRESS = 8;
           public static int STR_NV3MODEM_USERNAME = 9;
           public static int STR_NV3MODEM_PASSWORD = 10;
           public static int STR_PRS300MODEM_USEPOLLING = 11;
           public static int STR_PRS300MODEM_IPADDRESS = 12;
           public static int STR_PRS300MODEM_USERNAME = 13;
           public static int STR_PRS300MODEM_PASSWORD = 14;
           public static int STR_EXEFILE_PERMIT = 15;
           public static int STR_EXEFILE_PERMITFILENAMEPART = 16;

           public static int STR_MAILMANAGE_PO3POLLINGTIME_SEC = 17;
           public static int STR_MAILMANAGE_POLLMAILSVR_SVRNAME = 18;
           public static int STR_MAILMANAGE_POLLMAILSVR_SVRPORT = 19;
           public static int STR_MAILMANAGE_POLLMAILSVR_USER = 20;
           public static int STR_MAILMANAGE_POLLMAILSVR_PASSWORD = 21;
           public static int STR_MAILMANAGE_RETURN_MAILSVR_SVRNAME = 22;
           public static int STR_MAILMANAGE_RETURN_MAILSVR_SVRPORT = 23;
           public static int STR_MAILMANAGE_RETURN_MAILSVR_MAILADDRESS = 24;

           public static int STR_MAILCMD_MAILREACT_GETURL_SUBJECT = 25;
           public static int STR_MAILCMD_MAILREACT_PERMIT_MODE = 26;
           public static int STR_MAILCMD_MAILREACT_PERMIT_DOMAIN = 27;

           public static int STR_DEBUG_DEBUGOUPUT = 28;

           /// <summary>
           /// Table size, one past STR_DEBUG_DEBUGOUPUT (28); raise it with every new index.
           /// </summary>
           public static int STR_INI_MAX = 29;
        }



        /// <summary>
        /// The U1 attribute only affects how the bool return crosses an interop boundary, as one
        /// byte; managed callers see an ordinary bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReadIni(int intDataType, ref ValueType int32Data)
        {
            string lpDefault;
            bool blnr;


            // "noread" is the starting value handed to IOIni. It is not numeric, so if the string
            // comes back unchanged the conversion below throws and the call returns false with -1.
            lpDefault = "noread";
            blnr = IOIni(intDataType, ref lpDefault, false);

            // Any conversion failure, such as "abc" or a value past Int32 range like "3000000000",
            // overrides IOIni's result with false and stores -1. The value alone therefore cannot
            // tell a stored -1 from a failed read.
            try
            {
                // The int is boxed into the ValueType reference, so the caller must unbox it as
                // int.
                int32Data = System.Convert.ToInt32(lpDefault);
            }
            catch (Exception)
            {
                blnr = false;

                int32Data = -1;
            }
            return(blnr);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool ReadIni(int intDataType, ref string StrData)
        {
            string lpDefault;


            lpDefault = "noread";

            bool blnr = IOIni(intDataType, ref lpDefault, false);

            // Unlike the numeric overload, the text is passed back as is even when IOIni reports
            // failure, so callers must check the return value rather than the text.
            StrData = lpDefault;

            return(blnr);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool WriteIni(int intDataType, ref object obj)
        {
            string lpDefault;

            // ToString turns any value into its text form before the write; for example, the int
            // 8080 becomes "8080". A null obj throws NullReferenceException here, before IOIni is
            // reached.
            lpDefault = obj.ToString();

            bool blnr = IOIni(intDataType, ref lpDefault, true);

            return(blnr);
        }


        /// <summary>
        /// Only the bDisposing true path releases anything; it disposes and drops the setting
        /// table.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
        {
            if(bDisposing)
            {
                ReleaseKeyTable(); //デストラクタコール
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes each non-null entry, then drops the array itself.
        /// </summary>
        private void ReleaseKeyTable()
        {
            for(int kk = 0; kk < m_clsarKeySecInfo.Length; kk = kk + 1)
            {
                if(m_clsarKeySecInfo[kk] != null)
                {
                    m_clsarKeySecInfo[kk].Dispose();
                }
            }
            m_clsarKeySecInfo = null;
        }

        /// <summary>
        /// Section and key name pair for one setting. Its Dispose only sets both strings to null.
        /// </summary>
        private class clsKeyAndSecs : IDisposable
        {
            public string strSection;
            public string strKey;
            public clsKeyAndSecs()
            {
                strSection = null;
                strKey = null;
            }

            private void ReleaseStrings()
            {
                strSection = null;

                strKey = null;
            }

            protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool bDisposing)
            {
                if(bDisposing)
                {
                    ReleaseStrings();
                }
            }

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
}
