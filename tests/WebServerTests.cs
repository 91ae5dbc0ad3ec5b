/*
 * Runs end-to-end checks against a fresh service for each test. Each test creates a ServiceRun,
 * puts files into its www folder or changes its ini, and sends raw requests. It then checks status
 * lines, bodies, saved files and log text. Most requests go through Get and Post, which read up to
 * Content-Length, while SendPieces paces pieces on one connection and reads until the server
 * closes it.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace MHttp.Tests
{
    // files, the listing, uploads, CGI and access control, through the service started by mono-service
    public class WebServerTests
    {
        [Fact]
        public void GetServesFilesTheDefaultFileAndNotFound()
        {
            using (var svc = new ServiceRun())
            {
                File.WriteAllText(Path.Combine(svc.WwwDir, "Top.htm"), "<html>top page</html>");
                Directory.CreateDirectory(Path.Combine(svc.WwwDir, "sub"));
                File.WriteAllText(Path.Combine(svc.WwwDir, "sub", "Top.htm"), "<html>sub page</html>");
                File.WriteAllText(Path.Combine(svc.WwwDir, "note.txt"), "note");

                // Both "/" and "/sub/" answer with that folder's Top.htm, and the EndsWith check
                // shows the body follows the blank line with nothing after it.
                string strTop = svc.Get("/");
                Assert.StartsWith("HTTP/1.1 200 OK\r\n", strTop);
                Assert.EndsWith("\r\n\r\n<html>top page</html>", strTop);
                Assert.Contains("<html>sub page</html>", svc.Get("/sub/"));
                // The query after '?' is not part of the file name: note.txt is still found and
                // typed text/plain.
                Assert.Contains("Content-Type: text/plain", svc.Get("/note.txt?x=1"));
                Assert.StartsWith("HTTP/1.1 404 Not Found", svc.Get("/missing.htm"));
                // a file beside HttpTopDir is not served, even by the listing's ":UpDir" form of ".."
                File.WriteAllText(Path.Combine(svc.Dir, "outside.txt"), "outside");
                Assert.StartsWith("HTTP/1.1 404 Not Found", svc.Get("/:UpDir/outside.txt"));

                // a kept-alive session closed after the request that asks for it ("close" as browsers write it)
                string strKeep = SendPieces(svc.Port, (0, "GET /note.txt HTTP/1.1\r\nHost: localhost\r\n\r\n"),
                    (300, "GET /note.txt HTTP/1.1\r\nHost: localhost\r\nConnection: close\r\n\r\n"));
                // The first request carries no Connection header, so the session stays open for
                // the second, which sends "close"; exactly two 200 answers arrive before the
                // server closes and SendPieces returns.
                Assert.Equal(2, Regex.Matches(strKeep, "HTTP/1.1 200 OK").Count);
                // a request longer than the first read whose last piece arrives as the 200 ms receive window ends
                string strSlow = SendPieces(svc.Port, (0, "GET /note.txt HTTP/1.1\r\nHost: localhost\r\nX-Pad: " + new string('a', 1100) + "\r\n"),
                    (50, "X-More: 1\r\n"), (50, "X-More: 2\r\n"), (50, "X-More: 3\r\n"), (80, "Connection: close\r\n\r\n"));
                // The padding makes the first piece over 1100 bytes; the later pieces follow after
                // 50, 50, 50 and 80 ms, 230 ms in all, and the request is still answered once its
                // blank line arrives.
                Assert.StartsWith("HTTP/1.1 200 OK", strSlow);
            }
        }

        // pieces of requests, each after its pause in ms, on one connection; read until the server closes it
        private static string SendPieces(int nPort, params (int nPauseMs, string strPiece)[] pieces)
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                // Five seconds without data makes Receive throw a SocketException, failing the
                // test rather than hanging when the server never closes.
                s.ReceiveTimeout = 5000;
                s.Connect(IPAddress.Loopback, nPort);
                foreach (var piece in pieces)
                {
                    // Each pause comes before its piece, so a first pause of 0 sends at once.
                    System.Threading.Thread.Sleep(piece.nPauseMs);
                    s.Send(Encoding.ASCII.GetBytes(piece.strPiece));
                }
                var ms = new MemoryStream();
                var byarBuf = new byte[4096];
                int n;
                while ((n = s.Receive(byarBuf)) > 0)
                    ms.Write(byarBuf, 0, n);
                return Encoding.ASCII.GetString(ms.ToArray());
            }
        }

        [Fact]
        public void ListingWalksFoldersAndItsLinksOpenTheFiles()
        {
            using (var svc = new ServiceRun())
            {
                string strSub = Directory.CreateDirectory(Path.Combine(svc.WwwDir, "sub dir")).FullName;
                File.WriteAllText(Path.Combine(svc.WwwDir, "Top.htm"), "top");
                File.WriteAllText(Path.Combine(strSub, "inner.txt"), "inner file");

                // The listing is a GET of this special path; its page declares Shift_JIS, links
                // each file and offers each folder as a ShowDir button value.
                string strTop = svc.Get("/mhttpHP/mttp?=GetFileList");
                Assert.Contains("<META http-equiv=\"Content-Type\" content=\"text/html;charset=Shift_JIS\">", strTop);
                Assert.Contains(">Top.htm</a>", strTop);
                Assert.Contains("name=ShowDir value=\"sub dir\"", strTop);

                // The form sends the current folder percent-escaped and the chosen folder with '+'
                // for its space, as form encoding writes it.
                string strForm = "CurDir=" + System.Uri.EscapeDataString(svc.WwwDir) + "&ShowDir=sub+dir";
                string strPage = svc.Post("/mhttpHP/mttp?=GetFileList", "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes(strForm));
                Assert.Contains(strSub + "<BR>", strPage);
                // 9 is the length of <a href=", so the substring is the first link's target up to
                // its closing quote.
                int nHref = strPage.IndexOf("<a href=\"") + 9;
                string strLink = strPage.Substring(nHref, strPage.IndexOf('"', nHref) - nHref);
                Assert.EndsWith("inner.txt", strLink);
                // Spaces in the link are escaped because a raw space would end the path in the
                // request line.
                Assert.Contains("\r\n\r\ninner file", svc.Get(strLink.Replace(" ", "%20")));

                strForm = "CurDir=" + System.Uri.EscapeDataString(strSub) + "&ShowDir=..";
                strPage = svc.Post("/mhttpHP/mttp?=GetFileList", "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes(strForm));
                // ".." from the sub folder lists its parent, the top folder.
                Assert.Contains(svc.WwwDir + "<BR>", strPage);
                // ".." at the top folder: nothing above HttpTopDir is listed
                strForm = "CurDir=" + System.Uri.EscapeDataString(svc.WwwDir) + "&ShowDir=..";
                strPage = svc.Post("/mhttpHP/mttp?=GetFileList", "application/x-www-form-urlencoded", Encoding.ASCII.GetBytes(strForm));
                Assert.StartsWith("HTTP/1.1 403 Forbidden", strPage);
            }
        }

        [Fact]
        public void UploadSavesEachFileInTheUploadFolder()
        {
            using (var svc = new ServiceRun())
            {
                // One plain field and one file part; the saved file is the part's data without the
                // CRLF that comes before the closing boundary.
                string strBody = "--XyZ\r\nContent-Disposition: form-data; name=\"comment\"\r\n\r\nmy note\r\n"
                    + "--XyZ\r\nContent-Disposition: form-data; name=\"file\"; filename=\"up.txt\"\r\n"
                    + "Content-Type: text/plain\r\n\r\nline one\r\nline two\r\n--XyZ--\r\n";
                string strPage = svc.Post("/upload", "multipart/form-data; boundary=XyZ", Encoding.ASCII.GetBytes(strBody));
                Assert.Contains("file upload successed.", strPage);
                Assert.Equal("line one\r\nline two", File.ReadAllText(Path.Combine(svc.UploadDir, "up.txt")));
            }
        }

        [Fact]
        public void CgiRunsOnlyWhenPermittedByTheIni()
        {
            using (var svc = new ServiceRun("ExeFilePermit=true", "ExeFilePermitNamePart=mhttp_"))
            {
                foreach (string strName in new[] { "mhttp_echo.cgi", "other.cgi" })
                {
                    string strPath = Path.Combine(svc.WwwDir, strName);
                    File.WriteAllText(strPath, "#!/bin/sh\necho \"args=$1\"\n");
                    ServiceRun.Run("chmod", "+x " + strPath).WaitForExit();
                }
                // The query becomes the script's first argument, so it prints "args=a=1";
                // other.cgi lacks the name part and gets 403, and a permitted name with no file
                // gets 404.
                Assert.Contains("\r\n\r\nargs=a=1\n", svc.Get("/mhttp_echo.cgi?a=1"));
                Assert.StartsWith("HTTP/1.1 403", svc.Get("/other.cgi?a=1"));
                Assert.StartsWith("HTTP/1.1 404", svc.Get("/mhttp_none.cgi"));
                Assert.Contains("CGI  ?a=1", svc.Log());

                // The ini is changed while the service runs, and the next request is refused, so
                // the setting takes effect without a restart.
                svc.SetIni("ExeFilePermit=false");
                Assert.StartsWith("HTTP/1.1 403", svc.Get("/mhttp_echo.cgi?a=1"));
            }
        }

        [Fact]
        public void AccessControlRefusesSilentlyAndLetsPermittedPrefixIn()
        {
            using (var svc = new ServiceRun("HttpAcceptPermitMode=deny", "HttpAcceptDomains=127.0.0.2/31;permit"))
            {
                File.WriteAllText(Path.Combine(svc.WwwDir, "Top.htm"), "welcome");
                using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    // the refused session is cut at once: no answer, the receive ends long before its timeout
                    // (closed with the request unread, the server's end may reset rather than close)
                    s.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.4"), 0));
                    s.ReceiveTimeout = 10000;
                    s.Connect(IPAddress.Loopback, svc.Port);
                    s.Send(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n"));
                    int n;
                    // A reset counts as the same outcome as an orderly close (n = 0); a timeout
                    // would throw and fail the test.
                    try { n = s.Receive(new byte[1024]); }
                    catch (SocketException e) when (e.SocketErrorCode == SocketError.ConnectionReset) { n = 0; }
                    Assert.Equal(0, n);
                }
                // Exactly one log line records the cut for the refused address.
                Assert.Equal(1, Regex.Matches(svc.Log(), "セキュリティ設定による接続切断  FromIP: 127.0.0.4").Count);
                Assert.EndsWith("\r\n\r\nwelcome", svc.Get("/", "127.0.0.2"));
            }
        }
    }
}
