// Stand-in for the printer maker's label-printer SDK (a native library driving a label printer).
// The port is a file (PortFile): raw bytes go into it as they are, and each setup and drawing
// call is recorded as a text line naming the call and its arguments.
namespace BrateTor
{
    public static class ZPLPRINT
    {
        private static readonly PortFile port = new PortFile();

        /// <summary>Status bits 1 to 14 that GetStatus reports.</summary>
        public enum ErrorStatus
        {
            PaperEmpty = 1,
            CoverOpen = 2,
            CutterJammed = 3,
            HeadOverheat = 4,
            GapDetectError = 5,
            RibbonEmpty = 6,
            RibbonError = 7,
            PaperJam = 8,
            Paused = 9,
            HeadUp = 10,
            BufferFull = 11,
            LabelWaiting = 12,
            MemoryError = 13,
            RfidError = 14
        }

        public static long OpenPortModel(string portName, int options, int emulation)
        {
            return port.Open(portName);
        }

        public static long ClosePort()
        {
            return port.Close();
        }

        public static int PrintData(byte[] data, int length)
        {
            return port.Write(data, length);
        }

        /// <summary>0 (no status bit set) while a port is open, -1 (no response) when none is.</summary>
        public static int GetStatus(int timeout)
        {
            return port.IsOpen ? 0 : -1;
        }

        public static int PrinterSts(int timeout)
        {
            return GetStatus(timeout);
        }

        public static int writeRfidResult(int timeout)
        {
            return GetStatus(timeout);
        }

        public static int setupPrinter(char unit, char mode, int width, int height)
        {
            return port.Call("setupPrinter", unit, mode, width, height);
        }

        public static int startPage()
        {
            return port.Call("startPage");
        }

        public static int endPage(int copy)
        {
            return port.Call("endPage", copy);
        }

        public static int printText(char orientation, char font, int height, int width, int x, int y, string data)
        {
            return port.Call("printText", orientation, font, height, width, x, y, data);
        }

        public static int printBarcode(string type, string property, int x, int y, string data)
        {
            return port.Call("printBarcode", type, property, x, y, data);
        }

        public static int printQRCode(int x, int y, int model, int magnification, char errorCorrection, string data)
        {
            return port.Call("printQRCode", x, y, model, magnification, errorCorrection, data);
        }

        public static int printDataMatrix(int x, int y, char orientation, int width, int height, int quality, string data)
        {
            return port.Call("printDataMatrix", x, y, orientation, width, height, quality, data);
        }

        public static int printPDF417(int x, int y, char orientation, int rowHeight, int columns, int rows, char truncate, string data)
        {
            return port.Call("printPDF417", x, y, orientation, rowHeight, columns, rows, truncate, data);
        }

        public static int printBitmap(string image, int x, int y, int size)
        {
            return port.Call("printBitmap", image, x, y, size);
        }

        public static int printGraphic(string image, int x, int y, int width, int height)
        {
            return port.Call("printGraphic", image, x, y, width, height);
        }

        public static int printRectangle(int x, int y, int width, int height, int border, char color, int rounding)
        {
            return port.Call("printRectangle", x, y, width, height, border, color, rounding);
        }

        public static int printCircle(int x, int y, int diameter, int border, char color)
        {
            return port.Call("printCircle", x, y, diameter, border, color);
        }

        public static int printEllipse(int x, int y, int width, int height, int border, char color)
        {
            return port.Call("printEllipse", x, y, width, height, border, color);
        }

        public static int printDiagonalLine(int x, int y, int width, int height, int border, char direction, char color)
        {
            return port.Call("printDiagonalLine", x, y, width, height, border, direction, color);
        }

        public static int printText2Image(int thin, int x, int y, string fontName, int align, int strike, string text, int rotate)
        {
            return port.Call("printText2Image", thin, x, y, fontName, align, strike, text, rotate);
        }

        public static int printText2ImageAlign(int thin, int x, int y, string fontName, int align, int strike, string text, int rotate)
        {
            return port.Call("printText2ImageAlign", thin, x, y, fontName, align, strike, text, rotate);
        }

        public static int downloadGraphic(string data, string image)
        {
            return port.Call("downloadGraphic", data, image);
        }

        public static int deleteGraphic(string image)
        {
            return port.Call("deleteGraphic", image);
        }

        public static int setDarkness(int darkness)
        {
            return port.Call("setDarkness", darkness);
        }

        public static int setSpeed(int speed)
        {
            return port.Call("setSpeed", speed);
        }

        public static int setBarcodeField(int narrow, int wide, int height)
        {
            return port.Call("setBarcodeField", narrow, wide, height);
        }

        public static int setInternationalFont(int font)
        {
            return port.Call("setInternationalFont", font);
        }

        public static int userString(string data)
        {
            return port.Call("userString", data);
        }

        public static int printFile(string data)
        {
            return port.Call("printFile", data);
        }

        public static int writeRfidData(string data, int length)
        {
            return port.Call("writeRfidData", data, length);
        }
    }
}
