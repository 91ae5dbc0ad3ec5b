/*
 * Entry point chosen by the first argument. -register and -unregister run sc.exe through
 * RegisterService and return 1 with the reason on failure. -service hands the process to the
 * service host, and anything else opens the setup form. The registered command line ends in
 * -service, which is how a service start reaches that branch.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

namespace nsSvcMHttp
{
	public class MHttpMain
	{
		public const string SERVICE_NAME = "MT Service テストですよ";

		[STAThread]
		public static int Main(string[] args)
		{
			// Only the first argument counts, compared in lower case; no argument or an unknown
			// one opens frmSetup.
			string	strArg = (args.Length > 0) ? args[0].ToLower() : "";
			string	strErr;
			switch (strArg)
			{
				case "-register":
				case "-unregister":
					if (RegisterService(strArg == "-register", out strErr) == false)
					{
						Console.Error.WriteLine(strErr);
						return 1;
					}
					Console.WriteLine(strArg == "-register" ? "サービスを登録しました。" : "サービスの登録を解除しました。");
					return 0;
				case "-service":
					ServiceBase.Run(new SvcMHttp());
					return 0;
			}
			Application.Run(new frmSetup());
			return 0;
		}

		/// <summary>
		/// 　サービスをサービスコントロールマネージャに登録 / 登録解除します。(sc.exe)
		/// 　失敗した場合は false と理由を返します。
		/// </summary>
		public static bool RegisterService(bool blRegister, out string strErr)
		{
			string	strArgs;
			if (blRegister)
			{
				// The exe path is quoted inside binPath so a path with spaces survives; sc.exe
				// expects the space after "binPath=" and "start=".
				strArgs = "create \"" + SERVICE_NAME + "\" binPath= \"\\\"" + Assembly.GetExecutingAssembly().Location + "\\\" -service\" start= auto";
			}
			else
			{
				strArgs = "delete \"" + SERVICE_NAME + "\"";
			}
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo("sc.exe", strArgs);
				psi.UseShellExecute = false;
				psi.RedirectStandardOutput = true;
				psi.CreateNoWindow = true;
				using (Process p = Process.Start(psi))
				{
					// All output is read before WaitForExit so sc.exe cannot block on a full
					// output pipe.
					string strOut = p.StandardOutput.ReadToEnd();
					p.WaitForExit();
					if (p.ExitCode != 0)
					{
						strErr = "sc.exe " + strArgs + " : " + strOut.Trim();
						return false;
					}
				}
			}
			catch (Exception e)
			{
				strErr = "sc.exe を実行できません : " + e.Message;
				return false;
			}
			strErr = null;
			return true;
		}
	}
}
