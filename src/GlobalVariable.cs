/*
 * Holds the program's shared settings in one lazily created instance: a default code page, the
 * local listen address and port, the update server address and port, several int settings and the
 * product titles. It also carries string tables that name code pages, print density and cut modes,
 * and a struct of parallel string arrays for connected printers. The getter creates the instance
 * on first read without locking.
 */
namespace BrateTor
{
    public class GlobalVariable
    {
        /// <summary>
        /// Starts at 1252, the value that Program compares the ANSI code page against to pick its
        /// English texts.
        /// </summary>
        public int codepage = 1252;

        public int connectedPrintCounter;

        /// <summary>
        /// This count is separate from GlobalPrinters.MAX_PRINTERS, which starts at 1024.
        /// </summary>
        public int MAX_PRINTERS = 10;

        public int iStartup = 1;

        public int iEmulation;

        public int iPopup;

        public int iLog;

        public int iTest;

        public int useSSL;

        /// <summary>
        /// Stays null until it is assigned, whatever useSSL holds.
        /// </summary>
        public System.Security.Cryptography.X509Certificates.X509Certificate serverCertificate;

        public int useUpdate;

        public string ipAddress = "127.0.0.1";

        public int listenPort = 18081;

        public int iDebug = 1;

        public string updateServeripAddress = "203.0.113.10";

        public int updateServerlistenPort = 18082;

        public int printerCodepage;

        public int useMultiPrinter;

        public string targetKorTitle = string.Empty;

        public string targetEngTitle = string.Empty;

        public string escposKorTitle = "norvedor ESC/POS 웹SDK";

        public string escposEngTitle = "TELRADOR ESC/POS WebSDK";

        public string zplKorTitle = "norvedor ZPL 웹SDK";

        public string zplEngTitle = "TELRADOR ZPL WebSDK";

        public int iBarEncoding = 1;

        /// <summary>
        /// There are 29 names, with "Default" at index 0. The order differs from
        /// printerPosCodepageKey, so one index gives different names in the two tables: index 1 is
        /// CP_437 here but CP_KATAKANA there.
        /// </summary>
        public string[] codepageStringKey = new string[29]
        {
      "Default",
      "CP_437",
      "CP_737",
      "CP_775",
      "CP_850",
      "CP_852",
      "CP_857",
      "CP_858",
      "CP_860",
      "CP_863",
      "CP_864",
      "CP_865",
      "CP_866",
      "CP_874",
      "CP_1250",
      "CP_1251",
      "CP_1252",
      "CP_1253",
      "CP_1254",
      "CP_1256",
      "CP_1257",
      "CP_1258",
      "ISO_8859_1",
      "ISO_8859_2",
      "ISO_8859_7",
      "ISO_8859_9",
      "VISCII",
      "MAZOVIA",
      "CP_1133"
        };

        /// <summary>
        /// There are 37 names, from CP_437 at index 0 to CP_874 at index 36, and CP_1252 sits at
        /// index 8.
        /// </summary>
        public string[] printerPosCodepageKey = new string[37]
        {
      "CP_437",
      "CP_KATAKANA",
      "CP_850",
      "CP_860",
      "CP_863",
      "CP_865",
      "CP_SPACE",
      "CP_BAR",
      "CP_1252",
      "CP_866",
      "CP_852",
      "CP_858",
      "CP_1253",
      "CP_737",
      "CP_857",
      "ISO_8859_9",
      "CP_864",
      "CP_862MD",
      "ISO_8859_2",
      "MAZOVIA",
      "CP_1250",
      "CP_1254",
      "CP_1251",
      "CP_1257",
      "CP_1258",
      "ISO_8859_7",
      "CP_1256",
      "ISO_8859_1",
      "TIS42",
      "TIS11",
      "TIS13",
      "TIS14",
      "TIS16",
      "TIS17",
      "TIS18",
      "CP_775",
      "CP_874"
        };

        /// <summary>
        /// Index 0 is Low, 1 is Normal and 2 is Dark.
        /// </summary>
        public string[] printerPosDensityKey = new string[3]
        {
      "Low",
      "Normal",
      "Dark"
        };

        /// <summary>
        /// Index 0 is a partial cut and index 1 a full cut.
        /// </summary>
        public string[] printerPosCuttingKey = new string[2]
        {
      "Partial Cut",
      "Full Cut"
        };

        private static GlobalVariable instance;

        public ConnectedPrinterInfo printers;

        private GlobalVariable()
        {
        }

        public static GlobalVariable getInstance
        {
            get
            {
                if (instance == null)
                {
                    instance = new GlobalVariable();
                }
                return instance;
            }
        }

        /// <summary>
        /// The count n is not tied to the lengths of the arrays, and every array starts null.
        /// </summary>
        public struct Cars
        {
            public int n;

            public string[] model;

            public int[] year;

            public float[] engine;

            public string[] country;

            public bool[] on_the_run;
        }

        /// <summary>
        /// Each array starts null, and nothing in the struct keeps the five arrays the same length.
        /// </summary>
        public struct ConnectedPrinterInfo
        {
            public string[] strInterface;

            public string[] strModel;

            public string[] strLDN;

            public string[] strPort;

            public string[] strOptions;
        }
    }
}
