/*
 * Runs the launcher's real entry point and checks what it shows and how it treats the launcher.pid
 * record and the named single-instance mutex. The entry point runs either on an STA thread inside
 * the test host or as a separate mono process. Windows are read through Application.OpenForms for
 * in-process runs and through xdotool window names for separate ones. Running processes are found
 * by scanning /proc command lines. A second launch is produced by holding the mutex on the calling
 * thread while the entry point runs.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JaldaZo.RemoteLauncher.Tests
{
    // One class, so that no two tests share the data folder, the mutex or the display at once.
    public class LauncherTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own temporary data
        /// folder.
        /// </summary>
        private readonly string dataHome = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        public LauncherTests()
        {
            // PidPath puts the record under this folder, and child processes started later inherit
            // the variable.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            // The JaldaZoRemote subfolder is created up front so that tests can write launcher.pid
            // before any launch.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PidPath));
        }

        public void Dispose()
        {
            try { System.IO.Directory.Delete(dataHome, true); }
            catch { /* a killed copy may still hold its files */ }
        }

        private string PidPath
        {
            get { return System.IO.Path.Combine(dataHome, "JaldaZoRemote", "launcher.pid"); }
        }

        /// <summary>
        /// This is Base64url without padding, for example "a" becomes "YQ==" and then "YQ".
        /// </summary>
        private static string Base64Url(string text)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(text))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        // The program's real start, as the OS calls it.
        private static Thread Start(string[] args)
        {
            // The arguments array is passed as the entry point's single string[] parameter. The
            // STA apartment is required for Windows Forms.
            Thread thread = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            return thread;
        }

        // Returns the window's title and texts; whileOpen runs on its thread before it is closed.
        private static string[] RunWindow(string[] args, Action whileOpen)
        {
            Thread thread = Start(args);
            Form form = null;
            // Polls up to 300 times at 50 ms, about 15 s, until the first open form has a window
            // handle and can accept Invoke.
            for (int i = 0; i < 300 && (form == null || !form.IsHandleCreated); i++)
            {
                Thread.Sleep(50);
                if (Application.OpenForms.Count > 0) form = Application.OpenForms[0];
            }
            string[] texts = null;
            // This runs on the form's own thread, where its controls may be touched. Controls[0]
            // and Controls[1] are the customer and code labels, in the order MainForm adds them.
            // Closing the form ends the message loop so that Join can succeed.
            form.Invoke((MethodInvoker)delegate
            {
                texts = new string[] { form.Text, form.Controls[0].Text, form.Controls[1].Text };
                whileOpen();
                form.Close();
            });
            Assert.True(thread.Join(10000));
            return texts;
        }

        // A second launch, from a process that already holds the single-instance mutex.
        private static void RunSecondLaunch(params string[] args)
        {
            bool created;
            // Passing true takes ownership at once, so the launched entry point finds the mutex
            // taken and acts as a second launch.
            using (Mutex held = new Mutex(true, @"Local\JaldaZoRemoteLauncher", out created))
            {
                Assert.True(Start(args).Join(20000));
                held.ReleaseMutex();
            }
        }

        private static Process StartProcess(string fileName, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            // Output is decoded as UTF-8 because the window names contain Chinese text.
            startInfo.StandardOutputEncoding = System.Text.Encoding.UTF8;
            return Process.Start(startInfo);
        }

        // Whether a process started with these arguments runs now, by its command line.
        private static bool Running(string arguments)
        {
            foreach (string folder in System.IO.Directory.GetDirectories("/proc"))
            {
                try
                {
                    // cmdline separates arguments with NUL, including one after the last. After
                    // the replacement, "a b c " contains " b c " when the arguments "b c" appear
                    // anywhere after the program name.
                    if (System.IO.File.ReadAllText(folder + "/cmdline").Replace('\0', ' ').Contains(" " + arguments + " ")) return true;
                }
                catch { /* not a process, or it has ended */ }
            }
            return false;
        }

        [Fact]
        public void StartShowsCodeAndCustomerAndKeepsOwnerRecordWhileOpen()
        {
            string recorded = null;
            string[] texts = RunWindow(
                new[] { "--code=https://support.example/entry?code=Ab3_dE-fGh1jKl2MnOp9Qr&x=1", "--customer=" + Base64Url("新创科技有限公司") },
                delegate { recorded = System.IO.File.ReadAllText(PidPath); });
            // The test expects the code to be taken from the URL's code parameter and the customer
            // to be decoded from Base64url.
            Assert.Equal(new[] { "新创远程 1.9.6", "客户：新创科技有限公司", "企业远程入口代码：Ab3_dE-fGh1jKl2MnOp9Qr" }, texts);
            Assert.Equal(Process.GetCurrentProcess().Id.ToString(), recorded);
            // The record holds this process's id while the window is open and is gone after it
            // closes.
            Assert.False(System.IO.File.Exists(PidPath));
        }

        // Each start also finds another process's id in launcher.pid on exit, as after a switch.
        [Theory]
        [InlineData("--code=short-code")]
        [InlineData("--code=Ab3_dE-fGh1jKl2MnOp9Q!")]
        [InlineData("--code=https://support.example/entry?x=Ab3_dE-fGh1jKl2MnOp9Qr")]
        public void UnusableCodeAndCustomerShowNoneAndExitLeavesAnotherRecord(string codeArgument)
        {
            // Overwriting the record with "1" while open checks that exit leaves a record it does
            // not own. The three cases are a short code, a code with "!", and a URL without a code
            // parameter.
            string[] texts = RunWindow(
                new[] { codeArgument, "--customer=@@@" },
                delegate { System.IO.File.WriteAllText(PidPath, "1"); });
            Assert.Equal(new[] { "新创远程 1.9.6", "客户：", "未找到企业远程入口代码" }, texts);
            Assert.Equal("1", System.IO.File.ReadAllText(PidPath));
        }

        [Fact]
        public void RenamedCopyShowsCodeAndCustomerFromItsName()
        {
            // The test expects the code and the customer to be read from the file name, around the
            // "-customer-" marker.
            string copy = System.IO.Path.Combine(dataHome, "jaldazo-support-Zx9-Yw8_Vu7Ts6Rq5Po4-customer-" + Base64Url("蓝湾物流") + ".exe");
            System.IO.File.Copy(typeof(MainForm).Assembly.Location, copy);
            Process launcher = StartProcess("mono", "\"" + copy + "\"");
            try
            {
                // Windows of this process's own earlier tests may still be on the display.
                string[] names = new string[0];
                // Polls up to 100 times at 200 ms. xdotool prints one window name per line.
                for (int i = 0; i < 100 && Array.IndexOf(names, "企业远程入口代码：Zx9-Yw8_Vu7Ts6Rq5Po4") < 0; i++)
                {
                    Thread.Sleep(200);
                    Process xdotool = StartProcess("xdotool", "search --name . getwindowname %@");
                    names = xdotool.StandardOutput.ReadToEnd().Split('\n');
                }
                Assert.Contains("企业远程入口代码：Zx9-Yw8_Vu7Ts6Rq5Po4", names);
                Assert.Contains("客户：蓝湾物流", names);
            }
            finally
            {
                // The copy keeps its window open, so it is ended here whether or not the
                // assertions pass.
                launcher.Kill();
            }
        }

        [Fact]
        public void SecondLaunchWithNewCodeEndsRunningCopyAndRestartsWithCodeAndCustomer()
        {
            Process launcher = StartProcess("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --code=Old0Code1Old2Code3Old4");
            // Waits up to about 10 s until the running copy has written its own id into the
            // record.
            for (int i = 0; i < 100 && !(System.IO.File.Exists(PidPath) && System.IO.File.ReadAllText(PidPath) == launcher.Id.ToString()); i++)
            {
                Thread.Sleep(100);
            }
            string customer = Base64Url("北辰医院");
            // The program restarted here is the test host, which ends at once on these arguments.
            bool restarted = false;
            // The restarted program exits almost at once, so /proc is polled for up to 20 s while
            // the second launch runs.
            Thread watcher = new Thread(delegate ()
            {
                for (Stopwatch watch = Stopwatch.StartNew(); !restarted && watch.ElapsedMilliseconds < 20000; )
                {
                    restarted = Running("--code=New9Code8New7Code6New5 --customer=" + customer);
                }
            });
            watcher.Start();
            RunSecondLaunch("--code=New9Code8New7Code6New5", "--customer=" + customer);
            watcher.Join();
            // The second launch must have ended the copy that held the record.
            Assert.True(launcher.HasExited);
            Assert.True(restarted);
            // The restarted copy must find the single-instance mutex free.
            bool created;
            // created is true only if no process holds or has created the mutex name at this
            // point.
            new Mutex(false, @"Local\JaldaZoRemoteLauncher", out created).Close();
            Assert.True(created);
        }

        [Theory]
        [InlineData("--code=bad", false)]
        [InlineData("--code=New9Code8New7Code6New5", true)]
        public void SecondLaunchLeavesRecordedProcessRunning(string codeArgument, bool staleRecord)
        {
            // The id of this unrelated process goes into the record. It must survive a second
            // launch with an unusable code, and also one with a usable code when the record's
            // write time is an hour old.
            Process sleeping = Process.Start("sleep", "60");
            try
            {
                System.IO.File.WriteAllText(PidPath, sleeping.Id.ToString());
                if (staleRecord) System.IO.File.SetLastWriteTime(PidPath, DateTime.Now.AddHours(-1));
                RunSecondLaunch(codeArgument);
                Assert.False(sleeping.HasExited);
            }
            finally
            {
                sleeping.Kill();
            }
        }
    }
}
