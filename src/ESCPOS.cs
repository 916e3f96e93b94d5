using System;
using System.Text;

namespace BrateTor
{
    /// <summary>
    /// 이 소스는 SDK 제작시 참고용 소스 입니다.
    /// 제작사의 개발 환경에 따라 필요한 멤버함수를 추가 또는 수정하여 사용하시면 됩니다.
    /// 
    /// This source is made as a reference when the SDK is produced.
    /// It is possible to add or modify additional member functions according to the development environment of the manufacturer.
    /// </summary>
    public class ESCPOS
    {
        /// <summary>
        /// One shared array is returned by msrdataRequest on every call. Anything a caller writes
        /// into it changes later requests from the same instance.
        /// </summary>
        private byte[] dataRequest = new byte[] { GS, (byte)'S', (byte)'M', 0x01, 0x31 };

        /* [Command Group] ESC Group */
        public static byte ESC = 0x1b;//27

        /* [Command Group] FS Group */
        public static byte FS = 0x1c;//28

        /* [Command Group] GS Group */
        public static byte GS = 0x1d; //29

        /* [Command Group] DLE Group */
        public static byte DLE = 0x10;//16

        /* [Command Group] DLE Group */
        public static byte EOT = 0x04;//4

        /* [Command Group] DLE Group */
        public static byte ENQ = 0x05;//5

        /* [Command Group] DLE Group */
        public static byte SP = 0x20;//32

        /* [Command Group] Separator Group */
        public static byte HT = 0x09;//9

        /* [Command Group] Separator Group */
        public static byte LF = 0x0a;//10

        /* [Command Group] Separator Group */
        public static byte CR = 0x0d;//13

        /* [Command Group] Separator Group */
        public static byte FF = 0x0c;//12

        /* [Command Group] Separator Group */
        public static byte CAN = 0x18;//24

        /// <summary>
        /// item 4 정보 해당 비트가 1이면 PrinterOff, 0이면 PrinterOn 상태입니다.
        /// </summary>
        public static int LK_STS_PRINTEROFF = 0x80;

        /// <summary>
        /// item 3 정보 해당 비트가 1이면 MSR Read, 0이면 Not Read 상태입니다.
        /// </summary>
        public static int LK_STS_MSR_READ = 0x40;

        /// <summary>
        /// item 3 정보 해당 비트가 1이면 Paper Empty, 0이면 Paper not Empty 상태입니다.
        /// </summary>
        public static int LK_STS_PAPER_EMPTY = 0x20;

        /// <summary>
        /// item 3 정보 해당 비트가 1이면 Cover Open, 0이면 Cover not Open 상태입니다.
        /// </summary>
        public static int LK_STS_COVER_OPEN = 0x10;

        /// <summary>
        /// item 3 정보 해당 비트가 1이면 Low, 0이면 Normal 상태입니다.
        /// </summary>
        public static int LK_STS_BATTERY_LOW = 0x8;

        /// <summary>
        /// Zero means none of the status bits above is set. Compare the masked status with this
        /// value, not individual bits.
        /// </summary>
        public static int LK_STS_NORMAL = 0x0;


        /* 
         * 메시지 검색 G1 GS 0x53 0x57 p1 p2
         */
        public static int TRACK_1 = 0x31;
        /* 
         * 메시지 검색 G2 GS 0x53 0x57 p1 p2
         */
        public static int TRACK_2 = 0x32;
        /* 
         * 메시지 검색 G3 GS 0x53 0x57 p1 p2
         */
        public static int TRACK_1_2 = 0x33;
        /* 
         * 메시지 검색 G4 GS 0x53 0x57 p1 p2
         */
        public static int TRACK_3 = 0x34;
        /* 
         * 메시지 검색 G5 GS 0x53 0x57 p1 p2
         */
        public static int TRACK_2_3 = 0x36;


        /* ESC Group */
        /// <summary>
        /// DLE EOT
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] DLE_EOT(int n)
        {
            return EPCommand(DLE, (char)EOT, n);
        }

        /// <summary>
        /// DLE ENQ n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] DLE_ENQ(int n)
        {
            return EPCommand(DLE, (char)ENQ, n);
        }

        /// <summary>
        /// ESC FF 
        /// </summary>
        /// <returns></returns>
        public byte[] ESC_FF()
        {
            return EPCommand(ESC, (char)FF);
        }

