/*
 * Checks that constructing FrmMain, without showing it, reads SwInform.ini into GlobalVariable's
 * server and per-printer settings and sets the window title.
 */
using Xunit;

namespace BrateTor.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void FrmMainLoadsSwInformIntoGlobalVariable()
        {
            // The ini has a ';' comment line, spaces around '=' in SSL, and a lowercase [printer2]
            // section with lowercase keys, so printer 2's values show that sections and keys match
            // regardless of case.
            ProgramHost.WriteIni(
                "[aServerInfo]\n; comment line\nSSL = 0\nEmulation=1\nIP=127.0.0.2\nPort=19000\nCodepage=949\nPrinterCodepage=VISCII\n" +
                "MultiPrinter=1\nUpdate=0\nUpdateIP=127.0.0.3\nUpdatePort=19100\nPrinters=2\n" +
                "[Printer1]\nInterface=1\nLDN=Kitchen\nPort=k.out\nOptions=9600\n" +
                "[printer2]\ninterface=0\nldn=Bar\nport=b.out\noptions=0\n");
            try
            {
                using (FrmMain main = new FrmMain())
                {
                    GlobalVariable globals = GlobalVariable.getInstance;
                    Assert.Equal(1, globals.iEmulation);
                    Assert.Equal("127.0.0.2", globals.ipAddress);
                    Assert.Equal(19000, globals.listenPort);
                    Assert.Equal(949, globals.codepage);
                    // PrinterCodepage=VISCII is stored as the number 26, not as the name.
                    Assert.Equal(26, globals.printerCodepage);
                    Assert.Equal(1, globals.useMultiPrinter);
                    Assert.Equal("127.0.0.3", globals.updateServeripAddress);
                    Assert.Equal(19100, globals.updateServerlistenPort);
                    Assert.Equal(2, globals.connectedPrintCounter);
                    // The printer arrays are zero-based, so [Printer1] fills index 0; Interface
                    // and Options stay strings.
                    Assert.Equal(new[] { "1", "0" }, new[] { globals.printers.strInterface[0], globals.printers.strInterface[1] });
                    Assert.Equal(new[] { "Kitchen", "Bar" }, new[] { globals.printers.strLDN[0], globals.printers.strLDN[1] });
                    Assert.Equal(new[] { "k.out", "b.out" }, new[] { globals.printers.strPort[0], globals.printers.strPort[1] });
                    Assert.Equal(new[] { "9600", "0" }, new[] { globals.printers.strOptions[0], globals.printers.strOptions[1] });
                    Assert.Equal("norvedor ZPL 웹SDK", main.Text);
                }
            }
            finally
            {
                // Deleted even on failure, so no later FrmMain loads these settings.
                System.IO.File.Delete(ProgramHost.IniPath);
            }
        }
    }
}
