/*
 * In-process tests of the rules the jobs rely on: HTTP request parsing, HTTP and mail access
 * lists, ini reads and writes, percent and MIME decoding, kanji encoding detection and the NV3
 * modem IP query. Helpers build each object from plain inputs. The ini tests write to the real
 * mhttp.ini in the bin folder, so they change state other tests share.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using nsSvcMHttp;
using Xunit;

namespace MHttp.Tests
{
    // the rules that the jobs rest on, in process
    public class RuleTests
    {
        private static readonly Encoding Sjis = Encoding.GetEncoding("shift_jis");

        /// <summary>
        /// Joins the Shift_JIS request text and an optional raw body into one buffer, as a socket
        /// would deliver it, and fails the test if parsing is refused.
        /// </summary>
        private static HttpRequestData Parse(string strRequest, byte[] byarBody = null)
        {
            var lstData = new List<byte>(Sjis.GetBytes(strRequest));
            if (byarBody != null)
                lstData.AddRange(byarBody);
            var req = new HttpRequestData();
            using (var read = new ReadHttpSession())
            {
                Assert.True(read.ParseActionData(lstData.ToArray(), "127.0.0.1", 5000, ref req));
            }
            return req;
        }

        [Fact]
        public void ReadHttpSessionParsesPathsFormsAndMultipartFiles()
        {
            // The path is percent-decoded as UTF-8 with '+' kept, as in PerEnc.GetPerEncUTF8, and
            // "Connection: close" disables keep-alive whatever its case.
            var req = Parse("GET /%E6%97%A5%E8%A8%98/a+b.htm HTTP/1.1\r\nHost: x\r\nConnection: close\r\n\r\n");
            Assert.Equal(HttpRequestData.REQUESTType_GET, req.RequestType);
            Assert.Equal("/日記/a+b.htm", req.GET_FileName);
            Assert.True(req.IsNotKeepAlive());
            Assert.True(Parse("GET / HTTP/1.1\r\nConnection: Close\r\nAccept: text/html\r\nAccept: */*\r\n\r\n").IsNotKeepAlive());

            // A query string makes it a CGI request, and CGI_Arg keeps the leading '?'.
            req = Parse("GET /x.cgi?a=1&b=2 HTTP/1.1\r\nHost: x\r\n\r\n");
            Assert.Equal(HttpRequestData.REQUESTType_CGI, req.RequestType);
            Assert.Equal("?a=1&b=2", req.CGI_Arg);

            byte[] byarForm = Encoding.ASCII.GetBytes("CurDir=%2Fsrv%2Fwww&ShowDir=..");
            // Form fields are keyed with their '=' and their values stay percent-encoded; a body
            // that matches Content-Length counts as fully received.
            req = Parse("POST /mhttpHP/mttp?=GetFileList HTTP/1.1\r\nContent-Length: " + byarForm.Length + "\r\n\r\n", byarForm);
            Assert.Equal(HttpRequestData.REQUESTType_POST, req.RequestType);
            Assert.Equal("%2Fsrv%2Fwww", req.m_srtAttr["CurDir="]);
            Assert.Equal("..", req.m_srtAttr["ShowDir="]);
            Assert.True(req.IsContentsRecieved());
            // a repeated field (a group of check boxes) keeps its first value; POST_srtData holds every field
            byarForm = Encoding.ASCII.GetBytes("c=1&c=2&d=3");
            req = Parse("POST /form HTTP/1.1\r\nContent-Length: " + byarForm.Length + "\r\n\r\n", byarForm);
            Assert.Equal("1", req.m_srtAttr["c="]);
            Assert.Equal("1", req.POST_srtData["c="]);
            Assert.Equal("3", req.POST_srtData["d="]);

            // Of the two parts named t, "one" is kept; the filename is percent-decoded as
            // Shift_JIS, and the file data stops before the CRLF ahead of the boundary.
            byte[] byarMultipart = Sjis.GetBytes("--B1\r\nContent-Disposition: form-data; name=\"t\"\r\n\r\none\r\n"
                + "--B1\r\nContent-Disposition: form-data; name=\"t\"\r\n\r\ntwo\r\n"
                + "--B1\r\nContent-Disposition: form-data; name=\"f\"; filename=\"%82%A0.bin\"\r\n"
                + "Content-Type: application/octet-stream\r\n\r\n\u0001\u0002\r\n--B1--\r\n");
            req = Parse("POST /up HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=B1\r\nContent-Length: 999\r\n\r\n", byarMultipart);
            Assert.Equal("one", req.m_srtAttr["t"]);
            Assert.Single(req.m_arUpLoadDatas);
            Assert.Equal("あ.bin", req.m_arUpLoadDatas[0].m_strFileName);
            Assert.Equal(new byte[] { 1, 2 }, req.m_arUpLoadDatas[0].m_byarFileData);
            // Content-Length 999 exceeds the body given, so the contents are not complete yet.
            Assert.False(req.IsContentsRecieved());
            // a filename with no closing quote on its line is refused, not thrown on
            var reqBad = new HttpRequestData();
            using (var read = new ReadHttpSession())
            {
                Assert.False(read.ParseActionData(Sjis.GetBytes("POST /up HTTP/1.1\r\nContent-Type: multipart/form-data; boundary=B1\r\n\r\n"
                    + "--B1\r\nContent-Disposition: form-data; name=\"f\"; filename=\"a.txt\r\n\r\nxx\r\n--B1--\r\n"), "127.0.0.1", 5000, ref reqBad));
            }
        }

        // httpSecure with its two settings given directly
        private class GivenSecure : httpSecure
        {
            private readonly string m_strMode, m_strDomains;
            /// <summary>
            /// GetIni runs after the fields are set, so the overridden hooks hand it the given mode
            /// and list.
            /// </summary>
            public GivenSecure(string strMode, string strDomains)
            {
                m_strMode = strMode;
                m_strDomains = strDomains;
                GetIni();
            }
            protected override string GetIni_SecName() => m_strMode;
            protected override string GetIni_KeyName() => m_strDomains;
        }

        /// <summary>
        /// Builds a rule set and asks whether the address is permitted.
        /// </summary>
        private static bool Permit(string strMode, string strDomains, string strIp)
        {
            using (var sec = new GivenSecure(strMode, strDomains))
            {
                return sec.RetHttpPermit(IPAddress.Parse(strIp));
            }
        }

        [Fact]
        public void HttpAccessRulesDefaultsPrefixesDomainsAndFirstHit()
        {
            // An empty list applies the mode alone, and a mode that is neither permit nor deny
            // refuses.
            Assert.True(Permit("permit", "", "127.0.0.5"));
            Assert.False(Permit("deny", "", "127.0.0.5"));
            Assert.False(Permit("", "", "127.0.0.5"));
            Assert.True(Permit("deny", "127.0.4.0/22", "127.0.6.9"));
            Assert.False(Permit("deny", "127.0.4.0/22", "127.0.8.1"));
            Assert.False(Permit("permit", "127.0.0.0/8", "127.0.0.5"));
            // Entries written as address;mode and joined by ':' are tried in order, and the first
            // match decides: .6 misses .5 and hits the /8 permit, .5 stops at deny, and swapping
            // the order lets .5 through.
            Assert.True(Permit("permit", "127.0.0.5;deny:127.0.0.0/8;permit", "127.0.0.6"));
            Assert.False(Permit("permit", "127.0.0.5;deny:127.0.0.0/8;permit", "127.0.0.5"));
            Assert.True(Permit("permit", "127.0.0.0/8;permit:127.0.0.5;deny", "127.0.0.5"));
            Assert.False(Permit("permit", "localhost", "127.0.0.1"));
            Assert.True(Permit("deny", "LOCALHOST;permit", "127.0.0.1"));
            Assert.False(Permit("deny", "host;permit", "127.0.0.1"));

            using (var sec = new GivenSecure("deny", "10.1.2.0/24"))
            {
                // The first ACL entry's mask length is its CIDR suffix.
                Assert.Equal(24, ((IpSecureInf)sec.GetAcl()[0]).RetNetMask());
            }
        }

        /// <summary>
        /// Writes a value through IniInfo into the shared ini file.
        /// </summary>
        private static void WriteIni(int nIndex, string strValue)
        {
            using (var ini = new IniInfo())
            {
                object obj = strValue;
                Assert.True(ini.WriteIni(nIndex, ref obj));
            }
        }

        [Fact]
        public void MailSecureFollowsPermitModeAndAccessDomains()
        {
            // Under deny, bad.good.example is refused by its explicit entry, good.example is
            // permitted by the bare entry after it, and other domains fall to the mode; angle
            // brackets and the trailing CR are accepted.
            WriteIni(SectionKeyName.MAIL_SECURE_SECTION, "deny");
            WriteIni(SectionKeyName.MAIL_SECURE_KEY, "bad.good.example;deny:good.example");
            using (var sec = new MailSecure())
            {
                sec.GetIni();
                Assert.False(sec.IsPermitDomain("x@bad.good.example\r"));
                Assert.True(sec.IsPermitDomain("Taro <taro@good.example>\r"));
                Assert.False(sec.IsPermitDomain("x@other.example\r"));
            }
            // Permit mode flips both the default and the meaning of the bare entry.
            WriteIni(SectionKeyName.MAIL_SECURE_SECTION, "permit");
            using (var sec = new MailSecure())
            {
                sec.GetIni();
                Assert.True(sec.IsPermitDomain("x@other.example\r"));
                Assert.False(sec.IsPermitDomain("x@good.example\r"));
            }
        }

        [Fact]
        public void IniReadsWritesAndReportsMissingKeys()
        {
            string strIni = Path.Combine(ServiceRun.BinDir, "mhttp.ini");
            var lstLines = new List<string>(File.ReadAllLines(strIni, Sjis));
            // Without the [Debug] lines the key is missing, so the first read fails and the write
            // appends a new section at the end, as the last assert checks.
            lstLines.RemoveAll(l => l.StartsWith("[Debug]") || l.StartsWith("DebugLogOutput="));
            File.WriteAllLines(strIni, lstLines, Sjis);

            using (var ini = new IniInfo())
            {
                string str = "default";
                Assert.False(ini.ReadIni(SectionKeyName.DEBUG_OUT, ref str));
                // The test expects ReadIni to leave "noread" for a missing key.
                Assert.Equal("noread", str);
                object obj = "false";
                Assert.True(ini.WriteIni(SectionKeyName.DEBUG_OUT, ref obj));
                Assert.True(ini.ReadIni(SectionKeyName.DEBUG_OUT, ref str));
                Assert.Equal("false", str);
                // An empty value reads back as an empty string rather than a missing key.
                obj = "";
                Assert.True(ini.WriteIni(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_DOMAIN, ref obj));
                Assert.True(ini.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_ACCEPT_DOMAIN, ref str));
                Assert.Equal("", str);
                // Reading into a ValueType gives a boxed int for the port key.
                System.ValueType nPort = null;
                Assert.True(ini.ReadIni(IniInfo.KeyTable.STR_HTTPFILE_PORT, ref nPort));
                Assert.IsType<int>(nPort);
            }
            Assert.Contains("[Debug]\r\nDebugLogOutput=false", File.ReadAllText(strIni, Sjis));
        }

        [Fact]
        public void PercentDecodingReadsShiftJisNamesAndUtf8Paths()
        {
            using (var enc = new PerEnc())
            {
                // "%82%a0" becomes one Shift_JIS character while '+' and the invalid "%zz" pass
                // through; "%20" becomes a space on the UTF-8 path.
                Assert.Equal("あ+b%zz.txt", enc.GetPerEnc(Encoding.ASCII.GetBytes("%82%a0+b%zz.txt")));
                Assert.Equal("/日 a+b", enc.GetPerEncUTF8("/%E6%97%A5%20a+b"));
            }
        }

        [Fact]
        public void RecogKanjiTellsTheJapaneseEncodings()
        {
            string strText = "<html>日本語のページです</html>";
            using (var kanji = new RecogKanji())
            {
                // The same text is given in Shift_JIS, UTF-8, a hand-written JIS escape sequence
                // and ISO-2022-JP; plain ASCII yields the unknown code.
                Assert.Equal(RecogKanji.m_intSJIS, kanji.ChkAllChars(Sjis.GetBytes(strText)));
                Assert.Equal(RecogKanji.m_intUTF8, kanji.ChkAllChars(Encoding.UTF8.GetBytes(strText)));
                Assert.Equal(RecogKanji.m_intJIS, kanji.ChkAllChars(Encoding.ASCII.GetBytes("<p>\u001b$@F|K\\\u001b(B</p>")));
                Assert.Equal(RecogKanji.m_intJIS, kanji.ChkAllChars(Encoding.GetEncoding("iso-2022-jp").GetBytes(strText)));
                Assert.Equal(RecogKanji.m_intEUC, kanji.ChkAllChars(new byte[] { 0x3c, 0x70, 0x3e, 0xc2, 0xeb, 0x3c, 0x2f, 0x70, 0x3e })); // <p>鷹</p>
                Assert.Equal(RecogKanji.m_intUNKOWN, kanji.ChkAllChars(Encoding.ASCII.GetBytes("plain")));
            }
        }

        [Fact]
        public void MimeHeaderDecodingReadsIso2022JpBase64()
        {
            using (var mime = new MimeLineEncoding())
            {
                // The first line takes the encoded-word path, and the second, with no "=?", takes
                // the raw ISO-2022-JP path, which leaves ASCII unchanged.
                Assert.Equal("Re: URL送って\r", mime.GetMimeEncoding("Re: =?ISO-2022-JP?B?VVJMGyRCQXckQyRGGyhC?=\r"));
                Assert.Equal("URLcome\r", mime.GetMimeEncoding("URLcome\r"));
            }
        }

        [Fact]
        public void Nv3ModemGetIpReadsTheWanIpOnlyWithTheRightPassword()
        {
            using (new Peer(23, Path.Combine(ServiceRun.StubsDir, "nv3modem.py") + " admin modempass 203.0.113.7"))
            {
                using (var nv3 = new Nv3ModemGetIp())
                {
                    Assert.Equal("203.0.113.7", nv3.GetIp("127.0.0.1", "admin", "modempass"));
                }
                using (var nv3 = new Nv3ModemGetIp())
                {
                    Assert.Null(nv3.GetIp("127.0.0.1", "admin", "wrong"));
                }
            }
        }
    }
}
