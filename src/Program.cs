/*
 * Starts a single-instance Windows Forms launcher whose entry code and customer name come from
 * --code= and --customer= arguments, or else from the executable's file name. A named mutex
 * decides which process owns the session. The owner records its process id in a file under local
 * application data, runs MainForm, and on exit deletes that record only if it still holds its own
 * id. A later launch that carries a code closes the running owner, found through that record or by
 * window title, and starts the executable again with the new code and a URL-safe Base64 customer
 * argument.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace JaldaZo.RemoteLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Kept in a static field so the mutex handle stays open for the whole of Main rather than
        /// ending with a local variable.
        /// </summary>
        private static Mutex singleInstance;

        [STAThread]
        private static void Main(string[] args)
        {
            string code = ParseCode(args);
            string customer = ParseCustomer(args);
            bool createdNew;
            // The Local\ prefix scopes the name to the current session. createdNew is true only
            // for the process that created the mutex and so owns it.
            singleInstance = new Mutex(true, @"Local\JaldaZoRemoteLauncher", out createdNew);
            if (!createdNew)
            {
                // 先关闭本进程的互斥体句柄，新启动的实例才能独占它。
                singleInstance.Close();
                // A second launch without a code simply exits and leaves the running instance
                // untouched.
                if (code.Length > 0)
                {
                    // 新的入口 code 不能直接传给旧实例，需关闭旧实例后以新 code 重新启动。
                    RestartWithNewCode(code, customer);
                }
                return;
            }
            try
            {
                // The record is written before the window opens, so a later launch can find this
                // process by id instead of by window title.
                WriteOwnerProcessId();
                // The |= keeps any protocols that are already enabled and adds TLS 1.2.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(code, customer));
            }
            finally
            {
                // Runs even if MainForm throws, so the record and the mutex are released on every
                // exit path.
                DeleteOwnerProcessId();
                if (singleInstance != null) singleInstance.Dispose();
            }
        }

        private static string AppFolderPath()
        {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JaldaZoRemote");
        }

        private static string OwnerProcessPath()
        {
            return System.IO.Path.Combine(AppFolderPath(), "launcher.pid");
        }

        private static void WriteOwnerProcessId()
        {
            try
            {
                System.IO.Directory.CreateDirectory(AppFolderPath());
                System.IO.File.WriteAllText(
                    OwnerProcessPath(),
                    Process.GetCurrentProcess().Id.ToString(),
                    System.Text.Encoding.ASCII);
            }
            catch
            {
                // 无法记录主程序进程时仍可继续启动，但换企业必须退回窗口标题识别。
            }
        }

        private static void DeleteOwnerProcessId()
        {
            try
            {
                string path = OwnerProcessPath();
                if (!System.IO.File.Exists(path)) return;
                int recordedId;
                // The id check stops an instance from deleting a record that another instance has
                // since overwritten.
                if (int.TryParse(System.IO.File.ReadAllText(path).Trim(), out recordedId)
                    && recordedId == Process.GetCurrentProcess().Id)
                {
                    System.IO.File.Delete(path);
                }
            }
            catch
            {
                // 记录清理失败不影响当前程序退出。
            }
        }

        private static bool RestartWithNewCode(string code, string customer)
        {
            try
            {
                Process oldProcess = null;
                int recordedId;
                // GetProcessById throws when no process has that id, and the catch below treats
                // that as no old instance.
                if (System.IO.File.Exists(OwnerProcessPath())
                    && int.TryParse(System.IO.File.ReadAllText(OwnerProcessPath()).Trim(), out recordedId))
                {
                    try
                    {
                        oldProcess = Process.GetProcessById(recordedId);
                        // 记录写入之后才启动的进程只是复用了该进程号，不是旧实例。
                        if (oldProcess.StartTime > System.IO.File.GetLastWriteTime(OwnerProcessPath()))
                            oldProcess = null;
                    }
                    catch { oldProcess = null; }
                }
                // 没有进程记录文件时，只能沿用窗口标题识别。
                if (oldProcess == null)
                {
                    // The fallback takes the first other process whose main window title starts
                    // with the launcher's title prefix.
                    foreach (Process process in Process.GetProcesses())
                    {
                        try
                        {
                            if (process.Id != Process.GetCurrentProcess().Id
                                && process.MainWindowTitle.StartsWith("新创远程", StringComparison.Ordinal))
                            {
                                oldProcess = process;
                                break;
                            }
                        }
                        catch
                        {
                            // 无权读取或进程退出时跳过。
                        }
                    }
                }
                // The old process is first asked to close its window; it is killed only if it is
                // still running after 5 seconds, and then gets up to 3 more seconds to exit.
                if (oldProcess != null && !oldProcess.HasExited)
                {
                    try { oldProcess.CloseMainWindow(); }
                    catch { /* ignore */ }
                    // 等待 5 秒后强制结束，避免新 EXE 被误判为“已经打开”。
                    if (!oldProcess.WaitForExit(5000))
                    {
                        try { oldProcess.Kill(); }
                        catch { /* ignore */ }
                        try { oldProcess.WaitForExit(3000); }
                        catch { /* ignore */ }
                    }
                }
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = Application.ExecutablePath;
                // The customer is encoded as unpadded URL-safe Base64, so "AB" becomes "QUI=" and
                // then "QUI". The code needs no quoting because ParseCode only yields letters,
                // digits, '_' and '-'.
                startInfo.Arguments = "--code=" + code + " --customer=" + Convert.ToBase64String(
                    System.Text.Encoding.UTF8.GetBytes(customer)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                startInfo.UseShellExecute = false;
                startInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                Process.Start(startInfo);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("切换企业远程入口失败：" + ex.Message, "新创远程 1.9.6");
                return false;
            }
        }

        private static string ParseCode(string[] args)
        {
            foreach (string argument in args ?? new string[0])
            {
                // The first argument with this prefix wins, and the prefix match ignores case.
                if (argument.StartsWith("--code=", StringComparison.OrdinalIgnoreCase))
                    return NormalizeCode(argument.Substring("--code=".Length));
            }
            string fileName = System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            // Captures 20 to 64 code characters after the support prefix. The negative lookahead
            // stops the capture before "-customer-", so a name like
            // "...support-<code>-customer-QUI" yields only the code part.
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                fileName,
                @"jaldazo-support-((?:(?!-customer-)[A-Za-z0-9_-]){20,64})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value : "";
        }

        private static string ParseCustomer(string[] args)
        {
            foreach (string argument in args ?? new string[0])
            {
                if (argument.StartsWith("--customer=", StringComparison.OrdinalIgnoreCase))
                    return DecodeCustomer(argument.Substring("--customer=".Length));
            }
            string fileName = System.IO.Path.GetFileNameWithoutExtension(Application.ExecutablePath);
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                fileName,
                @"-customer-([A-Za-z0-9_-]{2,256})$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return match.Success ? DecodeCustomer(match.Groups[1].Value) : "";
        }

        private static string DecodeCustomer(string value)
        {
            try
            {
                // Reverses the encoding in RestartWithNewCode and pads to a multiple of 4, so
                // "QUI" becomes "QUI=" and decodes to "AB". A length that leaves a remainder of 1
                // is still invalid after padding, and FromBase64String then throws, giving "".
                string normalized = (value ?? "")
                    .Replace('-', '+')
                    .Replace('_', '/');
                while ((normalized.Length & 3) != 0) normalized += "=";
                string decoded = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(normalized)).Trim();
                // The trimmed name is capped at 100 characters.
                return decoded.Length > 100 ? decoded.Substring(0, 100) : decoded;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Accepts either a bare code or a URL containing "://", whose "code" query parameter is
        /// taken. The result must be 20 to 64 letters, digits, '_' or '-', and anything else
        /// becomes "".
        /// </summary>
        internal static string NormalizeCode(string value)
        {
            value = (value ?? "").Trim();
            if (value.IndexOf("://", StringComparison.Ordinal) >= 0)
            {
                try
                {
                    Uri uri = new Uri(value);
                    value = System.Web.HttpUtility.ParseQueryString(uri.Query)["code"] ?? "";
                }
                catch
                {
                    return "";
                }
            }
            return System.Text.RegularExpressions.Regex.IsMatch(value, @"^[A-Za-z0-9_-]{20,64}$")
                ? value
                : "";
        }
    }
}