        /// <summary>
        /// ESC SP n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_SP(int n)
        {
            return EPCommand(ESC, (char)SP, n);
        }

        /// <summary>
        /// ESC ! n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_EXCLAMATION(int n)
        {
            return EPCommand(ESC, '!', n);
        }

        /// <summary>
        /// ESC $ nL nH
        /// </summary>
        /// <param name="nL"></param>
        /// <param name="nH"></param>
        /// <returns></returns>
        public byte[] ESC_DOLLAR(int nL, int nH)
        {
            return EPCommand(ESC, '$', nL, nH);
        }

        /// <summary>
        /// ESC m n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_m(int n)
        {
            // ESC m is preceded by n line feeds, so the text already printed moves past the cutter
            // before the cut. ESC_m(3) gives LF LF LF ESC 'm', five bytes.
            return CutCommand(ESC, 'm', n);
        }

        /// <summary>
        /// ESC % n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_PERCENT(int n)
        {
            return EPCommand(ESC, '%', n);
        }

        /// <summary>
        /// ESC * m nL nH
        /// </summary>
        /// <param name="m"></param>
        /// <param name="nL"></param>
        /// <param name="nH"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        public byte[] ESC_ASTERISK(int m, int nL, int nH, byte[] buf)
        {
            int len = buf.Length;
            // Header ESC '*' m nL nH is followed by buf unchanged. The column count in nL/nH is
            // not checked against buf.Length.
            byte[] tmp = new byte[len + 5];

            tmp[0] = ESC;
            tmp[1] = (byte)'*';
            tmp[2] = (byte)m;
            tmp[3] = (byte)nL;
            tmp[4] = (byte)nH;

            Array.Copy(buf, 0, tmp, 5, len);

            return tmp;
        }

        /// <summary>
        /// ESC - n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_HYPHEN(int n)
        {
            return EPCommand(ESC, '-', n);
        }

        /// <summary>
        /// ESC 2 
        /// </summary>
        /// <returns></returns>
        public byte[] ESC_2()
        {
            return EPCommand(ESC, '2');
        }

        /// <summary>
        /// ESC 3 n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_3(int n)
        {
            return EPCommand(ESC, '3', n);
        }

        /// <summary>
        /// ESC ? n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_QUESTION(int n)
        {
            return EPCommand(ESC, '?', n);
        }

        /// <summary>
        /// ESC @ 
        /// </summary>
        /// <returns></returns>
        public byte[] ESC_AT()
        {
            return EPCommand(ESC, '@');
        }

        /// <summary>
        /// ESC D buf 0x00
        /// </summary>
        /// <param name="buf"></param>
        /// <returns></returns>
        public byte[] ESC_D(byte[] buf)
        {
            // buf is copied between the ESC 'D' prefix and a closing 0x00, so buf must not contain
            // a 0x00 of its own, because that would end the list early. An empty buf gives ESC 'D'
            // 0.
            int len = buf.Length;
            byte[] tmp = new byte[len + 3];

            tmp[0] = ESC;
            tmp[1] = (byte)'D';

            Array.Copy(buf, 0, tmp, 2, len);

            tmp[len + 2] = 0x00;

            return tmp;
        }

        /// <summary>
        /// ESC E n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_E(int n)
        {
            return EPCommand(ESC, 'E', n);
        }

        /// <summary>
        /// ESC G n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_G(int n)
        {
            return EPCommand(ESC, 'G', n);
        }

        /// <summary>
        /// ESC J n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_J(int n)
        {
            return EPCommand(ESC, 'J', n);
        }


        /// <summary>
        /// ESC L 
        /// </summary>
        /// <returns></returns>
        public byte[] ESC_L()
        {
            return EPCommand(ESC, 'L');
        }

        /// <summary>
        /// ESC M n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_M(int n)
        {
            return EPCommand(ESC, 'M', n);
        }

        /// <summary>
        /// ESC R n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_R(int n)
        {
            return EPCommand(ESC, 'R', n);
        }

        /// <summary>
        /// ESC S 
        /// </summary>
        /// <returns></returns>
        public byte[] ESC_S()
        {
            return EPCommand(ESC, 'S');
        }


