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
        [Fact]
        public void UpdateCheckDownloadsTheNewerVersionAndAsksToRestart()
        {
            string repo = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
            string server = Directory.GetFiles(Path.Combine(repo, "stubs/UpdateServer/bin"), "UpdateServer.dll", SearchOption.AllDirectories).First();
            string file = Path.Combine(Path.GetTempPath(), "BrateTorNew.exe");
            byte[] newProgram = Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(file, newProgram);
            // CheckUpdate joins the folder as BaseDirectory + version.
            string downloadFolder = AppDomain.CurrentDomain.BaseDirectory + "134";
            int port = ProgramHost.FreePort();
            Process updateServer = Process.Start(new ProcessStartInfo("dotnet", "\"" + server + "\" " + port + " \"" + file + "\" 134") { UseShellExecute = false });
            try
            {
                WaitFor(() => Listening(port + 1));
                GlobalVariable.getInstance.codepage = 1252;
                CheckUpdate checkUpdate = new CheckUpdate("127.0.0.1", port.ToString());

                checkUpdate.updateCheck(0);

                WaitFor(() => checkUpdate.frmRestart.Visible);
                Assert.Equal("Program Restart", checkUpdate.frmRestart.PassTitle);
                Assert.Equal(newProgram, File.ReadAllBytes(Path.Combine(downloadFolder, "BrateTorNew.exe")));
                checkUpdate.frmRestart.Invoke((MethodInvoker)(() => checkUpdate.frmRestart.DialogResult = DialogResult.Cancel));
            }
            finally
            {
                updateServer.Kill();
                File.Delete(file);
                Directory.Delete(downloadFolder, true);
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
            for (int i = 0; i < 300 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }
    }
}
