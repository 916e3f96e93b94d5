/*
 * Serves print jobs arriving over TCP, as an HTTP POST body or as WebSocket frames, optionally
 * inside TLS, and turns them into ZPLPRINT calls. Proccess reads the request, requires
 * "/aPrintServer/" in the URL, picks the printer whose LDN occurs in it and, in multi-printer
 * mode, holds that printer's port open for the request. The payload carries a request id and
 * commands split on ESC '|'; dataParsingForZplCmd hands each piece to a parser that reads
 * number-and-letter fields and makes one ZPLPRINT call. Printer status, read through LKPrint or
 * ZPLPRINT as globals.iEmulation selects, goes back as JSON, and per-request state lives in
 * instance fields that each request overwrites.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Drawing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace BrateTor
{
    /// <summary>
    /// Holds the state of one request at a time: the request line token, the Content-Length text,
    /// the RFID flag and the WebSocket header and mask buffers are instance fields that each call
    /// to Proccess reads and overwrites, so two connections must not be handled through the same
    /// instance at once.
    /// </summary>
    public class ZPLPrinter
    {
        public const string MSG_DIR = "/root/msg/";
        public const string WEB_DIR = "/root/web/";
        /// <summary>
        /// VERSION opens the status line and NAME fills the Server header of every HTTP reply that
        /// Proccess builds for a POST request.
        /// </summary>
        public const string VERSION = "HTTP/1.1";
        public const string NAME = "Sooh";

        private FrmRestart frmRestart = new FrmRestart();
        private string errorMsg;
        /// <summary>
        /// Proccess stores here the reason behind a failing return code, such as an exception
        /// message, the Content-Length refusal or the unknown-LDN text, so a caller can show it
        /// after reading the int result; the TLS handshake catches write the same backing field
        /// directly.
        /// </summary>
        public string PassErrorMsg
        {
            get
            {
                return errorMsg;
            }
            set
            {
                errorMsg = value;
            }
        }

        /// <summary>
        /// Holds one WebSocket frame header: two fixed bytes, up to eight extended length bytes and
        /// four mask bytes, so fourteen is the largest size GetHeaderLength can report (6 + 8).
        /// GetHeaderLength and GetPayloadLength read it, so Proccess must fill it before calling
        /// either of them.
        /// </summary>
        private byte[] _headerBuffer = new byte[14];
        /// <summary>
        /// The four masking bytes of the frame being read, copied from the last four header bytes;
        /// payload byte k is XORed with _maskKey[k % 4] to recover the text.
        /// </summary>
        private byte[] _maskKey = new byte[4];
        private byte[] CrLf = new byte[] { 13, 10 };

        /// <summary>
        /// Fixed string the WebSocket handshake appends to the client's Sec-WebSocket-Key before
        /// hashing; AcceptKey uses it to build the Sec-WebSocket-Accept reply header.
        /// </summary>
        private static string guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>
        /// Upper-cased first token of the request line, set by parseRequest or parseRequestSSL; for
        /// "post /x HTTP/1.1" it becomes "POST".
        /// </summary>
        public string Method;
        /// <summary>
        /// Raw text of the last Content-Length header read by readHeaders or readHeadersSSL. It
        /// stays a string until Proccess checks it with int.TryParse, and only a Content-Length
        /// header assigns it; nothing in this class resets it.
        /// </summary>
        public string ContentLength { get; private set; }
        /// <summary>
        /// Assigned from GlobalVariable.getInstance at the start of Proccess and ProccessSSL;
        /// printBitmap reads iDebug from it, so it has to be set before any command piece is
        /// parsed.
        /// </summary>
        public GlobalVariable globals;
        /// <summary>
        /// Cleared before each command batch and set when a "wR" piece is dispatched; when set, the
        /// emulation 1 status step asks ZPLPRINT.writeRfidResult and reports the RFID outcome in
        /// place of the plain status.
        /// </summary>
        public bool bRfidSet;

        private readonly System.Net.Security.RemoteCertificateValidationCallback _validation;

        public int xTimes;
        public int yTimes;

        #region >>> Stream Read - SSL <<<
        /// <summary>
        /// Reads one line byte by byte: LF ends it, CR is dropped and each other byte becomes one
        /// char with the same numeric value, so a multi-byte UTF-8 header value turns into several
        /// separate chars. End of stream returns null even when part of a line was read, and an
        /// exception shows a message box and also returns null. The bytes 'G','E','T',13,10 yield
        /// "GET".
        /// </summary>
        private String streamReadLineSSL(SslStream inputStream)
        {
            int data;
            String lines = "";

            try
            {
                while (true)
                {
                    data = inputStream.ReadByte();
                    if (data == 10)
                        break;
                    if (data == 13)
                        continue;
                    if (data == -1)
                        return null;
                    else
                        lines += Convert.ToChar(data);
                }
                return lines;
            }
            catch (Exception e)
            {
                MessageBox.Show("streamReadLineSSL = " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads the request line and stores its first space-separated token, upper-cased, in
        /// Method. Unlike parseRequest it accepts any number of tokens, so "GET /" is taken as is;
        /// a null line from the reader is passed back unchanged.
        /// </summary>
        protected String parseRequestSSL(SslStream stream)
        {
            String request = string.Empty;

            try
            {
                request = streamReadLineSSL(stream);

                if (request == null)
                    return null;
                string[] tokens = request.Split(' ');

                this.Method = tokens[0].ToUpper();
                return request;
            }
            catch (Exception e)
            {
                MessageBox.Show("parseRequestSSL = " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Collects header lines until the blank line that ends the header block and returns them
        /// each followed by CRLF, ready to be appended to the request line. Only a header named
        /// exactly "Content-Length", compared case-sensitively, is kept, in ContentLength. If the
        /// stream ends before the blank line, the lines read so far are returned; an exception
        /// returns null after a message box.
        /// </summary>
        protected String readHeadersSSL(SslStream stream)
        {
            String line = string.Empty;
            StringBuilder headerstr = new StringBuilder();

            try
            {
                while ((line = streamReadLineSSL(stream)) != null)
                {
                    if (line.Equals(""))
                        return headerstr.ToString();

                    headerstr.Append(string.Format("{0}\r\n", line));
                    int separator = line.IndexOf(':');
                    if (separator != -1)
                    {
                        string name = line.Substring(0, separator);
                        int pos = separator + 1;

                        // Skips the spaces after the colon; for "Content-Length:  42" the name is
                        // "Content-Length", pos moves past both spaces and the value is "42".
                        while ((pos < line.Length) && (line[pos] == ' '))
                            pos++;

                        string value = line.Substring(pos, line.Length - pos);

                        if (name.Equals("Content-Length"))
                            this.ContentLength = value;
                    }
                }
                return headerstr.ToString();
            }
            catch (Exception e)
            {
                MessageBox.Show("readHeadersSSL = " + e.ToString());
                return null;
            }
        }

        #endregion

        #region >>> Stream Read - Common <<<

        /// <summary>
        /// Same line reader as streamReadLineSSL with one addition: a zero byte is read as "no data
        /// yet", so the method sleeps 1 ms, counts a retry and adds nothing to the line. After
        /// eleven zero bytes, the next byte that is not LF, CR or end of stream makes it return
        /// null as a timeout; an LF still ends the line normally.
        /// </summary>
        private String streamReadLine(Stream inputStream)
        {
            int next_char;
            int retryCount = 0;
            bool timeout = false;
            String lines = "";

            try
            {
                while (true)
                {
                    next_char = inputStream.ReadByte();
                    if (next_char == 10)
                        break;
                    if (next_char == 13)
                        continue;
                    if (next_char == -1)
                    {
                        return null;
                    }
                    if (retryCount > 10)
                    {
                        timeout = true;
                        break;
                    }
                    // The retry check sits before this test, so the byte that trips it is dropped
                    // together with the partial line.
                    if (next_char == 0)
                    {
                        Thread.Sleep(1);
                        retryCount++;
                        continue;
                    }
                    /* No newline at the end! */
                    lines += Convert.ToChar(next_char);
                }

                if (timeout)
                    return null;

                return lines;
            }
            catch (Exception e)
            {
                MessageBox.Show("streamReadLine = " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Reads the request line and stores its upper-cased first token in Method. A line that
        /// does not split into exactly three space-separated tokens returns null, which Proccess
        /// reports as ERR_IO_HEADER_READ; "POST /aPrintServer/P1 HTTP/1.1" passes, "POST /a b
        /// HTTP/1.1" does not.
        /// </summary>
        protected String parseRequest(Stream stream)
        {
            String request = string.Empty;

            try
            {
                request = streamReadLine(stream);

                if (request == null)
                    return null;

                string[] tokens = request.Split(' ');
                if (tokens.Length != 3)
                    return null;

                this.Method = tokens[0].ToUpper();
                return request;
            }
            catch (Exception e)
            {
                MessageBox.Show("parseRequest = " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Same header scan as readHeadersSSL but reading through streamReadLine, so a timeout from
        /// a run of zero bytes ends the loop like end of stream and the header lines read so far
        /// are returned.
        /// </summary>
        protected String readHeaders(Stream stream)
        {
            String line = string.Empty;
            StringBuilder headerstr = new StringBuilder();

            try
            {
                while ((line = streamReadLine(stream)) != null)
                {
                    if (line.Equals(""))
                        return headerstr.ToString();

                    headerstr.Append(string.Format("{0}\r\n", line));
                    int separator = line.IndexOf(':');
                    if (separator != -1)
                    {
                        string name = line.Substring(0, separator);
                        int pos = separator + 1;

                        while ((pos < line.Length) && (line[pos] == ' '))
                            pos++;

                        string value = line.Substring(pos, line.Length - pos);

                        if (name.Equals("Content-Length"))
                            this.ContentLength = value;
                    }
                }
                return headerstr.ToString();
            }
            catch (Exception e)
            {
                MessageBox.Show("readHeaders = " + e.ToString());
                return null;
            }
        }
        #endregion

        #region >>> Web Function. <<<

        /// <summary>
        /// Builds the Sec-WebSocket-Accept value: the client key with guid appended, hashed with
        /// SHA-1 and Base64-encoded. The 20-byte digest always encodes to 28 characters ending in
        /// '='. The key is passed by ref but is not changed.
        /// </summary>
        private static string AcceptKey(ref string key)
        {
            try
            {
                return Convert.ToBase64String(ComputeHash(key + guid));
            }
            catch (Exception e)
            {
                MessageBox.Show("AcceptKey = " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns the 20-byte SHA-1 digest of the string's ASCII bytes; Encoding.ASCII turns
        /// characters above 127 into '?' before hashing. A failure shows a message box and returns
        /// null.
        /// </summary>
        private static byte[] ComputeHash(string str)
        {
            try
            {
                var sha1 = SHA1.Create();
                return sha1.ComputeHash(Encoding.ASCII.GetBytes(str));
            }
            catch (Exception e)
            {
                MessageBox.Show("ComputeHash = " + e.ToString());
                return null;
            }
        }


        /// <summary> 
        /// Get Decoding data 
        /// </summary> 
        public string GetDecodedData(byte[] buffer, int length)
        {
            try
            {
                // Decodes one masked client frame held in buffer, whose first length bytes are
                // valid, and unmasks the payload in place, so buffer is changed. Byte 1 holds the
                // mask bit (128) plus a 7-bit length code, and subtracting 128 expects that bit
                // set, as it is for client frames. Codes up to 125 are the length, 126 means a
                // 16-bit length follows and 127 a 64-bit one, both big-endian, hence the reversed
                // byte order handed to BitConverter.
                var b = buffer[1];
                int dataLength = 0;
                int totalLength = 0;
                int keyIndex = 0;

                // For b = 0x85 (133) the code is 5: dataLength 5, key in bytes 2-5, payload in
                // bytes 6-10, so totalLength is 11.
                if (b - 128 <= 125)
                {
                    dataLength = b - 128;
                    keyIndex = 2;
                    totalLength = dataLength + 6;
                }

                if (b - 128 == 126)
                {
                    // Bytes 2-3 hold the length high byte first; 0x01, 0x2C gives 300, and the key
                    // then starts at byte 4 with data at byte 8.
                    dataLength = BitConverter.ToInt16(new byte[] { buffer[3], buffer[2] }, 0);
                    keyIndex = 4;
                    totalLength = dataLength + 8;
                }

                if (b - 128 == 127)
                {
                    // Bytes 2-9 hold the 64-bit length high byte first; it is narrowed to int, the
                    // key sits at bytes 10-13 and data starts at byte 14.
                    dataLength = (int)BitConverter.ToInt64(new byte[] { buffer[9], buffer[8], buffer[7], buffer[6], buffer[5], buffer[4], buffer[3], buffer[2] }, 0);
                    keyIndex = 10;
                    totalLength = dataLength + 14;
                }

                // Refuses a frame whose header claims more bytes than were received, before the
                // loop below indexes up to totalLength.
                if (totalLength > length)
                    throw new Exception("The buffer length is small than the data length");

                byte[] key = new byte[] { buffer[keyIndex], buffer[keyIndex + 1], buffer[keyIndex + 2], buffer[keyIndex + 3] };

                int dataIndex = keyIndex + 4;
                int count = 0;
                // Byte i of the payload is XORed with key[count % 4]; with key 0x37 0xFA 0x21
                // 0x3D, masked bytes 0x7F 0x9F decode to 'H' and 'e', and the fifth byte uses 0x37
                // again.
                for (int i = dataIndex; i < totalLength; i++)
                {
                    buffer[i] = (byte)(buffer[i] ^ key[count % 4]);
                    count++;
                }

                // A zero-length payload only raises a message box; decoding continues and an empty
                // string is returned.
                if (dataLength < 1)
                {
                    MessageBox.Show("Data Length value is " + dataLength);
                }

                // The unmasked payload is read as UTF-8; any exception above ends in a message box
                // and a null result.
                return Encoding.UTF8.GetString(buffer, dataIndex, dataLength);
            }
            catch (Exception e)
            {
                MessageBox.Show("GetDecodedData = " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// 转换为websocket可识别的数据帧格式
        /// </summary>
        /// <param name="Message">消息内容</param>
        /// <param name="Opcode">默认文本</param>
        /// <returns></returns>
        public static byte[] GetFrameFromString(string Message, EOpcodeType Opcode = EOpcodeType.Text)
        {
            try
            {
                // Builds one final, unmasked server-to-client frame; Proccess uses it to send the
                // JSON status reply to a WebSocket client as a text frame.
                byte[] ret;
                // The payload bytes come from Encoding.Default, and the length fields below count
                // those bytes, not characters.
                var bts = Encoding.Default.GetBytes(Message);
                var array = new byte[10];
                long indexStartRawData = -1;
                var length = bts.Length;

                // 0x80 sets the FIN bit, so the message goes out as a single frame; with the
                // default Text opcode the first byte is 0x81.
                array[0] = (byte)(0x80 + Opcode);
                // Picks the shortest length form: up to 125 fits in byte 1 itself; a 300-byte
                // payload gives 126 then 0x01, 0x2C with data at index 4; anything over 65535 uses
                // 127 plus eight big-endian bytes with data at index 10.
                if (length <= 125)
                {
                    array[1] = (byte)length;
                    indexStartRawData = 2;
                }
                else if (length >= 126 && length <= 65535)
                {
                    array[1] = (byte)126;
                    array[2] = (byte)((length >> 8) & 255);
                    array[3] = (byte)((length >> 0) & 255);
                    indexStartRawData = 4;
                }
                else
                {
                    array[1] = (byte)127;
                    array[2] = (byte)((length >> 56) & 255);
                    array[3] = (byte)((length >> 48) & 255);
                    array[4] = (byte)((length >> 40) & 255);
                    array[5] = (byte)((length >> 32) & 255);
                    array[6] = (byte)((length >> 24) & 255);
                    array[7] = (byte)((length >> 16) & 255);
                    array[8] = (byte)((length >> 8) & 255);
                    array[9] = (byte)((length >> 0) & 255);
                    indexStartRawData = 10;
                }
                // The result holds the used header prefix of array followed by the payload, copied
                // by the two loops in that order.
                ret = new byte[indexStartRawData + length];

                long i = 0, reponseIdx = 0;

                for (i = 0; i < indexStartRawData; i++)
                {
                    ret[reponseIdx] = array[i];
                    reponseIdx++;
                }
                for (i = 0; i < length; i++)
                {
                    ret[reponseIdx] = bts[i];
                    reponseIdx++;
                }
                return ret;
            }
            catch (Exception e)
            {
                MessageBox.Show("GetFrameFromString = " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Draws bitmap onto a 24-bit RGB canvas of the same size cleared to color, so transparent
        /// pixels take that color before base64Decoding thresholds them. The caller owns the
        /// returned bitmap and disposes it; a failure returns null after a message box.
        /// </summary>
        public System.Drawing.Bitmap Process(System.Drawing.Bitmap bitmap, Color color)
        {
            try
            {
                var newBitmap = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format24bppRgb);
                var g = Graphics.FromImage(newBitmap);
                g.Clear(color);
                g.DrawImage(bitmap, Point.Empty);
                return newBitmap;
            }
            catch (Exception e)
            {
                MessageBox.Show("Process = " + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Scales an image to fit inside an iSize by iSize square while keeping its aspect ratio,
        /// using the smaller of the width and height factors for both sides. For 400 x 200 and
        /// iSize 100, the factors are 0.25 and 0.5, so 0.25 gives 100 x 50. Sizes are truncated to
        /// int and drawing uses high-quality bicubic interpolation.
        /// </summary>
        private static System.Drawing.Image resizeImage(System.Drawing.Image imgToResize, int iSize)
        {
            try
            {
                int sourceWidth = imgToResize.Width;
                int sourceHeight = imgToResize.Height;

                float nPercent = 0;
                float nPercentW = 0;
                float nPercentH = 0;

                nPercentW = ((float)iSize / (float)sourceWidth);
                nPercentH = ((float)iSize / (float)sourceHeight);

                if (nPercentH < nPercentW)
                    nPercent = nPercentH;
                else
                    nPercent = nPercentW;

                int destWidth = (int)(sourceWidth * nPercent);
                int destHeight = (int)(sourceHeight * nPercent);

                Bitmap b = new Bitmap(destWidth, destHeight);
                Graphics g = Graphics.FromImage(b);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
                g.Dispose();
                return b;
            }
            catch (Exception e)
            {
                MessageBox.Show("resizeImage = " + e.ToString());
                return null;
            }
        }

        public void base64Decoding(string base64ImageRepresentation, int iSize)
        {
            // Turns a Base64 image into a ^GFB graphic command sent to the printer in two writes:
            // an ASCII header with the sizes, then one bit per pixel, eight pixels per byte, each
            // row padded to whole bytes. iSize picks the scaling: 0 or less keeps the size, 1
            // doubles the width, 2 the height, 3 both, and anything larger fits the image into an
            // iSize square. Errors end in a message box.
            try
            {
                Bitmap bresize;
                int iDivisor;

                byte[] arrayByteBase64 = System.Convert.FromBase64String(base64ImageRepresentation);

                MemoryStream msBase64 = new MemoryStream(arrayByteBase64, 0, arrayByteBase64.Length);

                msBase64.Write(arrayByteBase64, 0, arrayByteBase64.Length);
                System.Drawing.Image fromStream = System.Drawing.Image.FromStream(msBase64, true);

                // Negative sizes are clamped to 0, the keep-size case.
                iDivisor = iSize;
                if (iDivisor < 0)
                    iDivisor = 0;
                switch (iDivisor)
                {
                    case 0:
                        bresize = new Bitmap(fromStream);
                        break;
                    case 1:
                        // This Bitmap constructor stretches to the given size, so a 100 x 50 image
                        // becomes 200 x 50; the printed result is twice as wide.
                        bresize = new Bitmap(fromStream, fromStream.Width * 2, fromStream.Height);
                        break;
                    case 2:
                        bresize = new Bitmap(fromStream, fromStream.Width, fromStream.Height * 2);
                        break;
                    case 3:
                        bresize = new Bitmap(fromStream, fromStream.Width * 2, fromStream.Height * 2);
                        break;
                    default:
                        // resizeImage keeps the aspect ratio, so for iSize 200 a 400 x 100 image
                        // becomes 200 x 50; its copy is taken before the resized image is
                        // disposed.
                        System.Drawing.Image newQr = resizeImage(fromStream, iSize);
                        bresize = new Bitmap(newQr);
                        newQr.Dispose();
                        break;
                }
                fromStream.Dispose();
                // Flattening onto white makes transparent areas light, so they print blank after
                // the threshold below.
                using (Bitmap bmp = Process(bresize, Color.White))
                {
                    bresize.Dispose();
                    // Graphic part
                    int bmpByteLen = (bmp.Width / 8);
                    if ((bmp.Width % 8) != 0)
                        bmpByteLen++;

                    // The header repeats the total byte count twice and then the row byte count;
                    // 26 bytes per row over 100 rows gives "^GFB,2600,2600,26,".
                    int totalBytes = bmpByteLen * bmp.Height;
                    var command = "^GFB," + totalBytes + "," + totalBytes + "," + bmpByteLen + ",";
                    Byte[] head = System.Text.Encoding.UTF8.GetBytes(command);
                    Byte[] image = new Byte[bmpByteLen * bmp.Height];
                    int imgIdx = 0;
                    for (int index2 = 0; index2 < bmp.Height; ++index2)
                    {
                        for (int index1 = 0; index1 < bmpByteLen; ++index1)
                        {
                            // byteTemp walks from 0x80 down to 0x01, so the leftmost pixel of each
                            // group of eight lands in the high bit.
                            byte byteTemp = 0x80;
                            byte byteGroup = 0x00;
                            for (int index0 = 0; index0 < 8; ++index0)
                            {
                                if ((index1 * 8 + index0) < bmp.Width)
                                {
                                    Color pixelColor = bmp.GetPixel(index1 * 8 + index0, index2);

                                    // The three products are the usual red, green and blue grey
                                    // weights scaled by 100, and the sum is divided back by 100. A
                                    // result below 127 counts as dark and sets the bit, so set
                                    // bits print: pure red gives 76 and prints, white gives 262
                                    // and stays blank.
                                    double dbPixelColorRedToGray = pixelColor.R * 29.9;
                                    double dbPixelColorGreenToGray = pixelColor.G * 58.7;
                                    double dbPixelColorBlueToGray = pixelColor.B * 14.4;

                                    if ((int)((dbPixelColorRedToGray + dbPixelColorGreenToGray + dbPixelColorBlueToGray) / 100) < 127)
                                    {
                                        byteGroup |= byteTemp;
                                    }
                                }
                                // The mask shifts even past the image edge, so padding pixels keep
                                // zero bits in the right positions.
                                byteTemp >>= 1;
                            }
                            image[imgIdx++] = byteGroup;
                        }
                    }

                    // The header's byte count equals image.Length, so the two writes must stay in
                    // this order and the sizes must agree.
                    ZPLPRINT.PrintData(head, head.Length);

                    ZPLPRINT.PrintData(image, image.Length);

                    bmp.Dispose();
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("base64Decoding = " + e.ToString());
            }
        }

        /// <summary>
        ///Image convert : use Floyd Steinberg dithering algorithm
        /// </summary>
        /// <param name="input">original image</param>
        /// <returns>result image</returns>
        public System.Drawing.Bitmap ConvertTo1Bit(Bitmap input)
        {
            // Converts an image to one bit per pixel with Floyd-Steinberg error diffusion. The
            // first pass stores each pixel's grey level minus 0.5, times 64, so values run from
            // -32 for black to +32 for white; the second pass sets a bit for each value above 0
            // and spreads the rounding error to unvisited neighbours by 7/16, 3/16, 5/16 and 1/16.
            // array8 gives the bit for pixel X % 8, leftmost in the high bit.
            byte[] array8 = new byte[] { 128, 64, 32, 16, 8, 4, 2, 1 };
            Bitmap bmp8BPP = new Bitmap(input.Width, input.Height, PixelFormat.Format1bppIndexed);
            sbyte[,] averageErrors = new sbyte[input.Width, input.Height];
            // LockBits is asked for 24-bit RGB whatever the input format, so each pixel's bytes
            // are in B, G, R order; that is why red is read from pixel[X * 3 + 2].
            BitmapData source = input.LockBits(new System.Drawing.Rectangle(0, 0, input.Width, input.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                IntPtr scan = source.Scan0;
                byte[] pixel = new byte[source.Stride];
                for (int Y = 0; Y < source.Height; Y++)
                {
                    Marshal.Copy(scan, pixel, 0, pixel.Length);
                    for (int X = 0; X < input.Width; X++)
                    {
                        // Mid-grey (0.5) stores 0, white (1.0) stores 32 and black stores -32.
                        averageErrors[X, Y] = (sbyte)(64 * (GetGreyLevel(pixel[X * 3 + 2], pixel[X * 3 + 1], pixel[X * 3]) - 0.5));
                    }
                    scan += source.Stride;
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("LockBits(1) = " + e.ToString());
                return null;
            }
            finally
            {
                // Unlocked in finally so the input bitmap stays usable even when the first pass
                // fails.
                input.UnlockBits(source);
            }

            BitmapData destination = bmp8BPP.LockBits(new System.Drawing.Rectangle(0, 0, bmp8BPP.Width, bmp8BPP.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            try
            {
                IntPtr scan = destination.Scan0;
                for (int Y = 0; Y < destination.Height; Y++)
                {
                    // A fresh zeroed row each line means only white pixels need their bit set; in
                    // the default 1-bit palette index 1 is white.
                    byte[] pixels = new byte[destination.Stride];
                    for (int X = 0; X < input.Width; X++)
                    {
                        // Ties at exactly 0 go to black.
                        bool white = averageErrors[X, Y] > 0;
                        if (white)
                            pixels[X / 8] |= array8[X % 8];
                        // The error is the stored value minus the level chosen, +32 for white or
                        // -32 for black. A value of 10 becomes white with error -22, and the right
                        // neighbour gets 7 * -22 / 16 = -9, as integer division truncates toward
                        // zero.
                        sbyte error = (sbyte)(averageErrors[X, Y] - (white ? 32 : -32));
                        // These bounds checks keep error from being written into columns or rows
                        // outside the image.
                        if (X < input.Width - 1)
                            averageErrors[X + 1, Y] += (sbyte)((7 * error) / 16);
                        if (Y < input.Height - 1)
                        {
                            if (X > 0)
                                averageErrors[X - 1, Y + 1] += (sbyte)((3 * error) / 16);
                            averageErrors[X, Y + 1] += (sbyte)((5 * error) / 16);
                            if (X < input.Width - 1)
                                averageErrors[X + 1, Y + 1] += (sbyte)((1 * error) / 16);
                        }
                    }
                    // Copies the whole stride, padding bytes included, into the locked destination
                    // row, then advances to the next row.
                    Marshal.Copy(pixels, 0, scan, destination.Stride);
                    scan += destination.Stride;
                }
            }
            catch (Exception ee)
            {
                MessageBox.Show("LockBits(2) = " + ee.ToString());
                return null;
            }
            finally
            {
                bmp8BPP.UnlockBits(destination);
            }
            return bmp8BPP;
        }

        /// <summary>
        /// Weighted luma of the three channels scaled to 0.0 to 1.0; (255, 255, 255) gives 1.0 and
        /// (255, 0, 0) gives 0.299.
        /// </summary>
        public static double GetGreyLevel(byte r, byte g, byte b)
        {
            double result = (r * 0.299) + (g * 0.587) + (b * 0.114);
            return result / 255;
        }

        #endregion

        #region >>> RFID <<<

        private int setBarcodeField(string mStr)
        {
            // Parses fields written as a decimal number followed by a letter: at each digit it
            // gathers digits until a char in the range 'A'..'z' (which also takes '[', '_' and
            // similar), then files the number under that letter. Here w sets narrow, r sets wide
            // and h sets height, defaulting to 2, 2 and 10. "3w5r80h" gives narrow 3, wide 5 and
            // height 80 for ZPLPRINT.setBarcodeField.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int narrow = 2;
                int wide = 2;
                int height = 10;

                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];

                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        // A char that is neither a digit nor in 'A'..'z', such as a space, makes
                        // int.Parse throw; the catch below then shows a message box and returns 0
                        // without calling ZPLPRINT.
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        // A number at the very end with no letter after it makes msg[j] index past
                        // the array, which also ends in the catch. An unknown letter leaves i in
                        // place, so the loop rescans the tail digits of the same number, finds the
                        // same letter and drops the field.
                        if ((msg[j] == 'w') || (msg[j] == 'r') || (msg[j] == 'h'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'r': { wide = value; break; }
                                case 'h': { height = value; break; }
                                case 'w': { narrow = value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.setBarcodeField(narrow, wide, height);
            }
            catch (Exception e)
            {
                MessageBox.Show("setBarcodeField = " + e.ToString());
                return 0;
            }
        }

        private int setDarkness(string mStr)
        {
            // Takes the last number in the string as the darkness, default 0. It never reads
            // msg[j], so a bare "15" works: the digits run to the end, DarkValue becomes 15 and i
            // jumps past them. With several numbers the last wins: "5a20" gives 5 and then 20.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int DarkValue = 0;

                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }
                        DarkValue = value;
                        i = j;
                    }
                }

                return ZPLPRINT.setDarkness(DarkValue);
            }
            catch (Exception e)
            {
                MessageBox.Show("setDarkness = " + e.ToString());
                return 0;
            }
        }

        private int setSpeed(string mStr)
        {
            // Same last-number rule as setDarkness, with a default of 3 when the string holds no
            // digit; "6" sends speed 6 to ZPLPRINT.setSpeed.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int Speed = 3;

                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }
                        Speed = value;
                        i = j;
                    }
                }

                return ZPLPRINT.setSpeed(Speed);
            }
            catch (Exception e)
            {
                MessageBox.Show("setSpeed = " + e.ToString());
                return 0;
            }
        }

        private int setInternationalFont(string mStr)
        {
            // Same last-number rule as setDarkness, defaulting to 0; the number goes unchanged to
            // ZPLPRINT.setInternationalFont.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int Font = 0;

                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }
                        Font = value;
                        i = j;
                    }
                }

                return ZPLPRINT.setInternationalFont(Font);
            }
            catch (Exception e)
            {
                MessageBox.Show("setInternationalFont = " + e.ToString());
                return 0;
            }
        }

        private int downloadGraphic(string mStr)
        {
            // For the letters i and d the number is a length: that many chars right after the
            // letter are taken as text and skipped over, so the text may hold digits and letters
            // freely. "4iLOGO3dABC" gives image "LOGO" and data "ABC"; a length that runs past the
            // end makes Substring throw and the catch returns 0.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                string image = string.Empty;
                string data = string.Empty;
                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'i') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'i': { image = mStr.Substring(i + 1, value); i += value; break; }
                                case 'd': { data = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.downloadGraphic(data, image);
            }
            catch (Exception e)
            {
                MessageBox.Show("downloadGraphic = " + e.ToString());
                return 0;
            }
        }

        private int setupPrinter(string mStr)
        {
            // The first two chars go through unparsed as RcolNum and RrowNum, and field scanning
            // starts at index 2; w sets width and h sets height, defaulting to 384 and 203.
            // "AB576w812h" gives width 576 and height 812, and a string shorter than two chars
            // ends in the catch.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int iWidth = 384;
                int iHeight = 203;

                char RcolNum = msg[0];
                char RrowNum = msg[1];
                int iMlen = mStr.Length;
                for (i = 2; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'w') || (msg[j] == 'h'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'h': { iHeight = value; break; }
                                case 'w': { iWidth = value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.setupPrinter(RcolNum, RrowNum, iWidth, iHeight);
            }
            catch (Exception e)
            {
                MessageBox.Show("setupPrinter = " + e.ToString());
                return 0;
            }
        }

        private int endPage(string mStr)
        {
            // Same last-number rule as setDarkness; the number is the copy count for
            // ZPLPRINT.endPage, default 1, so "eP3" asks for 3 copies.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int copy = 1;

                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }
                        copy = value;
                        i = j;
                    }
                }

                return ZPLPRINT.endPage(copy);
            }
            catch (Exception e)
            {
                MessageBox.Show("endPage = " + e.ToString());
                return 0;
            }
        }

        private int printBarcode(string mStr)
        {
            // x and y take plain numbers, while t, p and d are length-prefixed texts as in
            // downloadGraphic. "10x20y4d1234" gives x 10, y 20 and data "1234", with text and
            // property left empty.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int x = 0;
                int y = 0;
                string text = string.Empty;
                string property = string.Empty;
                string data = string.Empty;
                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 't') || (msg[j] == 'p') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 't': { text = mStr.Substring(i + 1, value); i += value; break; }
                                case 'p': { property = mStr.Substring(i + 1, value); i += value; break; }
                                case 'd': { data = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printBarcode(text, property, x, y, data);
            }
            catch (Exception e)
            {
                MessageBox.Show("printBarcode = " + e.ToString());
                return 0;
            }
        }

        private int printDataMatrix(string mStr)
        {
            // The first char goes through unparsed as t and scanning starts at index 1. Letters
            // map as x, y, q to w, c to h and r, while d is a length-prefixed text; "Q5x7y3d123"
            // gives x 5, y 7 and data "123".
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int x = 0;
                int y = 0;
                int w = 0;
                int h = 0;
                int r = 0;
                string data = string.Empty;
                char t = msg[0];
                int iMlen = mStr.Length;
                for (i = 1; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'q') || (msg[j] == 'c') || (msg[j] == 'r') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'q': { w = value; break; }
                                case 'c': { h = value; break; }
                                case 'r': { r = value; break; }
                                case 'd': { data = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printDataMatrix(x, y, t, w, h, r, data);
            }
            catch (Exception e)
            {
                MessageBox.Show("printDataMatrix = " + e.ToString());
                return 0;
            }
        }

        private int printFile(string mStr)
        {
            // Only a length-prefixed d field is read; "8dlabel.zp" gives the text "label.zp" for
            // ZPLPRINT.printFile, and an empty data string is passed when there is none.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                string data = string.Empty;
                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if (msg[j] == 'd')
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'd': { data = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }
                return ZPLPRINT.printFile(data);
            }
            catch (Exception e)
            {
                MessageBox.Show("printFile = " + e.ToString());
                return 0;
            }
        }

        private int printGraphic(string mStr)
        {
            // x, y, w and h take plain numbers and d is a length-prefixed text, in any order;
            // "0x0y100w50h3dIMG" gives position 0,0, size 100 x 50 and data "IMG".
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int x = 0;
                int y = 0;
                int width = 0;
                int height = 0;
                string data = string.Empty;
                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'w') || (msg[j] == 'h') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'w': { width = value; break; }
                                case 'h': { height = value; break; }
                                case 'd': { data = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printGraphic(data, x, y, width, height);
            }
            catch (Exception e)
            {
                MessageBox.Show("printGraphic = " + e.ToString());
                return 0;
            }
        }

        private int printBitmap(string mStr)
        {
            // Reads x, y and s (size) as numbers and d as a length-prefixed image text. The image
            // is handled as soon as d is read, with the values parsed so far, so x, y and s must
            // come before d. The method returns 0 on every path.
            string value;

            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int temp = 0;
                int x = 0;
                int y = 0;
                int size = 0;
                string image = string.Empty;
                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        temp = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            temp = temp * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 's') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = temp; break; }
                                case 'y': { y = temp; break; }
                                case 's': { size = temp; break; }
                                case 'd':
                                    image = mStr.Substring(i + 1, temp);

                                    int ret = 0;
                                    // A data-URL prefix for png, jpeg, gif, tiff or bmp is
                                    // stripped and the Base64 rest goes to base64Decoding with
                                    // size as its scale code; x and y are not passed on that path.
                                    if (image.StartsWith("data:image/png;base64,"))
                                    {
                                        value = image.Replace("data:image/png;base64,", "");
                                        this.base64Decoding(value, size);

                                    }
                                    else if (image.StartsWith("data:image/jpeg;base64,"))
                                    {
                                        value = image.Replace("data:image/jpeg;base64,", "");
                                        this.base64Decoding(value, size);

                                    }
                                    else if (image.StartsWith("data:image/gif;base64,"))
                                    {
                                        value = image.Replace("data:image/gif;base64,", "");
                                        this.base64Decoding(value, size);
                                    }
                                    else if (image.StartsWith("data:image/tiff;base64,"))
                                    {
                                        value = image.Replace("data:image/tiff;base64,", "");
                                        this.base64Decoding(value, size);
                                    }
                                    else if (image.StartsWith("data:image/bmp;base64,"))
                                    {
                                        value = image.Replace("data:image/bmp;base64,", "");
                                        this.base64Decoding(value, size);
                                    }
                                    else
                                    {
                                        // Text without a known data-URL prefix goes unchanged to
                                        // ZPLPRINT.printBitmap together with x, y and size.
                                        ZPLPRINT.printBitmap(image, x, y, size);
                                    }
                                    if (globals.iDebug > 0)
                                    {
                                        if (ret != 0)
                                            MessageBox.Show("Invalid return");
                                    }
                                    i += temp;
                                    break;
                                case 'b':
                                    break;
                                case 'h':
                                    break;
                                default:
                                    break;
                            }
                            if (i + 1 != iMlen)
                            {
                                value = mStr.Substring(i + 1);
                            }
                        }
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show("printBitmap = " + e.ToString());
                return 0;
            }
        }

        private int printPDF417(string mStr)
        {
            // The first two chars go through unparsed as t and l, and scanning starts at index 2.
            // x, y, s, c (kept in c2) and r are numbers and d is a length-prefixed text; "ABx"
            // with no fields sends zeros and an empty data string.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                char t, l;
                int x = 0;
                int y = 0;
                int s = 0;
                int c2 = 0;
                int r = 0;
                string data = string.Empty;
                t = msg[0];
                l = msg[1];

                int iMlen = mStr.Length;
                for (i = 2; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 's') || (msg[j] == 'c') || (msg[j] == 'r') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 's': { s = value; break; }
                                case 'c': { c2 = value; break; }
                                case 'r': { r = value; break; }
                                case 'd': { data = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printPDF417(x, y, t, s, c2, r, l, data);
            }
            catch (Exception e)
            {
                MessageBox.Show("printPDF417 = " + e.ToString());
                return 0;
            }
        }

        private int printQRCode(string mStr)
        {
            // The first char goes through unparsed as t; x, y, m and f are numbers and d is a
            // length-prefixed text. "Q50x60y2m3dABC" gives x 50, y 60, m 2 and data "ABC".
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                char t;
                int x = 0;
                int y = 0;
                int m = 0;
                int f = 0;
                string data = string.Empty;
                t = msg[0];
                int iMlen = mStr.Length;
                for (i = 1; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'm') || (msg[j] == 'f') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'm': { m = value; break; }
                                case 'f': { f = value; break; }
                                case 'd': { data = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printQRCode(x, y, m, f, t, data);
            }
            catch (Exception e)
            {
                MessageBox.Show("printQRCode = " + e.ToString());
                return 0;
            }
        }

        private int printText(string mStr)
        {
            // The first two chars are the orientation and font, taken unparsed; x, y, w and h are
            // numbers and d is a length-prefixed text. "NA10x20y30w40h5dHELLO" gives width 30,
            // height 40 and text "HELLO".
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                char orientation, font;
                int x = 0;
                int y = 0;
                int width = 0;
                int height = 0;
                string data = string.Empty;
                orientation = msg[0];
                font = msg[1];

                int iMlen = mStr.Length;
                for (i = 2; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'w') || (msg[j] == 'h') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'w': { width = value; break; }
                                case 'h': { height = value; break; }
                                case 'd': { data = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }

                        }
                    }
                }

                // Height is passed before width here, the reverse of the field order in the
                // string.
                return ZPLPRINT.printText(orientation, font, height, width, x, y, data);
            }
            catch (Exception e)
            {
                MessageBox.Show("printText = " + e.ToString());
                return 0;
            }
        }

        private int userString(string mStr)
        {
            // Only a length-prefixed d field is read, as the product text for ZPLPRINT.userString;
            // "3dABC" gives "ABC".
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                string product = string.Empty;
                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if (msg[j] == 'd')
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'd': { product = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }
                return ZPLPRINT.userString(product);
            }
            catch (Exception e)
            {
                MessageBox.Show("userString = " + e.ToString());
                return 0;
            }
        }

        private int printCircle(string mStr)
        {
            // The first char goes through unparsed as l and scanning starts at index 1. x and y
            // set the centre position, m the diameter and t the border width, all plain numbers;
            // "B10x10y50m2t" gives diameter 50 and border 2.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int x = 0;
                int y = 0;
                int diameter = 0;
                int border = 0;
                int color = 0;
                char l = msg[0];
                int iMlen = mStr.Length;
                for (i = 1; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        int value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'm') || (msg[j] == 't'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'm': { diameter = value; break; }
                                case 't': { border = value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printCircle(x, y, diameter, border, l);
            }
            catch (Exception e)
            {
                MessageBox.Show("printCircle = " + e.ToString());
                return 0;
            }
        }

        private int printDiagonalLine(string mStr)
        {
            // The first two chars go through unparsed as t and l; x, y, w, h and t (border) are
            // numbers. The letter t names the border field even though the leading char is also
            // called t.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int x = 0;
                int y = 0;
                int width = 0;
                int height = 0;
                int border = 0;
                char t = msg[0];
                char l = msg[1];
                int iMlen = mStr.Length;
                for (i = 2; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        int value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'w') || (msg[j] == 'h') || (msg[j] == 't'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'w': { width = value; break; }
                                case 'h': { height = value; break; }
                                case 't': { border = value; break; }
                                case 'u':
                                    break;
                                case 'v':
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printDiagonalLine(x, y, width, height, border, t, l);
            }
            catch (Exception e)
            {
                MessageBox.Show("printDiagonalLine = " + e.ToString());
                return 0;
            }
        }

        private int printEllipse(string mStr)
        {
            // The first char goes through unparsed as l; x, y, w, h and t (border) are numbers,
            // sent to ZPLPRINT.printEllipse in that order.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int x = 0;
                int y = 0;
                int width = 0;
                int height = 0;
                int border = 0;
                char l = msg[0];
                int iMlen = mStr.Length;
                for (i = 1; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        int value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'w') || (msg[j] == 'h') || (msg[j] == 't'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'w': { width = value; break; }
                                case 'h': { height = value; break; }
                                case 't': { border = value; break; }
                                case 'u':
                                    break;
                                case 'v':
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printEllipse(x, y, width, height, border, l);
            }
            catch (Exception e)
            {
                MessageBox.Show("printEllipse = " + e.ToString());
                return 0;
            }
        }

        private int deleteGraphic(string mStr)
        {
            // Only a length-prefixed d field is read, naming the stored graphic to remove;
            // "4dLOGO" gives "LOGO".
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                string image = string.Empty;
                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if (msg[j] == 'd')
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'd': { image = mStr.Substring(i + 1, value); i += value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.deleteGraphic(image);
            }
            catch (Exception e)
            {
                MessageBox.Show("deleteGraphic = " + e.ToString());
                return 0;
            }
        }

        private int printRectangle(string mStr)
        {
            // The first two chars go through unparsed as l and t; x, y, w, h and t (border) are
            // numbers read from index 2 on.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int x = 0;
                int y = 0;
                int width = 0;
                int height = 0;
                int border = 0;
                char l = msg[0];
                char t = msg[1];
                int iMlen = mStr.Length;
                for (i = 2; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        int value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'w') || (msg[j] == 'h') || (msg[j] == 't'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'w': { width = value; break; }
                                case 'h': { height = value; break; }
                                case 't': { border = value; break; }
                                case 'u':
                                    break;
                                case 'v':
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                // A leading t at or above '0' is passed as its offset from '0', so '2' becomes 2
                // and 'B' becomes 18; below '0' the char itself is passed.
                if (t >= '0')
                {
                    return ZPLPRINT.printRectangle(x, y, width, height, border, l, t - '0');
                }
                else
                {
                    return ZPLPRINT.printRectangle(x, y, width, height, border, l, t);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("printRectangle = " + e.ToString());
                return 0;
            }
        }

        private int printTTF(string mStr)
        {
            // x, y, o (thin), b, i, u, r (rotate) and s (strike) are numbers; f is a
            // length-prefixed font name and d the length-prefixed text. The style flags are folded
            // into align when f is read, so b, i and u must come before f to count.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int x = 0;
                int y = 0;
                int thin = 0;
                int bold = 0;
                int italic = 0;
                int strike = 0;
                int under = 0;
                int rotate = 0;
                int align = 0;
                string ttfName = string.Empty;
                string ttfText = string.Empty;

                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'x') || (msg[j] == 'y') || (msg[j] == 'o') || (msg[j] == 'b') || (msg[j] == 'i') || (msg[j] == 'u') || (msg[j] == 'r') || (msg[j] == 's') || (msg[j] == 'f') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'x': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'o': { thin = value; break; }
                                case 'b': { bold = value; break; }
                                case 'i': { italic = value; break; }
                                case 'u': { under = value; break; }
                                case 'r': { rotate = value; break; }
                                case 's': { strike = value; break; }
                                // Bold adds 2, italic 16 and underline 32, so bold plus underline
                                // gives 34; align is never reset, so a second f field adds the
                                // flags again.
                                case 'f': { ttfName = mStr.Substring(i + 1, value); i += value; if (bold > 0) align += 2; if (italic > 0) align += 16; if (under > 0) align += 32; break; }
                                case 'd': { ttfText = mStr.Substring(i + 1, value); i += value; break; }
                                case 'c':
                                    break;
                                case 'e':
                                    break;
                                case 'p':
                                    break;
                                case 'q':
                                    break;
                                case 't':
                                    break;
                                case 'v':
                                    break;
                                case 'w':
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printText2Image(thin, x, y, ttfName, align, strike, ttfText, rotate);
            }
            catch (Exception e)
            {
                MessageBox.Show("printTTF = " + e.ToString());
                return 0;
            }
        }

        private int printTtfAlign(string mStr)
        {
            // Same field rules as printTTF, except that the letter a sets x; the values go to
            // ZPLPRINT.printText2ImageAlign instead of printText2Image.
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int x = 0;
                int y = 0;
                int thin = 0;
                int bold = 0;
                int italic = 0;
                int strike = 0;
                int under = 0;
                int rotate = 0;
                int align = 0;
                string ttfName = string.Empty;
                string ttfText = string.Empty;

                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'a') || (msg[j] == 'y') || (msg[j] == 'o') || (msg[j] == 'b') || (msg[j] == 'i') || (msg[j] == 'u') || (msg[j] == 'r') || (msg[j] == 's') || (msg[j] == 'f') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'a': { x = value; break; }
                                case 'y': { y = value; break; }
                                case 'o': { thin = value; break; }
                                case 'b': { bold = value; break; }
                                case 'i': { italic = value; break; }
                                case 'u': { under = value; break; }
                                case 'r': { rotate = value; break; }
                                case 's': { strike = value; break; }
                                case 'f': { ttfName = mStr.Substring(i + 1, value); i += value; if (bold > 0) align += 2; if (italic > 0) align += 16; if (under > 0) align += 32; break; }
                                case 'd': { ttfText = mStr.Substring(i + 1, value); i += value; break; }
                                case 'c':
                                    break;
                                case 'e':
                                    break;
                                case 'g':
                                    break;
                                case 'h':
                                    break;
                                case 'p':
                                    break;
                                case 'q':
                                    break;
                                case 't':
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }

                return ZPLPRINT.printText2ImageAlign(thin, x, y, ttfName, align, strike, ttfText, rotate);
            }
            catch (Exception e)
            {
                MessageBox.Show("printTtfAlign = " + e.ToString());
                return 0;
            }
        }

        private int writeRfidData(string mStr)
        {
            // l is a plain number, the RFID length, and d is a length-prefixed data text;
            // "8l8dABCDEF01" gives length 8 and data "ABCDEF01".
            try
            {
                char[] msg = mStr.ToCharArray();
                char c;
                int i, j;
                int value = 0;
                int RfidLen = 0;
                string RfidData = string.Empty;

                int iMlen = mStr.Length;
                for (i = 0; i < iMlen; i++)
                {
                    c = msg[i];
                    if (c >= '0' && c <= '9')
                    {
                        int digit = 1;
                        value = int.Parse(c.ToString());
                        for (j = i + 1; j < iMlen; j++)
                        {
                            if ((msg[j] >= 'A') && (msg[j] <= 'z'))
                            {
                                break;
                            }
                            value = value * 10 + int.Parse(msg[j].ToString());
                            digit++;
                        }

                        if ((msg[j] == 'l') || (msg[j] == 'd'))
                        {
                            i = j;
                            switch (msg[j])
                            {
                                case 'd': { RfidData = mStr.Substring(i + 1, value); i += value; break; }
                                case 'l': { RfidLen = value; break; }
                                default:
                                    break;
                            }
                        }
                    }
                }
                return ZPLPRINT.writeRfidData(RfidData, RfidLen);
            }
            catch (Exception e)
            {
                MessageBox.Show("writeRfidData = " + e.ToString());
                return 0;
            }
        }

        #endregion

        public void dataParsingForZplCmd(string str)
        {
            // Routes one command piece by its first two chars: a lower-case group letter (s setup,
            // e end, p print, d draw, w write) and an upper-case command letter; the text from
            // index 2 on goes to the matching parser, so "pT..." reaches printText. Any other
            // first char, or an unknown pair, is ignored, and the parsers' return values are
            // dropped.
            char m, n;

            try
            {
                if (str.Length >= 2)
                {
                    m = str[0];
                    n = str[1];
                }
                else
                {
                    // A one-char piece gets a space as its second letter, which matches no
                    // command; an empty string would throw on str[0], but Proccess skips empty
                    // pieces.
                    m = str[0];
                    n = ' ';
                }

                if ((m >= 'a' && m <= 'z') ||
                     m == 'w')
                {
                    // 프로토콜 (1) ----------------------------------------------------------
                    switch (m)
                    {
                        case 's':       // Setup
                            switch (n)
                            {
                                case 'B':           // setBarcodeField
                                    {
                                        setBarcodeField(str.Substring(2));
                                        break;
                                    }
                                case 'D':           // setDarkness:
                                    {
                                        setDarkness(str.Substring(2));
                                        break;
                                    }
                                case 'F':           // setInternationalFont
                                    {
                                        setInternationalFont(str.Substring(2));
                                        break;
                                    }
                                case 'G':           // downloadGraphic
                                    {
                                        downloadGraphic(str.Substring(2));
                                        break;
                                    }
                                case 'L':           // startPage
                                    {
                                        // startPage takes no arguments, so anything after "sL" in
                                        // the piece is ignored.
                                        ZPLPRINT.startPage();
                                        break;
                                    }
                                case 'P':            // setupPrinter:
                                    {
                                        setupPrinter(str.Substring(2));
                                        break;
                                    }
                                case 'S':        // setSpeed:
                                    {
                                        setSpeed(str.Substring(2));
                                        break;
                                    }
                                default:
                                    break;
                            }
                            break;
                        case 'e':       // End
                            if (n == 'P')  // endPage:
                            {
                                endPage(str.Substring(2));
                            }
                            break;
                        case 'p':       // Print
                            switch (n)
                            {
                                case 'B':   // printBarcode
                                    {
                                        printBarcode(str.Substring(2));
                                        break;
                                    }
                                case 'D':   // printDataMatrix
                                    {
                                        printDataMatrix(str.Substring(2));
                                        break;
                                    }
                                case 'F':   // printFile
                                    {
                                        printFile(str.Substring(2));
                                        break;
                                    }
                                case 'G':   // printGraphic
                                    {
                                        printGraphic(str.Substring(2));
                                        break;
                                    }
                                case 'I':   // printBitmap
                                    {
                                        printBitmap(str.Substring(2));
                                        break;
                                    }
                                case 'P':   // printPDF417
                                    {
                                        printPDF417(str.Substring(2));
                                        break;
                                    }
                                case 'Q':   // printQRCode
                                    {
                                        printQRCode(str.Substring(2));
                                        break;
                                    }
                                case 'T':   // printText
                                    {
                                        printText(str.Substring(2));
                                        break;
                                    }
                                case 'U':   // userString
                                    {
                                        userString(str.Substring(2));
                                        break;
                                    }
                                default:
                                    break;
                            }
                            break;
                        case 'd':       // Draw
                            switch (n)
                            {
                                // "dB" and "dF" are accepted and do nothing.
                                case 'B':
                                    break;
                                case 'F':
                                    break;
                                case 'C':   // printCircle
                                    {
                                        printCircle(str.Substring(2));
                                        break;
                                    }
                                case 'D':   // printDiagonalLine
                                    {
                                        printDiagonalLine(str.Substring(2));
                                        break;
                                    }
                                case 'E':   //  printEllipse
                                    {
                                        printEllipse(str.Substring(2));
                                        break;
                                    }
                                case 'G':  //  deleteGraphic
                                    {
                                        deleteGraphic(str.Substring(2));
                                        break;
                                    }
                                case 'R':   // printRectangle
                                    {
                                        printRectangle(str.Substring(2));
                                        break;
                                    }
                                case 'T':   //  printTTF
                                    {
                                        printTTF(str.Substring(2));
                                        break;
                                    }
                                case 'A':   //  printTtfAlign
                                    {
                                        printTtfAlign(str.Substring(2));
                                        break;
                                    }

                                default:
                                    break;
                            }
                            break;
                        case 'w':       // Write
                            if (n == 'R')        // writeRfidData
                            {
                                writeRfidData(str.Substring(2));
                                // Set after the write so the status step asks the printer for the
                                // RFID result once the batch is done.
                                bRfidSet = true;
                            }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("dataParsingForZplCmd = " + e.ToString());
            }
        }

        private string ReadMessage(SslStream sslStream)
        {
            // Reads from the TLS stream and decodes each chunk as UTF-8 until Read returns 0,
            // which happens once the peer closes its sending side. A read that waits past the
            // stream's ReadTimeout throws, and the catch returns null after a message box.
            byte[] buffer = new byte[2048];
            StringBuilder messageData = new StringBuilder();
            int bytes = -1;

            try
            {
                do
                {
                    Console.WriteLine("start do ...");
                    // Read the client's test message.
                    bytes = sslStream.Read(buffer, 0, buffer.Length);
                    Console.WriteLine("End ReadAsync ...= {0}", bytes);
                    if (bytes == -1)
                    {
                        Console.WriteLine("Read timeout ...= {0}", bytes);
                        break;
                    }
                    // Use Decoder class to convert from bytes to UTF8
                    // in case a character spans two buffers.
                    Decoder decoder = Encoding.UTF8.GetDecoder();
                    char[] chars = new char[decoder.GetCharCount(buffer, 0, bytes)];
                    decoder.GetChars(buffer, 0, bytes, chars, 0);
                    messageData.Append(chars);
                    Console.WriteLine(messageData.ToString());

                } while (bytes != 0);

                return messageData.ToString();
            }
            catch (Exception e)
            {
                MessageBox.Show("ReadMessage = " + e.ToString());
                return null;
            }
        }

        public void ProccessSSL(TcpClient client)
        {
            // Echo handler for one TLS client: it authenticates as server with
            // globals.serverCertificate over TLS 1.2 with revocation checking, reads all the
            // client sends and writes it back after "[reply] ". A failed handshake closes the
            // stream and client and shows a message box; any other exception leaves the method
            // after the finally.
            byte[] buffer = new byte[2048];

            globals = GlobalVariable.getInstance;
            SslStream sslStream = new SslStream(client.GetStream(), false);
            try
            {
                sslStream.AuthenticateAsServer(globals.serverCertificate,
                    clientCertificateRequired: false, checkCertificateRevocation: true, enabledSslProtocols: SslProtocols.Tls12);

                // Set timeouts for the read and write to 5 seconds.
                sslStream.ReadTimeout = 5000;
                sslStream.WriteTimeout = 5000;
                // Read a message from the client.   
                Console.WriteLine("Waiting for client message...");
                string messageData = ReadMessage(sslStream);
                Console.WriteLine("Received : {0}", messageData);

                messageData = "[reply] " + messageData;
                var encoded = Encoding.UTF8.GetBytes(messageData);
                // Write a message to the client.
                sslStream.Write(encoded);
                Console.WriteLine("Sending hello message");
                Console.WriteLine();

                return;
            }
            catch (AuthenticationException e)
            {
                if (e.InnerException != null)
                {
                    Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                }
                sslStream.Close();
                client.Close();
                MessageBox.Show("ProccessSSL = " + e.ToString());
                return;
            }
            finally
            {
                Console.WriteLine("Start finally.");
                // The finally runs on every path, including the return inside the try, so each
                // connection is held 5 seconds before the stream and client are closed.
                Thread.Sleep(5000);
                sslStream.Close();
                client.Close();
                Console.WriteLine("End finally.");
            }
        }

        /// <summary>
        /// Per-connection state for the callback-style readers: the client, its authenticated
        /// stream, a 2048-byte read buffer and a message builder.
        /// </summary>
        internal class ClientState
        {
            internal ClientState(AuthenticatedStream a, TcpClient theClient)
            {
                AuthenticatedStream = a;
                Client = theClient;
            }

            internal TcpClient Client { get; }
            internal byte[] Buffer { get; } = new byte[2048];
            internal AuthenticatedStream AuthenticatedStream { get; }

            private StringBuilder _message;
            /// <summary>
            /// The builder is created on first use and the same one is returned afterwards, so the
            /// read callbacks append to one message.
            /// </summary>
            internal StringBuilder Message => _message ?? (_message = new StringBuilder());
        }

        /// <summary>
        /// WebSocket frame opcodes; GetFrameFromString adds the chosen value to 0x80, so Text gives
        /// the first byte 0x81 and Binary 0x82.
        /// </summary>
        public enum EOpcodeType
        {
            Fragment = 0,
            Text = 1,
            Binary = 2,
            ClosedConnection = 8,
            Ping = 9,
            Pong = 10
        }

        static void DisplaySecurityLevel(SslStream stream)
        {
        }

        static void DisplaySecurityServices(SslStream stream)
        {
        }

        static void DisplayStreamProperties(SslStream stream)
        {
        }

        static void DisplayCertificateInformation(SslStream stream)
        {
            X509Certificate localCertificate = stream.LocalCertificate;
            X509Certificate remoteCertificate = stream.RemoteCertificate;
        }

        /// <summary>
        /// Casts the stream to NegotiateStream, so it works only for ClientState objects built
        /// around one; it logs the remote identity's name and authentication type.
        /// </summary>
        private static void EndAuthenticateCallback(ClientState cState)
        {
            var authStream = (NegotiateStream)cState.AuthenticatedStream;
            Console.WriteLine("Ending authentication.");

            IIdentity remoteIdentity = authStream.RemoteIdentity;
            Console.WriteLine("{0} was authenticated using {1}.",
                remoteIdentity.Name, remoteIdentity.AuthenticationType);
        }

        /// <summary>
        /// Appends the bytes just read and, while the last read returned data, reads again and
        /// continues through ContinueWith, blocking on Wait. A read of 0 bytes marks the end, and
        /// only then is the whole message logged with the remote identity; an exception in the
        /// chain is logged and ends the reading.
        /// </summary>
        private static void EndReadCallback(ClientState cState, int bytes)
        {
            var authStream = (NegotiateStream)cState.AuthenticatedStream;

            try
            {
                //Read chars from byte array
                cState.Message.Append(Encoding.UTF8.GetChars(cState.Buffer, 0, bytes));
                if (bytes != 0)
                {
                    // task.Result is the byte count of the new read, and a 0 there leads the next
                    // call down the logging path.
                    authStream.ReadAsync(cState.Buffer, 0, cState.Buffer.Length)
                        .ContinueWith(task => EndReadCallback(cState, task.Result))
                        .Wait();
                    return;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Client message exception:");
                Console.WriteLine(ex);
                return;
            }

            IIdentity remoteIdentity = authStream.RemoteIdentity;
            Console.WriteLine("{0} says {1}", remoteIdentity.Name, cState.Message.ToString());
        }

        /// <summary>
        /// Returns the full WebSocket header size from the second byte at offset + 1: 2 bytes, plus
        /// 4 when the mask bit (128) is set, plus 2 for length code 126 or 8 for code 127. 0x85
        /// gives 6, 0xFE gives 8, 0xFF gives 14 and 0x05 gives 2. Any exception shows a message box
        /// and returns 0.
        /// </summary>
        private int GetHeaderLength(int offset)
        {
            string value;
            byte b;
            bool maskEnabled;
            int payloadLength;
            try
            {
                value = string.Empty;
                foreach (var h in _headerBuffer)
                {
                    value += string.Format("{0:X2}", h);
                }

                if (_headerBuffer == null || _headerBuffer.Length < offset + 2)
                {
                    MessageBox.Show("The first two bytes of a header are required to understand the header length");
                }
                // Only this byte decides the size, so callers read the first two header bytes
                // before calling and the rest afterwards.
                b = _headerBuffer[offset + 1];
                maskEnabled = b >= 128u;
                payloadLength = (int)(maskEnabled ? (b - 128u) : b);
                if (payloadLength <= 125)
                {
                    return ((maskEnabled) ? 6 : 2);// standard header length
                }
                if (payloadLength == 126)
                {
                    return ((maskEnabled) ? 6 : 2) + 2; // 4 byte header + 2 byte extended payload
                }
                if (payloadLength == 127)
                {
                    return ((maskEnabled) ? 6 : 2) + 8;
                }
                MessageBox.Show("Cannot understand a length field of " + payloadLength);
                return 0;
            }
            catch (Exception e)
            {
                MessageBox.Show("GetHeaderLength = " + e.ToString());
                return 0;
            }
        }
        /// <summary>
        /// Turns the 7-bit length code into the real payload length: 126 reads a big-endian 16-bit
        /// value from bytes 2-3, 127 a 64-bit one from bytes 2-9, and any smaller code is the
        /// length itself; bytes 0x02, 0x00 give 512. A length above maxLength throws
        /// InvalidDataException, so the int cast and later copies stay within the caller's buffer.
        /// </summary>
        private int GetPayloadLength(int payloadLength, int maxLength)
        {
            ulong length = (ulong)payloadLength;
            if (payloadLength == 126)
            {
                length = BitConverter.ToUInt16(new byte[] { _headerBuffer[3], _headerBuffer[2] }, 0);
            }
            else if (payloadLength == 127)
            {
                length = BitConverter.ToUInt64(new byte[] { _headerBuffer[9], _headerBuffer[8], _headerBuffer[7], _headerBuffer[6], _headerBuffer[5], _headerBuffer[4], _headerBuffer[3], _headerBuffer[2] }, 0);
            }
            if (length > (ulong)maxLength)
            {
                throw new InvalidDataException("WebSocket payload length " + length + " exceeds " + maxLength + " bytes");
            }
            return (int)length;
        }

        public int Proccess(TcpClient client)
        {
            // Handles one accepted connection and returns an ErrorCode value, or 102 and 104 for
            // two read failures. It reads the request, over TLS when globals.useSSL > 0, checks
            // the URL, picks the printer, opens its port in multi-printer mode, then serves a POST
            // body or, for other methods, a WebSocket upgrade: commands are printed and a JSON
            // status goes back. A port opened here is closed before return on every path after the
            // LDN check.
            globals = GlobalVariable.getInstance;
            SslStream sslStream = null;
            Stream inStream = null;
            Request request = null;
            bool bValidLdn = false;
            String strRequest = "";
            // result is reused below for the printer status codes returned by the status calls.
            int result = (int)ErrorCode.ERR_NONE;
            long portHandle = 0;
            int iPrinterIndex = 0;

            try
            {
                // 프로토콜
                if (globals.useSSL > 0)
                {
                    // The TLS stream wraps the client's network stream; in TLS mode every read and
                    // write below goes through sslStream.
                    sslStream = new SslStream(client.GetStream(), false);
                    try
                    {
                        // Check certificate!
                        sslStream.AuthenticateAsServer(globals.serverCertificate,
                            clientCertificateRequired: false, enabledSslProtocols: SslProtocols.Tls12, checkCertificateRevocation: false);

                        if (globals.iDebug > 0)
                        {
                            // Display the properties and settings for the authenticated stream.
                            DisplaySecurityLevel(sslStream);
                            DisplaySecurityServices(sslStream);
                            DisplayCertificateInformation(sslStream);
                            DisplayStreamProperties(sslStream);
                        }

                        // Set timeouts for the read and write to 5 seconds.
                        sslStream.ReadTimeout = 5000;
                        sslStream.WriteTimeout = 5000;
                    }
                    catch (System.IO.IOException e)
                    {
                        Console.WriteLine("Exception: {0}", e.Message);
                        errorMsg = e.Message;
                        if (e.InnerException != null)
                        {
                            Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                        }
                        // Handshake failures close the stream and return an SSL-specific code,
                        // with the reason in errorMsg.
                        sslStream.Close();
                        return (int)ErrorCode.ERR_IO_SSL_CERTIFICATE;
                    }
                    catch (AuthenticationException e)
                    {
                        Console.WriteLine("Exception: {0}", e.Message);
                        errorMsg = e.Message;
                        if (e.InnerException != null)
                        {
                            Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                        }
                        Console.WriteLine("Authentication failed - closing the connection.");
                        sslStream.Close();
                        return (int)ErrorCode.ERR_SSL_AUTHENTICATION;
                    }
                }

                // BufferedStream lets the line reader pull one byte at a time without a socket
                // call per byte; it is read only when TLS is off.
                inStream = new BufferedStream(client.GetStream());

                // read the header first line.
                String sRequest = string.Empty;

                // Use a SslString
                if (globals.useSSL > 0)
                {
                    sRequest = this.parseRequestSSL(sslStream);
                    // An empty TLS connection returns ERR_NONE, while on the plain path a missing
                    // or malformed request line returns ERR_IO_HEADER_READ.
                    if (sRequest == null)
                        return (int)ErrorCode.ERR_NONE;
                }
                else
                {
                    sRequest = this.parseRequest(inStream);
                    if (sRequest == null)
                        return (int)ErrorCode.ERR_IO_HEADER_READ;
                }  
                
                String sHeader = string.Empty;

                // read the header.
                if (globals.useSSL > 0)
                {
                    sHeader = this.readHeadersSSL(sslStream);
                }
                else
                {
                    sHeader = this.readHeaders(inStream);
                }

                // The request line and header block are joined into the text that
                // Request.GetRequest parses and that the WebSocket branch later searches for its
                // key.
                strRequest = sRequest + sHeader;

                //get header data.
                request = Request.GetRequest(strRequest);

                // Only URLs containing "/aPrintServer/" are served; "/aPrintServer/P1" passes and
                // "/print/P1" is refused.
                if (request.URL.IndexOf("/aPrintServer/", 0, request.URL.Length) == -1)
                {
                    return (int)ErrorCode.ERR_NOT_SUPPORT_RESTAPI;  // Error return : No supported Rest API
                }

                bValidLdn = false;
                // The first configured printer whose LDN occurs anywhere in the URL is chosen:
                // with LDNs "P1" then "P10", a URL ending in "P10" also contains "P1", so index 0
                // is picked.
                for (int i = 0; i < globals.connectedPrintCounter; i++)
                {
                    if (request.URL.IndexOf(globals.printers.strLDN[i]) != -1)
                    {
                        bValidLdn = true; // Host name is match with printers LDN
                        iPrinterIndex = i;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception while reading or parsing the request is reported as
                // ERR_REQUEST_INVALID_FORMAT with the exception's message.
                PassErrorMsg = e.Message;
                return (int)ErrorCode.ERR_REQUEST_INVALID_FORMAT;
                /* Hum - Bad Request! */
            }

            int inter = 0;
            // In multi-printer mode the interface code, port text and option number are read from
            // the parallel printer arrays at iPrinterIndex. With no LDN match the index is still
            // 0, so the first printer's port is opened before the LDN check below refuses the
            // request and the finally closes it.
            if (globals.useMultiPrinter > 0)
            {
                inter = System.Convert.ToInt32(globals.printers.strInterface[iPrinterIndex]);
                string port = globals.printers.strPort[iPrinterIndex];
                int config = System.Convert.ToInt32(globals.printers.strOptions[iPrinterIndex]);

                // Interface codes 0 (serial), 1 (Ethernet), 4 (MQTT) and 5 pass the port and
                // options; 2 (Bluetooth) passes options 0; 3 (USB) passes "USB" in place of the
                // port text. Any other code leaves portHandle at 0, which counts as success.
                switch (inter)
                {
                    case 0: // SERIAL
                        portHandle = ZPLPRINT.OpenPortModel(port, config, globals.iEmulation);
                        break;
                    case 1: // Ethernet
                        portHandle = ZPLPRINT.OpenPortModel(port, config, globals.iEmulation);
                        break;
                    case 2: // BLUETOOTH
                        portHandle = ZPLPRINT.OpenPortModel(port, 0, globals.iEmulation);
                        break;
                    case 3: // USB
                        portHandle = ZPLPRINT.OpenPortModel("USB", 0, globals.iEmulation);
                        break;
                    case 4: // MQTT
                        portHandle = ZPLPRINT.OpenPortModel(port, config, globals.iEmulation);
                        break;
                    case 5:
                        portHandle = ZPLPRINT.OpenPortModel(port, config, globals.iEmulation);
                        break;
                    default:
                        break;
                }

                // A nonzero result means the open failed; this return comes before the try below,
                // so its finally does not try to close the port.
                if (portHandle != 0)
                {
                    return (int)ErrorCode.ERR_PORT_OPEN;   // Open port Error
                }
            }

            // Set once ClosePort has run, so the finally does not close the port a second time.
            bool portClosed = false;
            try
            {
            // A URL with no matching LDN is refused here, inside the try, so the finally still
            // closes a port opened above; the message is Korean when the code page is Korean and
            // English otherwise.
            if (!bValidLdn)
            {
                if (globals.codepage == eCodePage.CodePageKorea)
                {
                    PassErrorMsg = "등록된 LDN이 없습니다.";
                }
                else
                {
                    PassErrorMsg = "Gegistered LDN is not exist";
                }
                return (int)ErrorCode.ERR_HOST_CONNECT_WRONG; // LDN is not match in print list.
            }

            string data = string.Empty;
            int id = 1;

            string cmd = string.Empty;
            string printerStatus = string.Empty;

            // A POST carries the job or the status query in its body; any other method is handled
            // further down as a WebSocket upgrade.
            if (request.Type.Equals("POST"))
            {
                int contentLength;
                // Content-Length must parse as a non-negative int, so "abc" or "-5" is refused
                // before any body byte is read.
                if (!int.TryParse(this.ContentLength, out contentLength) || contentLength < 0)
                {
                    PassErrorMsg = "Invalid Content-Length";
                    return (int)ErrorCode.ERR_NOT_SUPPORT_RESTAPI;
                }
                byte[] buf = new byte[int.Parse(this.ContentLength)];
                byte[] src;

                // The first read may return fewer bytes than asked; the loop keeps reading at the
                // filled offset until buf is full. A read of 0 or less means the peer closed early
                // and raises EndOfStreamException, an IOException, which the catch turns into 102.
                int bytes = 0;
                try
                {
                    //파일을 받아옴, bytes에는 받아온 파일의 크기가 저장됨
                    if (globals.useSSL > 0)
                    {
                        bytes = sslStream.Read(buf, 0, buf.Length);
                    }
                    else
                    {
                        bytes = inStream.Read(buf, 0, buf.Length);
                    }
                    // The body may arrive in several reads.
                    while (bytes < buf.Length)
                    {
                        int more = globals.useSSL > 0 ? sslStream.Read(buf, bytes, buf.Length - bytes) : inStream.Read(buf, bytes, buf.Length - bytes);
                        if (more <= 0)
                            throw new EndOfStreamException();
                        bytes += more;
                    }
                }
                catch (System.IO.IOException e)
                {
                    PassErrorMsg = e.Message;
                    return 102;
                }

                // The whole body is decoded as UTF-8, so the five-char id prefix counts chars of
                // that text, not bytes.
                data = System.Text.Encoding.UTF8.GetString(buf, 0, bytes);

                // URLs without "checkPrintStatus" are print jobs; URLs with it only ask for the
                // status.
                if (request.URL.IndexOf("checkPrintStatus", 0, request.URL.Length) == -1)
                {
                    try
                    {
                        // Plain body format: five decimal digits of request id, then the command
                        // text; "00042" followed by the commands gives id 42. A body shorter than
                        // five chars throws an exception this method does not catch, which leaves
                        // Proccess after the finally.
                        id = int.Parse(data.Substring(0, 5));

                        // (프린터 출력) get host + LDN + ? <- RequestID(5byte)
                        cmd = data.Substring(5);
                    }
                    catch (System.FormatException)
                    {
                        //////////////////////////////////////
                        // Mobile(C#) HTTPProtocol for H/T     
                        //////////////////////////////////////

                        JObject parsedObject = JObject.Parse(data);
                        // When the first five chars are not a number, the body is read as JSON
                        // with optional "id" and "dataToPrint" members; text that is not JSON
                        // either throws out of Proccess after the finally runs.
                        if (parsedObject["id"] != null && parsedObject["id"].ToString().Length > 0)
                        {
                            id = Convert.ToInt32(parsedObject["id"]);
                        }
                        if (parsedObject["dataToPrint"] != null && parsedObject["dataToPrint"].ToString().Length > 0)
                        {
                            cmd = Convert.ToString(parsedObject["dataToPrint"]);
                        }
                    }
                    catch (System.OverflowException e)
                    {
                        PassErrorMsg = e.Message;
                        return (int)ErrorCode.ERR_REQUEST_OVERFLOW_PARAM;
                    }
                    
                    // Commands are separated by the two chars ESC and '|':
                    // "\x1b|sL\x1b|pT...\x1b|eP1" gives an empty first piece, which is skipped,
                    // then sL, pT... and eP1, run in that order.
                    string[] msg = cmd.Split(new string[] { "\x1b|" }, StringSplitOptions.None);
                    // Cleared per batch so only an RFID write in this batch switches the reply to
                    // the RFID result.
                    bRfidSet = false;
                    for (int i = 0; i < msg.Length; i++)
                    {
                        if (msg[i].Length > 0)
                        {
                            dataParsingForZplCmd(msg[i]);
                        }
                    }

                    JObject o = new JObject();
                    if (!bValidLdn)
                    {
                        o.Add("RequestID", id);
                        o.Add("ResponseID", id);
                        o.Add("Result", "No printers");
                    }
                    else
                    {
                        o.Add("RequestID", id);
                        o.Add("ResponseID", id);
                        // The status source depends on globals.iEmulation: 0 and 2 ask LKPrint, 1
                        // asks ZPLPRINT.GetStatus and decodes a bit mask, and 3 asks
                        // ZPLPRINT.PrinterSts. Any other value adds no Result member to the reply.
                        switch (globals.iEmulation)
                        {
                            case 0:
                            case 2:
                                {
                                    // Status 0 or 2 counts as ready; OutputCompletePrinting is
                                    // then given 10000 to wait for output to finish, and a nonzero
                                    // result re-reads the status to name the cause. Codes 1, 4 and
                                    // 8 map to Cover Open, Paper Empty and Power Off; any other
                                    // code leaves printerStatus empty, so Result is an empty
                                    // string.
                                    result = LKPrint.PrinterSts();

                                    switch (result)
                                    {
                                        case 0:
                                        case 2:
                                            {
                                                printerStatus = "ready";
                                                int iRet = 0;
                                                iRet = LKPrint.OutputCompletePrinting(10000);
                                                if (iRet != 0)
                                                {
                                                    iRet = LKPrint.PrinterSts();
                                                    switch (iRet)
                                                    {
                                                        case 1: { printerStatus = "Cover Open"; break; }
                                                        case 4: { printerStatus = "Paper Empty"; break; }
                                                        case 8: { printerStatus = "Power Off"; break; }
                                                        case 2: { printerStatus = "ready"; break; }
                                                        default:
                                                            break;
                                                    }
                                                }
                                                break;
                                            }
                                        case 1:
                                            {
                                                printerStatus = "Cover Open";
                                                break;
                                            }
                                        case 4:
                                            {
                                                printerStatus = "Paper Empty";
                                                break;
                                            }
                                        case 8:
                                            {
                                                printerStatus = "Power Off";
                                                break;
                                            }
                                        default:
                                            break;
                                    }

                                    o.Add("Result", printerStatus);
                                    break;
                                }
                            case 1:
                                {
                                    int i;
                                    // Negative results are transport failures, -2 an invalid
                                    // response and -1 none at all; any other negative value adds
                                    // no Result.
                                    result = ZPLPRINT.GetStatus(3000);
                                    if (result < 0)
                                    {
                                        if (result == -2)
                                        {
                                            o.Add("Result", "Invalid Response");
                                        }
                                        else if (result == -1)
                                        {
                                            o.Add("Result", "No Response");
                                        }
                                    }
                                    else
                                    {
                                        // Scans bits 0 to 13 from the lowest up and reports the
                                        // first set one: bit k maps to ZPLPRINT.ErrorStatus value
                                        // k + 1, or "Unknown Error" when the enum has no such
                                        // value. Higher bits are skipped, so result 0x0006 reports
                                        // value 2, and 0 or high bits alone leave "ready".
                                        uint s = 0x0001;
                                        String strResult = "Unknown Error";
                                        printerStatus = "ready";
                                        for (i = 1; i < 32; i++)
                                        {
                                            if ((result & s) > 0 && i < 15)
                                            {
                                                strResult = Enum.GetName(typeof(ZPLPRINT.ErrorStatus), i);
                                                if (strResult == null)
                                                {
                                                    strResult = "Unknown Error";
                                                }
                                                printerStatus = strResult;
                                                break;
                                            }
                                            s <<= 1;
                                        }

                                        // After an RFID write the RFID result decides the reply: 0
                                        // keeps the printer status, -1 gives No Response, 1 gives
                                        // Write failed, and any other value adds no Result.
                                        if (bRfidSet)
                                        {
                                            result = ZPLPRINT.writeRfidResult(3000);
                                            if (result == 0) // RFID result OK (Success!)
                                            {
                                                o.Add("Result", printerStatus);
                                            }
                                            else if (result == -1) // RFID NO Response
                                            {
                                                o.Add("Result", "No Response");
                                            }
                                            else if (result == 1) // RFID result Error
                                            {
                                                o.Add("Result", "Write failed");
                                            }
                                        }
                                        else
                                        {
                                            o.Add("Result", printerStatus);
                                        }
                                    }
                                    break;
                                }
                            case 3:
                                {
                                    // Only the low four bits matter here: any of them set reports
                                    // "error", none reports "ready", so 0x10 alone is ready.
                                    result = ZPLPRINT.PrinterSts(3000);
                                    if (result < 0)
                                    {
                                        if (result == -2)       // invalid Response
                                        {
                                            o.Add("Result", "Invalid Response");
                                        }
                                        else if (result == -1)  // No response
                                        {
                                            o.Add("Result", "No Response");
                                        }
                                    }
                                    else
                                    {
                                        if ((result & 15) > 0)
                                        {
                                            printerStatus = "error";
                                        }
                                        else
                                        {
                                            printerStatus = "ready";
                                        }
                                        o.Add("Result", printerStatus);
                                    }
                                    break;
                                }
                        }
                    }
                    // The reply, such as RequestID 42, ResponseID 42 and Result "ready", is
                    // serialized and encoded as UTF-8 to form the HTTP body.
                    src = System.Text.Encoding.UTF8.GetBytes(o.ToString());
                }
                else
                {
                    // A status query: either a five-digit request id, a five-digit response id and
                    // a number that must also parse, or JSON with RequestID, ResponseID and
                    // Timeout. "00001000023000" gives request 1 and response 2 and parses 3000.
                    // Nothing is printed; both ids are echoed back.
                    int requestId = 0;
                    int responseId = 0;
                    try
                    {
                        requestId = int.Parse(data.Substring(0, 5));
                        responseId = int.Parse(data.Substring(5, 5));
                        int.Parse(data.Substring(10));
                    }
                    catch (System.FormatException)
                    {
                        JObject parsedObject = JObject.Parse(data);
                        if (parsedObject["RequestID"] != null && parsedObject["RequestID"].ToString().Length > 0)
                        {
                            requestId = Convert.ToInt32(parsedObject["RequestID"]);
                        }
                        if (parsedObject["ResponseID"] != null && parsedObject["ResponseID"].ToString().Length > 0)
                        {
                            responseId = Convert.ToInt32(parsedObject["ResponseID"]);
                        }
                        if (parsedObject["Timeout"] != null && parsedObject["Timeout"].ToString().Length > 0)
                        {
                            Convert.ToInt32(parsedObject["Timeout"]);
                        }
                    }
                    catch (System.OverflowException e)
                    {
                        PassErrorMsg = e.Message;
                        return 104;
                    }

                    JObject o = new JObject();
                    if (!bValidLdn)
                    {
                        o.Add("RequestID", requestId);
                        o.Add("ResponseID", responseId);
                        o.Add("Result", "No printers");
                    }
                    else
                    {
                        o.Add("RequestID", requestId);
                        o.Add("ResponseID", responseId);
                        switch (globals.iEmulation)
                        {
                            case 0:
                            case 2:
                                {
                                    // Here status codes 0 and 2 both report "NoError" and nothing
                                    // waits for output to finish.
                                    result = LKPrint.PrinterSts();
                                    switch (result)
                                    {
                                        case 1: { printerStatus = "Cover Open"; break; }
                                        case 4: { printerStatus = "Paper Empty"; break; }
                                        case 8: { printerStatus = "Power Off"; break; }
                                        case 2: { printerStatus = "NoError"; break; }
                                        case 0: { printerStatus = "NoError"; break; }
                                        default:
                                            break;
                                    }
                                    break;
                                }
                            case 1:
                                {
                                    int i;
                                    // Same bit decoding as the print path, but failures set
                                    // printerStatus because Result is added once after the switch.
                                    result = ZPLPRINT.GetStatus(3000);
                                    if (result < 0)
                                    {
                                        if (result == -2)
                                        {
                                            printerStatus = "Invalid Response";
                                        }
                                        else if (result == -1)
                                        {
                                            printerStatus = "No Response";
                                        }
                                    }
                                    else
                                    {
                                        uint s = 0x0001;
                                        String strResult = "Unknown Error";
                                        printerStatus = "ready";
                                        for (i = 1; i < 32; i++)
                                        {
                                            if ((result & s) > 0 && i < 15)
                                            {
                                                strResult = Enum.GetName(typeof(ZPLPRINT.ErrorStatus), i);
                                                if (strResult == null)
                                                {
                                                    strResult = "Unknown Error";
                                                }
                                                printerStatus = strResult;
                                                break;
                                            }
                                            s <<= 1;
                                        }
                                    }
                                    break;
                                }
                            case 3:
                                {
                                    // A result with any of the low four bits set is named only
                                    // when it equals exactly 1, 2, 4 or 8; a mix such as 5 leaves
                                    // printerStatus empty, and a result with none of those bits
                                    // set is "ready".
                                    result = ZPLPRINT.PrinterSts(3000);
                                    if (result < 0)
                                    {
                                        if (result == -2)
                                        {
                                            printerStatus = "Invalid Response";
                                        }
                                        else if (result == -1)
                                        {
                                            printerStatus = "No Response";
                                        }
                                    }
                                    else if ((result & 15) > 0)
                                    {
                                        switch (result)
                                        {
                                            case 1: { printerStatus = "Cover Open"; break; }
                                            case 4: { printerStatus = "Paper Empty"; break; }
                                            case 8: { printerStatus = "Power Off"; break; }
                                            case 2: { printerStatus = "NoError"; break; }
                                            default:
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        printerStatus = "ready";
                                    }
                                    break;
                                }
                        }
                        o.Add("Result", printerStatus);
                    }
                    src = System.Text.Encoding.UTF8.GetBytes(o.ToString());
                }

                StringBuilder sHeader = new StringBuilder();

                if (!bValidLdn)
                {
                    sHeader.Append(string.Format("{0} {1}\r\n", VERSION, "404 OK")); // No Because no LDN 404 response
                }
                else
                {
                    sHeader.Append(string.Format("{0} {1}\r\n", VERSION, "200 OK"));
                }

                // Date uses the "r" format in UTC, Access-Control-Allow-Origin * lets pages from
                // any origin read the reply, Content-Length is the UTF-8 byte count of the JSON
                // body, and the lone CRLF ends the header block.
                sHeader.Append(string.Format("Date: {0:r}\r\n", DateTime.UtcNow));
                sHeader.Append(string.Format("Server: {0}\r\n", NAME));
                sHeader.Append(string.Format("Access-Control-Allow-Origin: *\r\n", new object[0]));
                sHeader.Append(string.Format("Content-Length: {0}\r\n", src.Length));
                sHeader.Append(string.Format("\r\n", new object[0]));

                if (globals.iDebug > 0)
                {
                    Console.WriteLine("Start SendResponse *****************************************");
                }

                try
                {
                    // Header and body go out as two writes on the channel the request came in on:
                    // the TLS stream, or the raw socket when TLS is off.
                    if (globals.useSSL > 0)
                    {
                        sslStream.Write(System.Text.Encoding.UTF8.GetBytes(sHeader.ToString()));
                        sslStream.Write(src);
                    }
                    else
                    {
                        client.Client.Send(System.Text.Encoding.UTF8.GetBytes(sHeader.ToString()));
                        client.Client.Send(src);
                    }
                }
                catch (SocketException)
                {
                    // A client that disconnects before the reply makes the method return 0; the
                    // finally still closes the port.
                    return 0;
                }

                if (globals.iDebug > 0)
                {
                    Console.WriteLine("End SendResponse *****************************************");
                }

                // In multi-printer mode the port is closed after the reply has been sent, and a
                // nonzero ClosePort result becomes ERR_PORT_CLOSE.
                if (globals.useMultiPrinter > 0)
                {
                    portHandle = ZPLPRINT.ClosePort();
                    portClosed = true;
                    if (portHandle != 0)
                    {
                        return (int)ErrorCode.ERR_PORT_CLOSE;   // Close port Error
                    }
                }

                return (int)ErrorCode.ERR_NONE;
            }
            else
            {
                // 512 KiB (524288 bytes) receive buffer for WebSocket payloads; GetPayloadLength
                // refuses any frame larger than this.
                byte[] dataBuffer = new Byte[524288];

                try
                {
                    if (globals.iDebug > 0)
                    {
                        Console.WriteLine("============================================\n");
                    }

                    /* seperate Request header to find Sec-WebSocket-Key;*/
                    var splitKey = strRequest.Split(new[] { " ", "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    // Splitting the request text on spaces and line breaks makes the header name a
                    // token of its own. A request without Sec-WebSocket-Key is neither a POST nor
                    // an upgrade, so it gets no reply; only the port handling below runs.
                    bool isWebSocket = false;

                    for (int j = 0; j < splitKey.Length; j++)
                    {
                        if (splitKey[j] == "Sec-WebSocket-Key:")
                        {
                            isWebSocket = true;
                            break;
                        }
                        if (globals.iDebug > 0)
                        {
                            Console.WriteLine("WS::Token parsing : {0}={1}", j, splitKey[j]);

                        }
                    }
                    if (globals.iDebug > 0)
                    {
                        Console.WriteLine("============================================\n");
                    }

                    // Seperate header of the Data
                    if (isWebSocket)
                    {
                        // The key is found by replacing "ey:" with a backtick and taking the text
                        // after the first one, then dropping CRs, cutting at the first LF and
                        // trimming.
                        string nr = "\r\n";
                        //파싱한 구조체 배열을 문자열로 바꿔서 string key 에 저장
                        var key = strRequest.Replace("ey:", "`")
                              .Split('`')[1]                     // dGhlIHNhbXBsZSBub25jZQ== \r\n .....
                              .Replace("\r", "").Split('\n')[0]  // dGhlIHNhbXBsZSBub25jZQ==
                              .Trim();
                              
                        // The accept value must come from the key exactly as the client sent it,
                        // or the client will not accept the handshake.
                        string acceptKey = AcceptKey(ref key);                        

                        // reply header for response!
                        var sendBackHeader = "HTTP/1.1 101 Switching Protocols" + nr
                              + "Upgrade: websocket" + nr
                              + "Connection: Upgrade" + nr
                              + "Sec-WebSocket-Accept: " + acceptKey + nr + nr;

                        int i = 0;
                        // Over TLS the 101 reply is written, then the first frame is read: two
                        // bytes first, then the rest of the header whose size GetHeaderLength
                        // derives from them.
                        if (globals.useSSL > 0)
                        {
                            sslStream.Write(System.Text.Encoding.UTF8.GetBytes(sendBackHeader));
                            // 클라이언트에게 보낼 유니코드 한글을 UTF-8로 변환하는거에요. 
                            // 만약 ASCII 해버리면 한글은 ?문자가 떠요 

                            int header_length = 2; // Initial header length
                            int header_byte_count = 0;  // Buffer para

                            // The header is read straight into _headerBuffer at offset 0, so the
                            // two reads together leave the full header there for GetHeaderLength
                            // and GetPayloadLength.
                            int byteLen = sslStream.Read(_headerBuffer, 0, header_length); // get real header

                            int realHeaderLen = GetHeaderLength(0);

                            int byteLen2 = sslStream.Read(_headerBuffer, header_length, realHeaderLen - header_length); // read real header

                            StringBuilder headerDumpData = new StringBuilder((byteLen + byteLen2) * 2);

                            for (i = 0; i < byteLen + byteLen2; i++)
                            {
                                headerDumpData.Append(_headerBuffer[i].ToString("x2"));
                            }

                            // payloadLength is still the 7-bit code here, 126 or 127 for extended
                            // lengths, until GetPayloadLength resolves it.
                            byte payloadInformation = _headerBuffer[1];

                            bool maskEnabled = payloadInformation >= 128;
                            int payloadLength = (int)(maskEnabled ? (payloadInformation - 128u) : payloadInformation);

                            //Client's encoding information will be applied when the length header part is excluded.
                            if (maskEnabled)
                            {
                                // With masking the last four header bytes are the key: bytes 2-5
                                // for a 6-byte header, 4-7 for 8 bytes and 10-13 for 14 bytes;
                                // realHeaderLen drops by 4 to point at them.
                                realHeaderLen = realHeaderLen - 4;
                                for (i = 0; i < 4; i++)
                                {
                                    _maskKey[header_byte_count + i] = _headerBuffer[header_byte_count + i + realHeaderLen];
                                }
                            }

                            StringBuilder testDumpData = new StringBuilder(realHeaderLen * 2);
                            for (i = 0; i < realHeaderLen; i++)
                            {
                                testDumpData.Append(_headerBuffer[i].ToString("x2"));
                            }

                            // Resolves the real length and enforces the dataBuffer limit before
                            // rcvMinBuf is sized from it.
                            payloadLength = GetPayloadLength(payloadLength, dataBuffer.Length);

                            // TCP 패킷의 네트워크 전송 특성 상,서버에서 클라이언트로 한 번에 보낸 패킷이 실제로 한 번에 도달하는 것을 보장하지 않습니다.
                            // The read function can receive another number of bytes much smaller or larger than that.
                            // If you want to read all the data from the buffer for a specific packet in a loop, you can wait for it to receive all of it.

                            int remainDataCnt = 0;
                            int perSize = 0;

                            // Each piece is read into the start of rcvMinBuf and appended to
                            // dataBuffer at remainDataCnt, so dataBuffer holds the payload in
                            // order.
                            byte[] rcvMinBuf = new byte[payloadLength];
                            while (remainDataCnt < payloadLength)
                            {
                                perSize = sslStream.Read(rcvMinBuf, 0, payloadLength - remainDataCnt);
                                if (perSize <= 0)
                                    throw new EndOfStreamException();
                                Array.Copy(rcvMinBuf, 0, dataBuffer, remainDataCnt, perSize);
                                remainDataCnt += perSize;
                            }

                            StringBuilder realDataDumpData = new StringBuilder(remainDataCnt * 2);
                            for (i = 0; i < remainDataCnt; i++)
                            {
                                realDataDumpData.Append(dataBuffer[i].ToString("x2"));
                            }

                            // With key 0x37 0xFA 0x21 0x3D, masked bytes 0x7F 0x9F become 0x48
                            // 0x65, the text "He"; the offset wraps back to 0 after each four
                            // bytes.
                            int maskingOffset = 0;
                            //assemble buffer and mask it if necessary.
                            for (i = 0; i < remainDataCnt; i++)
                            {
                                dataBuffer[i] = (byte)(dataBuffer[i] ^ _maskKey[maskingOffset++]);
                                if (maskingOffset >= 4)
                                {
                                    maskingOffset = 0;
                                }
                            }

                            StringBuilder realDataDumpData2 = new StringBuilder(remainDataCnt * 2);
                            for (i = 0; i < remainDataCnt; i++)
                            {
                                realDataDumpData2.Append(dataBuffer[i].ToString("x2"));
                            }

                            // The first frame's text becomes data; continuation frames are
                            // appended below.
                            data = System.Text.Encoding.UTF8.GetString(dataBuffer, 0, remainDataCnt);

                            // wait for the rest of the packet.
                            if ((_headerBuffer[0] & 128) == 0)
                            {
                                // A clear FIN bit (0x80 in the first header byte) means more
                                // fragments follow, so frames are read one after another, each
                                // header the same way, until one has FIN set. Each payload
                                // overwrites dataBuffer from index 0 and only its decoded text is
                                // appended to data.
                                do
                                {
                                    byteLen = sslStream.Read(_headerBuffer, 0, header_length); // get real header
                                    if (byteLen <= 0)
                                        throw new EndOfStreamException();

                                    realHeaderLen = GetHeaderLength(0);

                                    byteLen2 = sslStream.Read(_headerBuffer, header_length, realHeaderLen - header_length); // read real header

                                    headerDumpData = new StringBuilder((byteLen + byteLen2) * 2);

                                    for (i = 0; i < byteLen + byteLen2; i++)
                                    {
                                        headerDumpData.Append(_headerBuffer[i].ToString("x2"));
                                    }

                                    payloadInformation = _headerBuffer[1];
                                    maskEnabled = payloadInformation >= 128;
                                    payloadLength = (int)(maskEnabled ? (payloadInformation - 128u) : payloadInformation);

                                    //Client's encoding information will be applied when the length header part is excluded.
                                    if (maskEnabled)
                                    {
                                        realHeaderLen = realHeaderLen - 4;
                                        for (i = 0; i < 4; i++)
                                        {
                                            _maskKey[header_byte_count + i] = _headerBuffer[header_byte_count + i + realHeaderLen];
                                        }
                                    }

                                    testDumpData = new StringBuilder(realHeaderLen * 2);
                                    for (i = 0; i < realHeaderLen; i++)
                                    {
                                        testDumpData.Append(_headerBuffer[i].ToString("x2"));
                                    }

                                    payloadLength = GetPayloadLength(payloadLength, dataBuffer.Length);
                                    remainDataCnt = 0;

                                    // rcvMinBuf only grows, so it is reused whenever the next
                                    // frame is no larger.
                                    if (rcvMinBuf.Length < payloadLength)
                                    {
                                        rcvMinBuf = new byte[payloadLength];
                                    }

                                    while (remainDataCnt < payloadLength)
                                    {
                                        perSize = sslStream.Read(rcvMinBuf, 0, payloadLength - remainDataCnt);
                                        if (perSize <= 0)
                                            throw new EndOfStreamException();
                                        Array.Copy(rcvMinBuf, 0, dataBuffer, remainDataCnt, perSize);
                                        remainDataCnt += perSize;
                                    }

                                    realDataDumpData = new StringBuilder(remainDataCnt * 2);
                                    for (i = 0; i < remainDataCnt; i++)
                                    {
                                        realDataDumpData.Append(dataBuffer[i].ToString("x2"));
                                    }

                                    maskingOffset = 0;
                                    //assemble buffer and mask it if necessary.
                                    for (i = 0; i < remainDataCnt; i++)
                                    {
                                        dataBuffer[i] = (byte)(dataBuffer[i] ^ _maskKey[maskingOffset++]);
                                        if (maskingOffset >= 4)
                                        {
                                            maskingOffset = 0;
                                        }
                                    }

                                    realDataDumpData2 = new StringBuilder(remainDataCnt * 2);
                                    for (i = 0; i < remainDataCnt; i++)
                                    {
                                        realDataDumpData2.Append(dataBuffer[i].ToString("x2"));
                                    }

                                    data += System.Text.Encoding.UTF8.GetString(dataBuffer, 0, remainDataCnt);
                                    if ((_headerBuffer[0] & 128) > 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                    }
                                } while (true);
                            }
                        }
                        else
                        {
                            // Without TLS the same handshake and frame reading run on the raw
                            // socket, staging each header read in rcvMinBuf before copying it into
                            // _headerBuffer.
                            client.Client.Send(System.Text.Encoding.UTF8.GetBytes(sendBackHeader));
                            // 클라이언트에게 보낼 유니코드 한글을 UTF-8로 변환하는거에요. 
                            // 만약 ASCII 해버리면 한글은 ?문자가 떠요 
                            int header_length = 2; // Initial header length
                            int mask_offset = 0;
                            int header_byte_count = 0;  // Buffer para

                            byte[] rcvMinBuf = new byte[14];
                            // Receive with a size and flags fills rcvMinBuf from index 0, and only
                            // a read of exactly the two bytes asked for is copied into
                            // _headerBuffer.
                            int byteLen = client.Client.Receive(rcvMinBuf, header_length, SocketFlags.None);

                            if (byteLen == header_length)
                            {
                                Array.Copy(rcvMinBuf, 0, _headerBuffer, header_byte_count, byteLen);
                                header_byte_count += byteLen;
                            }

                            int realHeaderLen = GetHeaderLength(0);

                            // The remaining header bytes land at the start of rcvMinBuf and are
                            // copied after the first two, again only on a full read.
                            int byteLen2 = client.Client.Receive(rcvMinBuf, realHeaderLen - header_length, SocketFlags.None);

                            if (byteLen2 == realHeaderLen - header_length)
                            {
                                Array.Copy(rcvMinBuf, 0, _headerBuffer, header_byte_count, byteLen2);
                                header_byte_count += byteLen2;
                            }

                            StringBuilder headerDumpData = new StringBuilder((byteLen + byteLen2) * 2);

                            for (i = 0; i < byteLen + byteLen2; i++)
                            {
                                headerDumpData.Append(_headerBuffer[i].ToString("x2"));
                            }

                            byte payloadInformation = _headerBuffer[1];
                            bool maskEnabled = payloadInformation >= 128;
                            int payloadLength = (int)(maskEnabled ? (payloadInformation - 128u) : payloadInformation);

                            // The mask key is taken from the last four header bytes, the same
                            // layout as on the TLS path.
                            if (maskEnabled)
                            {
                                realHeaderLen = realHeaderLen - 4;
                                for (i = 0; i < 4; i++)
                                {
                                    _maskKey[mask_offset + i] = _headerBuffer[mask_offset + i + realHeaderLen];
                                }
                            }

                            StringBuilder testDumpData = new StringBuilder(realHeaderLen * 2);
                            for (i = 0; i < realHeaderLen; i++)
                            {
                                testDumpData.Append(_headerBuffer[i].ToString("x2"));
                            }

                            payloadLength = GetPayloadLength(payloadLength, dataBuffer.Length);
                            int remainDataCnt = 0;

                            // payloadBuf is filled by one Receive and, while short, further
                            // Receives at offset byteLen2; a first Receive of 0 skips the loop and
                            // the payload is taken as empty.
                            byte[] payloadBuf = new byte[payloadLength];
                            byteLen2 = client.Client.Receive(payloadBuf, payloadLength, SocketFlags.None);
                            while (byteLen2 > 0 && byteLen2 < payloadLength)
                            {
                                int more = client.Client.Receive(payloadBuf, byteLen2, payloadLength - byteLen2, SocketFlags.None);
                                if (more <= 0)
                                    throw new EndOfStreamException();
                                byteLen2 += more;
                            }

                            Array.Copy(payloadBuf, 0, dataBuffer, remainDataCnt, byteLen2);
                            remainDataCnt += byteLen2;

                            StringBuilder realDataDumpData = new StringBuilder(byteLen2 * 2);
                            for (i = 0; i < byteLen2; i++)
                            {
                                realDataDumpData.Append(dataBuffer[i].ToString("x2"));
                            }

                            int maskingOffset = 0;
                            // assemble buffer and mask it if necessary.
                            for (i = 0; i < byteLen2; i++)
                            {
                                dataBuffer[i] = (byte)(dataBuffer[i] ^ _maskKey[maskingOffset++]);
                                if (maskingOffset >= 4)
                                {
                                    maskingOffset = 0;
                                }
                            }

                            StringBuilder realDataDumpData2 = new StringBuilder(byteLen2 * 2);
                            for (i = 0; i < byteLen2; i++)
                            {
                                realDataDumpData2.Append(dataBuffer[i].ToString("x2"));
                            }

                            data = System.Text.Encoding.UTF8.GetString(dataBuffer, 0, byteLen2);

                            // wait for the rest of the packet.
                            if ((_headerBuffer[0] & 128) == 0)
                            {
                                do
                                {
                                    // Reset so each continuation header is copied to the start of
                                    // _headerBuffer.
                                    header_byte_count = 0;
                                    byteLen = client.Client.Receive(rcvMinBuf, header_length, SocketFlags.None);
                                    if (byteLen <= 0)
                                        throw new EndOfStreamException();
                                    if (byteLen == header_length)
                                    {
                                        Array.Copy(rcvMinBuf, 0, _headerBuffer, header_byte_count, byteLen);
                                        header_byte_count += byteLen;
                                    }

                                    realHeaderLen = GetHeaderLength(0);

                                    byteLen2 = client.Client.Receive(rcvMinBuf, realHeaderLen - header_length, SocketFlags.None);
                                    if (byteLen2 == realHeaderLen - header_length)
                                    {
                                        Array.Copy(rcvMinBuf, 0, _headerBuffer, header_byte_count, byteLen2);
                                        header_byte_count += byteLen2;
                                    }

                                    headerDumpData = new StringBuilder((byteLen + byteLen2) * 2);

                                    for (i = 0; i < byteLen + byteLen2; i++)
                                    {
                                        headerDumpData.Append(_headerBuffer[i].ToString("x2"));
                                    }

                                    payloadInformation = _headerBuffer[1];
                                    maskEnabled = payloadInformation >= 128;
                                    payloadLength = (int)(maskEnabled ? (payloadInformation - 128u) : payloadInformation);

                                    if (maskEnabled)
                                    {
                                        realHeaderLen = realHeaderLen - 4;
                                        for (i = 0; i < 4; i++)
                                        {
                                            _maskKey[mask_offset + i] = _headerBuffer[mask_offset + i + realHeaderLen];
                                        }
                                    }

                                    testDumpData = new StringBuilder(realHeaderLen * 2);
                                    for (i = 0; i < realHeaderLen; i++)
                                    {
                                        testDumpData.Append(_headerBuffer[i].ToString("x2"));
                                    }
                                    
                                    payloadLength = GetPayloadLength(payloadLength, dataBuffer.Length);

                                    if (payloadBuf.Length < payloadLength)
                                    {
                                        payloadBuf = new byte[payloadLength];
                                    }

                                    byteLen2 = client.Client.Receive(payloadBuf, payloadLength, SocketFlags.None);
                                    while (byteLen2 > 0 && byteLen2 < payloadLength)
                                    {
                                        int more = client.Client.Receive(payloadBuf, byteLen2, payloadLength - byteLen2, SocketFlags.None);
                                        if (more <= 0)
                                            throw new EndOfStreamException();
                                        byteLen2 += more;
                                    }

                                    // Each continuation payload overwrites dataBuffer from index
                                    // 0, while remainDataCnt keeps the running total of payload
                                    // bytes.
                                    Array.Copy(payloadBuf, 0, dataBuffer, 0, byteLen2);
                                    remainDataCnt += byteLen2;

                                    realDataDumpData = new StringBuilder(byteLen2 * 2);
                                    for (i = 0; i < byteLen2; i++)
                                    {
                                        realDataDumpData.Append(dataBuffer[i].ToString("x2"));
                                    }

                                    maskingOffset = 0;
                                    //assemble buffer and mask it if necessary.
                                    for (i = 0; i < byteLen2; i++)
                                    {
                                        dataBuffer[i] = (byte)(dataBuffer[i] ^ _maskKey[maskingOffset++]);
                                        if (maskingOffset >= 4)
                                        {
                                            maskingOffset = 0;
                                        }
                                    }

                                    realDataDumpData2 = new StringBuilder(byteLen2 * 2);
                                    for (i = 0; i < byteLen2; i++)
                                    {
                                        realDataDumpData2.Append(dataBuffer[i].ToString("x2"));
                                    }

                                    data += System.Text.Encoding.UTF8.GetString(dataBuffer, 0, byteLen2);

                                    if ((_headerBuffer[0] & 128) > 0)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                    }
                                }
                                while (true);
                            }
                        }
                        // Once all frames are joined, the text is parsed like a POST body: a
                        // five-digit id and commands, or JSON. A status-query URL gets no frame
                        // back, and an overflow here only skips to an empty command string.
                        if (request.URL.IndexOf("checkPrintStatus", 0, request.URL.Length) == -1)
                        {
                            try
                            {
                                id = int.Parse(data.Substring(0, 5));

                                // (프린터 출력) get host + LDN + ? <- RequestID(5byte)
                                cmd = data.Substring(5);
                            }
                            catch (System.FormatException)
                            {
                                //////////////////////////////////////
                                // Mobile(C#) HTTP Protocol
                                //////////////////////////////////////
                                JObject parsedObject = JObject.Parse(data);
                                if (parsedObject["id"] != null && parsedObject["id"].ToString().Length > 0)
                                {
                                    id = Convert.ToInt32(parsedObject["id"]);
                                }
                                if (parsedObject["dataToPrint"] != null && parsedObject["dataToPrint"].ToString().Length > 0)
                                {
                                    cmd = Convert.ToString(parsedObject["dataToPrint"]);
                                }
                            }
                            catch (System.OverflowException)
                            {
                                // valid connect. but invalid print data
                            }

                            // Same ESC '|' split and dispatch as the POST path, with bRfidSet
                            // cleared first so only this batch's RFID write counts.
                            string[] msg = cmd.Split(new string[] { "\x1b|" }, StringSplitOptions.None);
                            bRfidSet = false;
                            for (i = 0; i < msg.Length; i++)
                            {
                                if (msg[i].Length > 0)
                                {
                                    dataParsingForZplCmd(msg[i]);
                                }
                            }

                            JObject o = new JObject();
                            if (!bValidLdn)
                            {
                                o.Add("RequestID", id);
                                o.Add("ResponseID", id);
                                o.Add("Result", "No printers");
                            }
                            else
                            {
                                o.Add("RequestID", id);
                                o.Add("ResponseID", id);
                                // The status mapping is the same as in the POST print branch; only
                                // the way the reply is sent differs.
                                switch (globals.iEmulation)
                                {
                                    case 0:
                                    case 2:
                                        {
                                            result = LKPrint.PrinterSts();

                                            switch (result)
                                            {
                                                case 0:
                                                case 2:
                                                    {
                                                        printerStatus = "ready";
                                                        int iRet = 0;
                                                        iRet = LKPrint.OutputCompletePrinting(10000);
                                                        if (iRet != 0)
                                                        {
                                                            iRet = LKPrint.PrinterSts();
                                                            switch (iRet)
                                                            {
                                                                case 1: { printerStatus = "Cover Open"; break; }
                                                                case 4: { printerStatus = "Paper Empty"; break; }
                                                                case 8: { printerStatus = "Power Off"; break; }
                                                                case 2: { printerStatus = "ready"; break; }
                                                                default:
                                                                    break;
                                                            }
                                                        }
                                                        break;
                                                    }
                                                case 1:
                                                    {
                                                        printerStatus = "Cover Open";
                                                        break;
                                                    }
                                                case 4:
                                                    {
                                                        printerStatus = "Paper Empty";
                                                        break;
                                                    }
                                                case 8:
                                                    {
                                                        printerStatus = "Power Off";
                                                        break;
                                                    }
                                                default:
                                                    break;
                                            }

                                            o.Add("Result", printerStatus);
                                            break;
                                        }
                                    case 1:
                                        {
                                            result = ZPLPRINT.GetStatus(3000);
                                            if (result < 0)
                                            {
                                                if (result == -2)
                                                {
                                                    o.Add("Result", "Invalid Response");
                                                }
                                                else if (result == -1)
                                                {
                                                    o.Add("Result", "No Response");
                                                }
                                            }
                                            else
                                            {
                                                uint s = 0x0001;
                                                String strResult = "Unknown Error";
                                                printerStatus = "ready";
                                                for (i = 1; i < 32; i++)
                                                {
                                                    if ((result & s) > 0 && i < 15)
                                                    {
                                                        strResult = Enum.GetName(typeof(ZPLPRINT.ErrorStatus), i);
                                                        if (strResult == null)
                                                        {
                                                            strResult = "Unknown Error";
                                                        }

                                                        printerStatus = strResult;
                                                        break;
                                                    }
                                                    s <<= 1;
                                                }

                                                if (bRfidSet)
                                                {
                                                    result = ZPLPRINT.writeRfidResult(3000);
                                                    if (result == 0) // RFID result OK (Success!)
                                                    {
                                                        o.Add("Result", printerStatus);
                                                    }
                                                    else if (result == -1) // RFID NO Response
                                                    {
                                                        o.Add("Result", "No Response");
                                                    }
                                                    else if (result == 1) // RFID result Error
                                                    {
                                                        o.Add("Result", "Write failed");
                                                    }
                                                }
                                                else
                                                {
                                                    o.Add("Result", printerStatus);
                                                }
                                            }

                                            break;
                                        }
                                    case 3:
                                        {
                                            result = ZPLPRINT.PrinterSts(3000);
                                            if (result < 0)
                                            {
                                                if (result == -2)       // invalid Response
                                                {
                                                    o.Add("Result", "Invalid Response");
                                                }
                                                else if (result == -1)  // No response
                                                {
                                                    o.Add("Result", "No Response");
                                                }
                                            }
                                            else
                                            {
                                                if ((result & 15) > 0)
                                                {
                                                    printerStatus = "error";
                                                }
                                                else
                                                {
                                                    printerStatus = "ready";
                                                }
                                                o.Add("Result", printerStatus);
                                            }
                                            break;
                                        }
                                }
                            }

                            try
                            {
                                if (globals.useSSL > 0)
                                {
                                    // GetFrameFromString wraps the JSON reply as one final text
                                    // frame, written on the TLS stream or sent on the raw socket.
                                    sslStream.Write(GetFrameFromString(o.ToString()));
                                }
                                else
                                {
                                    client.Client.Send(GetFrameFromString(o.ToString()));
                                }
                            }
                            catch (SocketException e)
                            {
                                // A failed socket send shows a message box and returns 0; the
                                // finally still closes the port.
                                MessageBox.Show("SocketException = " + e.ToString());
                                return 0;
                            }
                        }
                    }

                    // Closes the printer's port after the WebSocket exchange and reports a nonzero
                    // ClosePort result as ERR_PORT_CLOSE.
                    if (globals.useMultiPrinter > 0)
                    {
                        portHandle = ZPLPRINT.ClosePort();
                        portClosed = true;
                        if (portHandle != 0)
                        {
                            return (int)ErrorCode.ERR_PORT_CLOSE;   // Close port Error
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any other exception in the WebSocket path, including EndOfStreamException
                    // from a closed connection and InvalidDataException for an oversized frame,
                    // becomes ERR_REQUEST_INVALID_FORMAT with the exception's message.
                    PassErrorMsg = e.Message;
                    return (int)ErrorCode.ERR_REQUEST_INVALID_FORMAT;
                }
            }
            // Reached after a WebSocket exchange or after a request that was neither a POST nor an
            // upgrade.
            return (int)ErrorCode.ERR_NONE;
            }
            finally
            {
                // A port opened above is closed on every way out that did not close it.
                if (globals.useMultiPrinter > 0 && !portClosed)
                {
                    // The close result is not checked on this path, so the code already chosen is
                    // the one returned.
                    ZPLPRINT.ClosePort();
                }
            }
        }
    }
}