        /// <summary>
        /// ESC T n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_T(int n)
        {
            return EPCommand(ESC, 'T', n);
        }

        /// <summary>
        /// ESC V n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_V(int n)
        {
            return EPCommand(ESC, 'V', n);
        }

        /// <summary>
        /// ESC W xL xH yL yH dxL dxH dyL dyH
        /// </summary>
        /// <param name="xL"></param>
        /// <param name="xH"></param>
        /// <param name="yL"></param>
        /// <param name="yH"></param>
        /// <param name="dxL"></param>
        /// <param name="dxH"></param>
        /// <param name="dyL"></param>
        /// <param name="dyH"></param>
        /// <returns></returns>
        public byte[] ESC_W(int xL, int xH, int yL, int yH, int dxL, int dxH, int dyL, int dyH)
        {
            // Each pair is a low byte and a high byte that the caller splits. Every value is
            // truncated to 8 bits with no check.
            return new byte[] { ESC, (byte)'W', (byte)xL, (byte)xH, (byte)yL, (byte)yH, (byte)dxL, (byte)dxH, (byte)dyL, (byte)dyH };
        }

        /// <summary>
        /// ESC \ nL nH
        /// </summary>
        /// <param name="nL"></param>
        /// <param name="nH"></param>
        /// <returns></returns>
        public byte[] ESC_BACKSLASH(int nL, int nH)
        {
            return EPCommand(ESC, '\\', nL, nH);
        }

        /// <summary>
        /// ESC a n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_a(int n)
        {
            return EPCommand(ESC, 'a', n);
        }

        /// <summary>
        /// ESC d n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_d(int n)
        {
            return EPCommand(ESC, 'd', n);
        }

        /// <summary>
        /// ESC p m t1 t2
        /// </summary>
        /// <param name="m"></param>
        /// <param name="t1"></param>
        /// <param name="t2"></param>
        /// <returns></returns>
        public byte[] ESC_p(int m, int t1, int t2)
        {
            return new byte[] { ESC, (byte)'p', (byte)m, (byte)t1, (byte)t2 };
        }

        /// <summary>
        /// ESC t n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_t(int n)
        {
            return EPCommand(ESC, 't', n);
        }

        /// <summary>
        /// ESC { n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] ESC_LEFTBRACE(int n)
        {
            return EPCommand(ESC, '{', n);
        }

        /* FS Group */
        /// <summary>
        /// FS ! n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] FS_EXCLAMATION(int n)
        {
            return EPCommand(FS, '!', n);
        }

        /// <summary>
        /// FS p n m
        /// </summary>
        /// <param name="n"></param>
        /// <param name="m"></param>
        /// <returns></returns>
        public byte[] FS_p(int n, int m)
        {
            return EPCommand(FS, 'p', n, m);
        }

        /* GS Group */

        /// <summary>
        /// GS ! n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_EXCLAMATION(int n)
        {
            return EPCommand(GS, '!', n);
        }

        /// <summary>
        /// GS $ nL nH
        /// </summary>
        /// <param name="nL"></param>
        /// <param name="nH"></param>
        /// <returns></returns>
        public byte[] GS_DOLLAR(int nL, int nH)
        {
            return EPCommand(GS, '$', nL, nH);
        }

        /// <summary>
        /// GS * x y d1...d(x*y*8)
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        public byte[] GS_ASTERISK(int x, int y, byte[] buf)
        {
            int len = buf.Length;
            // Only x and y go in the header. buf should hold x*y*8 bytes as the summary shows, but
            // its real length is copied without a check.
            byte[] tmp = new byte[len + 4];

            tmp[0] = GS;
            tmp[1] = (byte)'*';
            tmp[2] = (byte)x;
            tmp[3] = (byte)y;

            Array.Copy(buf, 0, tmp, 4, len);

            return tmp;
        }

        /// <summary>
        /// GS / m
        /// </summary>
        /// <param name="m"></param>
        /// <returns></returns>
        public byte[] GS_SLASH(int m)
        {
            return EPCommand(GS, '/', m);
        }

        /* PDF417 GROUP */
        public byte[] GS_PDF_CellSize(int cellSize)
        {
            return new byte[] { GS, 40, 107, 3, 0, 48, 67, (byte)cellSize };
        }

