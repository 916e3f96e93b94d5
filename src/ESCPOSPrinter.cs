/*
 * Serves print jobs that arrive on a TCP connection, over TLS when globals.useSSL is set, either
 * as an HTTP POST body or as one WebSocket message after an upgrade handshake. Proccess reads the
 * request line and headers, matches the URL against the registered LDN list and opens the printer
 * port when several printers are configured. It then takes an ID and receipt text from the body.
 * The text is split on ESC followed by '|', and dataParsingForCmd turns each piece into printer
 * byte arrays in the shared queue or calls LKPrint directly. Proccess then drains the queue
 * according to printer status and answers with JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Drawing;
using System.Text;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace BrateTor
{    
    public class ESCPOSPrinter
    {
        public const string MSG_DIR = "/root/msg/";
        public const string WEB_DIR = "/root/web/";
        /// <summary>
        /// Written as the first token of the HTTP status line that Proccess sends back. NAME below
        /// fills the Server header of the same reply.
        /// </summary>
        public const string VERSION = "HTTP/1.1";
        public const string NAME = "Sooh";

        /// <summary>
        /// Backing field of PassErrorMsg. Proccess writes TLS failure text here directly, and other
        /// error paths set it through the property, so a caller that gets a nonzero code can read
        /// the reason.
        /// </summary>
        private string errorMsg;
        private FrmRestart frmRestart = new FrmRestart();
        /// <summary>
        /// Supplies the byte conversion for printer codepage indexes 26, 27 and 28 in
        /// convertAccordingToCp; those three do not go through System.Text.Encoding.
        /// </summary>
        private codepage2ByteArray codepageFromApp = new codepage2ByteArray();

        /// <summary>
        /// Upper-cased first token of the request line, for example "POST" or "GET", set by
        /// parseRequest or parseRequestSSL each time a request line is read.
        /// </summary>
        public string Method;

        /// <summary>
        /// Set by the tB tag in dataParsingForCmd to a value from 65 to 73 and passed as the first
        /// argument of GS_k by the dB tag and by the packed Code128 path.
        /// </summary>
        public int barSymbology;
        /// <summary>
        /// Two-dimensional code settings for the 'D' tags: the type (0, 1 or 2) decides which size,
        /// save and print calls dD makes; the cell size starts at 3 until a wD tag changes it.
        /// </summary>
        public int bar2DSymbology, bar2DCellSize=3, bar2DOptions;
        /// <summary>
        /// Image settings used by the 'F' and 'I' tags. Width is the size mode passed to
        /// PrintImageFile or base64Decoding, brightness 5 is the neutral step, and a nonzero dither
        /// value selects error diffusion in PrintImageFile.
        /// </summary>
        public int iImageWidth, iImageBright=5, iImageDither;
        /// <summary>
        /// Code128Parsed is 1 only after a tB tag with 9, which makes dB pack digit pairs.
        /// parsingResult keeps the last PrintImageFile return; while it is nonzero the JSON Result
        /// reads "File not exist".
        /// </summary>
        public int Code128Parsed, parsingResult;
        /// <summary>
        /// Text-to-image settings gathered by the 'O' and 'R' tags and used when their 'd' tag
        /// draws. Nothing resets them between tags, so each value stays until another tag replaces
        /// it.
        /// </summary>
        public string ttfFontName=string.Empty, ttfText=string.Empty;
        public int ttfBold, ttfItalic, ttfUnderline, ttfReverse, ttfFontDotSize;
        /// <summary>
        /// Brightness and dither passed to LKPrint.SaveNVBitmap by the dN tag; set by bN and hN.
        /// </summary>
        public int nvBrightness, nvDither;
        public string nvImageList=string.Empty;

        /// <summary>
        /// Area fields for the 'P' tags: wP splits a width into low and high bytes dxL/dxH, hP does
        /// the same for the height and sends ESC_W with a zero origin, and sP clears them all.
        /// </summary>
        public int xL, xH, yL, yH, dxL, dxH, dyL, dyH;
        /// <summary>
        /// wL stores the width; hL passes both values to LKPrint.SetLabelSize and then clears both
        /// to zero, so a width tag must come before each height tag.
        /// </summary>
        public int labelWidth, labelHeight;

        /// <summary>
        /// Position set by the xR/yR, xS/yS and xQ/yQ tags and read when dR or a Q tag draws.
        /// </summary>
        public int posX, posY;
        /// <summary>
        /// QR settings from the sQ, eQ and mQ tags, handed to LKPrint.PrintQRCodeXY together with
        /// posX and posY.
        /// </summary>
        public int qrModuleSize, qrECLevel, qrVersion, qrMaskPattern;

        /// <summary>
        /// Pending printer byte arrays in send order. Proccess creates a new queue and ESCPOS for
        /// each job and puts ESC_AT first; until then the field is null, so dataParsingForCmd and
        /// the image methods depend on Proccess having set it up.
        /// </summary>
        public Queue<byte[]> queue = null;
        public ESCPOS escpos;
        /// <summary>
        /// Assigned from GlobalVariable.getInstance at the start of Proccess and ProccessSSL;
        /// dataParsingForCmd and convertAccordingToCp read emulation, codepage and barcode encoding
        /// from it, so those calls must come after.
        /// </summary>
        public GlobalVariable globals;
        private readonly RemoteCertificateValidationCallback _validation;

        /// <summary>
        /// Together these form the argument of GS_EXCLAMATION as xTimes + yTimes: the hC tag sets
        /// xTimes in steps of 16 (the high nibble) and vC sets yTimes from 0 to 7 (the low nibble).
        /// Example: 3hC then 2vC gives 32 + 1 = 33.
        /// </summary>
        public int xTimes;
        public int yTimes;

        /// <summary>
        /// Holds one WebSocket frame header: two fixed bytes, up to eight extended length bytes and
        /// four mask bytes, which is why it is 14 long. GetHeaderLength reads its second byte.
        /// </summary>
        private byte[] _headerBuffer = new byte[14];
        /// <summary>
        /// The four mask bytes copied from the current frame header and XORed over the payload in
        /// rotation.
        /// </summary>
        private byte[] _maskKey = new byte[4];
        /// <summary>
        /// Line ending that the N tag enqueues for emulations 1, 3, 4 and 5.
        /// </summary>
        private byte[] CrLf = new byte[] { ESCPOS.CR, ESCPOS.LF };

        /// <summary>
        /// Reason text for a nonzero Proccess result. Nothing clears it on success, so after a
        /// successful call it can still hold the text of an earlier failure.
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
        /// Raw text of the last Content-Length header seen by readHeaders or readHeadersSSL. The
        /// name match is case-sensitive, and the property is not reset per request.
        /// </summary>
        public string ContentLength
        {
            get;
            private set;
        }

        /// <summary>
        /// Reads one line byte by byte: every CR is dropped and LF ends the line, so CRLF and bare
        /// LF both work. Each byte becomes one char with the same code, so bytes above 127 map to
        /// Latin-1 characters rather than being decoded as UTF-8. Returns null at end of stream or
        /// on any exception.
        /// </summary>
        private string streamReadLineSSL(SslStream inputStream)
        {
            int nextChar;
            string data = "";
            try
            {
                while (true)
                {
                    nextChar = inputStream.ReadByte();
                    // The LF and CR tests come before the end-of-stream test; reaching the end
                    // drops any partial line already collected and returns null.
                    if (nextChar == '\n') { break; }
                    if (nextChar == '\r') { continue; }
                    if (nextChar == -1) { return null; }
                    data += Convert.ToChar(nextChar);
                }
                return data;
            }
            catch (Exception ex)
            {
                MessageBox.Show("streamReadLineSSL = " + ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Reads the request line over TLS and records its method. Unlike parseRequest it does not
        /// check the token count, so a line of any shape is passed on.
        /// </summary>
        protected string parseRequestSSL(SslStream stream)
        {           
            string request = string.Empty;
            try
            {
                request = streamReadLineSSL(stream);
                if (request == null)
                    return null;
                string[] tokens = request.Split(' ');
                // tokens[0] always exists because Split returns at least one element, even for an
                // empty line.
                Method = tokens[0].ToUpper();
                return request;
            }
            catch (Exception ex)
            {
                MessageBox.Show("parseRequestSSL = " + ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Collects header lines until the blank line that ends them and re-joins them with CRLF,
        /// so Proccess can append them to the request line and hand the whole text to
        /// Request.GetRequest. It also captures Content-Length along the way.
        /// </summary>
        protected string readHeadersSSL(SslStream stream)
        {
            string line = string.Empty;
            StringBuilder reqBuilder = new StringBuilder();
            try
            {
                while ((line = streamReadLineSSL(stream)) != null)
                {
                    if (line.Equals(""))
                    {
                        return reqBuilder.ToString();
                    }
                    // Every header line is kept, including ones without a colon, so later searches
                    // such as the WebSocket key scan see the headers as sent.
                    reqBuilder.Append(string.Format("{0}\r\n", line));
                    
                    int separator = line.IndexOf(':');
                    if (separator != -1)
                    {
                        string name = line.Substring(0, separator);
                        int pos = separator + 1;                       
                        // Only spaces after the colon are skipped, not tabs; "Content-Length:  42"
                        // gives "42".
                        for (; pos < line.Length && line[pos] == ' '; pos++) ;

                        string value = line.Substring(pos, line.Length - pos);

                        if (name.Equals("Content-Length"))
                        {
                            ContentLength = value;
                        }
                    }
                }
                // Reached when the stream ends before the blank line; the headers read so far are
                // still returned rather than null.
                return reqBuilder.ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show("readHeadersSSL = " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Plain-stream version of streamReadLineSSL with the same CR and LF handling. NUL bytes
        /// are skipped with a 1 ms sleep each; after more than ten of them, the next byte that is
        /// not CR, LF or end of stream ends the read with null instead of a line.
        /// </summary>
        private string streamReadLine(Stream inputStream)
        {
            int nextChar;
            int iTimeout = 0;
            bool bTimeout = false;
            string data = "";
            try
            {              
                while (true)
                {
                    nextChar = inputStream.ReadByte();
                    if (nextChar == '\n') { break; }
                    if (nextChar == '\r') { continue; }
                    if (nextChar == -1) { return null; }
                    // The counter test runs before the NUL test, so the eleventh NUL still sleeps
                    // and only a later byte triggers the null result.
                    if(iTimeout > 10) { bTimeout = true; break; }
                    if (nextChar == 0) { Thread.Sleep(1); iTimeout++; continue; }
                    data += Convert.ToChar(nextChar);
                }

                if(bTimeout) return null;

                return data;
            }
            catch (Exception ex)
            {
                MessageBox.Show("streamReadLine = " + ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Requires exactly three space-separated tokens, for example "POST /aPrintServer/x
        /// HTTP/1.1". Two spaces in a row or a target containing a space give another count and
        /// null, which Proccess reports as ERR_IO_HEADER_READ.
        /// </summary>
        protected string parseRequest(Stream stream)
        {
            string request = string.Empty;
            try
            {
                request = streamReadLine(stream);
                if (request == null)
                    return null;
                string[] tokens = request.Split(' ');
                if (tokens.Length != 3)
                {
                    return null;
                }
                Method = tokens[0].ToUpper();
                return request;
            }
            catch (Exception ex)
            {
                MessageBox.Show("parseRequest = " + ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Same header scan as readHeadersSSL but through streamReadLine, so a run of NUL bytes
        /// ends the scan early and returns only the headers gathered before it.
        /// </summary>
        protected string readHeaders(Stream stream)
        {
            string line = string.Empty;
            StringBuilder reqBuilder = new StringBuilder();
            try
            {
                while ((line = streamReadLine(stream)) != null)
                {
                    if (line.Equals(""))
                    {                        
                        return reqBuilder.ToString();
                    }                    
                    reqBuilder.Append(string.Format("{0}\r\n", line));

                    int separator = line.IndexOf(':');
                    if (separator != -1)
                    {
                        string name = line.Substring(0, separator);
                        int pos = separator + 1;                        
                        // Skips the spaces between colon and value; the value keeps any trailing
                        // spaces.
                        for (; pos < line.Length && line[pos] == ' '; pos++); 
                                                
                        string value = line.Substring(pos, line.Length - pos);

                        if (name.Equals("Content-Length"))
                        {
                            ContentLength = value;
                        }
                    }
                }
                return reqBuilder.ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show("readHeaders = " + ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// 웹소켓 연결을 진행하기 위한 함수 집합들      
        /// </summary>
        private static string guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        /// <summary>
        /// Builds the Sec-WebSocket-Accept value of the upgrade reply: client key plus the fixed
        /// GUID string, hashed with SHA-1 and Base64-encoded. The ref parameter is only read. If
        /// hashing fails, ComputeHash returns null, ToBase64String throws, and the catch returns
        /// null.
        /// </summary>
        private static string AcceptKey(ref string key)
        {
            try
            {
                string longKey = key + guid;
                byte[] hashBytes = ComputeHash(longKey);
                return Convert.ToBase64String(hashBytes);
            }
            catch (Exception ex)
            {
                MessageBox.Show("AcceptKey = " + ex.ToString());
                return null;
            }
        }
        private static byte[] ComputeHash(string str)
        {
            try
            {
                // ASCII encoding turns any non-ASCII character into '?' before hashing; a client
                // key is plain Base64, so this does not change it.
                return SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(str));
            }
            catch (Exception ex)
            {
                MessageBox.Show("ComputeHash = " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// State for a NegotiateStream exchange used by EndAuthenticateCallback and
        /// EndReadCallback: the stream, its TcpClient, a 2048-byte read buffer and a text
        /// accumulator.
        /// </summary>
        internal class ClientState
        {
            private StringBuilder _message;

            internal ClientState(AuthenticatedStream a, TcpClient theClient)
            {
                this.AuthenticatedStream = a;
                this.Client = theClient;
            }

            internal TcpClient Client { get; }

            internal AuthenticatedStream AuthenticatedStream { get; }

            /// <summary>
            /// Created on first access, so the builder exists only once something reads or appends
            /// to it.
            /// </summary>
            internal StringBuilder Message => this._message ?? (this._message = new StringBuilder());

            internal byte[] Buffer { get; } = new byte[2048];
        }
        /// <summary>
        /// Opcodes stored in the low four bits of a frame's first byte; GetFrameFromString adds 128
        /// to set the final-frame bit.
        /// </summary>
        public enum EOpcodeType
        {
            Fragment = 0
                 ,
            Text = 1
                 ,
            Binary = 2
                 ,
            // 3-7 are reserved.
            ClosedConnection = 8
                 ,
            Ping = 9
                 ,
            Pong = 10
                 // 11-15 are reserved.
        }
        /// <summary>
        /// For document and specification of websockets protocol please look at "http://tools.ietf.org/html/rfc6455"
        /// Decode the data frame
        /// </summary>
        /// <param name="buffer">The incoming Web socket data frame. This function assume that the buffer contain a complete frame not a part of frame or more than a frame.</param>
        /// <returns>Returns the plain text</returns>
        public string GetDecodedData(byte[] buffer, int length)
        {

            // Unmasks one client frame in place and returns its UTF-8 payload. The three branches
            // subtract 128 from the second byte, so the frame must have its mask bit set, as
            // client frames do. Example: second byte 0x85 gives dataLength 5, key at bytes 2 to 5,
            // payload at 6 to 10 and iOffset 11.
            try
            {
                ///////////////////////////////////////////////////////////////////
                // 2. Byte
                // 0 = mask (1bit), payload length (7bit)
                byte secondByte = buffer[1];
                int dataLength = 0;
                int keyIndex = 0;
                int iOffset = 0;
                if (secondByte - 128 <= 125)
                {
                    // then the remaining bits are the length
                    dataLength = (secondByte - 128);
                    keyIndex = 2;
                    iOffset = dataLength + 6;   // 6 = Second Byte + Key Length
                }
                if (secondByte - 128 == 126)
                {
                    // 126 = is beyond the first 2 bytes
                    dataLength = BitConverter.ToInt16(new byte[] { buffer[3], buffer[2] }, 0);
                    keyIndex = 4;
                    iOffset = dataLength + 8;   // 8 = Second Byte + Key Length & Data Length
                } 
                if (secondByte - 128 == 127)
                {
                    //127 == is beyond the first 10 bytes
                    dataLength = (int)BitConverter.ToInt64(new byte[] { buffer[9], buffer[8], buffer[7], buffer[6], buffer[5], buffer[4], buffer[3], buffer[2] }, 0);
                    keyIndex = 10;
                    iOffset = dataLength + 14;  // 14 = Second byte + Key Length & Data Length
                }

                // iOffset is the index just past the payload; a frame longer than the bytes
                // received throws here and the method returns null through the catch.
                if (iOffset > length)
                {
                    throw new Exception("The buffer length is small than the data length");
                }

                ///////////////////////////////////////////////////////////////////
                // 3. ~ 6. Bytes (32 bit) It is present and Only if MASK = true & If it is empty Data are not mask

                // 3 + 4 Key                               
                byte[] key = new byte[] { buffer[keyIndex], buffer[keyIndex + 1], buffer[keyIndex + 2], buffer[keyIndex + 3] };

                // 6+ or 4+ or 8+ actual Data
                int payloadIndex = keyIndex + 4;
                int keyIterator = 0;
                // Each payload byte is XORed with the key byte at its distance from payloadIndex
                // modulo 4, undoing the client's masking.
                for (int i = payloadIndex; i < iOffset; i++)
                {
                    buffer[i] = (byte)(buffer[i] ^ key[keyIterator % 4]);
                    keyIterator++;
                }

                if (dataLength < 1)
                {
                    MessageBox.Show(string.Format("Data Length value is {0}", dataLength));
                }
                // Only dataLength bytes are decoded, so any bytes after this frame in the buffer
                // are ignored.
                return Encoding.UTF8.GetString(buffer, payloadIndex, dataLength);
            }
            catch (Exception ex)
            {
                MessageBox.Show("GetDecodedData = " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// For document and specification of websockets protocol please look at "http://tools.ietf.org/html/rfc6455"
        /// Encode the data frame
        /// </summary>
        /// <param name="Message">The outcoming Web socket plain text. This function does not check if the Plain Text is more tha 125 char.</param>
        /// <returns>Returns the encoded bytes</returns>
        public static byte[] GetFrameFromString(string Message, EOpcodeType Opcode = EOpcodeType.Text)
        {
            // Builds one unmasked frame with the final bit set: byte 0 is 128 plus the opcode,
            // then a 7-bit, 16-bit or 64-bit length, then the payload. Example: a 300-byte Text
            // payload gives 0x81, 126, 0x01, 0x2C and the data, 304 bytes in all.
            try
            {
                byte[] response;
                // Payload bytes come from the system default ANSI encoding, and the length fields
                // count those bytes, not characters.
                byte[] bytesRaw = Encoding.Default.GetBytes(Message);
                // Large enough for the longest header: two bytes plus eight length bytes.
                byte[] frame = new byte[10];

                long indexStartRawData = -1;
                long length = bytesRaw.Length;

                frame[0] = (byte)(128 + (int)Opcode);
                // Lengths up to 125 fit in the second byte itself; 126 and 127 there are markers
                // that an extended length follows.
                if (length <= 125)
                {
                    frame[1] = (byte)length;
                    indexStartRawData = 2;
                }
                else if (length >= 126 && length <= 65535)
                {
                    frame[1] = (byte)126;
                    frame[2] = (byte)((length >> 8) & 255);
                    frame[3] = (byte)((length) & 255);
                    indexStartRawData = 4;
                }
                else
                {
                    frame[1] = (byte)127;
                    frame[2] = (byte)((length >> 56) & 255);
                    frame[3] = (byte)((length >> 48) & 255);
                    frame[4] = (byte)((length >> 40) & 255);
                    frame[5] = (byte)((length >> 32) & 255);
                    frame[6] = (byte)((length >> 24) & 255);
                    frame[7] = (byte)((length >> 16) & 255);
                    frame[8] = (byte)((length >> 8) & 255);
                    frame[9] = (byte)((length) & 255);

                    indexStartRawData = 10;
                }

                // indexStartRawData is both the header size and the offset where payload bytes
                // start in the result.
                response = new byte[indexStartRawData + length];

                long i, reponseIdx = 0;

                //Add the frame bytes to the reponse
                for (i = 0; i < indexStartRawData; i++)
                {
                    response[reponseIdx] = frame[i];
                    reponseIdx++;
                }

                //Add the data bytes to the response
                for (i = 0; i < length; i++)
                {
                    response[reponseIdx] = bytesRaw[i];
                    reponseIdx++;
                }

                return response;
            }
            catch (Exception ex)
            {
                MessageBox.Show("GetFrameFromString = " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Draws the bitmap onto a new 24-bit RGB image first filled with the given color, so
        /// partly transparent pixels are blended with that color before any thresholding. The
        /// caller owns and must dispose the returned bitmap.
        /// </summary>
        public Bitmap Process(Bitmap bitmap, Color color)
        {
            try
            {
                Bitmap image = new Bitmap(bitmap.Width, bitmap.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                Graphics g = Graphics.FromImage(image);
                g.Clear(color);
                g.DrawImage(bitmap, Point.Empty);
                g.Dispose();
                return image;            
            }
            catch (Exception ex)
            {
                MessageBox.Show("Process = " + ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Scales to fit inside an iSize by iSize square while keeping proportions, using the
        /// smaller of the two scale factors. Example: 400x200 with iSize 200 gives factors 0.5 and
        /// 1.0, so 0.5 and a 200x100 result. Smaller images are enlarged the same way.
        /// </summary>
        private static Image resizeImage(Image imgToResize, int iSize)
        {
            try
            {
                int originalWidth = imgToResize.Width;
                int originalHeight = imgToResize.Height;
                float nPercent = 0;
                float nPercentW = 0;
                float nPercentH = 0;
                nPercentW = ((float)iSize / (float)originalWidth);
                nPercentH = ((float)iSize / (float)originalHeight);
                if (nPercentH < nPercentW)
                {
                    nPercent = nPercentH;
                }
                else
                {
                    nPercent = nPercentW;
                }
                // Fractional sizes are truncated toward zero, so a result can be one pixel short
                // of iSize.
                int destWidth = (int)(originalWidth * nPercent);
                int destHeight = (int)(originalHeight * nPercent);

                Bitmap tmpResize = new Bitmap(destWidth, destHeight);
                Graphics g = Graphics.FromImage(tmpResize);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
                g.Dispose();
                return tmpResize;
            }
            catch (Exception ex)
            {
                MessageBox.Show("resizeImage = " + ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Decodes a Base64 image, applies a size mode, flattens it on white and queues a GS v 0
        /// raster header and its bit data. Unlike PrintImageFile it uses a fixed threshold of 127
        /// and never dithers. Errors show a box and leave the queue as it was before the failing
        /// step.
        /// </summary>
        public void base64Decoding(string base64ImageRepresentation, int iSize)
        {
            try
            {
                Bitmap signaturePad;
                byte[] imageBytes = Convert.FromBase64String(base64ImageRepresentation); // image
                MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
                ms.Write(imageBytes, 0, imageBytes.Length);
                ms.Position = 0;
                Image image = Image.FromStream(ms, true);

                int iIndex = iSize;
                // Negative modes act as 0; 0 to 3 are fixed expansions, and any larger value is a
                // target size handed to resizeImage.
                if (iIndex < 0)
                    iIndex = 0;
                switch (iIndex)
                {
                    case 0:  // No Expansion
                        signaturePad = new Bitmap(image);
                        break;

                    case 1:  // width x 2
                        signaturePad = new Bitmap(image, image.Width * 2, image.Height);
                        break;

                    case 2:  // height x 2                        
                        signaturePad = new Bitmap(image, image.Width, image.Height * 2);
                        break;

                    case 3:  // width x2, height x2
                        signaturePad = new Bitmap(image, image.Width * 2, image.Height * 2);
                        break;

                    default: // resize width
                        Image imgDest = resizeImage(image, iSize);
                        signaturePad = new Bitmap(imgDest);
                        imgDest.Dispose();
                        break;
                }
                image.Dispose();

                Bitmap signPad2 = Process(signaturePad, Color.White);
                signaturePad.Dispose();
                // Bytes per raster row, rounded up: a 203-pixel-wide image needs 25 full bytes
                // plus one, 26 in all.
                int width = signPad2.Width / 8;
                if (signPad2.Width % 8 != 0)
                {
                    width++;
                }
                int height = signPad2.Height;               
                // The height is split into low and high bytes, so 300 rows give 44 and 1. The
                // width goes into a single byte with a zero high byte, which limits rows to 255
                // bytes, that is 2040 pixels.
                int heightL = height % 256;
                int heightM = height / 256;
                // GS, 0x76, 0x30 and mode 0x00 start the raster command, followed by width low,
                // width high, height low and height high.
                byte[] command = new byte[] { ESCPOS.GS, 0x76, 0x30, 0x00, (byte)width, 0x00, (byte)heightL, (byte)heightM };
                byte[] data = new byte[width * signPad2.Height];
                double r;
                double g;
                double b;
                int index = 0;
                for (int y = 0; y < signPad2.Height; y++)
                {
                    // Pixels are packed eight per byte, leftmost pixel in the most significant
                    // bit, and a set bit marks a dark pixel.
                    for (int x = 0; x < width; x++)
                    {
                        int bit = 0x80;
                        byte temp = 0x00;
                        for (int k = 0; k < 8; k++)
                        {
                            // Bits past the right edge stay 0, so the padding at the end of a row
                            // prints as blank.
                            if (x * 8 + k < signPad2.Width)
                            {
                                Color c = signPad2.GetPixel(x * 8 + k, y);
                                r = c.R * 29.9;
                                g = c.G * 58.7;
                                b = c.B * 14.4;
                                // The weights form a luminance sum on roughly a 0 to 262 scale,
                                // with white at about 262 and black at 0; anything below 127 sets
                                // the bit.
                                if ((int)((r + g + b) / 100) < 127)
                                {
                                    temp |= (byte)bit;
                                }
                            }
                            bit >>= 1;
                        }
                        data[index++] = temp;
                    }
                }

                // Header and data go in as two separate entries; they must stay adjacent and in
                // this order in the queue.
                queue.Enqueue(command);
                queue.Enqueue(data);

                signPad2.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("base64Decoding = " + ex.ToString());
            }
        }
        /// <summary>
        /// Converts to a 1-bit indexed bitmap by Floyd-Steinberg error diffusion. Each pixel's grey
        /// level from 0 to 1 becomes a value of about -32 to 32; positive values become set bits,
        /// and the difference from the chosen level of 32 or -32 is spread to neighbours. Returns
        /// null if locking or copying fails.
        /// </summary>
        public Bitmap ConvertTo1Bit(Bitmap input)
        {
            // Bit masks for pixel x mod 8 within a byte, so the leftmost pixel of each group sits
            // in the high bit.
            byte[] bPow = new byte[] { 0x80, 0x40, 0x20, 0x10, 0x08, 0x04, 0x02, 0x01 };
            Bitmap bmp = new Bitmap(input.Width, input.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            // Indexed [x, y]: each entry holds a pixel's level plus error already pushed into it
            // by earlier pixels.
            sbyte[,] matrix = new sbyte[input.Width, input.Height];
            System.Drawing.Imaging.BitmapData bmpDataI = input.LockBits(new Rectangle(0, 0, input.Width, input.Height),
                                                                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                                                                        System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                IntPtr ptrI = bmpDataI.Scan0;
                // Stride can be larger than Width * 3 because rows are padded, so a whole stride
                // is copied and the pointer steps by stride to stay on row boundaries.
                byte[] line = new byte[bmpDataI.Stride];
                for (int y = 0; y < bmpDataI.Height; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(ptrI, line, 0, line.Length);
                    for (int x = 0; x < input.Width; x++)
                        matrix[x, y] = (sbyte)(64 * (GetGreyLevel(line[x * 3 + 2], line[x * 3 + 1], line[x * 3 + 0]) - 0.5));
                    ptrI = (IntPtr)((long)ptrI + bmpDataI.Stride);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("LockBits(1) = " + ex.ToString());
                return null;
            }
            finally
            {
                input.UnlockBits(bmpDataI);
            }

            System.Drawing.Imaging.BitmapData bmpDataO = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                                                                      System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                                                      System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            try
            {
                IntPtr ptrO = bmpDataO.Scan0;
                for (int y = 0; y < bmpDataO.Height; y++)
                {
                    Byte[] line = new Byte[bmpDataO.Stride];
                    for (int x = 0; x < input.Width; x++)
                    {
                        // A set bit selects palette entry 1, which is white in the default 1-bit
                        // palette, so positive (light) values become white pixels.
                        bool bNew = matrix[x, y] > 0;
                        if (bNew)
                            line[x / 8] |= bPow[x % 8];
                        // Example: a value of 10 is quantised to 32, leaving an error of -22; the
                        // right neighbour then gets 7 * -22 / 16, which is -9 after integer
                        // division.
                        sbyte err = (sbyte)(matrix[x, y] - (bNew ? 32 : -32));
                        // Edge tests keep every write inside the matrix; error that would fall
                        // outside the image is dropped.
                        if (x < input.Width - 1)
                            matrix[x + 1, y] += (sbyte)((7 * err) / 16);
                        if (y < input.Height - 1)
                        {
                            if (x > 0)
                                matrix[x - 1, y + 1] += (sbyte)((3 * err) / 16);
                            matrix[x, y + 1] += (sbyte)((5 * err) / 16);
                            if (x < input.Width - 1)
                                matrix[x + 1, y + 1] += (sbyte)((1 * err) / 16);
                        }
                    }
                    // Each finished row is copied out whole, padding bytes included, before the
                    // pointer moves one stride down.
                    System.Runtime.InteropServices.Marshal.Copy(line, 0, ptrO, bmpDataO.Stride);
                    ptrO = (IntPtr)((long)ptrO + bmpDataO.Stride);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("LockBits(2) = " + ex.ToString());
                return null;
            }
            finally
            {
                bmp.UnlockBits(bmpDataO);
            }

            return bmp;
        }
        /// <summary>
        /// Luminance with the 0.299, 0.587, 0.114 weights, divided by 255 to give 0 to 1; pure red
        /// gives 0.299.
        /// </summary>
        public static double GetGreyLevel(byte r, byte g, byte b)
        {
            return (r * 0.299 + g * 0.587 + b * 0.114) / 255;
        }
        /// <summary>
        /// Loads an image file, applies a size mode, optionally dithers and queues a GS v 0 raster
        /// header plus its data. Returns 0 on success and -1 if the file is missing or any step
        /// throws; the F tags store this value in parsingResult.
        /// </summary>
        public int PrintImageFile(string imageFileName, int iSize, int iBright, int iDither)
        {
            try
            {
                int width,iType,iBrightness;               
                                                              
                // Maps the brightness step to a threshold: 5 gives 127, each step above 5 lowers
                // it by 5 so fewer pixels print dark, and each step below raises it by 5. Example:
                // 8 gives 128 - 15 = 113 and 2 gives 143.
                if (iBright == 5)
                    iBrightness = 127;
                else if (iBright > 5)
                    iBrightness = 128 - ((iBright - 5) * 5);
                else
                    iBrightness = 128 + ((5 - iBright) * 5);

                if (!File.Exists(imageFileName))
                    return -1;
                Bitmap signaturePad;

                Image image = Image.FromFile(imageFileName);
                iType = iSize;
                if (iType < 0)
                    iType = 0;
                // Same size modes as base64Decoding: negative acts as 0, 0 to 3 expand, larger
                // values go to resizeImage.
                switch (iType)
                {
                    case 0:  // No Expansion
                        signaturePad = new Bitmap(image);
                        break;

                    case 1:  // width x 2
                        signaturePad = new Bitmap(image, image.Width * 2, image.Height);
                        break;

                    case 2:  // height x 2                        
                        signaturePad = new Bitmap(image, image.Width, image.Height * 2);
                        break;

                    case 3:  // width x2, height x2
                        signaturePad = new Bitmap(image, image.Width * 2, image.Height * 2);
                        break;

                    default: // resize width
                        Image imgDest = resizeImage(image,iSize);                        
                        signaturePad = new Bitmap(imgDest);
                        imgDest.Dispose();
                        break;
                }

                image.Dispose();

                Bitmap signPad2;
                // After ConvertTo1Bit only pure black or white pixels remain, so the threshold
                // below just reads them back, and the brightness step has no effect on a dithered
                // image.
                if (iDither == 0)
                {
                    signPad2 = Process(signaturePad, Color.White);
                    signaturePad.Dispose();
                }
                else
                {
                    Bitmap bmpTemp = Process(signaturePad, Color.White);
                    signPad2 = ConvertTo1Bit(bmpTemp);
                    signaturePad.Dispose();
                    bmpTemp.Dispose();
                }

                // Same row-byte rounding as base64Decoding, for example 9 pixels give 2 bytes.
                width = signPad2.Width / 8;
                if (signPad2.Width % 8 != 0)
                {
                    width++;
                }
                int height = signPad2.Height;
                int heightL = height % 256;
                int heightM = height / 256;
                byte[] bCommand = new byte[] { ESCPOS.GS, 0x76, 0x30, 0x00, (byte)width, 0x00, (byte)heightL, (byte)heightM };
                byte[] bData = new byte[width * signPad2.Height];
                double r;
                double g;
                double b;
                int data_offset = 0;
                for (int y = 0; y < signPad2.Height; y++)
                {
                    for (int x = 0; x < width; x++)
                    {
                        int bit = 0x80;
                        byte temp = 0x00;
                        for (int k = 0; k < 8; k++)
                        {
                            if (x * 8 + k < signPad2.Width)
                            {
                                Color c = signPad2.GetPixel(x * 8 + k, y);
                                r = c.R * 29.9;
                                g = c.G * 58.7;
                                b = c.B * 14.4;
                                // Same packing as base64Decoding, but with the threshold computed
                                // from iBright.
                                if ((int)((r + g + b) / 100) < iBrightness)
                                {
                                    temp |= (byte)bit;
                                }
                            }
                            bit >>= 1;
                        }
                        bData[data_offset++] = temp;
                    }
                }

                queue.Enqueue(bCommand);
                queue.Enqueue(bData);
                signPad2.Dispose();
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("PrintImageFile = "+ex.ToString());
                return -1;
            }
        }

        /// <summary>
        /// Holds whichever encoding the last call picked; every call sets it anew, so no state
        /// carries between calls.
        /// </summary>
        private Encoding convertEnc;                
        /// <summary>
        /// Encodes text for the printer codepage index in globals.printerCodepage and enqueues the
        /// result as one entry. Index 0 and unknown indexes use the system default ANSI encoding,
        /// and 26 to 28 use codepageFromApp. If an encoding name cannot be found, the exception is
        /// shown and nothing is queued for this text.
        /// </summary>
        private void convertAccordingToCp(string myEncStr)
        {
            try
            {
                switch (globals.printerCodepage)
                {
                    case 0:
                        queue.Enqueue(System.Text.Encoding.Default.GetBytes(myEncStr));
                        break;
                    case 1:
                        convertEnc = System.Text.Encoding.GetEncoding("IBM437");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 2:
                        convertEnc = System.Text.Encoding.GetEncoding("ibm737");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 3:
                        convertEnc = System.Text.Encoding.GetEncoding("ibm775");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 4:
                        convertEnc = System.Text.Encoding.GetEncoding("ibm850");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 5:
                        convertEnc = System.Text.Encoding.GetEncoding("ibm852");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 6:
                        convertEnc = System.Text.Encoding.GetEncoding("ibm857");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 7:
                        convertEnc = System.Text.Encoding.GetEncoding("IBM00858");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 8:
                        convertEnc = System.Text.Encoding.GetEncoding("IBM860");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 9:
                        convertEnc = System.Text.Encoding.GetEncoding("IBM863");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 10:
                        convertEnc = System.Text.Encoding.GetEncoding("IBM864");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 11:
                        convertEnc = System.Text.Encoding.GetEncoding("IBM865");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 12:
                        convertEnc = System.Text.Encoding.GetEncoding("cp866");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 13:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-874");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 14:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-1250");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 15:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-1251");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 16:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-1252");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 17:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-1253");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 18:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-1254");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 19:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-1256");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 20:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-1257");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 21:
                        convertEnc = System.Text.Encoding.GetEncoding("windows-1258");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 22:
                        convertEnc = System.Text.Encoding.GetEncoding("iso-8859-1");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 23:
                        convertEnc = System.Text.Encoding.GetEncoding("iso-8859-2");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 24:
                        convertEnc = System.Text.Encoding.GetEncoding("iso-8859-7");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 25:
                        convertEnc = System.Text.Encoding.GetEncoding("iso-8859-9");
                        queue.Enqueue(convertEnc.GetBytes(myEncStr));
                        break;
                    case 26:                        
                        queue.Enqueue(codepageFromApp.ConvertToViscii(myEncStr));                       
                        break;
                    case 27:
                        queue.Enqueue(codepageFromApp.ConvertToMazovia(myEncStr));
                        break;
                    case 28:
                        queue.Enqueue(codepageFromApp.ConvertToLaos(myEncStr));
                        break;
                    default:
                        queue.Enqueue(System.Text.Encoding.Default.GetBytes(myEncStr));
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("GetEncoding = "+ex.ToString());
            }                      
        }
        /// <summary>
        /// Interprets one piece of receipt text that followed an ESC '|' separator. The first
        /// character picks the form: a capital letter, a small letter followed by a class letter,
        /// or a decimal number followed by a small letter and a class letter. The tag queues bytes,
        /// stores a setting or calls LKPrint, and in most forms the rest of the piece is printed as
        /// text.
        /// </summary>
        public void dataParsingForCmd(string str)
        {
            try
            {
                int strLen = str.Length;                   
                // The body handles only the first character; every path ends in break, so the loop
                // works as a block that can be left early.
                for (int i = 0; i < strLen; i++)
                {                    
                    char ch = str[i];
                    int iOffset = 0;
                    
                    // Capital-letter start: only 'N' (78) does anything itself; for any capital,
                    // the rest of the piece is printed as text.
                    if (ch >= 65 && ch <= 90)
                    {                    
                        if (ch == 78)
                        {
                            // Emulations 0 and 2 send ESC_E, ESC_EXCLAMATION, GS_B, ESC_a and
                            // ESC_M each with 0 and clear both size parts; 1, 3, 4 and 5 send CR
                            // LF; other values send nothing.
                            switch (globals.iEmulation)
                            {
                                case 0:
                                case 2:
                                    queue.Enqueue(escpos.ESC_E(0));
                                    queue.Enqueue(escpos.ESC_EXCLAMATION(0));
                                    queue.Enqueue(escpos.GS_B(0));
                                    queue.Enqueue(escpos.ESC_a(0));
                                    queue.Enqueue(escpos.ESC_M(0));
                                    xTimes = 0;
                                    yTimes = 0;
                                    break;
                                case 1:
                                case 3:
                                    queue.Enqueue(CrLf);
                                    break;
                                case 4:
                                    queue.Enqueue(CrLf);
                                    break;
                                case 5:
                                    queue.Enqueue(CrLf);
                                    break;
                            }
                        }
                        
                        // A tag that fills the whole piece has no text after it to print.
                        if ((i + 1) == strLen)
                        {
                            break;
                        }
                        string enqueStr;
                        enqueStr = str.Substring((i + 1));
                        if (enqueStr.Length > 0)
                        {
                            convertAccordingToCp(enqueStr);
                        }

                        break;
                    }
                  
                    // Small-letter start: the next character is the class, for example "cA", "bC",
                    // "fP" or the three-letter "rvC". Reading str[i + 1] requires at least two
                    // characters in the piece; a one-letter piece throws and the catch shows it.
                    if (ch >= 97 && ch <= 122)
                    {
                        if (str[i + 1] == 'A')
                        {
                            // 'l', 'c' and 'r' send ESC_a with 0, 1 and 2; any other letter before
                            // 'A' only prints the text that follows.
                            switch (ch)
                            {
                                case 'l':
                                    queue.Enqueue(escpos.ESC_a(0));
                                    break;
                                case 'c':
                                    queue.Enqueue(escpos.ESC_a(1));
                                    break;
                                case 'r':
                                    queue.Enqueue(escpos.ESC_a(2));
                                    break;
                            }

                            // Skip the class letter so that "cAHello" prints "Hello".
                            i = i + 1;
                            if ((i + 1) == strLen)
                            {
                                break;
                            }
                            string enqueStr;
                            enqueStr = str.Substring((i + 1));
                            if (enqueStr.Length > 0)
                            {
                                convertAccordingToCp(enqueStr);
                            }
                            break;                            
                        }
                        // Anything already queued is sent before the direct LKPrint calls, so text
                        // before this tag is not printed after its effect.
                        if (str[i + 1] == 'B')
                        {
                            // print out what is ready to be send before.
                            while (queue.Count > 0)
                            {
                                byte[] mybytes = queue.Dequeue().ToArray();            
                                LKPrint.PrintData(mybytes, mybytes.Length);
                            }
                            switch (ch)
                            {
                                case 'd': // delete nv memory image
                                    LKPrint.DeleteNVBitmap();
                                    break;
                                case 's': // save image
                                    break;
                            }
                            // For any letter, the text after the class letter goes to
                            // LKPrint.SaveNVBitmap with brightness 5 and dither 0; with 'd', the
                            // stored images are deleted first.
                            i = i + 1;
                            if ((i + 1) == strLen)
                            {
                                break;
                            }
                            string enqueStr;
                            enqueStr = str.Substring((i + 1));
                            LKPrint.SaveNVBitmap(enqueStr, 5, 0);
                            break;
                        }
                        if (str[i + 1] == 'C')
                        {
                            // 'b' sends ESC_E(1) and 'u' sends ESC_HYPHEN(1); other letters only
                            // print the remaining text.
                            switch (ch)
                            {
                                case 'b':
                                    queue.Enqueue(escpos.ESC_E(1));
                                    break;
                                case 'u':
                                    queue.Enqueue(escpos.ESC_HYPHEN(1));
                                    break;
                            }

                            i = i + 1;
                            if ((i + 1) == strLen)
                            {
                                break;
                            }
                            string enqueStr;
                            enqueStr = str.Substring((i + 1));
                            if (enqueStr.Length > 0)
                            {
                                convertAccordingToCp(enqueStr);
                            }
                            break;
                        }
                        
                        if (str[i + 1] == 'P')
                        {
                            if (ch == 'f')
                            {
                                // Only 'f' sends GS_V with 66 and 1; any other letter with 'P'
                                // just prints the remaining text.
                                queue.Enqueue(escpos.GS_V(66, 1));
                            }
                            i = i + 1;
                            if ((i + 1) == strLen)
                            {
                                break;
                            }
                            string enqueStr;
                            enqueStr = str.Substring((i + 1));
                            if (enqueStr.Length > 0)
                            {
                                convertAccordingToCp(enqueStr);
                            }
                            
                            break;
                        }
                        
                        // Three-character tag "rvC": str[i + 2] is read too, so such a piece needs
                        // at least three characters.
                        if (str[i + 1] == 'v' && str[i + 2] == 'C')
                        {
                            if (ch == 'r')
                            {
                                queue.Enqueue(escpos.GS_B(1));
                            }
                            i = i + 2;
                            if ((i + 1) == strLen)
                            {
                                break;
                            }
                            string enqueStr;
                            enqueStr = str.Substring((i + 1));
                            if (enqueStr.Length > 0)
                            {
                                convertAccordingToCp(enqueStr);
                            }
                            
                            break;
                        }
                    }
                   
                    // Numeric start: digits are added into iData until a character from 'A' to 'z'
                    // appears, and count ends as the number of digits. Example: "12hCabc" gives
                    // iData 12, count 2 and iOffset 2. A non-digit below 'A' makes int.Parse
                    // throw, and the catch shows it.
                    if (ch >= 48 && ch <= 57)
                    {
                        int count = 1;
                        int iData = int.Parse(ch.ToString());
                        for (iOffset = i + 1; iOffset < strLen; iOffset++)
                        {
                            if ((str[iOffset] >= 65) && (str[iOffset] <= 122))
                                break;
                            else
                                iData = iData * 10 + int.Parse(str[iOffset].ToString());
                            count++;
                        }

                        // A number before "rvC" is ignored; this sends GS_B(1) like the plain tag.
                        if (str[iOffset] == 'r' && str[iOffset + 1] == 'v' && str[iOffset + 2] == 'C')
                        {
                            queue.Enqueue(escpos.GS_B(1));
                            i = iOffset + 2;
                            if ((i + 1) == strLen)
                            {
                                break;
                            }
                            string enqueStr;
                            enqueStr = str.Substring(i + 1);
                            if (enqueStr.Length > 0)
                            {
                                convertAccordingToCp(enqueStr);
                            }
                            
                            break;
                        }
                       
                        // 'h', 'v' and 'd' with class 'C'. The first two rebuild the size argument
                        // and the third sends ESC_p.
                        if (str[iOffset] == 'h' || str[iOffset] == 'v' || str[iOffset] == 'd')
                        {
                            if (str[iOffset + 1] == 'C')
                            {
                                if (str[iOffset] == 'h')
                                {
                                    // The number becomes the high nibble: 2 to 8 give (n - 1) *
                                    // 16, and 0, 1 or anything else give 0.
                                    switch (iData)
                                    {
                                        case 0:
                                        case 1:
                                            xTimes = 0;
                                            break;
                                        case 2:
                                            xTimes = 16;
                                            break;
                                        case 3:
                                            xTimes = 32;
                                            break;
                                        case 4:
                                            xTimes = 48;
                                            break;
                                        case 5:
                                            xTimes = 64;
                                            break;
                                        case 6:
                                            xTimes = 80;
                                            break;
                                        case 7:
                                            xTimes = 96;
                                            break;
                                        case 8:
                                            xTimes = 112;
                                            break;
                                        default:
                                            xTimes = 0;
                                            break;
                                    }
                                    // Both parts are sent together, so changing one keeps the
                                    // other as last set.
                                    queue.Enqueue(escpos.GS_EXCLAMATION(xTimes + yTimes));
                                }
                                else if (str[iOffset] == 'v')
                                {
                                    // The number becomes the low nibble: 1 to 8 give 0 to 7, and
                                    // anything else gives 0.
                                    if (iData >= 1 && iData <= 8)
                                        iData--;
                                    else
                                        iData = 0;
                                    yTimes = iData;
                                    queue.Enqueue(escpos.GS_EXCLAMATION(xTimes + yTimes));
                                }
                                else if (str[iOffset] == 'd')
                                {
                                    // 0 or 2 send ESC_p with 48, 1 or 5 with 49, both with 200 and
                                    // 200; other numbers send nothing.
                                    switch (iData)
                                    {
                                        case 0:
                                        case 2:
                                            queue.Enqueue(escpos.ESC_p(48, 200, 200));
                                            break;
                                        case 1:
                                        case 5:
                                            queue.Enqueue(escpos.ESC_p(49, 200, 200));
                                            break;
                                    }
                                }

                               
                                // i moves to the class letter, so printing starts right after the
                                // tag.
                                i = iOffset + 1;
                                if ((i + 1) == strLen)
                                {
                                    break;
                                }
                                string enqueStr;
                                enqueStr = str.Substring(i + 1);
                                if (enqueStr.Length > 0)
                                {
                                    convertAccordingToCp(enqueStr);
                                }
                                break;
                            }
                        }
                        
                        // nC sends a preset GS_EXCLAMATION value: 2 gives 16, 3 gives 1, 4 gives
                        // 17, 5 gives 32, 6 gives 2, 7 gives 34 and 8 gives 48; 0 and 1 give 0,
                        // and other numbers send nothing.
                        if (str[iOffset] == 'C')
                        {
                            switch (iData)
                            {
                                case 0:
                                case 1:
                                    queue.Enqueue(escpos.GS_EXCLAMATION(0));
                                    break;
                                case 2:
                                    queue.Enqueue(escpos.GS_EXCLAMATION(16));
                                    break;
                                case 3:
                                    queue.Enqueue(escpos.GS_EXCLAMATION(1));
                                    break;
                                case 4:
                                    queue.Enqueue(escpos.GS_EXCLAMATION(17));
                                    break;
                                case 5:
                                    queue.Enqueue(escpos.GS_EXCLAMATION(32));
                                    break;
                                case 6:
                                    queue.Enqueue(escpos.GS_EXCLAMATION(2));
                                    break;
                                case 7:
                                    queue.Enqueue(escpos.GS_EXCLAMATION(34));
                                    break;
                                case 8:
                                    queue.Enqueue(escpos.GS_EXCLAMATION(48));
                                    break;
                            }

                            i = iOffset;
                            if ((i + 1) == strLen)
                            {
                                break;
                            }
                            string enqueStr;
                            enqueStr = str.Substring(i + 1);
                            if (enqueStr.Length > 0)
                            {
                                convertAccordingToCp(enqueStr);
                            }
                            break;
                        }

                        // F class: w, h and b store width mode, dither and brightness. If text
                        // follows the tag, the next iData characters are taken as a file name for
                        // PrintImageFile, so the number is both the setting and the name length.
                        if (str[iOffset] == 'w' || str[iOffset] == 'h' || str[iOffset] == 'b' || str[iOffset] == 'd')
                        {
                            if (str[iOffset + 1] == 'F')
                            {
                                switch (str[iOffset])
                                {
                                    case 'w':
                                        iImageWidth = iData;
                                        break;
                                    case 'h':
                                        iImageDither = iData;
                                        break;
                                    case 'b':
                                        iImageBright = iData;
                                        break;
                                    case 'd':
                                        break;
                                }
                                
                                    i = iOffset + 1;
                                    if ((i + 1) == strLen)
                                    {
                                        break;
                                    }
                                    string strFileName;
                                    // Substring throws when fewer than iData characters remain;
                                    // the catch at the end shows the error and the rest of the
                                    // piece is lost.
                                    strFileName = str.Substring((i + 1), iData);
                                    parsingResult = 0;
                                    parsingResult = PrintImageFile(strFileName, iImageWidth, iImageBright, iImageDither);
                                    // iData + count + 1 is the index of the last name character:
                                    // count digits, two tag letters, then the name. Example:
                                    // "5dFa.bmpX" has count 1, so i is 7, the 'p', and "X" is
                                    // printed as text.
                                    i = iData + count + 1;
                                    if ((i + 1) == strLen)
                                    {
                                        break;
                                    }
                                    string enqueStr;
                                    enqueStr = str.Substring((i + 1));
                                    if (enqueStr.Length > 0)
                                    {
                                        convertAccordingToCp(enqueStr);
                                    }                                    
                                    break;
                                
                            }
                        }
                        if (str[iOffset] == 'w' || str[iOffset] == 'h' || str[iOffset] == 'd')
                        {
                            if (str[iOffset + 1] == 'I')
                            {
                                switch (str[iOffset])
                                {
                                    case 'w':
                                        iImageWidth = iData;
                                        break;
                                    case 'h':
                                        iImageDither = iData;
                                        break;
                                    case 'd':
                                        break;
                                }
                               
                                    i = iOffset + 1;
                                    if ((i + 1) == strLen)
                                    {
                                        break;
                                    }
                                    string strExpression;
                                    strExpression = str.Substring((i + 1), iData);
                                                                        
                                    if (strExpression.StartsWith("data:image/png;base64,"))
                                    {
                                        strExpression = strExpression.Replace("data:image/png;base64,", "");
                                        base64Decoding(strExpression, iImageWidth);
                                    }
                                    if (strExpression.StartsWith("data:image/jpeg;base64,"))
                                    {
                                        strExpression = strExpression.Replace("data:image/jpeg;base64,", "");
                                        base64Decoding(strExpression, iImageWidth);
                                    }
                                    if (strExpression.StartsWith("data:image/gif;base64,"))
                                    {
                                        strExpression = strExpression.Replace("data:image/gif;base64,", "");
                                        base64Decoding(strExpression, iImageWidth);
                                    }
                                    if (strExpression.StartsWith("data:image/tiff;base64,"))
                                    {
                                        strExpression = strExpression.Replace("data:image/tiff;base64,", "");
                                        base64Decoding(strExpression, iImageWidth);
                                    }
                                    if (strExpression.StartsWith("data:image/bmp;base64,"))
                                    {                                        
                                        strExpression = strExpression.Replace("data:image/bmp;base64,", "");
                                        base64Decoding(strExpression, iImageWidth);
                                    }
                                    // Same end-of-data arithmetic as the F tag, so any text after
                                    // the data URL is printed.
                                    i = iData + count + 1;
                                    if ((i + 1) == strLen)
                                    {
                                        break;
                                    }
                                    string enqueStr;
                                    enqueStr = str.Substring((i + 1));
                                    if (enqueStr.Length > 0)
                                    {
                                        convertAccordingToCp(enqueStr);
                                    }
                                    break;
                                
                            }
                        }
                        // nF sends FS_p with n and 0; any text after it is printed.
                        if (str[iOffset] == 'F')
                        {
                            queue.Enqueue(escpos.FS_p(iData, 0));
                            i = iOffset;
                            if ((i + 1) == strLen)
                            {
                                break;
                            }
                            string enqueStr;
                            enqueStr = str.Substring(i + 1);
                            if (enqueStr.Length > 0)
                            {
                                convertAccordingToCp(enqueStr);
                            }
                            break;
                        }

                        // nuC sends ESC_HYPHEN with n, except that 0 is sent as 1.
                        if (str[iOffset] == 'u')
                        {
                            if (str[iOffset + 1] == 'C')
                            {
                                if (iData == 0)
                                {
                                    queue.Enqueue(escpos.ESC_HYPHEN(1));
                                }
                                else
                                {
                                    queue.Enqueue(escpos.ESC_HYPHEN(iData));
                                }

                                i = iOffset + 1;
                                if ((i + 1) == strLen)
                                {
                                    break;
                                }
                                string enqueStr;
                                enqueStr = str.Substring((i + 1));
                                if (enqueStr.Length > 0)
                                {
                                    convertAccordingToCp(enqueStr);
                                }
                                break;
                            }
                        }
                        // nfT sends ESC_M(0) for 0 or 1 and ESC_M(1) for 2; other numbers send
                        // nothing.
                        if (str[iOffset] == 'f')
                        {
                            if (str[iOffset + 1] == 'T')
                            {
                                switch (iData)
                                {
                                    case 0:
                                        queue.Enqueue(escpos.ESC_M(0));
                                        break;
                                    case 1:
                                        queue.Enqueue(escpos.ESC_M(0));
                                        break;
                                    case 2:
                                        queue.Enqueue(escpos.ESC_M(1));
                                        break;
                                }

                                i = iOffset + 1;
                                if ((i + 1) == strLen)
                                {
                                    break;
                                }
                                string enqueStr;
                                enqueStr = str.Substring(i + 1);
                                if (enqueStr.Length > 0)
                                {
                                    convertAccordingToCp(enqueStr);
                                }
                                break;
                            }
                        }

                        // O class collects text-to-image settings. nfO reads n characters as the
                        // font name; ndO reads n characters of text, sends the queue, and calls
                        // PrintText2Image. Style flags add up as bold 2, italic 16 and underline
                        // 32, so bold with underline gives 34. Text after an O tag is not printed.
                        if (str[iOffset] == 'f' || str[iOffset] == 'b' || str[iOffset] == 'i' || str[iOffset] == 'u' || str[iOffset] == 'r' || str[iOffset] == 's' || str[iOffset] == 'd')
                        {
                            if (str[iOffset + 1] == 'O')
                            {                                
                                int iMagnify=0;
                                switch (str[iOffset])
                                {
                                    case 'c':
                                    case 'e':
                                    case 't':
                                        break;
                                    case 'f':
                                        i = iOffset + 1;
                                        if ((i + 1) == strLen)
                                        {
                                            break;
                                        }
                                        // The number is the name length: "5fOArial" stores
                                        // "Arial".
                                        ttfFontName = str.Substring((i + 1), iData);
                                        break;
                                    case 'b':
                                        ttfBold = iData;
                                        break;
                                    case 'i':
                                        ttfItalic = iData;
                                        break;
                                    case 'u':
                                        ttfUnderline = iData;
                                        break;
                                    case 'r':
                                        ttfReverse = iData;
                                        break;
                                    case 's':
                                        ttfFontDotSize = iData;
                                        break;
                                    case 'd':
                                        i = iOffset + 1;
                                        if ((i + 1) != strLen)
                                        {
                                            ttfText = str.Substring((i + 1), iData);
                                        }

                                        if (ttfBold > 0)
                                            iMagnify += 2;
                                        if (ttfItalic > 0)
                                            iMagnify += 16;
                                        if (ttfUnderline > 0)
                                            iMagnify += 32;
                                        
                                        // Flushing first keeps earlier text ahead of the drawn
                                        // text on paper.
                                        while (queue.Count > 0)
                                        {
                                            byte[] mybytes = queue.Dequeue().ToArray();
                                            LKPrint.PrintData(mybytes, mybytes.Length);
                                        }
                                        
                                        LKPrint.PrintText2Image(ttfFontName, iMagnify, ttfFontDotSize, ttfText, ttfReverse);                                        
                                        break;
                                }
                                break;
                            }
                        }

                        // N class: bN and hN set brightness and dither; ndN reads n characters as
                        // an image list, sends the queue and then passes the list to
                        // LKPrint.SaveNVBitmap with those two settings.
                        if (str[iOffset] == 'b' || str[iOffset] == 'h' || str[iOffset] == 'd')
                        {
                            if (str[iOffset + 1] == 'N')
                            {                               
                                switch (str[iOffset])
                                {
                                    case 'b':
                                        nvBrightness = iData;
                                        break;
                                    case 'h':
                                        nvDither = iData;
                                        break;
                                    case 'd':
                                        i = iOffset + 1;
                                        if ((i + 1) != strLen)
                                        {
                                            nvImageList = str.Substring((i + 1), iData);
                                        }

                                        while (queue.Count > 0)
                                        {
                                            byte[] mybytes = queue.Dequeue().ToArray();
                                            LKPrint.PrintData(mybytes, mybytes.Length);
                                        }
                                        LKPrint.SaveNVBitmap(nvImageList, nvBrightness, nvDither);
                                        break;
                                }                                

                                break;
                            }
                        }

                        // P class. 'o' sends ESC_T, 'x' and 'y' send ESC_DOLLAR and GS_DOLLAR, 'w'
                        // then 'h' send ESC_W, and 'd' prints the text after the tag.
                        if (str[iOffset] == 's' || str[iOffset] == 'o' || str[iOffset] == 'x' || str[iOffset] == 'y' || str[iOffset] == 'w' || str[iOffset] == 'h' || str[iOffset] == 'd')
                        {
                            if (str[iOffset + 1] == 'P')
                            {
                                int nL, nH;
                                nL = nH = 0;
                                switch (str[iOffset])
                                {
                                    case 's':
                                        // A positive number sends GS_P(180, 180) and ESC_L; zero
                                        // or less sends ESC_FF and ESC_S, flushes the whole queue
                                        // to LKPrint and clears the area fields.
                                        if (iData > 0)
                                        {
                                            dyH = dyL = dxH = dxL = yH = yL = xH = xL = 0;
                                            queue.Enqueue(escpos.GS_P(180, 180));
                                            queue.Enqueue(escpos.ESC_L());
                                            break;
                                        }
                                        else
                                        {                                            
                                            queue.Enqueue(escpos.ESC_FF());
                                            queue.Enqueue(escpos.ESC_S());
                                            while (queue.Count > 0)
                                            {
                                                byte[] mybytes = queue.Dequeue().ToArray();                                                
                                                LKPrint.PrintData(mybytes, mybytes.Length);
                                            }
                                            dyH = dyL = dxH = dxL = yH = yL = xH = xL = 0;
                                            break;
                                        }
                                    case 'o':
                                        // Direction 0 to 3 is sent as 48 to 51, the ASCII digits
                                        // '0' to '3'.
                                        queue.Enqueue(escpos.ESC_T((iData + 48)));
                                        break;
                                    case 'x':
                                        // Positions are split little-endian into two bytes: 500
                                        // gives nL 244 and nH 1.
                                        nL = iData % 256;
                                        nH = iData / 256;
                                        queue.Enqueue(escpos.ESC_DOLLAR(nL, nH));                                       
                                        break;
                                    case 'y':
                                        nL = iData % 256;
                                        nH = iData / 256;
                                        queue.Enqueue(escpos.GS_DOLLAR(nL, nH));
                                        break;
                                    case 'w':
                                        // wP only stores the width; hP sends ESC_W with it, so wP
                                        // must come first in the job.
                                        yH = yL = xH = xL = 0;
                                        dxL = iData % 256;
                                        dxH = iData / 256;
                                        break;
                                    case 'h':
                                        dyL = iData % 256;
                                        dyH = iData / 256;
                                        queue.Enqueue(escpos.ESC_W(0, 0, 0, 0, dxL, dxH, dyL, dyH));
                                        break;
                                    case 'd':                                        
                                        i = iOffset + 1;
                                        if ((i + 1) == strLen)
                                        {
                                            break;
                                        }
                                        string enqueStr;
                                        enqueStr = str.Substring((i + 1));
                                        if (enqueStr.Length > 0)
                                        {
                                            convertAccordingToCp(enqueStr);
                                        }
                                        break;
                                }

                                break;
                            }
                        }

                        // L class: pL prints the label, wL stores the width and hL sets the size.
                        // Each first sends the queue to LKPrint so earlier data goes out before
                        // the label call.
                        if (str[iOffset] == 'p' || str[iOffset] == 'w' || str[iOffset] == 'h')
                        {
                            if (str[iOffset + 1] == 'L')
                            {
                                switch (str[iOffset])
                                {
                                    case 'p':
                                        while (queue.Count > 0)
                                        {
                                            byte[] mybytes = queue.Dequeue().ToArray();
                                            LKPrint.PrintData(mybytes, mybytes.Length);
                                        }
                                        LKPrint.PrintLabel();
                                        break;
                                    case 'w':
                                        while (queue.Count > 0)
                                        {
                                            byte[] mybytes = queue.Dequeue().ToArray();
                                            LKPrint.PrintData(mybytes, mybytes.Length);
                                        }
                                        labelWidth = iData;
                                        break;
                                    case 'h':
                                        while (queue.Count > 0)
                                        {
                                            byte[] mybytes = queue.Dequeue().ToArray();
                                            LKPrint.PrintData(mybytes, mybytes.Length);
                                        }
                                        labelHeight = iData;
                                        LKPrint.SetLabelSize(labelWidth, labelHeight);
                                        labelWidth = labelHeight = 0;
                                        break;
                                }
                                break;
                            }
                        }

                        // R class: the same settings as O plus xR and yR positions; ndR draws n
                        // characters of text with PrintTTFXY at posX, posY. Text after an R tag is
                        // not printed.
                        if (str[iOffset] == 'f' || str[iOffset] == 'b' || str[iOffset] == 'i' || str[iOffset] == 'u' || str[iOffset] == 'r' || str[iOffset] == 's' || str[iOffset] == 'd' || str[iOffset] == 'x' || str[iOffset] == 'y')
                        {
                            if (str[iOffset + 1] == 'R')
                            {
                                int iMagnify=0;
                                switch (str[iOffset])
                                {
                                    case 'c':
                                    case 'e':
                                    case 't':
                                    case 'v':
                                    case 'w':
                                        break;
                                    case 'x':
                                        posX = iData;
                                        break;
                                    case 'y':
                                        posY = iData;
                                        break;
                                    case 'f':
                                        i = iOffset + 1;
                                        if ((i + 1) == strLen)
                                        {
                                            break;
                                        }
                                        ttfFontName = str.Substring((i + 1), iData);
                                        break;
                                    case 'b':
                                        ttfBold = iData;
                                        break;
                                    case 'i':
                                        ttfItalic = iData;
                                        break;
                                    case 'u':
                                        ttfUnderline = iData;
                                        break;
                                    case 'r':
                                        ttfReverse = iData;
                                        break;
                                    case 's':
                                        ttfFontDotSize = iData;
                                        break;
                                    case 'd':
                                        i = iOffset + 1;
                                        if ((i + 1) != strLen)
                                        {
                                            ttfText = str.Substring((i + 1), iData);
                                        }                                        
                                        if (ttfBold > 0)
                                            iMagnify += 2;
                                        if (ttfItalic > 0)
                                            iMagnify += 16;
                                        if (ttfUnderline > 0)
                                            iMagnify += 32;
                                        
                                        while (queue.Count > 0)
                                        {
                                            byte[] mybytes = queue.Dequeue().ToArray();
                                            LKPrint.PrintData(mybytes, mybytes.Length);
                                        }
                                        
                                        LKPrint.PrintTTFXY(posX, posY, ttfFontName, iMagnify, ttfFontDotSize, ttfText, ttfReverse);
                                        break;
                                }
                                break;
                            }
                        }

                        // S class: xS and yS store the position used by later R and Q tags; no
                        // bytes are queued.
                        if (str[iOffset] == 'x' || str[iOffset] == 'y' || str[iOffset] == 'd')
                        {
                            if (str[iOffset + 1] == 'S')
                            {
                                switch (str[iOffset])
                                {
                                    case 'x':
                                        posX = iData;
                                        break;
                                    case 'y':
                                        posY = iData;
                                        break;
                                    case 'd':
                                        break;
                                }
                                
                                    i = iOffset + 1;
                                    if ((i + 1) == strLen)
                                    {
                                        break;
                                    }
                                    string enqueStr;
                                    enqueStr = str.Substring((i + 1), iData);
                                    break;
                            }
                        }

                        // Q class: sQ, eQ and mQ set module size, error level and mask, and xQ and
                        // yQ set the position. For any Q tag with text after it, the next n
                        // characters are drawn at posX, posY by PrintQRCodeXY, so the number is
                        // both the setting and the data length.
                        if (str[iOffset] == 's' || str[iOffset] == 'e' || str[iOffset] == 'v' || str[iOffset] == 'm' || str[iOffset] == 'd' || str[iOffset] == 'x' || str[iOffset] == 'y')
                        {
                            if (str[iOffset + 1] == 'Q')
                            {                               
                                switch (str[iOffset])
                                {
                                    case 's':
                                        qrModuleSize = iData;
                                        break;
                                    case 'e':
                                        qrECLevel = iData;
                                        break;
                                    case 'm':
                                        qrMaskPattern = iData;
                                        break;
                                    case 'd':
                                        break;
                                    case 'x':
                                        posX=iData;
                                            break;
                                    case 'y':
                                        posY = iData;
                                        break;
                                }

                                i = iOffset + 1;
                                if ((i + 1) == strLen)
                                {
                                    break;
                                }
                                string enqueStr;
                                enqueStr = str.Substring((i + 1), iData);

                                // The length passed is the character count of the data, not an
                                // encoded byte count.
                                LKPrint.PrintQRCodeXY(posX, posY, enqueStr, enqueStr.Length, qrModuleSize, qrECLevel, qrVersion, qrMaskPattern);

                               
                                break;
                            }
                        }

                        // B class builds a one-dimensional barcode: tB picks the type, fB, wB, hB
                        // and rB send GS_f, GS_w, GS_h and GS_H, and ndB prints n characters of
                        // data.
                        if (str[iOffset] == 'f' || str[iOffset] == 't' || str[iOffset] == 'w' || str[iOffset] == 'h' || str[iOffset] == 'r' || str[iOffset] == 'd')
                        {
                            if (str[iOffset + 1] == 'B')
                            {                                
                                switch (str[iOffset])
                                {
                                    case 't':
                                        // Types 0 to 8 map to 65 to 73; 9 also uses 73 but
                                        // switches on the digit-pair packing below.
                                        switch (iData)
                                        {
                                            case 0:
                                                barSymbology = 65;
                                                Code128Parsed = 0;
                                                break;
                                            case 1:
                                                barSymbology = 66;
                                                Code128Parsed = 0;
                                                break;
                                            case 2:
                                                barSymbology = 67;
                                                Code128Parsed = 0;
                                                break;
                                            case 3:
                                                barSymbology = 68;
                                                Code128Parsed = 0;
                                                break;
                                            case 4:
                                                barSymbology = 69;
                                                Code128Parsed = 0;
                                                break;
                                            case 5:
                                                barSymbology = 70;
                                                Code128Parsed = 0;
                                                break;
                                            case 6:
                                                barSymbology = 71;
                                                Code128Parsed = 0;
                                                break;
                                            case 7:
                                                barSymbology = 72;
                                                Code128Parsed = 0;
                                                break;
                                            case 8:
                                                barSymbology = 73;
                                                Code128Parsed = 0;
                                                break;
                                            case 9:
                                                barSymbology = 73;
                                                Code128Parsed = 1;
                                                break;
                                        }
                                        break;
                                    case 'f':                                        
                                        queue.Enqueue(escpos.GS_f(iData));                                       
                                        break;
                                    case 'w':
                                        queue.Enqueue(escpos.GS_w(iData));
                                        break;
                                    case 'h':
                                        queue.Enqueue(escpos.GS_h(iData));
                                        break;
                                    case 'r':
                                        queue.Enqueue(escpos.GS_H(iData));
                                        break;
                                    case 'd':
                                        // For unpacked types GS_k goes out here with the character
                                        // count, and the data follows as text below; packed data
                                        // sends its own GS_k later.
                                        if (Code128Parsed == 0)
                                        {                                            
                                            queue.Enqueue(escpos.GS_k(barSymbology, iData));     
                                        }
                                        break;
                                }
                                i = iOffset + 1;
                                if ((i + 1) == strLen)
                                {
                                    break;
                                }

                                string enqueStr;                                
                                // Text after any B tag is read here as n data characters, so a
                                // setting tag such as tB should end its piece.
                                enqueStr = str.Substring((i + 1), iData);
                                if(Code128Parsed==0)
                                {
                                    if (enqueStr.Length > 0)
                                    {
                                        convertAccordingToCp(enqueStr);
                                    }                                    
                                }
                                else
                                {
                                    // Prefixes "{C" unless the data contains it, then turns each
                                    // digit pair into one byte and copies a '{' pair as two bytes.
                                    // Example: "1234" becomes "{C1234", giving bytes '{', 'C', 12
                                    // and 34, and GS_k gets 6 / 2 + 1 = 4.
                                    string escape = "{C";
                                    int ci = enqueStr.IndexOf(escape);
                                    if (ci == -1)
                                    {
                                        enqueStr = escape + enqueStr;
                                    }

                                    // Sized as half the string plus one: one byte per digit pair
                                    // plus the extra byte of the single "{C" pair.
                                    Byte[] cd = new Byte[(enqueStr.Length / 2) + 1];
                                    int j = 0;
                                    for (int c = 0; c < enqueStr.Length; c += 2)
                                    {
                                        if (enqueStr[c] == 123)
                                        {
                                            cd[j++] = (byte)enqueStr[c];
                                            cd[j++] = (byte)enqueStr[c + 1];
                                        }
                                        else
                                        {
                                            cd[j++] = (byte)((10 * (enqueStr[c] - 48)) + enqueStr[c + 1] - 48);
                                        }
                                    }
                                    queue.Enqueue(escpos.GS_k(barSymbology, (enqueStr.Length / 2) + 1));
                                    queue.Enqueue(cd);
                                }

                                // Same end-of-data arithmetic as the F tag; any text after the
                                // barcode data is printed.
                                i = iData + count + 1;
                                if ((i + 1) == strLen)
                                {
                                    break;
                                }                                
                                enqueStr = str.Substring((i + 1));
                                if (enqueStr.Length > 0)
                                {
                                    convertAccordingToCp(enqueStr);
                                }
                                break;                                
                            }
                        }
                        // D class: tD chooses 0, 1 or 2, wD the cell size, oD the option value,
                        // and dD sends the settings for the chosen type. The next n characters are
                        // stored, printed, and any text after them printed normally.
                        if (str[iOffset] == 't' || str[iOffset] == 'w' || str[iOffset] == 'd' || str[iOffset] == 'o')
                        {
                            if (str[iOffset + 1] == 'D')
                            {                                
                                switch (str[iOffset])
                                {
                                    case 't':
                                        bar2DSymbology = iData;
                                        break;
                                    case 'w':
                                        bar2DCellSize = iData;
                                        break;                                        
                                    case 'o':
                                        bar2DOptions = iData;
                                        break;
                                    case 'd':
                                        switch (bar2DSymbology)
                                        {
                                            case 0: // PDF417
                                                queue.Enqueue(escpos.GS_PDF_Columns(bar2DOptions));
                                                queue.Enqueue(escpos.GS_PDF_CellSize(bar2DCellSize));
                                                break;
                                            case 1: // QR Code
                                                queue.Enqueue(escpos.GS_QR_CellSize(bar2DCellSize));
                                                queue.Enqueue(escpos.GS_QR_ECC(bar2DOptions));
                                                break;
                                            case 2: // Data Matrix
                                                queue.Enqueue(escpos.GS_DataMatrix_Row(bar2DOptions));
                                                queue.Enqueue(escpos.GS_DataMatrix_Column(bar2DOptions));
                                                queue.Enqueue(escpos.GS_DataMatrix_CellWidth(bar2DCellSize));
                                                queue.Enqueue(escpos.GS_DataMatrix_CellHeight(bar2DCellSize));
                                                break;
                                        }
                                        break;
                                }
                                
                                    i = iOffset + 1;
                                    if ((i + 1) == strLen)
                                    {
                                        break;
                                    }
                                    string enqueStr;
                                    enqueStr = str.Substring((i + 1), iData);

                                    // The save size counts encoded bytes, not characters: with
                                    // UTF-8, "é" counts as 2. iBarEncoding 0 measures with the
                                    // default ANSI encoding, any other value with UTF-8.
                                    switch (bar2DSymbology)
                                    {
                                        case 0:
                                            switch (globals.iBarEncoding)
                                            {
                                                case 0:
                                                    queue.Enqueue(escpos.GS_PDF_Save((System.Text.Encoding.Default.GetBytes(enqueStr)).Length));
                                                    break;
                                                case 1:
                                                default:
                                                    queue.Enqueue(escpos.GS_PDF_Save((System.Text.Encoding.UTF8.GetBytes(enqueStr)).Length));
                                                    break;
                                            }
                                            break;
                                        case 1:
                                            switch (globals.iBarEncoding)
                                            {
                                                case 0:
                                                    queue.Enqueue(escpos.GS_QR_Save((System.Text.Encoding.Default.GetBytes(enqueStr)).Length));
                                                    break;
                                                case 1:
                                                default:
                                                    queue.Enqueue(escpos.GS_QR_Save((System.Text.Encoding.UTF8.GetBytes(enqueStr)).Length));
                                                    break;
                                            }
                                            break;
                                        case 2:
                                            switch (globals.iBarEncoding)
                                            {
                                                case 0:
                                                    queue.Enqueue(escpos.GS_DataMatrix_Save((System.Text.Encoding.Default.GetBytes(enqueStr)).Length));
                                                    break;
                                                case 1:
                                                default:
                                                    queue.Enqueue(escpos.GS_DataMatrix_Save((System.Text.Encoding.UTF8.GetBytes(enqueStr)).Length));
                                                    break;
                                            }
                                            break;
                                    }
                                    

                                    // The bytes sent must match the size above: encoding 0 goes
                                    // through the printer codepage, other values send raw UTF-8.
                                    if (enqueStr.Length > 0)
                                    {
                                        switch (globals.iBarEncoding)
                                        {
                                        case 0:
                                            convertAccordingToCp(enqueStr);
                                            break;
                                        case 1:
                                        default:
                                            queue.Enqueue(System.Text.Encoding.UTF8.GetBytes(enqueStr));
                                            break;
                                        }
                                    }

                                    // The printer receives settings, save size, data and then the
                                    // print call, in this order.
                                    switch (bar2DSymbology)
                                    {
                                        case 0:
                                            queue.Enqueue(escpos.GS_PDF_Print());
                                            break;
                                        case 1:
                                            queue.Enqueue(escpos.GS_QR_Print());
                                            break;
                                        case 2:
                                            queue.Enqueue(escpos.GS_DataMatrix_Print());
                                            break;
                                    }


                                    // Same end-of-data arithmetic as the F tag, followed by
                                    // printing any remaining text.
                                    i = iData + count + 1;
                                    if ((i + 1) == strLen)
                                    {
                                        break;
                                    }
                                    enqueStr = str.Substring((i + 1));
                                    if (enqueStr.Length > 0)
                                    {
                                        convertAccordingToCp(enqueStr);
                                    }
                                    break;
                            }
                        }
                        // A number followed by letters no branch knows ends here with nothing
                        // queued.
                        break;
                    }
                    // A small letter with no known class, or a first character that is neither
                    // letter nor digit, ends here with nothing queued.
                    break;
                } // ~for
            }
            catch (Exception ex)
            {
                MessageBox.Show("dataParsingForCmd = "+ex.ToString());
            }
        }

        /// <summary>
        /// Reads from the TLS stream until a read returns 0, which happens when the client closes
        /// its side, appending each chunk as UTF-8 text. A read timeout or other exception shows a
        /// box and returns null.
        /// </summary>
        private string ReadMessage(SslStream sslStream)
        {
            try
            {
                byte[] buffer = new byte[2048];
                StringBuilder messageData = new StringBuilder();
                int bytes = -1;

                do
                {
                    // Read the client's test message.
                    Console.WriteLine("start do ...");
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
            catch (Exception ex)
            {
                MessageBox.Show("ReadMessage = " + ex.ToString());
                return null;
            }
        }
        /// <summary>
        /// Accepts a TLS 1.2 connection with the configured certificate, no client certificate and
        /// revocation checking on. It reads the client's whole message and writes it back prefixed
        /// with "[reply] ". The finally block waits 5 seconds and closes stream and client,
        /// including after the authentication branch has already closed them.
        /// </summary>
        public void ProccessSSL(TcpClient client)
        {
            Byte[] _buffer = new Byte[2048];
            globals = GlobalVariable.getInstance;
            SslStream sslStream = new SslStream(client.GetStream(), false);
            try
            {                
                sslStream.AuthenticateAsServer(globals.serverCertificate,
                     false, System.Security.Authentication.SslProtocols.Tls12, true);


                // Set timeouts for the read and write to 5 seconds.
                sslStream.ReadTimeout = 5000;
                sslStream.WriteTimeout = 5000;

                // Read a message from the client.   
                Console.WriteLine("Waiting for client message...");
                string messageData = ReadMessage(sslStream);
                Console.WriteLine("Received : {0}", messageData);

                messageData = "[reply] " + messageData;
                byte[] message = Encoding.UTF8.GetBytes(messageData);
                sslStream.Write(message);

                // Send hello message to the client.
                Console.WriteLine("Sending hello message");

                Console.WriteLine();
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
                // Keeps the connection open for 5 seconds after the reply before closing it.
                Thread.Sleep(5000);
                sslStream.Close();
                client.Close();
                Console.WriteLine("End finally.");
            }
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
            X509Certificate local = stream.LocalCertificate;
            X509Certificate remote = stream.RemoteCertificate;
        }

        /// <summary>
        /// Logs the remote identity and how it was authenticated; the stream must be a
        /// NegotiateStream or the cast throws.
        /// </summary>
        static void EndAuthenticateCallback(ClientState cState)
        {
            NegotiateStream stream = (NegotiateStream)cState.AuthenticatedStream;

            Console.WriteLine("Ending authentication.");

            IIdentity id = stream.RemoteIdentity;

            Console.WriteLine(
                "{0} was authenticated using {1}.",
                id.Name,
                id.AuthenticationType);
        }
        /// <summary>
        /// Appends the bytes just read as UTF-8 text, then starts another read and recurses from
        /// its continuation; a read of 0 ends the chain and logs the whole message with the remote
        /// identity. Each chunk is decoded alone, so a character split across two reads is not
        /// joined.
        /// </summary>
        static void EndReadCallback(
            ClientState cState, int bytes)
        {
            var negotiateStream = (NegotiateStream)cState.AuthenticatedStream;

            try
            {
                cState.Message.Append(
                        Encoding.UTF8.GetChars(cState.Buffer, 0, bytes));

                if (bytes != 0)
                {
                    // Wait blocks until the nested call finishes, so the whole message is read on
                    // the calling thread, one nesting level per chunk.
                    negotiateStream.ReadAsync(cState.Buffer, 0, cState.Buffer.Length)
                        .ContinueWith(
                            task =>
                                {
                                    EndReadCallback(cState, task.Result);
                                }).Wait();
                }
                else
                {
                    var id = negotiateStream.RemoteIdentity;

                    Console.WriteLine(
                        "{0} says {1}",
                        id.Name,
                        cState.Message.ToString());

                    return;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Client message exception:");
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Returns the full frame header size from the second byte at offset: 2 bytes, plus 2 or 8
        /// extended length bytes for 126 or 127, plus 4 if the mask bit is set. Example: 0xFE
        /// (masked, 126) gives 6 + 2 = 8, and 0x85 gives 6. Returns 0 if an exception occurs.
        /// </summary>
        private int GetHeaderLength(int offset)
        {
            string strHeader;
            byte second;
            bool masked;
            int length;
            int nIdx;

            try
            {
                ///////////////////////////////////////////////////////////////////
                // 2. Byte
                // 0 = mask (1bit), payload length (7bit)

                strHeader = string.Empty;
                for (nIdx = 0; nIdx < _headerBuffer.Length; nIdx++)
                {
                    byte b = _headerBuffer[nIdx];
                    strHeader += string.Format("{0:X2}", b);
                }

                if (_headerBuffer == null || _headerBuffer.Length < offset + 2)
                {
                    MessageBox.Show("The first two bytes of a header are required to understand the header length");
                }

                second = _headerBuffer[offset + 1];
                // With the mask bit removed the length field is 0 to 127, so one of the three
                // branches below always returns.
                masked = (second & 0x80) != 0;
                length = masked ? second - 128 : second;

                if (length <= 125)
                {
                    return masked ? 6 : 2;
                }

                if (length == 126)
                {
                    return (masked ? 6 : 2) + 2;
                }

                if (length == 127)
                {
                    return (masked ? 6 : 2) + 8;
                }

                MessageBox.Show(string.Format(
                    "Cannot understand a length field of {0}", length));
                nIdx = 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show("GetHeaderLength = " + ex.ToString());
                nIdx = 0;
            }

            return nIdx;
        }
        /// <summary>
        /// Handles one connection from TLS setup to reply and returns an ErrorCode value, with
        /// PassErrorMsg set on several failure paths. Steps run in order: handshake if useSSL,
        /// request line and headers, URL check, LDN lookup, port open for multiple printers, then
        /// the POST path or the WebSocket path, each parsing the body, printing and replying. The
        /// finally block closes a port no path has closed.
        /// </summary>
        public int Proccess(TcpClient client)
        {
            globals = GlobalVariable.getInstance;
            SslStream sslStream = null;
            Stream stream = null;

            Request request = null;
            bool found = false;
            string strRequest = "";
            int iIndex = 0;
            long hPort = 0;


            try
            {
                if (globals.useSSL > 0)
                {
                    // _validation is the callback SslStream uses when a client certificate
                    // arrives; none is requested here.
                    sslStream = new SslStream(client.GetStream(), false, _validation);
                    
                    try
                    {
                        try
                        {
                            // Only TLS 1.2 is accepted, and revocation is not checked.
                            sslStream.AuthenticateAsServer(globals.serverCertificate,
                                false, System.Security.Authentication.SslProtocols.Tls12, false);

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
                        catch (IOException e)
                        {
                            Console.WriteLine("Exception: {0}", e.Message);
                            errorMsg = e.Message;
                            if (e.InnerException != null)
                            {
                                Console.WriteLine("Inner exception: {0}", e.InnerException.Message);
                            }
                            sslStream.Close();
                            // A failed handshake closes the TLS stream and returns before any HTTP
                            // is read; the client socket is left to the caller.
                            return (int)ErrorCode.ERR_IO_SSL_CERTIFICATE;
                        }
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

                // Created in both modes but read only when TLS is off; with TLS every read goes
                // through sslStream.
                stream = new BufferedStream(client.GetStream());
                string reqStr = string.Empty;
                if (globals.useSSL > 0)
                {
                    reqStr = parseRequestSSL(sslStream);
                    // With TLS an empty or closed connection counts as success; without TLS the
                    // same case is ERR_IO_HEADER_READ.
                    if (reqStr == null)
                        return (int)ErrorCode.ERR_NONE;
                }
                else
                {
                    reqStr = parseRequest(stream);
                    if (reqStr == null)
                        return (int)ErrorCode.ERR_IO_HEADER_READ;
                }

                string reqHeaders;
                if (globals.useSSL > 0)
                {
                    reqHeaders = readHeadersSSL(sslStream);
                }
                else
                {
                    reqHeaders = readHeaders(stream);
                }

                // Request line and headers are joined because Request.GetRequest parses them as
                // one text; the WebSocket path later searches the same text for its key.
                strRequest = reqStr + reqHeaders;
                request = Request.GetRequest(strRequest);

                if (request.URL.IndexOf("/aPrintServer/", 0, request.URL.Length) == -1)
                {
                    return (int)ErrorCode.ERR_NOT_SUPPORT_RESTAPI;
                }

                found = false;
                // The first registered LDN contained anywhere in the URL wins, so when one LDN
                // contains another, list order decides the match.
                for (int i = 0; i < globals.connectedPrintCounter; i++)
                {
                    if (request.URL.IndexOf(globals.printers.strLDN[i]) != -1)
                    {
                        found = true;
                        iIndex = i;
                        break;
                    }
                }
             
            }
            catch (Exception exception)
            {
                PassErrorMsg = exception.Message;
                return (int)ErrorCode.ERR_REQUEST_INVALID_FORMAT;
            }

            int nInterface = 0;
            // With several printers the interface code picks how the port opens: 2 ignores the
            // options, 3 opens "USB" whatever port is stored, and codes outside 0 to 5 open
            // nothing and leave hPort 0. Any nonzero result returns ERR_PORT_OPEN.
            if (globals.useMultiPrinter > 0)
            {
                nInterface = Convert.ToInt32(globals.printers.strInterface[iIndex]);
                string strPort = globals.printers.strPort[iIndex];
                int iOptions = Convert.ToInt32(globals.printers.strOptions[iIndex]);
                switch (nInterface)
                {
                    case 0:
                        hPort = LKPrint.OpenPortModel(strPort, iOptions, globals.iEmulation);
                        break;
                    case 1:
                        hPort = LKPrint.OpenPortModel(strPort, iOptions, globals.iEmulation);
                        break;
                    case 2:
                        hPort = LKPrint.OpenPortModel(strPort, 0, globals.iEmulation);
                        break;
                    case 3:
                        hPort = LKPrint.OpenPortModel("USB", 0, globals.iEmulation);
                        break;
                    case 4:
                        hPort = LKPrint.OpenPortModel(strPort, iOptions, globals.iEmulation);
                        break;
                    case 5:
                        hPort = LKPrint.OpenPortModel(strPort, iOptions, globals.iEmulation);
                        break;
                }
                if (hPort != 0)
                {
                    return (int)ErrorCode.ERR_PORT_OPEN;
                }
            }

            bool portClosed = false;
            try
            {
            // An unknown LDN returns here; the finally block still closes a port opened above.
            if (!found)
            {
                if (globals.codepage == eCodePage.CodePageKorea)
                {
                    PassErrorMsg = "등록된 LDN이 없습니다.";
                }
                else
                {
                    PassErrorMsg = "Gegistered LDN is not exist";
                }
                return (int)ErrorCode.ERR_HOST_CONNECT_WRONG;
            }

            string json = string.Empty;
            int iID = 1;
            string receiptData = string.Empty;
            string printerStatus = string.Empty;
            
            // POST carries a print job or a status query in its body; any other method is treated
            // as a possible WebSocket upgrade.
            if (request.Type.Equals("POST"))
            {
                int contentLength;
                // A missing (null) or malformed Content-Length fails here before any body is read.
                if (!int.TryParse(ContentLength, out contentLength) || contentLength < 0)
                {
                    PassErrorMsg = "Invalid Content-Length";
                    return (int)ErrorCode.ERR_NOT_SUPPORT_RESTAPI;
                }
                // Int32.Parse cannot fail here because TryParse has just accepted the same string.
                byte[] buffer = new byte[Int32.Parse(ContentLength)];                
                int count = 0;
                try
                {                    
                    if (globals.useSSL > 0)
                    {
                        count = sslStream.Read(buffer, 0, buffer.Length);
                    }
                    else
                    {
                        count = stream.Read(buffer, 0, buffer.Length);
                    }
                    // The body may arrive in several reads.
                    while (count < buffer.Length)
                    {
                        // Reads until exactly Content-Length bytes have arrived;
                        // EndOfStreamException derives from IOException, so an early close ends in
                        // the catch below.
                        int more = globals.useSSL > 0 ? sslStream.Read(buffer, count, buffer.Length - count) : stream.Read(buffer, count, buffer.Length - count);
                        if (more <= 0)
                            throw new EndOfStreamException();
                        count += more;
                    }
                }
                catch (IOException e)
                {
                    PassErrorMsg = e.Message;
                    return (int)ErrorCode.ERR_NOT_SUPPORT_RESTAPI;
                }
                // count equals the buffer length after the loop, so the whole body is decoded.
                json = Encoding.UTF8.GetString(buffer, 0, count);
                                                
                // URLs without "checkPrintStatus" carry print jobs.
                if (request.URL.IndexOf("checkPrintStatus", 0, request.URL.Length) == -1)
                {
                    try
                    {
                        // First body form: five digits of ID, then the receipt text; "00042"
                        // followed by the receipt gives ID 42. If the first five characters are
                        // not a number, the FormatException branch reads JSON fields "id" and
                        // "dataToPrint" instead.
                        iID = Int32.Parse(json.Substring(0, 5));
                        receiptData = json.Substring(5);
                    }
                    catch (FormatException)
                    {
                        // JObject.Parse throws on text that is not JSON; that exception is not
                        // caught here and leaves Proccess after the finally block runs.
                        Newtonsoft.Json.Linq.JObject data = Newtonsoft.Json.Linq.JObject.Parse(json);
                        
                        if (data["id"] != null && data["id"].ToString().Length > 0)
                        {
                            iID = Convert.ToInt32(data["id"]);
                        }
                        
                        if (data["dataToPrint"] != null && data["dataToPrint"].ToString().Length > 0)
                        {
                            receiptData = Convert.ToString(data["dataToPrint"]);
                        }

                    }
                    catch (OverflowException e)
                    {
                        PassErrorMsg = e.Message;
                        return (int)ErrorCode.ERR_REQUEST_OVERFLOW_PARAM;
                    }
                    // A fresh queue and ESCPOS for each job; ESC_AT goes first, ahead of all tag
                    // output.
                    queue = new Queue<byte[]>();
                    escpos = new ESCPOS();                       

                    queue.Enqueue(escpos.ESC_AT());                    
                    
                    // Text before the first separator is parsed as a piece too, so a receipt that
                    // does not start with ESC '|' has its first part read as a tag. Empty pieces
                    // are skipped.
                    string[] commands = receiptData.Split(new string[] { "\x1B|" }, StringSplitOptions.None);
                    for (int i = 0; i < commands.Length; i++)
                    {
                        if (commands[i].Length > 0)
                            dataParsingForCmd(commands[i]);
                    }

                    Newtonsoft.Json.Linq.JObject _json = new Newtonsoft.Json.Linq.JObject();
                    if (!found)
                    {
                        _json.Add("RequestID", iID); ;
                        _json.Add("ResponseID", iID);
                        _json.Add("Result", "No printers");
                        queue.Clear();
                    }
                    else
                    {
                        _json.Add("RequestID", iID);
                        _json.Add("ResponseID", iID);
                        int iRet;
                        // Status codes: 2 and 0 print the queue, 1, 4 and 8 drop it with a status
                        // text, and any other code drops it and leaves Result empty.
                        iRet = LKPrint.PrinterSts();
                        switch (iRet)
                        {
                            case 2:   // Success                                
                                printerStatus = "ready";
                                // The whole queue is sent in order before waiting for the output
                                // to finish.
                                while (queue.Count > 0)
                                {
                                    byte[] mybytes = queue.Dequeue().ToArray();
                                    LKPrint.PrintData(mybytes, mybytes.Length);
                                }
                                // A zero result keeps "ready"; otherwise status is read again and
                                // 1, 4 or 8 replace the text.
                                iRet = LKPrint.OutputCompletePrinting(10000);
                                if (iRet == 0) break;
                                switch (LKPrint.PrinterSts())
                                {
                                    case 3:
                                    case 0:
                                        break;
                                    case 1:
                                        printerStatus = "Cover Open";
                                        break;
                                    case 4:
                                        printerStatus = "Paper Empty";
                                        break;
                                    case 8:
                                        printerStatus = "Power Off";
                                        break;                                    
                                    case 2:
                                        printerStatus = "ready";
                                        break;
                                }
                                queue.Clear();
                                break;
                            case 0: // Head Up
                                printerStatus = "ready";
                                while (queue.Count > 0)
                                {
                                    byte[] mybytes = queue.Dequeue().ToArray();
                                    LKPrint.PrintData(mybytes, mybytes.Length);
                                }

                                // Same follow-up as case 2, but only when the wait result is
                                // nonzero.
                                iRet = LKPrint.OutputCompletePrinting(10000);
                                if (iRet != 0)
                                {
                                    iRet = LKPrint.PrinterSts();
                                    switch (iRet)
                                    {
                                        case 3:
                                            break;
                                        case 1:
                                            printerStatus = "Cover Open";
                                            break;
                                        case 4:
                                            printerStatus = "Paper Empty";
                                            break;
                                        case 8:
                                            printerStatus = "Power Off";
                                            break;
                                        case 2:
                                            printerStatus = "ready";
                                            break;
                                    }
                                }
                                break;

                            case 1: // Cover Open
                                printerStatus = "Cover Open";
                                queue.Clear();
                                break;
                            case 4: // Paper Empty
                                printerStatus = "Paper Empty";
                                queue.Clear();
                                break;

                            case 8: // Power Off
                                printerStatus = "Power Off";
                                queue.Clear();
                                break;

                            default:
                                queue.Clear();
                                break;
                        }
                        

                        // parsingResult is set only by F tags and is not reset per job, so one
                        // missing file keeps reporting "File not exist" until an F tag succeeds.
                        if (parsingResult == 0)
                        {
                            _json.Add("Result", printerStatus);
                        }
                        else
                        {
                            _json.Add("Result", "File not exist");
                        }
                    }

                    // serialize the JSON object and encode it to UTF8 bytes
                    // _buffer 사용하지 말것-->충돌 발생함
                    buffer = Encoding.UTF8.GetBytes(_json.ToString());
                }
                else
                {
                    // Status query: a 5-digit request ID, a 5-digit response ID and a timeout at
                    // fixed positions, or JSON with "RequestID", "ResponseID" and "Timeout"; the
                    // two IDs are echoed back.
                    int iRequestID = 0, iResponseID = 0;
                    try
                    {
                        iRequestID = Int32.Parse(json.Substring(0, 5));
                        iResponseID = Int32.Parse(json.Substring(5, 5));
                        int iTimeout = Int32.Parse(json.Substring(10));
                    }
                    catch (FormatException)
                    {
                        Newtonsoft.Json.Linq.JObject data = Newtonsoft.Json.Linq.JObject.Parse(json);
                        
                        if (data["RequestID"] != null && data["RequestID"].ToString().Length > 0)
                        {
                            iRequestID = Convert.ToInt32(data["RequestID"]);
                        }
                        
                        if (data["ResponseID"] != null && data["ResponseID"].ToString().Length > 0)
                        {
                            iResponseID = Convert.ToInt32(data["ResponseID"]);
                        }
                        
                        if (data["Timeout"] != null && data["Timeout"].ToString().Length > 0)
                        {
                            int iTimeout = Convert.ToInt32(data["Timeout"]);
                        }
                        
                    }
                    catch (OverflowException e)
                    {                        
                        PassErrorMsg = e.Message;
                        return 104;
                    }

                    Newtonsoft.Json.Linq.JObject _json = new Newtonsoft.Json.Linq.JObject();
                    if (!found)
                    {
                        _json.Add("RequestID", iRequestID);
                        _json.Add("ResponseID", iResponseID);
                        _json.Add("Result", "No printers");

                        queue.Clear();
                    }
                    else
                    {                        
                        _json.Add("RequestID", iRequestID);
                        _json.Add("ResponseID", iResponseID);
                        int iRet;
                        iRet = LKPrint.PrinterSts();
                        // 0 and 2 both give "NoError"; codes not listed leave Result empty.
                        switch (iRet)
                        {                            
                            case 1: // Cover Open
                                printerStatus = "Cover Open";
                                break;
                            case 4: // Paper Empty
                                printerStatus = "Paper Empty";
                                break;
                            case 8: // Power Off
                                printerStatus = "Power Off";
                                break;
                            case 2:   // Success
                                printerStatus = "NoError";
                                break;
                            case 0: // Head Up
                                printerStatus = "NoError";
                                break;
                          }                        
                        _json.Add("Result", printerStatus);                       
                    }

                    buffer = Encoding.UTF8.GetBytes(_json.ToString());
                }
                // write response headers
                StringBuilder reqBuilder = new StringBuilder();
                if (!found)
                {
                    // Status line is 200, or 404 when no printer matched.
                    reqBuilder.Append(string.Format("{0} {1}\r\n", VERSION, "404 OK"));
                }
                else
                {
                    reqBuilder.Append(string.Format("{0} {1}\r\n", VERSION, "200 OK"));                    
                }
                
                // The "r" format writes the date in the GMT form HTTP headers use.
                reqBuilder.Append(string.Format("Date: {0:r}\r\n", DateTime.UtcNow));
                reqBuilder.Append(string.Format("Server: {0}\r\n", NAME));
                // Any origin is allowed, so browser pages served from other sites can read this
                // reply.
                reqBuilder.Append(string.Format(
                    "Access-Control-Allow-Origin: *\r\n"));
                // The length is the UTF-8 byte count of the JSON body, which follows the blank
                // line.
                reqBuilder.Append(string.Format("Content-Length: {0}\r\n", buffer.Length));
                reqBuilder.Append(string.Format("\r\n"));

                // send output
                if (globals.iDebug > 0) Console.WriteLine("Start SendResponse *****************************************");                               
                try
                {
                    if (globals.useSSL > 0)
                    {
                        sslStream.Write(Encoding.UTF8.GetBytes(reqBuilder.ToString()));
                        sslStream.Write(buffer);
                    }
                    else
                    {
                        // Without TLS the reply goes straight to the socket rather than through
                        // the BufferedStream used for reading.
                        client.Client.Send(Encoding.UTF8.GetBytes(reqBuilder.ToString()));
                        client.Client.Send(buffer);
                    }
                }
                catch (SocketException)
                {
                    // A failed plain-socket send still reports ERR_NONE.
                    return (int)ErrorCode.ERR_NONE;
                }
               
                if (globals.iDebug > 0) Console.WriteLine("End SendResponse *****************************************");

                // The port closes right after the reply; portClosed keeps the finally block from
                // closing it again.
                if (globals.useMultiPrinter > 0)
                {
                    hPort = LKPrint.ClosePort();
                    portClosed = true;
                    if (hPort != 0)
                    {
                        return (int)ErrorCode.ERR_PORT_CLOSE;
                    }
                }
            }
            else
            {
                // WebSocket path: one message of up to 524288 bytes (512 KiB) per frame is
                // collected here; larger frames are refused.
                byte[] dataBuffer = new byte[524288];
                string strMessage = string.Empty;
                try
                {
                    bool isWebSocket = false;
                    if (globals.iDebug > 0) Console.WriteLine("============================================\n");
                    // The request counts as an upgrade only if some token is exactly
                    // "Sec-WebSocket-Key:", so the header name is case-sensitive. Anything else
                    // gets no reply and still returns ERR_NONE.
                    string[] tokens = strRequest.Split(new string[] { " ", "\r\n", "\r", "\n" }, StringSplitOptions.None);
                    for (int i = 0; i < tokens.Length; i++)
                    {
                        if (tokens[i] == "Sec-WebSocket-Key:")
                        {
                            isWebSocket = true;
                            break;
                        }
                        if (globals.iDebug > 0) Console.WriteLine("WS::Token parsing : {0}={1}", i, tokens[i]);
                    }
                    if (globals.iDebug > 0) Console.WriteLine("============================================\n");

                    if (isWebSocket)
                    {
                        string crlf = "\r\n";
                        // Takes the text after the first "ey:" in the request up to the line end;
                        // the first header ending in "ey:" must therefore be the key header.
                        string strWebSocketKey = strRequest.Replace("ey:", "`")
                                   .Split('`')[1]                    // dGhlIHNhbXBsZSBub25jZQ== \r\n .... 
                                   .Replace("\r", "").Split('\n')[0] // dGhlIHNhbXBsZSBub25jZQ== 
                                   .Trim();
                        
                        // The reply ends with a blank line, after which the client sends frames on
                        // the same connection.
                        string strHandShake = AcceptKey(ref strWebSocketKey);
                        string strSwitchingProtocols =
                                      "HTTP/1.1 101 Switching Protocols" + crlf
                                    + "Upgrade: websocket" + crlf
                                    + "Connection: Upgrade" + crlf
                                    + "Sec-WebSocket-Accept: " + strHandShake + crlf + crlf;

                        //last cr+lf mean end of headers and beginning of raw data

                        // We can send as many "send" as we want. Each send represents 
                        // a websocket message in a frame. To make sure this requirement 
                        // is satisfied, .NET may connect each send with an end of 
                        // document frame(00000001). Thus we see streaming data in the 
                        // browser; not frame by frame.

                        int dataoffset = 0;

                        if (globals.useSSL > 0)
                        {
                            byte[] msg = Encoding.UTF8.GetBytes(strSwitchingProtocols);
                            sslStream.Write(msg);                            
                            if (globals.iDebug > 0)
                            {
                                bool bValid = sslStream.IsAuthenticated;
                                bool iValid = sslStream.IsServer;
                                bool jValid = sslStream.IsEncrypted;                                
                            }
                            
                            // Reads the two fixed header bytes, asks GetHeaderLength for the full
                            // size, then reads the rest into _headerBuffer after them. Example: a
                            // masked 300-byte frame has 0x81, 0xFE, 0x01, 0x2C and 4 mask bytes, 8
                            // in all.
                            int headerLength = 2;
                            int nIndex = 0;

                                int byteLen = sslStream.Read(_headerBuffer, 0, headerLength);
                                int headLength = GetHeaderLength(0);
                                int byteLen2 = sslStream.Read(_headerBuffer, headerLength, headLength - headerLength);


                            StringBuilder _builder = new StringBuilder((byteLen + byteLen2) * 2);
                            for (nIndex = 0; nIndex < byteLen + byteLen2; nIndex++)
                            {
                                _builder.Append(_headerBuffer[nIndex].ToString("x2"));
                            }

                            byte second = _headerBuffer[1];
                            // (second & 0x80) is 0 or 128, so >= 128 is true exactly when the mask
                            // bit is set.
                            bool masked = (second & 0x80) >= 128;
                            int length = masked ? second - 128 : second;
                            if (masked)
                            {
                                // The mask key is the last four header bytes; after this,
                                // headLength is the header size without the key.
                                headLength = headLength - 4;
                                for (int i = 0; i < 4; i++)
                                {
                                    _maskKey[dataoffset + i] = _headerBuffer[dataoffset + i + headLength];
                                }
                            }
                            StringBuilder _builder2 = new StringBuilder(headLength * 2);
                            for (int i = 0; i < headLength; i++)
                            {
                                _builder2.Append(_headerBuffer[i].ToString("x2"));
                            }

                            // Extended lengths are big-endian on the wire, so the bytes are
                            // reversed for BitConverter; 0x01 0x2C gives 300.
                            if (length == 126)
                            {
                                length = BitConverter.ToUInt16(new byte[] { _headerBuffer[3], _headerBuffer[2] }, 0);
                            }

                            if (length == 127)
                            {
                                length = (int)BitConverter.ToUInt64(new byte[] { _headerBuffer[9], _headerBuffer[8], _headerBuffer[7], _headerBuffer[6], _headerBuffer[5], _headerBuffer[4], _headerBuffer[3], _headerBuffer[2] }, 0);
                            }
                            // A 64-bit length cast to int can come out negative, which this check
                            // refuses along with anything too big for dataBuffer.
                            if (length < 0 || length > dataBuffer.Length)
                            {
                                throw new InvalidDataException("Frame length is out of range");
                            }
                            int readOffset = 0;
                            int read = 0;
                            byte[] data = new byte[length];

                            // Each read lands at the start of data and is copied into dataBuffer
                            // at readOffset, so partial reads build the payload in order.
                            while (readOffset < length)
                            {
                                read = 0;
                                read = sslStream.Read(data, 0, length - readOffset);
                                if (read <= 0)
                                    throw new EndOfStreamException();
                                //Append newly received data into the buffer
                                Array.Copy(data, 0, dataBuffer, readOffset, read);
                                readOffset += read;
                                _builder = new StringBuilder(readOffset * 2);
                                for (int i = 0; i < readOffset; i++)
                                {
                                    _builder.Append(dataBuffer[i].ToString("x2"));
                                }
                            }

                            _builder = new StringBuilder(readOffset * 2);
                            for (int i = 0; i < readOffset; i++)
                            {
                                _builder.Append(dataBuffer[i].ToString("x2"));
                            }

                            // Byte i is XORed with mask byte i mod 4; the index restarts at 0 for
                            // every frame.
                            int m = 0;
                            for (int i = 0; i < readOffset; i++)
                            {
                                dataBuffer[i] = (byte)(dataBuffer[i] ^ _maskKey[m++]);
                                if (m >= 4) m = 0;
                            }
 
                            _builder = new StringBuilder(readOffset * 2);
                            for (int i = 0; i < readOffset; i++)
                            {
                                _builder.Append(dataBuffer[i].ToString("x2"));
                            }
                            strMessage = Encoding.UTF8.GetString(dataBuffer, 0, readOffset);

                            // A clear FIN bit means more fragments follow; each is read, unmasked
                            // and decoded on its own, and its text appended until a frame with FIN
                            // set arrives.
                            if ((_headerBuffer[0] & 0x80) == 0)
                            {
                                do
                                {
                                    byteLen = sslStream.Read(_headerBuffer, 0, headerLength);
                                    if (byteLen <= 0)
                                        throw new EndOfStreamException();
                                    headLength = GetHeaderLength(0);
                                    byteLen2 = sslStream.Read(_headerBuffer, headerLength, headLength - headerLength);

                                    _builder = new StringBuilder((byteLen + byteLen2) * 2);
                                    for (nIndex = 0; nIndex < byteLen + byteLen2; nIndex++)
                                    {
                                        _builder.Append(_headerBuffer[nIndex].ToString("x2"));
                                    }

                                    second = _headerBuffer[1];
                                    masked = (second & 0x80) >= 128;
                                    length = masked ? second - 128 : second;
                                    if (masked)
                                    {
                                        headLength = headLength - 4;
                                        for (int i = 0; i < 4; i++)
                                        {
                                            _maskKey[dataoffset + i] = _headerBuffer[dataoffset + i + headLength];
                                        }
                                    }

                                    _builder2 = new StringBuilder(headLength * 2);
                                    for (int i = 0; i < headLength; i++)
                                    {
                                        _builder2.Append(_headerBuffer[i].ToString("x2"));
                                    }

                                    if (length == 126)
                                    {
                                        length = BitConverter.ToUInt16(new byte[] { _headerBuffer[3], _headerBuffer[2] }, 0);
                                    }

                                    if (length == 127)
                                    {
                                        length = (int)BitConverter.ToUInt64(new byte[] { _headerBuffer[9], _headerBuffer[8], _headerBuffer[7], _headerBuffer[6], _headerBuffer[5], _headerBuffer[4], _headerBuffer[3], _headerBuffer[2] }, 0);
                                    }

                                    if (length < 0 || length > dataBuffer.Length)
                                    {
                                        throw new InvalidDataException("Frame length is out of range");
                                    }
                                    readOffset = 0;
                                    read = 0;
                                    data = new byte[length];

                                    while (readOffset < length)
                                    {
                                        read = 0;                                        
                                        read = sslStream.Read(data, 0, length - readOffset);
                                        if (read <= 0)
                                            throw new EndOfStreamException();
                                        
                                        //Append newly received data into the buffer
                                        Array.Copy(data, 0, dataBuffer, readOffset, read);
                                        readOffset += read;

                                        _builder = new StringBuilder(readOffset * 2);
                                        for (int i = 0; i < readOffset; i++)
                                        {
                                            _builder.Append(dataBuffer[i].ToString("x2"));
                                        }
                                    }

                                    _builder = new StringBuilder(readOffset * 2);
                                    for (int i = 0; i < readOffset; i++)
                                    {
                                        _builder.Append(dataBuffer[i].ToString("x2"));
                                    }

                                    m = 0;
                                    for (int i = 0; i < readOffset; i++)
                                    {
                                        dataBuffer[i] = (byte)(dataBuffer[i] ^ _maskKey[m++]);
                                        if (m >= 4) m = 0;
                                    }
                                    
                                    _builder = new StringBuilder(readOffset * 2);
                                    for (int i = 0; i < readOffset; i++)
                                    {
                                        _builder.Append(dataBuffer[i].ToString("x2"));
                                    }

                                    strMessage += Encoding.UTF8.GetString(dataBuffer, 0, readOffset);
                                } while ((_headerBuffer[0] & 0x80) <= 0);
                            }
                        }
                        else
                        {
                            // The plain-socket path copies a header part into _headerBuffer only
                            // when Receive returned the full count asked for.
                            client.Client.Send(Encoding.UTF8.GetBytes(strSwitchingProtocols));

                            int headerLength = 2;
                            int nIndex = 0;                            
                            
                            byte[] btTemp1 = new byte[14];
                            // Bytes land in btTemp1 first and are copied at dataoffset, so the
                            // extended length and mask follow the first two bytes in
                            // _headerBuffer.
                            int byteLen = client.Client.Receive(btTemp1, headerLength, SocketFlags.None);
                            
                            if (byteLen == headerLength)
                            {
                                Array.Copy(btTemp1, 0, _headerBuffer, dataoffset, byteLen);
                                dataoffset += byteLen;
                            }
                            
                            int headLength = GetHeaderLength(0);
                            
                            int byteLen2 = client.Client.Receive(btTemp1, headLength - headerLength, SocketFlags.None);
                            if (byteLen2 == headLength - headerLength)
                            {
                                Array.Copy(btTemp1, 0, _headerBuffer, dataoffset, byteLen2);
                                dataoffset += byteLen2;
                            }

                            StringBuilder _builder = new StringBuilder((byteLen + byteLen2) * 2);
                            for (nIndex = 0; nIndex < byteLen + byteLen2; nIndex++)
                            {
                                _builder.Append(_headerBuffer[nIndex].ToString("x2"));
                            }

                            byte second = _headerBuffer[1];
                            bool masked = (second & 0x80) >= 128;
                            int length = masked ? second - 128 : second;
                            if (masked)
                            {
                                headLength = headLength - 4;
                                for (int i = 0; i < 4; i++)
                                {
                                    _maskKey[i] = _headerBuffer[i + headLength];
                                }
                            }

                            StringBuilder _builder2 = new StringBuilder(headLength * 2);
                            for (int i = 0; i < headLength; i++)
                            {
                                _builder2.Append(_headerBuffer[i].ToString("x2"));
                            }

                            if (length == 126)
                            {
                                length = BitConverter.ToUInt16(new byte[] { _headerBuffer[3], _headerBuffer[2] }, 0);
                            }

                            if (length == 127)
                            {
                                length = (int)BitConverter.ToUInt64(new byte[] { _headerBuffer[9], _headerBuffer[8], _headerBuffer[7], _headerBuffer[6], _headerBuffer[5], _headerBuffer[4], _headerBuffer[3], _headerBuffer[2] }, 0);
                            }
                            if (length < 0 || length > dataBuffer.Length)
                            {
                                throw new InvalidDataException("Frame length is out of range");
                            }
                            int dataRead = 0;
                            byte[] btTemp2 = new byte[length];
                            // Receive can return fewer bytes than asked, so the loop continues
                            // until length bytes arrive; a first result of 0 skips the loop and
                            // leaves the message empty.
                            int payloadLen = client.Client.Receive(btTemp2, length, SocketFlags.None);
                            while (payloadLen > 0 && payloadLen < length)
                            {
                                int more = client.Client.Receive(btTemp2, payloadLen, length - payloadLen, SocketFlags.None);
                                if (more <= 0)
                                    throw new EndOfStreamException();
                                payloadLen += more;
                            }
                            if (payloadLen > 0)
                            {
                                Array.Copy(btTemp2, 0, dataBuffer, dataRead, payloadLen);
                                dataRead += payloadLen;
                            }

                            StringBuilder _builder3 = new StringBuilder(payloadLen * 2);
                            for (int i = 0; i < payloadLen; i++)
                            {
                                _builder3.Append(dataBuffer[i].ToString("x2"));
                            }

                            int m = 0;
                            for (int i = 0; i < payloadLen; i++)
                            {
                                dataBuffer[i] = (byte)(dataBuffer[i] ^ _maskKey[m++]);
                                if (m >= 4) m = 0;
                            }
                            
                            StringBuilder _builder4 = new StringBuilder(payloadLen * 2);
                            for (int i = 0; i < payloadLen; i++)
                            {
                                _builder4.Append(dataBuffer[i].ToString("x2"));
                            }

                            strMessage = Encoding.UTF8.GetString(dataBuffer, 0, payloadLen);

                            if ((_headerBuffer[0] & 0x80) == 0)
                            {
                                do
                                {
                                    // dataoffset restarts at 0 so each continuation header
                                    // overwrites the previous one in _headerBuffer.
                                    dataoffset = 0;
                                    
                                    byteLen = client.Client.Receive(btTemp1, headerLength, SocketFlags.None);
                                    if (byteLen <= 0)
                                        throw new EndOfStreamException();
                                    if (byteLen == headerLength)
                                    {
                                        Array.Copy(btTemp1, 0, _headerBuffer, dataoffset, byteLen);
                                        dataoffset += byteLen;
                                    }

                                    headLength = GetHeaderLength(0);
                                    
                                    byteLen2 = client.Client.Receive(btTemp1, headLength - headerLength, SocketFlags.None);
                                    if (byteLen2 == headLength - headerLength)
                                    {
                                        Array.Copy(btTemp1, 0, _headerBuffer, dataoffset, byteLen2);
                                        dataoffset += byteLen2;
                                    }

                                    _builder = new StringBuilder((byteLen + byteLen2) * 2);
                                    for (nIndex = 0; nIndex < byteLen + byteLen2; nIndex++)
                                    {
                                        _builder.Append(_headerBuffer[nIndex].ToString("x2"));
                                    }

                                    second = _headerBuffer[1];
                                    masked = (second & 0x80) >= 128;
                                    length = masked ? second - 128 : second;
                                    
                                    if (masked)
                                    {
                                        headLength = headLength - 4;
                                        for (int i = 0; i < 4; i++)
                                        {
                                            _maskKey[i] = _headerBuffer[i + headLength];                                            
                                        }
                                    }
                                    
                                    _builder2 = new StringBuilder(headLength * 2);
                                    for (int i = 0; i < headLength; i++)
                                    {
                                        _builder2.Append(_headerBuffer[i].ToString("x2"));
                                    }

                                    if (length == 126)
                                    {
                                        length = BitConverter.ToUInt16(new byte[] { _headerBuffer[3], _headerBuffer[2] }, 0);
                                    }

                                    if (length == 127)
                                    {
                                        length = (int)BitConverter.ToUInt64(new byte[] { _headerBuffer[9], _headerBuffer[8], _headerBuffer[7], _headerBuffer[6], _headerBuffer[5], _headerBuffer[4], _headerBuffer[3], _headerBuffer[2] }, 0);
                                    }

                                    if (length < 0 || length > dataBuffer.Length)
                                    {
                                        throw new InvalidDataException("Frame length is out of range");
                                    }
                                    dataRead = 0;
                                    btTemp2 = new byte[length];
                                    payloadLen = client.Client.Receive(btTemp2, length, SocketFlags.None);
                                    while (payloadLen > 0 && payloadLen < length)
                                    {
                                        int more = client.Client.Receive(btTemp2, payloadLen, length - payloadLen, SocketFlags.None);
                                        if (more <= 0)
                                            throw new EndOfStreamException();
                                        payloadLen += more;
                                    }
                                    if (payloadLen > 0)
                                    {
                                        Array.Copy(btTemp2, 0, dataBuffer, dataRead, payloadLen);
                                        dataRead += payloadLen;
                                    }
                                    
                                    _builder3 = new StringBuilder(payloadLen * 2);
                                    for (int i = 0; i < payloadLen; i++)
                                    {
                                        _builder3.Append(dataBuffer[i].ToString("x2"));
                                    }

                                    m = 0;
                                    for (int i = 0; i < payloadLen; i++)
                                    {
                                        dataBuffer[i] = (byte)(dataBuffer[i] ^ _maskKey[m++]);
                                        if (m >= 4) m = 0;
                                    }
                                    
                                    _builder4 = new StringBuilder(payloadLen * 2);
                                    for (int i = 0; i < payloadLen; i++)
                                    {
                                        _builder4.Append(dataBuffer[i].ToString("x2"));
                                    }

                                    strMessage += Encoding.UTF8.GetString(dataBuffer, 0, payloadLen);
                                    if ((_headerBuffer[0] & 0x80) > 0) // last Frame
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                } while (true);
                            }

                        }

                        // Same body forms as the POST path, except that an overflow is ignored and
                        // the job continues with whatever was parsed before it.
                        if (request.URL.IndexOf("checkPrintStatus", 0, request.URL.Length) == -1)
                        {
                            try
                            {
                                iID = Int32.Parse(strMessage.Substring(0, 5));
                                receiptData = strMessage.Substring(5);
                            }
                            catch (FormatException)
                            {
                                Newtonsoft.Json.Linq.JObject data = Newtonsoft.Json.Linq.JObject.Parse(strMessage);

                                if (data["id"] != null && data["id"].ToString().Length > 0)
                                {
                                    iID = Convert.ToInt32(data["id"]);
                                }

                                if (data["dataToPrint"] != null && data["dataToPrint"].ToString().Length > 0)
                                {
                                    receiptData = Convert.ToString(data["dataToPrint"]);
                                }

                            }
                            catch (OverflowException)
                            {                               
                            }
                            // New queue and ESCPOS per message, with ESC_AT first, as on the POST
                            // path.
                            queue = new Queue<byte[]>();
                            escpos = new ESCPOS();

                            queue.Enqueue(escpos.ESC_AT());

                            string[] commands = receiptData.Split(new string[] { "\x1B|" }, StringSplitOptions.None);
                            for (int i = 0; i < commands.Length; i++)
                            {
                                if (commands[i].Length > 0)
                                    dataParsingForCmd(commands[i]);
                            }
                            
                            Newtonsoft.Json.Linq.JObject _json = new Newtonsoft.Json.Linq.JObject();
                            
                            if (!found)
                            {
                                _json.Add("RequestID", iID); ;
                                _json.Add("ResponseID", iID);
                                _json.Add("Result", "No printers");
                                queue.Clear();
                            }
                            else
                            {
                                _json.Add("RequestID", iID);
                                _json.Add("ResponseID", iID);
                                int iRet;
                                // Same status handling as the POST path, so Result carries the
                                // same texts.
                                iRet = LKPrint.PrinterSts();
                                switch (iRet)
                                {
                                    case 2:   // Success                                        
                                        printerStatus = "ready";
                                        while (queue.Count > 0)
                                        {
                                            byte[] mybytes = queue.Dequeue().ToArray();
                                            LKPrint.PrintData(mybytes, mybytes.Length);
                                        }
                                        
                                        iRet = LKPrint.OutputCompletePrinting(10000);
                                        if (iRet == 0) break;
                                        switch (LKPrint.PrinterSts())
                                        {
                                            case 1:
                                                printerStatus = "Cover Open";
                                                break;
                                            case 4:
                                                printerStatus = "Paper Empty";
                                                break;
                                            case 8:
                                                printerStatus = "Power Off";
                                                break;
                                            case 2:
                                                printerStatus = "ready";
                                                break;

                                        }
                                        queue.Clear();
                                        break;

                                    case 0:
                                        
                                        printerStatus = "ready";
                                        while (queue.Count > 0)
                                        {
                                            byte[] mybytes = queue.Dequeue().ToArray();
                                            if (globals.iDebug > 0) Console.WriteLine(mybytes.ToString());                                            
                                            LKPrint.PrintData(mybytes, mybytes.Length);
                                        }
                                        
                                        iRet = LKPrint.OutputCompletePrinting(10000);
                                        if (iRet != 0)
                                        {
                                            iRet = LKPrint.PrinterSts();
                                            switch (iRet)
                                            {
                                                case 3:
                                                    break;
                                                case 1:
                                                    printerStatus = "Cover Open";
                                                    break;
                                                case 4:
                                                    printerStatus = "Paper Empty";
                                                    break;
                                                case 8:
                                                    printerStatus = "Power Off";
                                                    break;
                                                case 2:
                                                    printerStatus = "ready";
                                                    break;
                                            }
                                        }
                                        break;

                                    case 1: // Cover Open
                                        printerStatus = "Cover Open";
                                        queue.Clear();
                                        break;
                                    case 4: // Paper Empty
                                        printerStatus = "Paper Empty";
                                        queue.Clear();
                                        break;
                                    case 8: // Power Off
                                        printerStatus = "Power Off";
                                        queue.Clear();
                                        break;
                                    default:
                                        queue.Clear();
                                        break;
                                }


                                if (parsingResult == 0)
                                {
                                    _json.Add("Result", printerStatus);
                                }
                                else
                                {
                                    _json.Add("Result", "File not exist");
                                }
                            }

                            try
                            {
                                if (globals.useSSL > 0)
                                {
                                    // The reply is a single unmasked text frame built by
                                    // GetFrameFromString.
                                    sslStream.Write(GetFrameFromString(_json.ToString(), EOpcodeType.Text));
                                }
                                else
                                {
                                    client.Client.Send(GetFrameFromString(_json.ToString(), EOpcodeType.Text));
                                }
                            }
                            catch (SocketException e)
                            {                                
                                MessageBox.Show("SocketException = " + e.ToString());
                                return (int)ErrorCode.ERR_NONE;
                            }
                        }
                    }
                    // Closes the port for multi-printer setups after a WebSocket exchange or a
                    // request that was not an upgrade.
                    if (globals.useMultiPrinter > 0)
                    {
                        hPort = LKPrint.ClosePort();
                        portClosed = true;
                        if (hPort != 0)
                        {
                            return (int)ErrorCode.ERR_PORT_CLOSE;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure on this path, including frame length and end-of-stream errors,
                    // is reported as an invalid request format.
                    PassErrorMsg = e.Message;
                    return (int)ErrorCode.ERR_REQUEST_INVALID_FORMAT;
                }
            }
            // Reached after the POST reply or after a finished WebSocket exchange.
            return (int)ErrorCode.ERR_NONE;
            }
            finally
            {
                // A port opened above is closed on every way out that did not close it.
                if (globals.useMultiPrinter > 0 && !portClosed)
                {
                    // The result is ignored because a return value has already been chosen.
                    LKPrint.ClosePort();
                }
            }
        }
    }
}
