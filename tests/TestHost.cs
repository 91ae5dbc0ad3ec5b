/*
 * Runs the program as a real service for the end-to-end tests and acts as its client. ServiceRun
 * gives each run a temporary folder holding copies of the executable and the shipped ini, and
 * rewrites ini keys for its own port and folders. It then launches mono-service and waits for the
 * pid in the lock file and for the port to accept connections. Tests send raw HTTP through Http,
 * Get and Post and read back the ini and the logs. Dispose stops the process by pid and removes
 * the folder; WaitFor is the shared polling loop, and Peer holds a helper process for the length
 * of a using block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using nsSvcMHttp;
using Xunit;

// ports 514, 23 and 80 are fixed in the code, and the in-process tests share the output folder's mhttp.ini
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MHttp.Tests
{
    // mhttp.exe -service under mono-service in a folder of its own, with its own mhttp.ini and port
    public sealed class ServiceRun : IDisposable
    {
        /// <summary>
        /// One encoding serves the ini, the logs, the requests and the answers, so Japanese text
        /// keeps its bytes through all of them.
        /// </summary>
        public static readonly Encoding Sjis = Encoding.GetEncoding("shift_jis");
        public static string BinDir => Path.GetDirectoryName(typeof(IniInfo).Assembly.Location);
        /// <summary>
        /// Walks up from the output folder to the first ancestor that holds a stubs folder; if
        /// there is none, the walk reaches the root, GetDirectoryName returns null and Path.Combine
        /// throws.
        /// </summary>
        public static string StubsDir
        {
            get
            {
                string strDir = BinDir;
                while (!Directory.Exists(Path.Combine(strDir, "stubs")))
                    strDir = Path.GetDirectoryName(strDir);
                return Path.Combine(strDir, "stubs");
            }
        }

        /// <summary>
        /// Dir is the run's own folder, and WwwDir and UploadDir are the folders inside it that the
        /// ini points the service at.
        /// </summary>
        public readonly string Dir, WwwDir, UploadDir;
        public readonly int Port;
        /// <summary>
        /// The pid read from mono-service's lock file, which Dispose uses to signal the service and
        /// wait for it to stop.
        /// </summary>
        private readonly int m_nPid;

        public ServiceRun(params string[] settings)
        {
            Dir = NewTempDir();
            WwwDir = Directory.CreateDirectory(Path.Combine(Dir, "www")).FullName;
            UploadDir = Directory.CreateDirectory(Path.Combine(Dir, "upload")).FullName;
            foreach (string strName in new[] { "mhttp.exe", "mhttp.exe.config", "MHttp.ico", "libuser32.so" })
                File.Copy(Path.Combine(BinDir, strName), Path.Combine(Dir, strName));
            // the shipped ini: the in-process tests change the one in the output folder
            File.Copy(Path.Combine(StubsDir, "..", "src", "mhttp.ini"), Path.Combine(Dir, "mhttp.ini"));
            Port = FreePort();
            // The three run-specific keys come first, so a caller's setting for the same key is
            // applied later and replaces them, because SetIni writes each setting in turn.
            var lstSettings = new List<string> { "HttpTopDir=" + WwwDir, "HttpUploadDir=" + UploadDir, "HttpPort=" + Port };
            lstSettings.AddRange(settings);
            SetIni(lstSettings.ToArray());

            string strLock = Path.Combine(Dir, "svc.lock");
            // The launcher exiting does not mean the service is ready, so readiness is judged by
            // the lock file receiving the pid and then by the port accepting a connection.
            Run("mono-service", "-l:" + strLock + " -d:" + Dir + " " + Path.Combine(Dir, "mhttp.exe") + " -service").WaitForExit();
            // The file may exist before its pid is written, hence the non-empty check before
            // parsing.
            WaitFor(() => File.Exists(strLock) && File.ReadAllText(strLock).Trim().Length > 0, "the lock file");
            m_nPid = int.Parse(File.ReadAllText(strLock).Trim());
            WaitForPort(Port);
        }

        public void SetIni(params string[] settings)
        {
            string strIni = Path.Combine(Dir, "mhttp.ini");
            var lstLines = new List<string>(File.ReadAllLines(strIni, Sjis));
            foreach (string strSetting in settings)
            {
                string strKey = strSetting.Substring(0, strSetting.IndexOf('=') + 1);
                lstLines[lstLines.FindIndex(l => l.StartsWith(strKey))] = strSetting;
            }
            File.WriteAllLines(strIni, lstLines, Sjis);
        }

        /// <summary>
        /// Returns the text after "key=" on the first matching line, or null when no line has that
        /// key.
        /// </summary>
        public string Ini(string strKey)
        {
            foreach (string strLine in File.ReadAllLines(Path.Combine(Dir, "mhttp.ini"), Sjis))
                if (strLine.StartsWith(strKey + "="))
                    return strLine.Substring(strKey.Length + 1);
            return null;
        }

        /// <summary>
        /// Joins every matching file in the run folder, in the order Directory.GetFiles returns
        /// them, so a search over the text does not depend on which log file holds the line.
        /// </summary>
        public string Log(string strPattern = "log*.txt")
        {
            var sb = new StringBuilder();
            foreach (string strFile in Directory.GetFiles(Dir, strPattern))
                sb.Append(File.ReadAllText(strFile, Sjis));
            return sb.ToString();
        }

        // a request as a browser sends it, the connection closed by the server after its answer
        public string Http(string strRequest, string strLocalIp = null, byte[] byarBody = null)
        {
            using (var s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                if (strLocalIp != null)
                    s.Bind(new IPEndPoint(IPAddress.Parse(strLocalIp), 0));
                // The 2-second timeout ends the read when an answer lacks Content-Length or
                // arrives short; the SocketException is swallowed and the partial answer is
                // returned.
                s.ReceiveTimeout = 2000;
                s.Connect(IPAddress.Loopback, Port);
                s.Send(Sjis.GetBytes(strRequest));
                if (byarBody != null)
                    s.Send(byarBody);
                var ms = new MemoryStream();
                var byarBuf = new byte[65536];
                try
                {
                    // the server keeps the session open: the answer ends with its Content-Length
                    int n;
                    // IsComplete is checked before each receive, so reading stops as soon as the
                    // declared body is in; a Receive of 0 means the server closed.
                    while (!IsComplete(ms.ToArray()) && (n = s.Receive(byarBuf)) > 0)
                        ms.Write(byarBuf, 0, n);
                }
                catch (SocketException)
                {
                }
                return Sjis.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Decodes as ASCII, which gives one char per byte, so string offsets equal byte offsets.
        /// The answer is complete once the bytes after the blank line reach the Content-Length
        /// value: with the blank line found at offset 120 and "Content-Length: 5", 120+4+5 = 129
        /// bytes are needed. Without both markers the result stays false.
        /// </summary>
        private static bool IsComplete(byte[] byarData)
        {
            string strData = Encoding.ASCII.GetString(byarData);
            int nHead = strData.IndexOf("\r\n\r\n");
            int nLen = strData.IndexOf("Content-Length: ");
            return nHead >= 0 && nLen >= 0
                && byarData.Length - nHead - 4 >= int.Parse(strData.Substring(nLen + 16, strData.IndexOf('\r', nLen) - nLen - 16));
        }

        public string Get(string strPath, string strLocalIp = null)
        {
            return Http("GET " + strPath + " HTTP/1.1\r\nHost: localhost\r\nConnection: Close\r\n\r\n", strLocalIp);
        }

        public string Post(string strPath, string strContentType, byte[] byarBody)
        {
            // Content-Length is the body's byte count, and Http sends the body right after this
            // header.
            return Http("POST " + strPath + " HTTP/1.1\r\nHost: localhost\r\nConnection: Close\r\nContent-Type: " + strContentType
                + "\r\nContent-Length: " + byarBody.Length + "\r\n\r\n", null, byarBody);
        }

        public void Dispose()
        {
            // SIGTERM lets the service stop on its own; the process's /proc entry vanishing shows
            // it has gone before the folder is deleted, and an IOException from the delete leaves
            // the folder behind.
            Run("kill", "-TERM " + m_nPid).WaitForExit();
            WaitFor(() => !Directory.Exists("/proc/" + m_nPid), "the service to stop");
            try
            {
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }

        public static string NewTempDir()
        {
            // The GUID in "N" format, 32 hex digits without hyphens, keeps each run's folder name
            // distinct.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mhttp-test-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused port; the listener is stopped at once, so
            // the service can bind the port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int nPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return nPort;
        }

        public static Process Run(string strFile, string strArgs)
        {
            // UseShellExecute must be false for standard error to be redirected.
            var psi = new ProcessStartInfo(strFile, strArgs) { UseShellExecute = false, RedirectStandardError = true };
            return Process.Start(psi);
        }

        // a stand-in from stubs/ (or Debian's aiosmtpd), running until disposed
        public static Process StartPeer(int nPort, string strArgs)
        {
            Process p = Run("/usr/bin/python3", strArgs);
            WaitForPort(nPort);
            return p;
        }

        public static void WaitForPort(int nPort)
        {
            // A port counts as ready once a loopback TCP connect succeeds; each refused attempt
            // returns false and WaitFor tries again.
            WaitFor(() =>
            {
                try
                {
                    using (var c = new TcpClient())
                    {
                        c.Connect(IPAddress.Loopback, nPort);
                        return true;
                    }
                }
                catch (SocketException)
                {
                    return false;
                }
            }, "port " + nPort);
        }

        /// <summary>
        /// Polls every 100 ms until fnDone returns true, and throws a TimeoutException naming
        /// strWhat once nSeconds (30 by default) have passed; fnDone runs at least once, even with
        /// zero seconds.
        /// </summary>
        public static void WaitFor(Func<bool> fnDone, string strWhat, int nSeconds = 30)
        {
            DateTime dteEnd = DateTime.Now.AddSeconds(nSeconds);
            while (!fnDone())
            {
                if (DateTime.Now > dteEnd)
                    throw new TimeoutException("waited for " + strWhat);
                Thread.Sleep(100);
            }
        }
    }

    // a stand-in process, killed when disposed
    public sealed class Peer : IDisposable
    {
        private readonly Process m_p;
        public Peer(int nPort, string strArgs) { m_p = ServiceRun.StartPeer(nPort, strArgs); }
        public void Dispose()
        {
            // WaitForExit makes sure the killed process is gone before Dispose returns.
            m_p.Kill();
            m_p.WaitForExit();
        }
    }
}
