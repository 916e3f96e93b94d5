/*
 * Checks the update download against the UpdateServer program from stubs, run as a separate dotnet
 * process. A newer version must be saved in the version folder and a restart prompt must open. A
 * download cut off by killing the server must leave no file behind. RunUpdateServer starts the
 * server, waits until it accepts connections, runs the test, then closes prompts, stops the
 * process and removes the files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BrateTor.Tests
{
    public class UpdateTests
    {
        // CheckUpdate joins the folder as BaseDirectory + version.
        private static readonly string DownloadFolder = AppDomain.CurrentDomain.BaseDirectory + "134";
        private static readonly string Downloaded = Path.Combine(DownloadFolder, "BrateTorNew.exe");

        [Fact]
        public void UpdateCheckDownloadsTheNewerVersionAndAsksToRestart()
        {
            // Each byte is i*7 wrapped to a byte (i=40 gives 280-256=24), so the saved file must
            // match in content and order.
            byte[] newProgram = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            RunUpdateServer(newProgram, (port, updateServer) =>
            {
                CheckUpdate checkUpdate = new CheckUpdate("127.0.0.1", port.ToString());
                checkUpdate.updateCheck(0);

                WaitFor(() => checkUpdate.frmRestart.Visible);
                Assert.Equal("Program Restart", checkUpdate.frmRestart.PassTitle);
                Assert.Equal(newProgram, File.ReadAllBytes(Downloaded));
            });
        }

        [Fact]
        public void DownloadCutOffMidwayLeavesNoPartialFile()
        {
            // 64 << 20 is 67,108,864 bytes, which keeps the download running long enough to kill
            // the server partway through.
            RunUpdateServer(new byte[64 << 20], (port, updateServer) =>
            {
                CheckUpdate checkUpdate = new CheckUpdate("127.0.0.1", port.ToString());
                checkUpdate.updateCheck(0);

                WaitFor(() => File.Exists(Downloaded) && new FileInfo(Downloaded).Length > 0);
                updateServer.Kill();
                // The partial file must be gone within WaitFor's limit.
                WaitFor(() => !File.Exists(Downloaded));
            });
        }

        /// <summary>
        /// Runs the update server stand-in serving the file as version 134, then the test with its
        /// port and process; afterwards closes a restart prompt the test left open and removes what was downloaded.
        /// </summary>
        private static void RunUpdateServer(byte[] newProgram, Action<int, Process> test)
        {
            // Five levels up from the test output folder is taken as the folder that holds
            // stubs/UpdateServer.
            string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            string server = Directory.GetFiles(Path.Combine(repo, "stubs/UpdateServer/bin"), "UpdateServer.dll", SearchOption.AllDirectories).First();
            string file = Path.Combine(Path.GetTempPath(), "BrateTorNew.exe");
            File.WriteAllBytes(file, newProgram);
            int port = ProgramHost.FreePort();
            Process updateServer = Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\" " + port + " \"" + file + "\" 134") { UseShellExecute = false });
            try
            {
                // The server counts as ready once port+1 accepts a connection.
                WaitFor(() => Listening(port + 1));
                // GlobalVariable keeps values from earlier tests, so its codepage is set here.
                GlobalVariable.getInstance.codepage = 1252;
                test(port, updateServer);
            }
            finally
            {
                // The prompts run on another thread, so each is cancelled through Invoke.
                foreach (FrmRestart prompt in Application.OpenForms.OfType<FrmRestart>().Where(form => form.Visible).ToList())
                {
                    prompt.Invoke((MethodInvoker)(() => prompt.DialogResult = DialogResult.Cancel));
                }
                if (!updateServer.HasExited)
                {
                    updateServer.Kill();
                }
                File.Delete(file);
                if (Directory.Exists(DownloadFolder))
                {
                    Directory.Delete(DownloadFolder, true);
                }
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                new TcpClient("127.0.0.1", port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms up to 300 times (about 30 seconds), then asserts once more so
            // that a timeout fails the test.
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
