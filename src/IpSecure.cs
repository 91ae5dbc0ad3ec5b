/*
 * Parses an access rule list from two configuration strings and answers permit-or-deny questions
 * against it. GetIni takes the default mode from the text returned by GetIni_SecName and a
 * colon-separated rule list from GetIni_KeyName, and stores one IpSecureInf per entry. Both are
 * virtual hooks, and a subclass must override them to return non-null strings. IsPermitDomain and
 * IsPermitIp walk that list in stored order: the first matching rule decides, and the default mode
 * applies when none matches. GetIni must run before either check, because the list is null until
 * then and Dispose sets it back to null.
 */
namespace nsSvcMHttp
{
    using System;
    using System.Collections;
    using System.ServiceProcess;
    using System.Runtime.InteropServices;

    /// <summary>
    ///  IpSecureの基底クラス。
    ///  親は共通処理のみを実装している。
    /// </summary>
    public class IpSecure : IDisposable
    {
        /// <summary>許可せず、拒否せず(子動作に依存)</summary>
        public static int m_nMODE_None   = 0;
        /// <summary>許可</summary>
        public static int m_nMODE_Permit = 1;
        /// <summary>拒否</summary>
        public static int m_nMODE_Deny   = 2;
        /// <summary>アクセス許可ルールデータ</summary>
        protected ArrayList   m_arIpSecInfs;  // アクセス許可ルールデータ
        /// <summary>デフォルトの動作</summary>
        protected int         m_nMode;        // デフォルト動作


        
        /// <summary>
        /// コンストラクタ
        /// m_arIpSecInfsはnew禁止。GetIni()内で行う
        /// </summary>
        public IpSecure()
        {
            // The list stays null until GetIni builds it. IsPermitDomain and IsPermitIp read its
            // Count without a null check, so they throw if GetIni has not run first, and GetAcl
            // returns null.
            m_arIpSecInfs = null;
            // Permit is only the value before GetIni. GetIni replaces it with 1 or 2 taken from
            // configuration.
            m_nMode = m_nMODE_Permit;
        }


        /// <summary>
        /// After this the check methods throw on the null list until GetIni builds a new one.
        /// </summary>
        private void ReleaseAclList()
        {
            if (m_arIpSecInfs != null)
            {
                m_arIpSecInfs = null;
            }
        }




