/*
 * Holds one process-wide, lazily created record of printers found by a search: a count plus a
 * struct of parallel string arrays, one per network setting. Every array starts null and is not
 * sized here, so it must be assigned before it is indexed.
 */
namespace BrateTor
{
    public class GlobalPrinters
    {
        public int MAX_PRINTERS = 1024;

        public int searchedPrintCounter;

        private static GlobalPrinters instance;

        public searchedPrinterInfo printers;

        private GlobalPrinters()
        {
        }

        public static GlobalPrinters getInstance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GlobalPrinters();
                }
                return instance;
            }
        }

        public struct searchedPrinterInfo
        {
            public string[] strMAC;

            public string[] strIP;

            public string[] strSUBNET;

            public string[] strGATEWAY;

            public string[] strTCPPORT;

            public string[] strDHCP;

            public string[] strMAJOR;

            public string[] strMINOR;
        }
    }
}
