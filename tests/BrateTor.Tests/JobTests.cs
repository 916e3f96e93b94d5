/*
 * Runs whole print jobs through the program that ProgramHost starts and checks both the reply and
 * what lands in Printer1's port file. Jobs arrive as HTTP POSTs, as WebSocket frames after a
 * handshake, and over TLS. Each body starts with a five-digit request ID that comes back as
 * RequestID. With Emulation=0 the file holds ESC/POS bytes, led by ESC @ in every case here; with
 * Emulation=1 it holds the lines that the ZPLPRINT class records for each call.
 */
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
        /// <summary>
        /// ESC @ (initialize), ESC a 1 (center), the text, then GS V 'B' 1 (feed and cut): what
        /// \x1b|cA, Hi and \x1b|fP become.
        /// </summary>
        private static readonly byte[] PrintedJob = { 0x1B, 0x40, 0x1B, 0x61, 0x01, (byte)'H', (byte)'i', 0x1D, 0x56, 0x42, 0x01 };

        private static JObject Body(string reply)
        {
            // The JSON body is whatever follows the first blank line of the reply.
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
                // 00001 becomes RequestID and 00002 becomes ResponseID; the remaining 3000 is not
                // checked.
                JObject json = Body(host.Post("/aPrintServer/Printer1/checkPrintStatus", "00001000023000"));

                Assert.Equal(1, (int)json["RequestID"]);
                Assert.Equal(2, (int)json["ResponseID"]);
                // ESC/POS answers NoError here, while the ZPL test below gets ready for the same
                // request.
                Assert.Equal("NoError", (string)json["Result"]);
            }
        }

        [Theory]
        [InlineData("Emulation=0", "\\u001b|cAHi\\u001b|fP", "\u001b@\u001ba\u0001Hi\u001dVB\u0001")]
        [InlineData("Emulation=1", "sL\\u001b|pTN010x20y5dHELLO\\u001b|eP2", "startPage()\nprintText(N,0,0,0,10,20,HELLO)\nendPage(2)\n")]
        public void PrintOverWebSocketAnswersInAFrame(string settings, string dataToPrint, string printed)
        {
            using (ProgramHost host = new ProgramHost(settings))
            using (TcpClient client = new TcpClient("127.0.0.1", host.Port) { NoDelay = true })
            {
                NetworkStream stream = client.GetStream();
                byte[] handshake = Encoding.ASCII.GetBytes("GET /aPrintServer/Printer1/print HTTP/1.1\r\nHost: 127.0.0.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n\r\n");
                stream.Write(handshake, 0, handshake.Length);
                string switching = ReadUntil(stream, "\r\n\r\n");
                Assert.StartsWith("HTTP/1.1 101", switching);
                // The accept value is the Base64 SHA-1 of the sent key joined with the WebSocket
                // protocol's fixed GUID.
                Assert.Contains("Sec-WebSocket-Accept: s3pPLMBiTxaQ9kYGzzhZRbK+xOo=", switching);

                byte[][] frame = ProgramHost.Frame("{\"id\":7,\"dataToPrint\":\"" + dataToPrint + "\"}");
                ProgramHost.WriteInParts(stream, frame[0], frame[1]);

                byte[] head = new byte[2];
                Assert.Equal(2, stream.Read(head, 0, 2));
                // 0x81 marks a final text frame; the second byte is taken directly as the length,
                // which works only for an unmasked payload under 126 bytes.
                Assert.Equal(0x81, head[0]);
                byte[] body = new byte[head[1]];
                int read = 0;
                // Read may return fewer bytes than were asked for, so it loops until the body is
                // full.
                while (read < body.Length)
                {
                    read += stream.Read(body, read, body.Length - read);
                }
                JObject json = JObject.Parse(Encoding.UTF8.GetString(body));
                Assert.Equal(7, (int)json["RequestID"]);
                Assert.Equal("ready", (string)json["Result"]);
                // With Emulation=1 the escape gives a printText call with orientation N, x 10, y
                // 20 and the text HELLO, between startPage and endPage(2).
                Assert.Equal(printed, Encoding.UTF8.GetString(host.Printed()));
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
                // ZPLPRINT's GetStatus gives 0 while its port is open, which the server answers as
                // ready.
                Assert.Equal("ready", (string)json["Result"]);
            }
        }

        [Theory]
        [InlineData("Emulation=0", "00042\x1b|cAHi\x1b|fP", "\u001b@\u001ba\u0001Hi\u001dVB\u0001")]
        [InlineData("Emulation=1", "00042sL\x1b|pTN010x20y5dHELLO\x1b|eP2", "startPage()\nprintText(N,0,0,0,10,20,HELLO)\nendPage(2)\n")]
        public void HttpsPrintAfterAnEmptyConnectionAnswersWithAPlainHttpHeader(string settings, string job, string printed)
        {
            // The test certificate is copied into an SSL folder beside the executable and removed
            // afterwards.
            string certFolder = Path.Combine(ProgramHost.ExeFolder, "SSL");
            Directory.CreateDirectory(certFolder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SSL", "localhostCertificate.pfx"), Path.Combine(certFolder, "localhostCertificate.pfx"), true);
            Func<Stream, Stream> tls = stream =>
            {
                SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) => true);
                ssl.AuthenticateAsClient("localhost", null, SslProtocols.Tls12, false);
                return ssl;
            };
            try
            {
                using (ProgramHost host = new ProgramHost("SSL=1\n" + settings))
                {
                    // This client completes the TLS handshake and closes without a request; the
                    // print that follows must still be served.
                    using (TcpClient empty = new TcpClient("127.0.0.1", host.Port))
                    {
                        tls(empty.GetStream()).Close();
                    }

                    string reply = host.Post("/aPrintServer/Printer1/print", Encoding.UTF8.GetBytes(job), tls);

                    Assert.StartsWith("HTTP/1.1 200 OK", reply);
                    Assert.Equal("ready", (string)Body(reply)["Result"]);
                    Assert.Equal(printed, Encoding.UTF8.GetString(host.Printed()));
                }
            }
            finally
            {
                Directory.Delete(certFolder, true);
            }
        }

        /// <summary>
        /// Each expected sequence follows the job's ESC @. GS ! 16 sets double width. Each GS ( k
        /// carries its length in the two bytes after 0x6B: 3 for three fixed bytes, and 6 for 53,
        /// 80, 48 plus the three bytes of ABC.
        /// </summary>
        [Theory]
        [InlineData("\x1b|2hCA", new byte[] { 0x1D, 0x21, 16, (byte)'A' })]
        [InlineData("\x1b|2rvCRev", new byte[] { 0x1D, 0x42, 0x01, (byte)'R', (byte)'e', (byte)'v' })]
        [InlineData("\x1b|3FFeed", new byte[] { 0x1C, 0x70, 0x03, 0x00, (byte)'F', (byte)'e', (byte)'e', (byte)'d' })]
        [InlineData("\x1b|2fTFont", new byte[] { 0x1B, 0x4D, 0x01, (byte)'F', (byte)'o', (byte)'n', (byte)'t' })]
        [InlineData("\x1b|2tD\x1b|3dDABC", new byte[] { 0x1D, 0x28, 0x6B, 3, 0, 53, 66, 0, 0x1D, 0x28, 0x6B, 3, 0, 53, 65, 0, 0x1D, 0x28, 0x6B, 3, 0, 53, 67, 3, 0x1D, 0x28, 0x6B, 3, 0, 53, 68, 3,
            0x1D, 0x28, 0x6B, 6, 0, 53, 80, 48, (byte)'A', (byte)'B', (byte)'C', 0x1D, 0x28, 0x6B, 3, 0, 53, 81, 48 })]
        [InlineData("\x1b|114dIdata:image/png;base64,iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==", new byte[] { 0x1D, 0x76, 0x30, 0x00, 1, 0x00, 1, 0, 0x80 })]
        public void EscPosCommandPrintsItsBytesAndTheTextAfterIt(string job, byte[] expected)
        {
            using (ProgramHost host = new ProgramHost())
            {
                host.Post("/aPrintServer/Printer1/print", "00001" + job);

                Assert.Equal(new byte[] { 0x1B, 0x40 }.Concat(expected), host.Printed());
            }
        }

        /// <summary>
        /// The text is encoded with the named PrinterCodepage, not with Codepage=1252; ESC @ and
        /// ESC a 1 (from \x1b|cA) come first.
        /// </summary>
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

        /// <summary>
        /// Reads one byte at a time so that nothing past the end marker is taken from the stream.
        /// </summary>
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
