using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace BrateTor.Tests
{
    /// <summary>
    /// The codes Proccess returns for requests it refuses. TcpServer shows a modal dialog for each,
    /// so these call Proccess directly on a connected client, with the settings FrmMain loads.
    /// </summary>
    public class ErrorCodeTests
    {
        [Theory]
        [InlineData("Emulation=0", "POST /aPrintServer/Nobody/print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", 100)]
        [InlineData("Emulation=1", "POST /aPrintServer/Nobody/print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", 100)]
        [InlineData("Emulation=0", "POST /print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", 102)]
        [InlineData("Emulation=0", "POST /aPrintServer/Printer1/print HTTP/1.1\r\nContent-Length: abc\r\n\r\n", 102)]
        [InlineData("MultiPrinter=1", "POST /aPrintServer/Printer1/print HTTP/1.1\r\nContent-Length: 5\r\n\r\n00001", 200)]
        public void ProccessRefusesTheRequestWithItsCode(string settings, string request, int expected)
        {
            ProgramHost.WriteIni("[aServerInfo]\n" + settings + "\nSSL=0\nEmulation=0\nCodepage=1252\nMultiPrinter=0\nPrinters=1\n"
                + "[Printer1]\nInterface=0\nLDN=Printer1\nPort=/no-such-folder/printer1.out\nOptions=0\n");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                new FrmMain().Dispose();
                using (TcpClient client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                using (TcpClient accepted = listener.AcceptTcpClient())
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(request);
                    client.GetStream().Write(bytes, 0, bytes.Length);

                    int code = GlobalVariable.getInstance.iEmulation == 1
                        ? new ZPLPrinter().Proccess(accepted)
                        : new ESCPOSPrinter().Proccess(accepted);

                    Assert.Equal(expected, code);
                }
            }
            finally
            {
                listener.Stop();
                System.IO.File.Delete(ProgramHost.IniPath);
            }
        }
    }
}