        public byte[] GS_PDF_Columns(int iColumn)
        {
            return new byte[] { GS, 40, 107, 3, 0, 48, 65, (byte)iColumn };
        }

        public byte[] GS_PDF_Save(int iDataLen)
        {
            // The two length bytes count the data plus the three bytes 48 80 48 that follow them,
            // low byte first. For 300 data bytes, 303 gives 47 and 1. The data itself is not
            // included and must be sent right after this header.
            return new byte[] { GS, 40, 107, (byte)((iDataLen + 3) % 256), (byte)((iDataLen + 3) / 256), 48, 80, 48 };
        }

        public byte[] GS_PDF_Print()
        {
            return new byte[] { GS, 40, 107, 3, 0, 48, 81, 48 };
        }

        /* Qr Code Group */
        public byte[] GS_QR_CellSize(int cellSize)
        {
            return new byte[] { GS, 40, 107, 3, 0, 49, 67, (byte)cellSize };
        }

        public byte[] GS_QR_ECC(int iEcc)
        {
            // The level is passed as 0-based and shifted by 48, so 0 becomes the character '0' and
            // 3 becomes '3'. Passing a value that is already a digit character would add 48 a
            // second time.
            return new byte[] { GS, 40, 107, 3, 0, 49, 69, (byte)(iEcc + 48) };
        }

        public byte[] GS_QR_Save(int iDataLen)
        {
            // Same length rule as the PDF417 store: pL = (len + 3) % 256 and pH = (len + 3) / 256.
            // For 20 bytes that is 23, 0. The QR data is written after this header by the caller.
            return new byte[] { GS, 40, 107, (byte)((iDataLen + 3) % 256), (byte)((iDataLen + 3) / 256), 49, 80, 48 };
        }

        public byte[] GS_QR_Print()
        {
            return new byte[] { GS, 40, 107, 3, 0, 49, 81, 48 };
        }

        /* DataMatrix Code Group */
        /// <summary>
        /// 지정 행 수 선택
        /// </summary>
        /// <param name="_row"></param>
        /// <returns></returns>
        public byte[] GS_DataMatrix_Row(int _row)
        {
            return new byte[] { GS, 40, 107, 3, 0, 53, 66, (byte)_row };
        }

        /// <summary>
        /// 지정 열 수 선택
        /// </summary>
        /// <param name="_column"></param>
        /// <returns></returns>
        public byte[] GS_DataMatrix_Column(int _column)
        {
            return new byte[] { GS, 40, 107, 3, 0, 53, 65, (byte)_column };
        }

        /// <summary>
        /// 셀 폭 규격 선택
        /// </summary>
        /// <param name="_cellwidth"></param>
        /// <returns></returns>
        public byte[] GS_DataMatrix_CellWidth(int _cellwidth)
        {
            return new byte[] { GS, 40, 107, 3, 0, 53, 67, (byte)_cellwidth };
        }

        /// <summary>
        /// 셀 높이 규격 선택
        /// </summary>
        /// <param name="_cellheight"></param>
        /// <returns></returns>
        public byte[] GS_DataMatrix_CellHeight(int _cellheight)
        {
            return new byte[] { GS, 40, 107, 3, 0, 53, 68, (byte)_cellheight };
        }

        public byte[] GS_DataMatrix_Save(int iDataLen)
        {
            // Length bytes and the last header byte (48) as in the PDF417 and QR stores.
            return new byte[] { GS, 40, 107, (byte)((iDataLen + 3) % 256), (byte)((iDataLen + 3) / 256), 53, 80, 48 };
        }

        public byte[] GS_DataMatrix_Print()
        {
            return new byte[] { GS, 40, 107, 3, 0, 53, 81, 48 };
        }

        /// <summary>
        /// GS B n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_B(int n)
        {
            return EPCommand(GS, 'B', n);
        }

        /// <summary>
        /// GS H n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_H(int n)
        {
            return EPCommand(GS, 'H', n);
        }

        /// <summary>
        /// GS I n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_I(int n)
        {
            return EPCommand(GS, 'I', n);
        }

        /// <summary>
        /// GS L nL nH
        /// </summary>
        /// <param name="nL"></param>
        /// <param name="nH"></param>
        /// <returns></returns>
        public byte[] GS_L(int nL, int nH)
        {
            return EPCommand(GS, 'L', nL, nH);
        }

