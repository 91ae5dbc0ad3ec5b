/*
 * Gives IniInfo.KeyTable indices names for the places they are used, so callers pass e.g.
 * SectionKeyName.DEBUG_OUT to ReadIni and WriteIni.
 */
namespace nsSvcMHttp
{
    // IniInfo.KeyTable のインデックスに用途名を付けたもの
    public class SectionKeyName
    {
        public static int DEBUG_OUT = IniInfo.KeyTable.STR_DEBUG_DEBUGOUPUT;
        /// <summary>
        /// Both are keys despite the names: the tests write the mail permit mode through
        /// MAIL_SECURE_SECTION and the domain list through MAIL_SECURE_KEY before
        /// MailSecure.GetIni.
        /// </summary>
        public static int MAIL_SECURE_SECTION = IniInfo.KeyTable.STR_MAILCMD_MAILREACT_PERMIT_MODE;
        public static int MAIL_SECURE_KEY = IniInfo.KeyTable.STR_MAILCMD_MAILREACT_PERMIT_DOMAIN;
        public static int MAIL_POLLING_TIME = IniInfo.KeyTable.STR_MAILMANAGE_PO3POLLINGTIME_SEC;
        public static int MAIL_ORDER_CODE = IniInfo.KeyTable.STR_MAILCMD_MAILREACT_GETURL_SUBJECT;
        public static int NV3MODEM_USE = IniInfo.KeyTable.STR_NV3MODEM_USEPOLLING;
        /// <summary>
        /// NV3MODEM_COMMAND is the modem IP address index and PRS300_ERROR_IP the syslog first-PPP
        /// IP index.
        /// </summary>
        public static int NV3MODEM_COMMAND = IniInfo.KeyTable.STR_NV3MODEM_IPADDRESS;
        public static int GET_IP_USER = IniInfo.KeyTable.STR_NV3MODEM_USERNAME;
        public static int GET_IP_PASS = IniInfo.KeyTable.STR_NV3MODEM_PASSWORD;
        public static int PRS300_USE = IniInfo.KeyTable.STR_PRS300MODEM_USEPOLLING;
        public static int PRS300_ERROR_IP = IniInfo.KeyTable.STR_SYSLOGD_FIRSTPPPIP;
    }

    // 送受信用の IniInfo.KeyTable インデックス
    public class nsDef
    {
        /// <summary>
        /// Static fields, not constants, set from KeyTable when the class is first used.
        /// </summary>
        public static int INIURL = IniInfo.KeyTable.STR_HTTPFILE_TOPDIR;
        public static int INISND2 = IniInfo.KeyTable.STR_HTTPFILE_UPLOADDIR;
        public static int INISNDHOST = IniInfo.KeyTable.STR_MAILMANAGE_RETURN_MAILSVR_SVRNAME;
        public static int INISNDPORT = IniInfo.KeyTable.STR_MAILMANAGE_RETURN_MAILSVR_SVRPORT;
        public static int INISNDADDR = IniInfo.KeyTable.STR_MAILMANAGE_RETURN_MAILSVR_MAILADDRESS;
    }
}
