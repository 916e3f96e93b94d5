using System;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrateTor.Tests
{
    public class JobTests
    {
        private static readonly byte[] PrintedJob = { 0x1B, 0x40, 0x1B, 0x61, 0x01, (byte)'H', (byte)'i', 0x1D, 0x56, 0x42, 0x01 };

        private static JObject Body(string reply)
        {
            return JObject.Parse(reply.Substring(reply.IndexOf("\r\n\r\n") + 4));
        }

        [Fact]
        public void EscPosPrintOverHttpWritesTheBytesAndAnswersReady()
        {
            using (ProgramHost host = new ProgramHost())
            {
                string reply = host.Post("/aPrintServer/Printer1/print", "00042\x1b|cAHi\x1b|fP");

                Assert.StartsWith("HTTP/1.1 200 OK", reply);
                JObject json = Body(reply);
                Assert.Equal(42, (int)json["RequestID"]);
                Assert.Equal("ready", (string)json["Result"]);
                Assert.Equal(PrintedJob, host.Printed());
            }
        }

        [Fact]
        public void EscPosCheckPrintStatusAnswersNoError()
        {
            using (ProgramHost host = new ProgramHost())
            {
                JObject json = Body(host.Post("/aPrintServer/Printer1/checkPrintStatus", "00001000023000"));

                Assert.Equal(1, (int)json["RequestID"]);
                Assert.Equal(2, (int)json["ResponseID"]);
                Assert.Equal("NoError", (string)json["Result"]);
            }
        }

        [Fact]
        public void EscPosPrintOverWebSocketAnswersInAFrame()
        {
            using (ProgramHost host = new ProgramHost())
            using (TcpClient client = new TcpClient("127.0.0.1", host.Port))
            {
                NetworkStream stream = client.GetStream();
                byte[] handshake = Encoding.ASCII.GetBytes("GET /aPrintServer/Printer1/print HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                stream.Write(handshake, 0, handshake.Length);
                string switching = ReadUntil(stream, "\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 101", switching);
                Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", switching);

                byte[] payload = Encoding.UTF8.GetBytes("{\"id\":7,\"dataToPrint\":\"\\u001b|cAHi\\u001b|fP\"}");
                byte[] mask = { 1, 2, 3, 4 };
                byte[] frame = new byte[] { 0x81, (byte)(0x80 | payload.Length) }.Concat(mask)
                    .Concat(payload.Select((b, i) => (byte)(b ^ mask[i % 4]))).ToArray();
                stream.Write(frame, 0, frame.Length);

                byte[] head = new byte[2];
                Assert.Equal(2, stream.Read(head, 0, 2));
                Assert.Equal(0x81, head[0]);
                byte[] body = new byte[head[1]];
                int read = 0;
                while (read < body.Length)
                {
                    read += stream.Read(body, read, body.Length - read);
                }
                JObject json = JObject.Parse(Encoding.UTF8.GetString(body));
                Assert.Equal(7, (int)json["RequestID"]);
                Assert.Equal("ready", (string)json["Result"]);
                Assert.Equal(PrintedJob, host.Printed());
            }
        }

        [Fact]
        public void ZplPrintRecordsTheCallsAndStatusAnswersReady()
        {
            using (ProgramHost host = new ProgramHost("Emulation=1"))
            {
                JObject json = Body(host.Post("/aPrintServer/Printer1/print", "00003sL\x1b|pTN010x20y5dHELLO\x1b|eP2"));
                Assert.Equal("ready", (string)json["Result"]);
                Assert.Equal("startPage()\nprintText(N,0,0,0,10,20,HELLO)\nendPage(2)\n", Encoding.UTF8.GetString(host.Printed()));

                json = Body(host.Post("/aPrintServer/Printer1/checkPrintStatus", "00001000023000"));
                Assert.Equal("ready", (string)json["Result"]);
            }
        }

        [Fact]
        public void HttpsPrintAnswersWithAPlainHttpHeader()
        {
            string certFolder = Path.Combine(ProgramHost.ExeFolder, "SSL");
            Directory.CreateDirectory(certFolder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SSL", "localhostCertificate.pfx"), Path.Combine(certFolder, "localhostCertificate.pfx"), true);
            try
            {
                using (ProgramHost host = new ProgramHost("SSL=1"))
                {
                    string reply = host.Post("/aPrintServer/Printer1/print", Encoding.UTF8.GetBytes("00042\x1b|cAHi\x1b|fP"), stream =>
                    {
                        SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                        ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
                        return ssl;
                    });

                    Assert.StartsWith("HTTP/1.1 200 OK", reply);
                    Assert.Equal("ready", (string)Body(reply)["Result"]);
                    Assert.Equal(PrintedJob, host.Printed());
                }
            }
            finally
            {
                Directory.Delete(certFolder, true);
            }
        }

        [Theory]
        [InlineData("VISCII", "Tiếng Việt", new byte[] { 0x54, 0x69, 0xAA, 0x6E, 0x67, 0x20, 0x56, 0x69, 0xAE, 0x74 })]
        [InlineData("MAZOVIA", "Zażółć", new byte[] { 0x5A, 0x61, 0xA7, 0xA2, 0x92, 0x8D })]
        [InlineData("CP_1133", "ສະບາຍດີ", new byte[] { 0xA6, 0xC0, 0xAE, 0xC1, 0xA8, 0xA9, 0xC4 })]
        public void PrinterCodePagePrintsTheTextInThatCodePage(string codePage, string text, byte[] expected)
        {
            using (ProgramHost host = new ProgramHost("PrinterCodepage=" + codePage))
            {
                host.Post("/aPrintServer/Printer1/print", "00001\x1b|cA" + text);

                Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x61, 0x01 }.Concat(expected), host.Printed());
            }
        }

        private static string ReadUntil(Stream stream, string end)
        {
            StringBuilder text = new StringBuilder();
            while (!text.ToString().EndsWith(end))
            {
                text.Append((char)stream.ReadByte());
            }
            return text.ToString();
        }
    }
}
