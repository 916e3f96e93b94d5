using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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

        /// <summary>Sends one HTTP POST in one write and reads the reply until the server closes.</summary>
        public string Post(string path, byte[] body, Func<Stream, Stream> wrap = null)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            {
                Stream stream = client.GetStream();
                if (wrap != null)
                {
                    stream = wrap(stream);
                }
                byte[] header = Encoding.ASCII.GetBytes("POST " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nContent-Length: " + body.Length + "\r\n\r\n");
                byte[] request = new byte[header.Length + body.Length];
                header.CopyTo(request, 0);
                body.CopyTo(request, header.Length);
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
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
