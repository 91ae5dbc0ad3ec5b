/*
 * Decides whether a connecting address may be served over HTTP, using the accept mode and accept
 * list that the two hook overrides read from configuration for the base GetIni. RetHttpPermit
 * first lets the first IP rule matching the raw address bytes decide. Otherwise it
 * reverse-resolves the address and accepts the name only if a forward lookup of that name returns
 * the same address. It then lets the first domain rule matching that name decide, and otherwise
 * falls back to the default mode. GetIni must have run before RetHttpPermit, since the rule list
 * is read without a null check.
 */
namespace nsSvcMHttp
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Httpアクセス情報の管理クラス
    /// </summary>
    /// <remarks>
    /// サイト毎の許可判定を行う
    /// </remarks>
    public class httpSecure : IpSecure
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public httpSecure()
            // base
        {
// The base constructor runs implicitly, leaving the rule list null and the default mode at permit
// until GetIni is called.
;
        }

        



        /// <summary>
        /// 解放処理を行う
        /// </summary>
        private void ReleaseHttpResources()
        {
        }


        /// <summary>
        /// ホスト名を正引きし、接続元アドレスが含まれるかどうかを返す
        /// </summary>
        private static bool IsForwardConfirmed(string strHostName, IPAddress ipAddress)
        {
            IPAddress ipSrc = ipAddress;
            if (string.IsNullOrEmpty(strHostName))
            {
                // A missing reverse name cannot be confirmed.
                return false;
            }
            if (ipSrc.IsIPv4MappedToIPv6)
            {
                ipSrc = ipSrc.MapToIPv4();
            }
            // Lookup failures throw out of this method. RetHttpPermit catches them and treats the
            // address as unresolved.
            foreach (IPAddress ipFwd in Dns.GetHostAddresses(strHostName))
            {
                IPAddress ipCmp = ipFwd.IsIPv4MappedToIPv6 ? ipFwd.MapToIPv4() : ipFwd;
                if (ipCmp.Equals(ipSrc))
                {
                    return true;
                }
            }
            return false;
        }


       
        /// <summary>
        /// HTTP送信可能かどうかを返す
        /// </summary>
        /// <param name="ipAddress">IPAddress:接続元アドレス</param>
        /// <returns>bool:アクセス可否、許可ならtrue</returns>
        public bool RetHttpPermit(IPAddress ipAddress)
        {
            int nIctr;
            bool bRslt = false;
            byte[] byarIpaddr = null;
            IPHostEntry iphe = null;
            IpSecureInf pInf = null;
            int      nHitPos = -1;
            int      nPermitMode = -1;
            bool isHit = false;

            byarIpaddr = ipAddress.GetAddressBytes();

            bRslt = false;
            nPermitMode = -1;
            // First pass: the first rule whose IsHitIp matches the address bytes decides the
            // result.
            for( nIctr = 0; nIctr < m_arIpSecInfs.Count; nIctr++ )
            {
                pInf = (IpSecureInf)(m_arIpSecInfs[nIctr]);    // ルール情報
                if (pInf.IsHitIp(byarIpaddr) == true)
                {
                    // チェック対象が見つかったので、分類しておく
                    // 信憑性判定を行いやすいように保存。（dns-ipでのディフォよりのアクセスの反映）
                    nHitPos = nIctr;
                    nPermitMode = pInf.m_nPermitMode;
                    break;
                }
            }
            byarIpaddr = null;
            
            if (nHitPos != -1)
            {
                // 見つかっているので
                switch (nPermitMode)
                {
                    // Here a matching mode-0 rule inverts the default mode, whereas IsPermitDomain
                    // in the base applies the default. GetIni itself stores only modes 1 and 2.
                    case 0:                 // 動作モードなしでマッチした場合
                        // 入り口のデフォルトとは逆の判定とする
                        if (m_nMode == IpSecure.m_nMODE_Permit)
                        {
                            bRslt = false;
                        }
                        else
                        {
                            bRslt = true;
                        }
                        break;
                    case 1:                 // 許可
                        bRslt = true;
                        break;
                    // Mode 2 and any unexpected value refuse the request.
                    default:                // この判定だとm_nMODE_Denyの判定だけなので…
                        bRslt = false;
                        break;
                }
                // 決定のため、bRsltを返す
            }
            else
            {
                // 見つからない場合の行為
                // IP連絡が無い、見つからない場合の処理
                isHit = false;
                try
                {
                    // Reverse lookup. Any exception from it or from the forward check is swallowed
                    // and leaves isHit false.
                    iphe = Dns.GetHostEntry(ipAddress);
                    // 逆引き名を正引きし、接続元アドレスに戻る場合のみ採用する
                    isHit = IsForwardConfirmed(iphe.HostName, ipAddress);
                }
                catch (Exception)
                {
                    // 名前解決失敗
                }

                if (isHit == true)      // Dnsで見つかった場合のみ
                {
                    // DNS発見時の作用
                    
                    nPermitMode = -1;
                    // Second pass: domain rules are matched against the confirmed reverse name.
                    // nHitPos is still -1 here because the IP pass found nothing.
                    for( nIctr = 0; nIctr < m_arIpSecInfs.Count; nIctr++ )
                    {
                        pInf = (IpSecureInf)(m_arIpSecInfs[nIctr]);    // ルール情報
                        if (pInf.IsHitDomain(iphe.HostName) == true)
                        {
                            // チェック対象が見つかったので、分類しておく
                            // 信憑性判定を行いやすいように保存。（dns-ipでのディフォよりのアクセスの反映）
                            nHitPos = nIctr;
                            nPermitMode = pInf.m_nPermitMode;
                            break;
                        }
                    }
                    if (nHitPos != -1)
                    {
                        // 見つかっているので
                        switch (nPermitMode)
                        {
                            case 0:                 // 動作モードなしでマッチした場合
                                // 入り口のデフォルトとは逆の判定とする
                                switch (m_nMode)
                                {
                                    case 1:         // 許可
                                        bRslt = false;
                                        break;
                                    case 2:         // 拒否
                                        bRslt = true;
                                        break;
                                }
                                break;
                            case 1:                 // 許可
                                bRslt = true;
                                break;
                            case 2:                 // 拒否
                                bRslt = false;
                                break;
                        }
                        // 決定のため、bRsltを返す
                        return bRslt;
                    }

                }
                // NameResolve失敗した場合は、mode情報で対処してみる
                switch (m_nMode)
                {
                    // This is reached when the name is unresolved, unconfirmed or matches no
                    // domain rule. Default 0 or 1 allows the request and anything else refuses it;
                    // for example, with default deny an unlisted address without a reverse name
                    // gets false.
                    case 0:                 // 指定なし
                    case 1:                 // 許可
                        bRslt = true;
                        break;
                    default:
                       // 決定打が無い場合は拒否する
                       bRslt = false;
                       break;
                }
            }

            return bRslt;
        }




            /// <summary>
            /// スーパークラスで定義する。設定ファイルのセクション名を取得する
            /// </summary>
            /// <returns>string:設定ファイルのセクション名、暗黙ないしDeny予定</returns>
            /// <remarks>設定ファイルからセクション名を読み込む</remarks>
            protected override string GetIni_SecName()
            {
                IniInfo pIniInfo = null;
                string strRslt = null;

                pIniInfo = new IniInfo();
                // The result starts as an empty string. An empty or unrecognised value makes
                // RetMode return -1, so GetIni falls back to deny.
                strRslt = "";
                pIniInfo.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_MODE, ref strRslt);
                pIniInfo.Dispose();

                return strRslt;
            }


        
            /// <summary>
            /// スーパークラスで定義する。設定ファイルのキー名を取得する。IP/Domain
            /// </summary>
            /// <returns>string:IP/Domain</returns>
            /// <remarks>設定ファイルからIP/Domainを読み込む</remarks>
            protected override string GetIni_KeyName()
            {
                IniInfo pIniInfo = null;
                string strRslt;

                pIniInfo = new IniInfo();
                strRslt = "";
                // An empty list gives GetIni no rules, so every request falls through to the
                // reverse lookup and then the default mode.
                pIniInfo.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_DOMAIN, ref strRslt);
                pIniInfo.Dispose();

                return strRslt;
            }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            try
            {
                if ( disposing )
                {
                    ReleaseHttpResources();
                }
            }
            finally
            {
                // The finally block makes the base release the rule list even if the subclass step
                // throws.
                base.Dispose(disposing);
            }
        }
    }
}
