/*
 * Reads and writes single values in a Shift_JIS ini file beside the assembly, in place of the
 * Windows profile functions. IOIni finds the section and key named by an m_clsarKeySecInfo entry.
 * On a read it returns the trimmed text after '='. On a write it edits the line list and swaps in
 * the whole file from a temp copy. A static lock makes each read or edit finish before the next
 * one in the process starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace nsSvcMHttp
{
    // IniInfo の入出力部分 (GetPrivateProfileString / WritePrivateProfileString の代わり)
    public partial class IniInfo
    {
        /// <summary>
        /// Static, so every IniInfo instance shares it; it does not coordinate separate processes.
        /// </summary>
        private static Object m_objIniLock = new Object();

        /// <summary>
        /// Returns true only when a read finds the key or a write finishes the file swap; strData
        /// changes only when a read finds the key.
        /// </summary>
        private bool IOIni(int nIndex, ref string strData, bool blWrite)
        {
            bool blRet = false;
            string strSection = m_clsarKeySecInfo[nIndex].strSection;
            string strKey = m_clsarKeySecInfo[nIndex].strKey;
            Encoding encSjis = Encoding.GetEncoding("shift_jis");

            // The file name is fixed on first use to mhttp.ini in the assembly's folder.
            if (m_strIniFileName == null)
            {
                m_strIniFileName = Path.Combine(Path.GetDirectoryName(typeof(IniInfo).Assembly.Location), "mhttp.ini");
            }
            lock (m_objIniLock)
            {
                List<string> lstLines = new List<string>();
                try
                {
                    // A missing file reads as no lines, so a write then creates it with one new
                    // section; a read error returns false for both read and write.
                    if (File.Exists(m_strIniFileName))
                    {
                        lstLines.AddRange(File.ReadAllLines(m_strIniFileName, encSjis));
                    }
                }
                catch (Exception)
                {
                    return blRet;
                }

                // セクションとキーを探す
                string strCurSection = null;
                // Ends one past the last line seen under the target section, where a new key goes;
                // e.g. a header at index 3 with two lines under it gives 6, just before the next
                // header.
                int nSectionEnd = -1;
                int nKeyLine = -1;
                for (int i = 0; i < lstLines.Count; i++)
                {
                    string strLine = lstLines[i].Trim();
                    if (strLine.StartsWith("[") && strLine.EndsWith("]"))
                    {
                        strCurSection = strLine.Substring(1, strLine.Length - 2).Trim();
                        if (string.Compare(strCurSection, strSection, true) == 0)
                        {
                            nSectionEnd = i + 1;
                        }
                        continue;
                    }
                    // Lines before any header have a null section and are skipped; section and key
                    // names match case-insensitively.
                    if (string.Compare(strCurSection, strSection, true) != 0)
                    {
                        continue;
                    }
                    nSectionEnd = i + 1;
                    int nEq = strLine.IndexOf('=');
                    // nEq > 0 skips lines with no '=' and lines that start with it.
                    if (nEq > 0 && string.Compare(strLine.Substring(0, nEq).Trim(), strKey, true) == 0)
                    {
                        nKeyLine = i;
                        if (blWrite == false)
                        {
                            strData = strLine.Substring(nEq + 1).Trim();
                            return true;
                        }
                        break;
                    }
                }
                if (blWrite == false)
                {
                    return blRet;
                }

                // 書き込み：キーを置き換えるか、追加する
                string strNewLine = strKey + "=" + strData;
                // The written value is not trimmed, unlike a read; an existing key line is
                // replaced where it stands.
                if (nKeyLine >= 0)
                {
                    lstLines[nKeyLine] = strNewLine;
                }
                else if (nSectionEnd >= 0)
                {
                    lstLines.Insert(nSectionEnd, strNewLine);
                }
                else
                {
                    // With no matching section, a new one is appended at the end of the file.
                    lstLines.Add("[" + strSection + "]");
                    lstLines.Add(strNewLine);
                }

                // ファイル全体を一度に置き換える
                string strTmpFile = m_strIniFileName + "." + Process.GetCurrentProcess().Id + ".tmp";
                // The temp name carries the process ID so processes writing the same ini use
                // different temp files; lines are joined with CRLF and the file ends with one.
                try
                {
                    File.WriteAllText(strTmpFile, string.Join("\r\n", lstLines) + "\r\n", encSjis);
                    if (File.Exists(m_strIniFileName))
                    {
                        File.Replace(strTmpFile, m_strIniFileName, null);
                    }
                    else
                    {
                        File.Move(strTmpFile, m_strIniFileName);
                    }
                    blRet = true;
                }
                catch (Exception)
                {
                    // On any write failure the temp file is removed and false is returned.
                    try
                    {
                        File.Delete(strTmpFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return blRet;
        }
    }
}