        /// <summary>
        /// GS P x y
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <returns></returns>
        public byte[] GS_P(int x, int y)
        {
            return EPCommand(GS, 'P', x, y);
        }

        /// <summary>
        /// GS V m n
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="feed"></param>
        /// <returns></returns>
        public byte[] GS_V(int mode, int feed)
        {
            return EPCommand(GS, 'V', mode, feed);
        }

        /// <summary>
        /// GS W nL nH
        /// </summary>
        /// <param name="nL"></param>
        /// <param name="nH"></param>
        /// <returns></returns>
        public byte[] GS_W(int nL, int nH)
        {
            return EPCommand(GS, 'W', nL, nH);
        }

        /// <summary>
        /// GS \ nL nH
        /// </summary>
        /// <param name="nL"></param>
        /// <param name="nH"></param>
        /// <returns></returns>
        public byte[] GS_BACKSLASH(int nL, int nH)
        {
            return EPCommand(GS, '\\', nL, nH);
        }

        /// <summary>
        /// GS a n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_a(int n)
        {
            return EPCommand(GS, 'a', n);
        }

        /// <summary>
        /// GS f n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_f(int n)
        {
            return EPCommand(GS, 'f', n);
        }

        /// <summary>
        /// GS h n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_h(int n)
        {
            return EPCommand(GS, 'h', n);
        }

        /// <summary>
        /// GS k m n d1...dn
        /// </summary>
        /// <param name="m"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_k(int m, int n)
        {
            // Header only, with no data bytes. The caller must send exactly n data bytes after it
            // so the length byte stays correct.
            return new byte[] { GS, (byte)'k', (byte)m, (byte)n };
        }

        /// <summary>
        /// GS k m n d1...dn
        /// </summary>
        /// <param name="m"></param>
        /// <param name="n"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] GS_k(int m, int n, byte[] data)
        {
            // The array size and the copy use n and not data.Length. Data longer than n is cut
            // off, and data shorter than n throws in Array.Copy. The length byte always equals the
            // count of data bytes actually copied.
            byte[] tmp = new byte[4 + n];

            tmp[0] = GS;
            tmp[1] = (byte)'k';
            tmp[2] = (byte)m;
            tmp[3] = (byte)n;

            Array.Copy(data, 0, tmp, 4, n);

            return tmp;
        }

        /// <summary>
        /// GS k m n d1...dn
        /// </summary>
        /// <param name="m"></param>
        /// <param name="n"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public byte[] GS_k(int m, int n, String data)
        {
            // Encoding.Default is the machine's ANSI code page, so the bytes depend on the system
            // locale. n must match the encoded byte count, not the string length, or the overload
            // below truncates or throws.
            return GS_k(m, n, Encoding.Default.GetBytes(data));
        }

        /// <summary>
        /// GS r n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_r(int n)
        {
            return EPCommand(GS, 'r', n);
        }

        /// <summary>
        /// GS v 0 m xL xH yL yH
        /// </summary>
        /// <param name="m"></param>
        /// <param name="xL"></param>
        /// <param name="xH"></param>
        /// <param name="yL"></param>
        /// <param name="yH"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        public byte[] GS_v(int m, int xL, int xH, int yL, int yH, byte[] buf)
        {
            int len = buf.Length;
            // Eight header bytes come before the raster data. The byte at index 2 is the character
            // '0' (0x30), not the value 0. buf is copied as given, so its length must match the
            // xL/xH and yL/yH dimensions.
            byte[] tmp = new byte[8 + len];

            tmp[0] = GS;
            tmp[1] = (byte)'v';
            tmp[2] = (byte)'0';
            tmp[3] = (byte)m;
            tmp[4] = (byte)xL;
            tmp[5] = (byte)xH;
            tmp[6] = (byte)yL;
            tmp[7] = (byte)yH;

            Array.Copy(buf, 0, tmp, 8, len);

            return tmp;
        }

