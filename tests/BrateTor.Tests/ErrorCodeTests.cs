/*
 * Checks the codes that ZPLPrinter.Proccess and ESCPOSPrinter.Proccess return for requests they
 * refuse, and what happens when the printer port cannot be opened. The Proccess helper writes
 * SwInform.ini and builds FrmMain so that GlobalVariable takes those settings. It then runs the
 * handler for the loaded emulation on one end of a loopback connection, while the test writes the
 * request to the other end and closes its sending side. The port-error test instead runs the whole
 * program through ProgramHost and answers the dialog the server shows.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BrateTor.Tests
{
    /// <summary>
    /// The codes Proccess returns for requests it refuses. TcpServer shows a modal dialog for each,
    /// so these call Proccess directly on a connected client, with the settings FrmMain loads.
    /// </summary>
    public class ErrorCodeTests
    {
        /// <summary>
        /// Only the Upgrade and Sec-WebSocket-Key headers are sent; with a non-null message the
        /// helper reads the handshake answer up to its blank line before sending anything more.
        /// </summary>
        private const string WebSocketPrint = "GET /aPrintServer/Printer1/print HTTP/1.1\r\nUpgrade: websocket\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\n\r\n";

        /// <summary>
        /// An LDN that no printer has gives 100; a path without the aPrintServer form or a
        /// Content-Length that is not a number gives 102; with MultiPrinter=1, a valid Printer1
        /// request whose port file lies in a missing folder gives 200; a WebSocket frame that is
        /// not a print job, or a close right after the handshake, gives 101; a connection closed
        /// before any byte gives -1.
        /// </summary>
        [Theory]
        [InlineData("Emulation=0", "POST /aPrintServer/Nobody/print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", null, 100)]
        [InlineData("Emulation=1", "POST /aPrintServer/Nobody/print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", null, 100)]
        [InlineData("Emulation=0", "POST /print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", null, 102)]
        [InlineData("Emulation=0", "POST /aPrintServer/Printer1/print HTTP/1.1\r\nContent-Length: abc\r\n\r\n", null, 102)]
        [InlineData("Emulation=1", "POST /aPrintServer/Printer1/print HTTP/1.1\r\nContent-Length: abc\r\n\r\n", null, 102)]
        [InlineData("MultiPrinter=1", "POST /aPrintServer/Printer1/print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", null, 200)]
        [InlineData("Emulation=1", WebSocketPrint, "not a print job", 101)]
        [InlineData("Emulation=0", WebSocketPrint, "", 101)]
        [InlineData("Emulation=1", WebSocketPrint, "", 101)]
        [InlineData("Emulation=0", "", null, -1)]
        [InlineData("Emulation=1", "", null, -1)]
        public void ProccessRefusesTheRequestWithItsCode(string settings, string request, string message, int expected)
        {
            Assert.Equal(expected, Proccess(settings, "/no-such-folder/printer1.out", request, message));
        }

        [Theory]
        [InlineData("Emulation=0")]
        [InlineData("Emulation=1")]
        public void MultiPrinterRequestForAnotherLdnClosesThePortItOpened(string settings)
        {
            // An existing temporary file, so this port can be opened, unlike the missing folder
            // the theory above uses.
            string port = Path.GetTempFileName();
            try
            {
                Assert.Equal(100, Proccess("MultiPrinter=1\n" + settings, port, "POST /aPrintServer/Nobody/print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", null));
                // A second ClosePort, on the library the helper chose by emulation, must give -1;
                // the test reads that as no port being left open after the refusal.
                Assert.Equal(-1, GlobalVariable.getInstance.iEmulation == 1 ? ZPLPRINT.ClosePort() : LKPrint.ClosePort());
            }
            finally
            {
                File.Delete(port);
            }
        }

        [Theory]
        [InlineData("Emulation=0")]
        [InlineData("Emulation=1")]
        public void PortErrorIsShownAndLeavesTheSslSettingAlone(string settings)
        {
            using (ProgramHost host = new ProgramHost("MultiPrinter=1\n" + settings))
            {
                // Replacing the port file with a folder of the same path makes opening the port
                // fail.
                File.Delete(host.PortFile);
                Directory.CreateDirectory(host.PortFile);
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", host.Port) { ReceiveTimeout = 10000 })
                    {
                        byte[] request = Encoding.ASCII.GetBytes("POST /aPrintServer/Printer1/print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001");
                        client.GetStream().Write(request, 0, request.Length);
                        FrmRestart dialog = null;
                        for (int i = 0; i < 100 && dialog == null; i++)
                        {
                            Thread.Sleep(100);
                            dialog = Application.OpenForms.OfType<FrmRestart>().FirstOrDefault(form => form.Visible);
                        }
                        Assert.NotNull(dialog);
                        // The dialog runs on another thread, so its title is read and its result
                        // is set through Invoke; setting the result to OK closes the modal dialog
                        // so that the server can carry on.
                        Assert.Equal("Open port Error", dialog.Invoke((Func<string>)(() => dialog.PassTitle)));
                        dialog.Invoke((MethodInvoker)(() => dialog.DialogResult = DialogResult.OK));

                        // The server closes the connection once it has handled the error.
                        Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                    }
                    // The ini must still hold the SSL=0 that ProgramHost wrote.
                    Assert.DoesNotContain("SSL=1", File.ReadAllText(ProgramHost.IniPath));
                }
                finally
                {
                    // Removed before the host's Dispose calls File.Delete on the same path, which
                    // then has nothing to delete and does not throw.
                    Directory.Delete(host.PortFile);
                }
            }
        }

        /// <summary>
        /// Sends the request and, when a message is given, waits for the server's answer and sends a
        /// non-empty message in a WebSocket frame; then ends the sending side and returns what
        /// Proccess returns.
        /// </summary>
        private static int Proccess(string settings, string port, string request, string message)
        {
            // The test's settings come first because the first line of a key counts, so they
            // override the defaults that follow.
            ProgramHost.WriteIni("[aServerInfo]\n" + settings + "\nSSL=0\nEmulation=0\nCodepage=1252\nMultiPrinter=0\nPrinters=1\n"
                + "[Printer1]\nInterface=0\nLDN=Printer1\nPort=" + port + "\nOptions=0\n");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Constructing FrmMain loads the ini into GlobalVariable; the form is disposed
                // without being shown.
                new FrmMain().Dispose();
                using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                using (TcpClient accepted = listener.AcceptTcpClient())
                {
                    // Proccess runs on a pool thread so its reads can block while this thread
                    // writes; the iEmulation value just loaded picks the handler.
                    Task<int> code = Task.Run(() => GlobalVariable.getInstance.iEmulation == 1
                        ? new ZPLPrinter().Proccess(accepted)
                        : new ESCPOSPrinter().Proccess(accepted));
                    NetworkStream stream = client.GetStream();
                    byte[] bytes = Encoding.ASCII.GetBytes(request);
                    stream.Write(bytes, 0, bytes.Length);
                    if (message != null)
                    {
                        StringBuilder answer = new StringBuilder();
                        // Reads byte by byte up to the blank line, so the frame is sent only after
                        // the server has answered the handshake.
                        while (!answer.ToString().EndsWith("\r\n\r\n"))
                        {
                            answer.Append((char)stream.ReadByte());
                        }
                        if (message.Length > 0)
                        {
                            byte[][] frame = ProgramHost.Frame(message);
                            ProgramHost.WriteInParts(stream, frame[0], frame[1]);
                        }
                    }
                    // Closing the sending side gives Proccess end-of-stream, so a handler still
                    // waiting for bytes returns instead of blocking; for the empty request this is
                    // all it reads.
                    client.Client.Shutdown(SocketShutdown.Send);

                    Assert.True(code.Wait(10000), "Proccess did not return");
                    return code.Result;
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the next test starts from its own ini.
                listener.Stop();
                File.Delete(ProgramHost.IniPath);
            }
        }
    }
}
