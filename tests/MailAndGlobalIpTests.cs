using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace MHttp.Tests
{
    // syslog, the mail command, the global IP, the logs and -register, through the service started by mono-service and the stand-ins
    public class MailAndGlobalIpTests
    {
        private static string Stub(string strName) => Path.Combine(ServiceRun.StubsDir, strName);

        // the POP3 stand-in on a mailbox folder (the command mail's Date has no weekday) and aiosmtpd keeping what it gets in a Maildir
        private static void WithMailPeers(System.Action<string, string, string[]> fnRun, params string[] settings)
        {
            // Mail 1 comes from the allowed domain and mail 2 from another one, so one run shows
            // both a reply and a filtered sender.
            string strDir = ServiceRun.NewTempDir();
            string strBox = Directory.CreateDirectory(Path.Combine(strDir, "box")).FullName;
            string strSent = Path.Combine(strDir, "sent");
            File.WriteAllText(Path.Combine(strBox, "1.eml"), "From: a@allowed.example\r\nDate: 10 Dec 2026 10:00:00 +0900\r\nSubject: URLcome\r\n\r\nplease\r\n");
            File.WriteAllText(Path.Combine(strBox, "2.eml"), "From: b@other.example\r\nSubject: URLcome\r\n\r\nplease\r\n");
            int nPop3 = ServiceRun.FreePort(), nSmtp = ServiceRun.FreePort();
            using (new Peer(nPop3, Stub("pop3d.py") + " " + nPop3 + " mhttp secret " + strBox))
            using (new Peer(nSmtp, "-m aiosmtpd -n -l 127.0.0.1:" + nSmtp + " -c aiosmtpd.handlers.Mailbox " + strSent))
            {
                // Deny mode with only allowed.example listed lets mail 1 through; settings from
                // the caller are appended after these.
                var lstSettings = new System.Collections.Generic.List<string> {
                    "MailWatch_WatchPop3ServerPort=" + nPop3, "MailWatch_WatchPop3Password=secret",
                    "MailReturn_SMTPServerPort=" + nSmtp, "PermitMode=deny", "AccessDomains=allowed.example" };
                lstSettings.AddRange(settings);
                // The callback gets the mailbox folder, the Maildir "new" folder where aiosmtpd
                // drops delivered mail, and the settings.
                fnRun(strBox, Path.Combine(strSent, "new"), lstSettings.ToArray());
            }
            // The temp folder is removed only after both peers are disposed.
            Directory.Delete(strDir, true);
        }

        private static string WaitForReply(string strSentNew)
        {
            // Returns the first delivered mail as soon as any exists.
            ServiceRun.WaitFor(() => Directory.Exists(strSentNew) && Directory.GetFiles(strSentNew).Length > 0, "the reply mail");
            return File.ReadAllText(Directory.GetFiles(strSentNew)[0]);
        }

        [Fact]
        public void MailCommandRepliesToAllowedSenderWithTheSyslogIp()
        {
            WithMailPeers((strBox, strSentNew, settings) =>
            {
                using (var svc = new ServiceRun(settings))
                {
                    // The reply goes to mail 1's sender and links the given syslog IP with the
                    // service's own port; mail 1 is deleted once answered, while mail 2 stays and
                    // its sender is logged as filtered.
                    string strReply = WaitForReply(strSentNew);
                    Assert.Contains("X-RcptTo: a@allowed.example", strReply);
                    Assert.Contains("Subject: Re: URLcome", strReply);
                    Assert.Contains("http://198.51.100.7:" + svc.Port + "/", strReply);
                    ServiceRun.WaitFor(() => !File.Exists(Path.Combine(strBox, "1.eml")), "the command mail to be deleted");
                    Assert.True(File.Exists(Path.Combine(strBox, "2.eml")));
                    Assert.Contains("許可されない宛先からメールコマンドが来たためフィルタしました。:b@other.example", svc.Log());
                    // The debug log is written because DebugLogOutput=true is passed.
                    Assert.Contains("Mail : polling start", svc.Log("debug.txt"));
                }
            }, "SyslogFirstPppIpAddress=198.51.100.7", "DebugLogOutput=true");
        }

        [Fact]
        public void Prs300IpReachesTheMailReply()
        {
            using (new Peer(80, Stub("prs300.py") + " routeruser routerpass 203.0.113.9"))
            {
                WithMailPeers((strBox, strSentNew, settings) =>
                {
                    using (var svc = new ServiceRun(settings))
                    {
                        Assert.Contains("http://203.0.113.9:" + svc.Port + "/", WaitForReply(strSentNew));
                    }
                }, "PRS300Modem_IpAskEnable=true", "PRS300Modem_UserName=routeruser", "PRS300Modem_Password=routerpass");
            }
        }

        [Fact]
        public void SyslogDatagramIsLoggedAndSetsTheGlobalIp()
        {
            using (var svc = new ServiceRun())
            using (var udp = new UdpClient())
            {
                // Inside the wait below, Send returns the byte count, so the ini is read only
                // right after each send.
                byte[] byarMsg = Encoding.ASCII.GetBytes("<30>Dec 10 10:00:00 router: PPPoE1 get IP:203.0.113.44");
                // sent again on each poll: the syslog socket may be bound after the web port answers
                ServiceRun.WaitFor(() => udp.Send(byarMsg, byarMsg.Length, new IPEndPoint(IPAddress.Loopback, 514)) > 0
                    && svc.Ini("SyslogFirstPppIpAddress") == "203.0.113.44", "the syslog IP in the ini");
                // The log line pairs the sender address with the raw datagram.
                Assert.Contains("SyslogD  :FROM 127.0.0.1 DATA: <30>Dec 10 10:00:00 router: PPPoE1 get IP:203.0.113.44", svc.Log());
                // text that is no address is logged but not stored (the next datagram shows the first was handled)
                foreach (string strMsg in new[] { "PPPoE1 get IP:unknown", "PPPoE1 up" })
                    udp.Send(Encoding.ASCII.GetBytes(strMsg), strMsg.Length, new IPEndPoint(IPAddress.Loopback, 514));
                ServiceRun.WaitFor(() => svc.Log().Contains("DATA: PPPoE1 up"), "the second datagram in the log");
                // Neither later datagram changed the stored IP.
                Assert.Equal("203.0.113.44", svc.Ini("SyslogFirstPppIpAddress"));
            }
        }

        [Fact]
        public void Nv3ModemIpIsStoredByTheTray()
        {
            using (new Peer(23, Stub("nv3modem.py") + " admin modempass 203.0.113.7"))
            using (var svc = new ServiceRun("NV3Modem_IpAskEnable=true", "NV3Modem_UserName=admin", "NV3Modem_Password=modempass"))
            {
                ServiceRun.WaitFor(() => svc.Ini("SyslogFirstPppIpAddress") == "203.0.113.7", "the NV3 IP in the ini");
            }
        }

        [Fact]
        public void RegisterWithoutServiceControlManagerFailsWithReason()
        {
            // Both failure paths of RegisterService name sc.exe in their message, which Main
            // writes to stderr before returning 1.
            var p = ServiceRun.Run("mono", Path.Combine(ServiceRun.BinDir, "mhttp.exe") + " -register");
            string strErr = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(1, p.ExitCode);
            Assert.Contains("sc.exe", strErr);
        }
    }
}
