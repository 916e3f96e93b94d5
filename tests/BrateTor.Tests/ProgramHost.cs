using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BrateTor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrateTor.Tests
{
    /// <summary>
    /// Runs the program as Program.Main does: SwInform.ini beside the executable, then FrmMain
    /// shown, which opens the printer port and starts TcpServer. Printer1's port is a temporary file.
    /// Settings that the ini leaves out keep GlobalVariable's current values, so it names them all.
    /// </summary>
    public sealed class ProgramHost : IDisposable
    {
        public static readonly string ExeFolder = Path.GetDirectoryName(Application.ExecutablePath);
        public static readonly string IniPath = Path.Combine(ExeFolder, "SwInform.ini");

        public readonly int Port = FreePort();
        public readonly string PortFile = Path.GetTempFileName();
        public readonly FrmMain Main;

        public ProgramHost(string settings = "")
        {
            // The first line of a key counts, so the settings given go before the defaults.
            WriteIni("[aServerInfo]\n" + settings + "\nSSL=0\nEmulation=0\nIP=127.0.0.1\nPort=" + Port + "\nCodepage=1252\n"
                + "PrinterCodepage=Default\nMultiPrinter=0\nUpdate=0\nPrinters=1\n"
                + "\n[Printer1]\nInterface=0\nLDN=Printer1\nPort=" + PortFile + "\nOptions=0\n");
            Main = new FrmMain();
            Main.Show();
        }

        public static void WriteIni(string text)
        {
            File.WriteAllText(IniPath, text);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public byte[] Printed()
        {
            return File.ReadAllBytes(PortFile);
        }

        /// <summary>
        /// Sends one HTTP POST, its header and the two halves of its body in three writes a moment
        /// apart, as a network may deliver them, and reads the reply until the server closes.
        /// </summary>
        public string Post(string path, byte[] body, Func<Stream, Stream> wrap = null)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port) { NoDelay = true, ReceiveTimeout = 10000 })
            {
                Stream stream = client.GetStream();
                if (wrap != null)
                {
                    stream = wrap(stream);
                }
                byte[] header = Encoding.ASCII.GetBytes("POST " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n");
                WriteInParts(stream, header, body);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        /// <summary>Writes head, then data in two halves, each write a moment after the one before.</summary>
        public static void WriteInParts(Stream stream, byte[] head, byte[] data)
        {
            foreach (byte[] part in new[] { head, data.Take(data.Length / 2).ToArray(), data.Skip(data.Length / 2).ToArray() })
            {
                stream.Write(part, 0, part.Length);
                stream.Flush();
                Thread.Sleep(100);
            }
        }

        /// <summary>A masked WebSocket text frame's header (with its mask) and its masked payload.</summary>
        public static byte[][] Frame(string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            byte[] mask = { 1, 2, 3, 4 };
            return new[]
            {
                new byte[] { 0x81, (byte)(0x80 | payload.Length) }.Concat(mask).ToArray(),
                payload.Select((b, i) => (byte)(b ^ mask[i % 4])).ToArray()
            };
        }

        public string Post(string path, string body)
        {
            return Post(path, Encoding.UTF8.GetBytes(body));
        }

        public void Dispose()
        {
            Main.Close();
            File.Delete(IniPath);
            File.Delete(PortFile);
        }
    }
}