        /// <summary>
        /// 압축 된 비트맵 출력
        /// GS v ‘=’ m xL xH yL yH [dstSize%256] [dstSize/256] d1...dk
        /// </summary>
        /// <param name="m"></param>
        /// <param name="xL"></param>
        /// <param name="xH"></param>
        /// <param name="yL"></param>
        /// <param name="yH"></param>
        /// <param name="buf"></param>
        /// <param name="dstSize"></param>
        /// <returns></returns>
        public byte[] GS_v(int m, int xL, int xH, int yL, int yH, byte[] buf, int dstSize)
        {
            int len = buf.Length;
            byte[] tmp = new byte[10 + len];

            tmp[0] = GS;
            tmp[1] = (byte)'v';
            tmp[2] = (byte)'=';
            tmp[3] = (byte)m;
            tmp[4] = (byte)xL;
            tmp[5] = (byte)xH;
            tmp[6] = (byte)yL;
            tmp[7] = (byte)yH;

            // dstSize is split low byte first. Values of 65536 or more lose their upper bits
            // through the & 0xFF masks, for example 70000 gives 112, 17. The array holds 10 header
            // bytes plus buf, but dstSize is written only as a field and never used for sizing.
            int a = dstSize % 256;
            int b = dstSize / 256;

            tmp[8] = (byte)(a & 0xFF);
            tmp[9] = (byte)(b & 0xFF);

            Array.Copy(buf, 0, tmp, 10, len);

            return tmp;
        }

        /// <summary>
        /// NV 로고 다운로드
        /// x * y ≤ 6,000
        /// </summary>
        /// <param name="xL"></param>
        /// <param name="xH"></param>
        /// <param name="yL"></param>
        /// <param name="yH"></param>
        /// <param name="buf"></param>
        /// <returns></returns>
        public byte[] NVLogoDown(int xL, int xH, int yL, int yH, byte[] buf)
        {
            int nLen = buf.Length;
            // Only the four dimension bytes are prepended, with no command bytes in front. The
            // caller must add whatever download command precedes them. The summary limits x * y to
            // 6,000, and that limit is not checked here.
            byte[] temp = new byte[nLen + 4];

            temp[0] = (byte)xL;
            temp[1] = (byte)xH;
            temp[2] = (byte)yL;
            temp[3] = (byte)yH;
            Array.Copy(buf, 0, temp, 4, nLen);

            return temp;
        }

        /// <summary>
        /// GS w n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_w(int n)
        {
            return EPCommand(GS, 'w', n);
        }

        /// <summary>
        /// GS S C n ( NETPlus K Print Number )
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] GS_S_C(int n)
        {
            // A fixed byte sequence in which only n varies. The other bytes are sent as given.
            return new byte[] { GS, 0x53, 0x43, 0x01, (byte)n, 0x01, 0x21, 0x08, 0x01 };
        }


        /* FS Group */
        /// <summary>
        /// Data Msr Request
        /// </summary>
        /// <returns></returns>
        public byte[] msrdataRequest()
        {
            // This returns the field itself, not a copy, so callers should treat the array as
            // read-only.
            return dataRequest;
        }

        /// <summary>
        /// FS M n
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public byte[] FS_M(int n)
        {
            return EPCommand(FS, 'M', n);
        }

        /// <summary>
        /// These helpers cast every argument to byte, which keeps only the low 8 bits. 256 becomes
        /// 0 and -1 becomes 255, and no exception is raised.
        /// </summary>
        private byte[] EPCommand(byte group, char select)
        {
            return new byte[] { group, (byte)select };
        }

        private byte[] EPCommand(byte group, char select, int n)
        {
            return new byte[] { group, (byte)select, (byte)n };
        }

        /// <summary>
        /// Values above 255 have to be split into nL/nH by the caller, because each argument here
        /// becomes a single byte. For example, 600 dots is nL = 88, nH = 2.
        /// </summary>
        private byte[] EPCommand(byte group, char select, int n, int m)
        {
            return new byte[] { group, (byte)select, (byte)n, (byte)m };
        }

        /// <summary>
        /// Builds n line feeds followed by the two-byte command, so the paper advances n lines
        /// before the command runs. The result is n + 2 bytes. n = 0 gives the bare command, and a
        /// negative n throws when the array is allocated.
        /// </summary>
        private byte[] CutCommand(byte group, char select, int n)
        {
            byte[] result = new byte[n + 2];

            for (int i = 0; i < n; i++)
            {
                result[i] = LF;
            }

            result[n] = group;
            result[n + 1] = (byte)select;

            return result;
        }
    }
}
