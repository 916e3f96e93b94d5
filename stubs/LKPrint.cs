// Stand-in for the printer maker's ESC/POS SDK (a native library driving a receipt printer).
// The port is a file (PortFile): bytes go into it as they are, and the calls the printer would
// render are recorded as text lines.
namespace BrateTor
{
    public static class LKPrint
    {
        private static readonly PortFile port = new PortFile();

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

        /// <summary>2 (ready) while a port is open, 8 (power off) when none is.</summary>
        public static int PrinterSts()
        {
            return port.IsOpen ? 2 : 8;
        }

        public static int OutputCompletePrinting(int timeout)
        {
            port.Flush();
            return 0;
        }

        public static int PrintText2Image(string fontName, int magnify, int fontSize, string text, int reverse)
        {
            return port.Call("PrintText2Image", fontName, magnify, fontSize, text, reverse);
        }

        public static int PrintTTFXY(int x, int y, string fontName, int magnify, int fontSize, string text, int reverse)
        {
            return port.Call("PrintTTFXY", x, y, fontName, magnify, fontSize, text, reverse);
        }

        public static int PrintQRCodeXY(int x, int y, string data, int length, int moduleSize, int ecLevel, int version, int maskPattern)
        {
            return port.Call("PrintQRCodeXY", x, y, data, length, moduleSize, ecLevel, version, maskPattern);
        }

        public static int SaveNVBitmap(string imageList, int brightness, int dither)
        {
            return port.Call("SaveNVBitmap", imageList, brightness, dither);
        }

        public static int DeleteNVBitmap()
        {
            return port.Call("DeleteNVBitmap");
        }

        public static int SetLabelSize(int width, int height)
        {
            return port.Call("SetLabelSize", width, height);
        }

        public static int PrintLabel()
        {
            return port.Call("PrintLabel");
        }
    }
}
