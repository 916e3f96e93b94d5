using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BrateTor
{
    /// <summary>
    /// Main window: reads SwInform.ini into GlobalVariable, opens the printer's port when one
    /// printer serves, starts TcpServer and, with Update=1, checks for updates.
    /// </summary>
    public class FrmMain : Form
    {
        private GlobalVariable globals;
        private iniControl iniCtl;
        private TcpServer tcpServer;
        private String strIniFileFolder;
        private bool portOpened;

        private Label lblInfo;
        private Button btnUpdate;

        public FrmMain()
        {
            globals = GlobalVariable.getInstance;
            iniCtl = new iniControl();
            strIniFileFolder = Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf(Path.DirectorySeparatorChar)) + "\\SwInform.ini";

            lblInfo = new Label();
            lblInfo.Location = new Point(20, 20);
            lblInfo.Size = new Size(380, 90);
            btnUpdate = new Button();
            btnUpdate.Text = "Check for updates";
            btnUpdate.Location = new Point(20, 120);
            btnUpdate.Size = new Size(160, 30);
            btnUpdate.Click += btnUpdate_Click;
            ClientSize = new Size(420, 170);
            Controls.Add(lblInfo);
            Controls.Add(btnUpdate);
            Load += FrmMain_Load;
            FormClosed += FrmMain_FormClosed;

            loadSettings();

            switch (globals.iEmulation)
            {
                case 1:
                case 3:
                    globals.targetKorTitle = globals.zplKorTitle;
                    globals.targetEngTitle = globals.zplEngTitle;
                    break;
                default:
                    globals.targetKorTitle = globals.escposKorTitle;
                    globals.targetEngTitle = globals.escposEngTitle;
                    break;
            }
            Text = globals.codepage == eCodePage.CodePageKorea ? globals.targetKorTitle : globals.targetEngTitle;
        }

        private void loadSettings()
        {
            globals.useSSL = getIniInt("aServerInfo", "SSL", globals.useSSL);
            globals.iEmulation = getIniInt("aServerInfo", "Emulation", globals.iEmulation);
            globals.ipAddress = iniCtl.getIni("aServerInfo", "IP", globals.ipAddress, strIniFileFolder);
            globals.listenPort = getIniInt("aServerInfo", "Port", globals.listenPort);
            globals.codepage = getIniInt("aServerInfo", "Codepage", globals.codepage);
            string printerCodepage = iniCtl.getIni("aServerInfo", "PrinterCodepage", globals.codepageStringKey[globals.printerCodepage], strIniFileFolder);
            globals.printerCodepage = Math.Max(0, Array.IndexOf(globals.codepageStringKey, printerCodepage));
            globals.useMultiPrinter = getIniInt("aServerInfo", "MultiPrinter", globals.useMultiPrinter);
            globals.useUpdate = getIniInt("aServerInfo", "Update", globals.useUpdate);
            globals.updateServeripAddress = iniCtl.getIni("aServerInfo", "UpdateIP", globals.updateServeripAddress, strIniFileFolder);
            globals.updateServerlistenPort = getIniInt("aServerInfo", "UpdatePort", globals.updateServerlistenPort);
            globals.connectedPrintCounter = Math.Min(getIniInt("aServerInfo", "Printers", globals.connectedPrintCounter), globals.MAX_PRINTERS);

            globals.printers.strInterface = new string[globals.MAX_PRINTERS];
            globals.printers.strLDN = new string[globals.MAX_PRINTERS];
            globals.printers.strPort = new string[globals.MAX_PRINTERS];
            globals.printers.strOptions = new string[globals.MAX_PRINTERS];
            for (int i = 0; i < globals.connectedPrintCounter; i++)
            {
                string section = "Printer" + (i + 1);
                globals.printers.strInterface[i] = iniCtl.getIni(section, "Interface", "0", strIniFileFolder);
                globals.printers.strLDN[i] = iniCtl.getIni(section, "LDN", string.Empty, strIniFileFolder);
                globals.printers.strPort[i] = iniCtl.getIni(section, "Port", string.Empty, strIniFileFolder);
                globals.printers.strOptions[i] = iniCtl.getIni(section, "Options", "0", strIniFileFolder);
            }
        }

        private int getIniInt(string section, string key, int current)
        {
            int value;
            return int.TryParse(iniCtl.getIni(section, key, current.ToString(), strIniFileFolder), out value) ? value : current;
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            if (globals.useMultiPrinter == 0 && globals.connectedPrintCounter > 0)
            {
                portOpened = openPort() == 0;
                if (!portOpened)
                {
                    FrmRestart frmRestart = new FrmRestart();
                    switch (globals.codepage)
                    {
                        case eCodePage.CodePageKorea:
                            frmRestart.PassTitle = "포트 연결 실패";
                            frmRestart.Passvalue = "포트 열기에 실패했습니다.";
                            break;
                        default:
                            frmRestart.PassTitle = "Open port Error";
                            frmRestart.Passvalue = "Failed to open port.";
                            break;
                    }
                    frmRestart.ShowDialog();
                }
            }

            tcpServer = new TcpServer(globals.ipAddress, globals.listenPort);
            tcpServer.Start();

            lblInfo.Text = "Listening on " + globals.ipAddress + ":" + globals.listenPort + "\n"
                + "LDN: " + string.Join(", ", globals.printers.strLDN, 0, globals.connectedPrintCounter);

            if (globals.useUpdate == 1)
            {
                new CheckUpdate(globals.updateServeripAddress, globals.updateServerlistenPort.ToString()).updateCheck(0);
            }
        }

        /// <summary>Opens printer 1's port with the interface switch that ESCPOSPrinter.Proccess uses.</summary>
        private long openPort()
        {
            int nInterface = Convert.ToInt32(globals.printers.strInterface[0]);
            string strPort = nInterface == 3 ? "USB" : globals.printers.strPort[0];
            int iOptions = nInterface == 2 || nInterface == 3 ? 0 : Convert.ToInt32(globals.printers.strOptions[0]);
            switch (globals.iEmulation)
            {
                case 1:
                case 3:
                    return ZPLPRINT.OpenPortModel(strPort, iOptions, globals.iEmulation);
                default:
                    return LKPrint.OpenPortModel(strPort, iOptions, globals.iEmulation);
            }
        }

        private void btnUpdate_Click(object sender, EventArgs e)
        {
            new CheckUpdate(globals.updateServeripAddress, globals.updateServerlistenPort.ToString()).updateCheck(1);
        }

        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (tcpServer != null)
            {
                tcpServer.Stop();
            }
            if (portOpened)
            {
                switch (globals.iEmulation)
                {
                    case 1:
                    case 3:
                        ZPLPRINT.ClosePort();
                        break;
                    default:
                        LKPrint.ClosePort();
                        break;
                }
                portOpened = false;
            }
        }
    }
}