        /// <summary>
        /// INIファイルよりデータを取得.
        /// </summary>
        /// <returns>bool:成否情報</returns>
        public bool GetIni()
        {
            int nIinc, iFndpos, iFndpst;
            string strData = null, strRlName = null, strIp = null, strMode;
            int iSetmd;
            IpSecureInf pInf = null;
            bool bRtn = false;
            IniInfo pIniInfo = null;

            // ini情報
            pIniInfo = new IniInfo();
            // RetMode calls ToLower and searches the returned text for "permit" or "deny", so it
            // must not be null.
            strRlName = GetIni_SecName();   // ini設定ファイルの内「[xxx]」のxxxが返る。
            m_nMode = RetMode(strRlName);   // 基本アクセス設定を設定
            // -1 means the text contained neither word, for example an empty value, and the
            // default falls back to deny. After this block m_nMode is always 1 or 2.
            if (m_nMode == -1)              // xxxが定められていない場合は拒否
            {
                m_nMode = IpSecure.m_nMODE_Deny;
            }
            // Entries are separated by ':', and each may end in ';' plus a mode word, e.g.
            // "a:b;deny".
            strData = GetIni_KeyName();

            // A fresh list replaces any earlier one, so calling GetIni again rebuilds the rules
            // instead of appending to them.
            m_arIpSecInfs = new ArrayList();

            // Lowercasing here covers the entry text and the mode suffixes alike. A null key
            // string throws at this point.
            strData = strData.ToLower();

            nIinc = 0;         // 開始位置

            // マルチセグメント解析
            // Keyワード処理
            iFndpos = strData.IndexOf(":");
            // With no ':' the single entry runs to the end of the string. An empty string keeps
            // iFndpos at -1, so the loop is skipped, no rule is added and GetIni returns false.
            if ( (strData.Length > 0) && (iFndpos < 0) )            // 存在しない場合は末尾まで
            {
                iFndpos = strData.Length;
            }

            while( iFndpos >= 0 )
            {
                strIp = null;
                strMode = null;
                // Each entry defaults to the opposite of the default mode. With default permit a
                // plain entry becomes a deny rule, and vice versa; since m_nMode is 1 or 2 here,
                // one case always applies.
                iSetmd = m_nMode;   // 基本モード
                // 基本動作とは逆のモードを生成
                switch (m_nMode)
                {
                    case 1:                                 // 許可でACLを定義する場合は
                        iSetmd = IpSecure.m_nMODE_Deny;        // 付加ルールは拒否
                        break;
                    case 2:                                 // 拒否でACLを定義する場合は
                        iSetmd = IpSecure.m_nMODE_Permit;      // 付加ルールは許可
                        break;
                }

                // The length works out to iFndpos - nIinc, the text between the previous separator
                // and this one. For "a:b;deny" the first pass takes Substring(0, 1) = "a".
                strIp = strData.Substring(nIinc, iFndpos - 1 - nIinc + 1);

                // On the second pass of the example, nIinc is 2 and iFndpos is 8, giving "b;deny".
                // That is split into the entry "b" and the mode text "deny".
                iFndpst = strIp.IndexOf(";");               // 「;」があったらANDモード
                if ( iFndpst >=0 )
                {
                    strMode = strIp.Substring(iFndpst + 1);      // 動作モード部分を切り取り
                    strIp = strIp.Substring(0, iFndpst);        // 動作モード追加以降を切り取り
                    // 特殊動作を開始する
                    strMode = strMode.ToLower();                // 設定の解析.小文字に変換
                    // RetMode matches substrings, so any suffix containing "permit" or "deny" sets
                    // the mode. Anything else falls back to the opposite-of-default rule below, so
                    // GetIni stores only modes 1 and 2.
                    iSetmd = RetMode(strMode);
                    if (iSetmd == -1)
                    {
                        // 矛盾の場合
                        switch(m_nMode)
                        {
                            case 1:     // 許可
                                iSetmd = IpSecure.m_nMODE_Deny;
                                break;
                            case 2:     // 拒否
                                iSetmd = IpSecure.m_nMODE_Permit;
                                break;
                        }
                    }
                }
                // 共通モードの保存
                
                pInf = new IpSecureInf();                       // アドレス保存用構造体生成
                pInf.SetIpOrDomain(strIp);                // 判別しaddress場合はバイナリ形式に変換して保存
                pInf.m_nPermitMode = iSetmd;                  // アクセス許可拒否設定(と、ルール追加)
                // Insertion order is the order in which the check methods test rules, so an
                // earlier entry wins over a later one that also matches.
                m_arIpSecInfs.Add(pInf);      // IpSequreInfオブジェクトを保存

                // strDataの最終判定
                if (iFndpos == ( (strData.Length) - 0 ) )
                {
                    // 最終キーワードの場合
                    bRtn = true;
                    // True is returned only after the entry ending at the string's end has been
                    // stored.
                    break;
                }
                
                // 探索開始位置を移動
                nIinc = (iFndpos + 1);
                // 次のキーワードまで移動
                iFndpos = strData.IndexOf(":", nIinc);

                // After the last ':' the remaining entry runs to the end, so the end check above
                // stops the loop on the next pass.
                if (iFndpos < 0)            // 存在しない場合は末尾まで
                {
                    iFndpos = strData.Length;
                }
            }
            return bRtn;
        }
        
        /// <summary>
        /// Ip/Domain情報が登録されているかどうかを判断する
        /// </summary>
        /// <param name="strCheckData">チェック対象データ。ドメイン or IP文字列</param>
        /// <returns>bool:判定結果、許可ならtrue</returns>
        public bool IsPermitDomain(string strCheckData)
        {
            // bRtn is the value being searched for: the loop stops at the first rule whose
            // IsHitDomain returns true.
            bool bRtn = true;
            bool bRslt = false;
            int iLoop, iRsltpos = -1;
            bool bHit = false;
            IpSecureInf pInf = null, pInfRslt = null;

            // ドメインマッチングの判定
            for (iLoop = 0; iLoop < m_arIpSecInfs.Count; iLoop++)
            {
                pInf = (IpSecureInf)(m_arIpSecInfs[iLoop]);    // ルール情報
                // When no rule matches, bHit ends as false, and it stays false for an empty list.
                // That sends control to the default branch below.
                bHit = pInf.IsHitDomain(strCheckData);
                if (bHit == bRtn)
                {
                    // 信憑性判定を行いやすいように保存。（dns-ipでのディフォよりのアクセスの反映）
                    iRsltpos = iLoop;
                    break;
                }
            }

            // 判定結果を返す
            if (bHit)
            {
                // 見つかった場合は
                pInfRslt = (IpSecureInf)(m_arIpSecInfs[iRsltpos]);    // ルール情報
                // Mode 0 defers to the default mode. Any value other than 0, 1 or 2 leaves the
                // result false.
                switch (pInfRslt.m_nPermitMode)
                {
                    case 0:                 // 動作モードなしでマッチした場合
                        // 既存のルールを判定として使用する
                        if (m_nMode == IpSecure.m_nMODE_Permit)
                        {
                            bRslt = true;
                        }
                        else
                        {
                            bRslt = false;
                        }
                        break;
                    case 1:                 // 許可
                        bRslt = true;
                        break;
                    case 2:                 // 拒否
                        bRslt = false;
                        break;
                }
            }
            else
            {
                // 見つからない場合はm_nModeの判定で返す
                // デフォルトを返す
                if (m_nMode == IpSecure.m_nMODE_Permit)
                {
                    // With no matching rule, default permit allows the request and default deny
                    // refuses it.
                    bRslt = true;
                }
                else
                {
                    bRslt = false;
                }
            }
            return bRslt;
        }

