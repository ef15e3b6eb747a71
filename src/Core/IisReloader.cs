/*
 * Restarts IIS by running iisreset and reports progress through a logger the caller supplies. Log
 * calls are wrapped so that an exception from the logger only sets a flag and the restart goes on.
 * Output and error lines stream to the same wrapper from the process's reader callbacks. The
 * result is true only when iisreset exits with code zero within the wait and every log call
 * succeeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace SslChain.Core
{
    internal static class IisReloader
    {
        public static bool Reload(Action<string> log)
        {
            int logFailed = 0;
            // logFailed is set with Interlocked because the output and error handlers may call
            // write from other threads.
            var write = new Action<string>(delegate(string message)
            {
                try { log(message); } catch { Interlocked.Exchange(ref logFailed, 1); }
            });
            try
            {
                string system = Environment.SystemDirectory;
                // A 32-bit process on 64-bit Windows sees the redirected system folder, so
                // Sysnative is used to reach the real 64-bit System32.
                if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                {
                    system = Path.Combine(Directory.GetParent(system).FullName, "Sysnative");
                }
                string iisReset = Path.Combine(system, "iisreset.exe");
                if (!File.Exists(iisReset))
                {
                    throw new FileNotFoundException("未找到 iisreset.exe，请确认已安装 IIS。", iisReset);
                }

                write("正在重载 IIS，网站服务会短暂中断...");
                using (var process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo(iisReset, "/restart /noforce /timeout:60");
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.OutputDataReceived += new DataReceivedEventHandler(delegate(object sender, DataReceivedEventArgs e)
                    {
                        if (!string.IsNullOrEmpty(e.Data)) write(e.Data);
                    });
                    process.ErrorDataReceived += new DataReceivedEventHandler(delegate(object sender, DataReceivedEventArgs e)
                    {
                        if (!string.IsNullOrEmpty(e.Data)) write(e.Data);
                    });
                    process.Start();
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    // The 120-second outer wait leaves room beyond iisreset's own 60-second
                    // timeout; on expiry the process is killed if possible and the state is
                    // reported as unknown.
                    if (!process.WaitForExit(120000))
                    {
                        try { process.Kill(); } catch { }
                        throw new TimeoutException("IIS 重载超时，服务状态未知，请检查 IIS 服务状态。");
                    }
                    // The untimed wait lets the asynchronous output handlers deliver their last
                    // lines before the exit code is read.
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new InvalidOperationException("iisreset 退出码: " + process.ExitCode + "，请检查日志和 IIS 服务状态。");
                    }
                }
                write("IIS 重载成功。");
                return logFailed == 0;
            }
            catch (Exception error)
            {
                // Every failure, including a missing executable, a timeout or a non-zero exit, is
                // logged and turned into false rather than thrown.
                write("IIS 重载失败: " + error.Message);
                return false;
            }
        }
    }
}
