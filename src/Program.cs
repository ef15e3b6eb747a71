/*
 * Entry point with two modes: any command-line argument runs a console command, otherwise the
 * WinForms main window starts. The check command lists each personal-store certificate with its
 * chain state, then reports conflict roots. The fix command passes the non-self-signed personal
 * certificates to ChainFixer.FixGeneric with the console logger and prints the counters. Any other
 * command prints usage.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using SslChain.Core;
using SslChain.UI;

namespace SslChain
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args != null && args.Length > 0)
            {
                RunConsole(args);
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        private static void RunConsole(string[] args)
        {
            // Only the first argument is read, lower-cased so the command is case-insensitive.
            string cmd = args[0].ToLowerInvariant();
            Action<string> log = delegate(string m) { TryConsole(m); };

            if (cmd == "check")
            {
                var list = CertStore.EnumerateMyStore();
                foreach (var it in list)
                {
                    ChainState st = ChainChecker.Check(it.Certificate);
                    log(it.Thumbprint + "  " + ChainChecker.StateText(st) + "  " + it.DisplayName);
                }
                log("共 " + list.Count + " 张。");

                var conflicts = ConflictRootDetector.Detect();
                log("冲突根（最短链问题）: " + conflicts.Count + " 个");
                foreach (var c in conflicts)
                    log("  " + c.RootName + "  ->  交叉链上级: " + c.CrossIssuerName);
                return;
            }

            if (cmd == "fix")
            {
                var certs = new System.Collections.Generic.List<X509Certificate2>();
                foreach (var it in CertStore.EnumerateMyStore())
                {
                    // Uses the same subject-equals-issuer test as ChainChecker's self-signed case,
                    // so those certificates are left out of the fix run.
                    if (it.Certificate.Subject != it.Certificate.Issuer)
                        certs.Add(it.Certificate);
                }
                var fixer = new ChainFixer(log);
                FixResult r = fixer.FixGeneric(certs);
                log(string.Format("结果：检查 {0}，修复 {1}，失败 {2}。", r.Checked, r.Fixed, r.Failed));
                log("提示：IIS/SChannel 有缓存，请重绑站点证书或运行 iisreset 后复检。");
                return;
            }

            log("用法: sslchain check | sslchain fix    （无参数启动图形界面）");
        }

        /// <summary>
        /// Any exception from writing to the console is ignored, so logging never interrupts a
        /// command.
        /// </summary>
        private static void TryConsole(string msg)
        {
            try { Console.WriteLine(msg); } catch {}
        }
    }
}