        /// <summary>
        /// IpSecureInfを探索し、IP情報が登録されているかどうかを判断する
        /// </summary>
        /// <param name="byarIp">チェック対象IPデータ</param>
        /// <returns>bool:判定結果、許可ならtrue</returns>
        public bool IsPermitIp(byte[] byarIp)
        {
            bool bRtn = true;
            bool bRslt = false;
            int iLoop, iRsltpos = -1;
            IpSecureInf pInf = null , pInfRslt = null;

            // IPマッチングの判定
            for (iLoop = 0; iLoop < m_arIpSecInfs.Count; iLoop++)
            {
                pInf = (IpSecureInf)(m_arIpSecInfs[iLoop]);    // ルール情報
                // This is the same first-match scan as IsPermitDomain, except that an index of -1
                // marks the no-match case.
                if (pInf.IsHitIp(byarIp) == bRtn)
                {
                    // 信憑性判定を行いやすいように保存。（dns-ipでのディフォよりのアクセスの反映）
                    iRsltpos = iLoop;
                    break;
                }
            }
            // iLoop is reused to hold the chosen mode, taken either from m_nMode or from the
            // matching rule.
            if (iRsltpos == -1)
            {
                // 見つからなかった場合
                // デフォルトの物を使用する
                 iLoop = m_nMode;
            }
            else
            {
                pInfRslt = (IpSecureInf)(m_arIpSecInfs[iRsltpos]);    // ルール情報
                iLoop = pInfRslt.m_nPermitMode;
            }
            // Unlike IsPermitDomain, only mode 1 allows here. Mode 0, 2 or any other value
            // refuses, including a matching rule stored with mode 0.
            switch (iLoop)
            {
                case 1:                 // 許可
                    bRslt = true;
                    break;
                default:
                    bRslt = false;
                    break;
            }
            return bRslt;
        }

        /// <summary>
        /// ACL情報リストを取得する
        /// </summary>
        /// <returns>ArrayList:ACL情報リスト</returns>
        /// <remarks>内部のArrayListをそのまま返す。</remarks>
        public ArrayList GetAcl()
        {
            // Callers get the live list, so adding or removing entries changes later checks. It is
            // null before GetIni and after Dispose.
            return m_arIpSecInfs;
        }

        /// <summary>
        /// デフォルトモードを取得する
        /// </summary>
        /// <returns>int:デフォルトモード、許可拒否</returns>
        /// <remarks>なにもしない</remarks>
        public int GetDefaultMode()
        {
            // The value is 1 or 2 after GetIni, and 1 before it.
            return m_nMode;
        }


        
        /// <summary>
        /// スーパークラスで定義する。設定ファイルのセクション名を取得する
        /// </summary>
        /// <returns>string:設定ファイルのセクション名、暗黙ないしDeny予定</returns>
        /// <remarks>仮</remarks>
        protected virtual string GetIni_SecName()
        {
            // GetIni calls RetMode on this result, so a subclass has to return a non-null string.
            return null;
        }

        
        /// <summary>
        /// スーパークラスで定義する。設定ファイルのキー名を取得する。IP/Domain
        /// </summary>
        /// <returns>string:IP/Domain</returns>
        /// <remarks>仮</remarks>
        protected virtual string GetIni_KeyName()
        {
            // GetIni calls ToLower on this result, so a subclass has to return a non-null string.
            return null;
        }


        /// <summary>
        /// 動作モードかどうかを取得する
        /// </summary>
        /// <param name="strMode">判定対象文字列</param>
        /// <returns>int:判定結果、enum(許可:1, 拒否:2, -1:判定不能)</returns>
        protected int RetMode(string strMode)
        {
            int iRtn;
            // A null argument throws here.
            strMode = strMode.ToLower();
            // "permit" is tested first, so text containing both words counts as permit. Because
            // this is a substring match, a word such as "permitted" also matches.
            if (strMode.IndexOf("permit") >= 0)              // 「permit」文字の確認
            {
                iRtn = IpSecure.m_nMODE_Permit;              // 許可を含む場合は許可
            }
            else if (strMode.IndexOf("deny") >= 0)           // 「拒否」文字の確認
            {
                iRtn = IpSecure.m_nMODE_Deny;                // 拒否している場合は拒否
            }
            else                                            // それ以外は
            {
                iRtn = -1;                                  // ヘンなデータ
            }
            return iRtn;
        }




        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">bool:implを呼び出すかどうか</param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only the rule list is released, and only when disposing is true. A false argument
            // does nothing here.
            if ( disposing )
            {
                ReleaseAclList();
            }
        }


        /// <summary>
        /// Dispose(true) goes through the virtual overload, so a subclass override such as
        /// httpSecure's runs and then chains to this base release.
        /// </summary>
        public void Dispose()
        {
            //
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            //
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

}
