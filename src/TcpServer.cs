/*
 * Runs a TCP listener that passes each accepted connection to an ESC/POS or ZPL printer handler
 * chosen by globals.iEmulation, then turns the handler's error code into localized dialogs, ini
 * changes or an application restart. The constructor builds the listener and, when globals.useSSL
 * is positive, makes sure the certificate is installed and loads the .pfx into
 * globals.serverCertificate. Start arms an asynchronous accept whose callback, ProcessRequest,
 * re-arms the next accept and then handles the current client under lockObject, so clients are
 * handled one at a time. Stop cancels the shared token so pending callbacks return, then stops the
 * listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace BrateTor
{
    /// <summary>
    /// Build it with an IP literal and a port, call Start once, and call Stop to shut down; the
    /// per-connection handler objects live in fields that every callback shares.
    /// </summary>
    public class TcpServer
    {
        /// <summary>
        /// Appended to Application.StartupPath, so the .pfx is read from an SSL folder next to the
        /// executable.
        /// </summary>
        private static string certFilePath = "\\SSL\\localhostCertificate.pfx";
        /// <summary>
        /// One token source for the instance's whole life; Stop cancels it and nothing replaces it,
        /// so a Start after Stop accepts no connection because ProcessRequest sees the cancelled
        /// token and returns.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        /// <summary>
        /// Held for the whole handling of one client, so only one connection is processed at a time
        /// even though accepts overlap.
        /// </summary>
        private object lockObject;
        /// <summary>
        /// Taken inside lockObject around the protocol-mismatch dialog and its ini write.
        /// </summary>
        private object lockDispObject;

        /// <summary>
        /// Full path to the .pfx; set only when SSL is enabled.
        /// </summary>
        private string pfxdir;

#pragma warning disable IDE1006 // 명명 스타일
        /// <summary>
        /// Replaced by a new form before each dialog, so it refers to the most recent one created.
        /// </summary>
        public FrmRestart frmRestart;
#pragma warning restore IDE1006 // 명명 스타일
        /// <summary>
        /// Counts protocol-mismatch errors seen while SSL is off, across all connections of this
        /// instance; nothing shown resets it.
        /// </summary>
        private int iProtocolError = 0;

        private iniControl iniCtl;
        /// <summary>
        /// Holds the full path of SwInform.ini, not only its folder.
        /// </summary>
        private String strIniFileFolder;

        /// <summary>
        /// Recreated for each connection under lockObject when iEmulation is 0 or 2; the dialogs
        /// read its PassErrorMsg after Proccess returns.
        /// </summary>
        ESCPOSPrinter escP;
        /// <summary>
        /// Recreated for each connection under lockObject when iEmulation is 1 or 3; its
        /// PassErrorMsg feeds the ZPL-branch dialogs.
        /// </summary>
        ZPLPrinter zplP;

        /// <summary>
        /// Copied from _cts in Start; before Start it is the default token, which is never
        /// cancelled.
        /// </summary>
        private CancellationToken _ct;
        private TcpListener _listener;

        private GlobalVariable globals;
        /// <summary>
        /// IPAddress.Parse accepts only an address literal, so a host name or malformed address
        /// throws here rather than at Start. Nothing listens until Start is called.
        /// </summary>
        public TcpServer(string ip, int port)
        {

            globals = GlobalVariable.getInstance;
            _listener = new TcpListener(IPAddress.Parse(ip), port);
            lockObject = new object();

            lockDispObject = new object();

            iniCtl = new iniControl();

            // Cuts the executable path at its last separator and appends the ini name, e.g.
            // C:\App\x.exe becomes C:\App\SwInform.ini.
            strIniFileFolder = System.Windows.Forms.Application.ExecutablePath.Substring(0, System.Windows.Forms.Application.ExecutablePath.LastIndexOf(System.IO.Path.DirectorySeparatorChar)) + "\\SwInform.ini";

            // Certificate setup runs only when useSSL is positive; otherwise
            // globals.serverCertificate is left as it was.
            if (globals.useSSL > 0)
            {
                pfxdir = System.Windows.Forms.Application.StartupPath + certFilePath;

                X509Certificate2 certificateTmp = null;

                bool isCert = false;

                // Opens the current user's Root store read-only; the thumbprint match below only
                // decides whether the .pfx needs installing.
                X509Store store = new X509Store(StoreName.Root);
                store.Open(OpenFlags.ReadOnly);

                X509Certificate2Enumerator en = store.Certificates.GetEnumerator();

                while (en.MoveNext())
                {
                    X509Certificate2 i = en.Current;
                    // The third argument makes the comparison case-insensitive, so upper- and
                    // lower-case hex thumbprints both match; the loop stops at the first match.
                    if (String.Compare(i.Thumbprint, "63cfda801f2d91899d947ff647a1eb2bab05f2b3", true) == 0)
                    {
                        isCert = true;
                        certificateTmp = i;
                        Console.WriteLine("Installed: Thumbprint = {0}", "63cfda801f2d91899d947ff647a1eb2bab05f2b3");
                        Console.WriteLine("Subject : {0}", i.Subject);
                        break;
                    }
                }

                store.Close();

                // A store match is not what gets used: certificateTmp is overwritten by the file
                // load below in every case. With no match, the .pfx is first added to the local
                // machine's Root store through InstallCertificate.
                if (isCert)
                {
                    Console.WriteLine("Installed: Thumbprint = {0}", "63cfda801f2d91899d947ff647a1eb2bab05f2b3");
                }
                else
                {
                    Console.WriteLine("Not installed: Thumbprint = {0}", "63cfda801f2d91899d947ff647a1eb2bab05f2b3");
                    // Install certificate


                    InstallCertificate(StoreLocation.LocalMachine, StoreName.Root, pfxdir);
                }

                try
                {
                    // Loads the .pfx from disk whether or not it was just installed; any
                    // CryptographicException from this load goes to the catch below.
                    certificateTmp = new X509Certificate2(pfxdir, "CERTIFICATE_PASSWORD_PLACEHOLDER");

                    if (certificateTmp == null)
                    {
                        Console.WriteLine("certificate == null");
                    }
                    else
                    {
                        // Stored on the shared GlobalVariable instance; this is the only place in
                        // the code shown that sets it.
                        globals.serverCertificate = certificateTmp;
                    }
                }
                catch (CryptographicException e)
                {
                    // On a load failure the user sees a localized error; OK calls
                    // Application.ExitThread, while any other result lets construction finish with
                    // no certificate stored.
                    frmRestart = new FrmRestart();

                    switch (globals.codepage)
                    {
                        case eCodePage.CodePageKorea:
                            frmRestart.PassTitle = "프로그램 종료";
                            frmRestart.Passvalue = "인증서 오류." + "\n" + e.Message;
                            break;
                        default:
                            frmRestart.PassTitle = "Program Exit";
                            frmRestart.Passvalue = "Certificate error." + "\n" + e.Message;
                            break;
                    }
                    frmRestart.TopMost = true;

                    if (frmRestart.ShowDialog() == DialogResult.OK)
                    {
                        Application.ExitThread();
                    }
                }
            }
        }

        /// <summary>
        /// MachineKeySet with PersistKeySet keeps the private key in the machine key store after
        /// this object is gone. A CryptographicException is shown in a message box and not
        /// rethrown, so the constructor carries on to load the file either way; other exception
        /// types propagate to the caller.
        /// </summary>
        private static void InstallCertificate(StoreLocation storeLocation, StoreName storeName, string certFilePath)
        {
            try
            {
                X509Certificate2 certificate = new X509Certificate2(certFilePath, "CERTIFICATE_PASSWORD_PLACEHOLDER", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                X509Store store = new X509Store(storeName, storeLocation);
                store.Open(OpenFlags.ReadWrite);
                store.Add(certificate);
                store.Close();
            }
            catch (CryptographicException e)
            {
                MessageBox.Show(e.Message);
            }
        }


        /// <summary>
        /// Starts listening, then captures the token before arming the first accept so
        /// ProcessRequest never sees the default token. The listener itself travels as the async
        /// state and is read back in the callback.
        /// </summary>
        public void Start()
        {
            _listener.Start();
            _ct = _cts.Token;
            _listener.BeginAcceptTcpClient(new AsyncCallback(ProcessRequest), _listener);

        }

        /// <summary>
        /// A second call returns at once because the token is already cancelled. Cancelling comes
        /// before stopping because stopping the listener completes the pending accept, and
        /// ProcessRequest must then return on the cancelled token rather than call
        /// EndAcceptTcpClient on a stopped listener.
        /// </summary>
        public void Stop()
        {
            if (_ct.IsCancellationRequested)
            {
                return;
            }
            _cts.Cancel();

            // Blocks the calling thread for a fixed 100 ms between cancelling and stopping.
            Thread.Sleep(100);

            _listener.Stop();
        }

        /// <summary>
        /// Callback for each completed accept, run on a thread-pool thread. It re-arms the next
        /// accept first, then ends this one, runs the selected emulation's handler under lockObject
        /// and maps the returned code to dialogs, ini changes or a restart.
        /// </summary>
        private void ProcessRequest(IAsyncResult ar)

        {
            // Returns without ending the accept once Stop has cancelled.
            if (_ct.IsCancellationRequested)
            {
                return;
            }

            TcpListener listener = ar.AsyncState as TcpListener;
            if (listener == null)
            {
                return;
            }

            if (_ct.IsCancellationRequested)
            {
                return;
            }
            // Re-arming before EndAcceptTcpClient lets the next client connect while this one is
            // handled; that callback then waits at lockObject.
            listener.BeginAcceptTcpClient(new AsyncCallback(ProcessRequest), listener);

            int iError = 0;
            // The using block disposes the client on every path, including when the catch below
            // runs.
            using (TcpClient client = listener.EndAcceptTcpClient(ar))
            {
                try
                {
                    // Everything below, including any modal dialog, runs while lockObject is held,
                    // so a dialog left open holds up every later connection.
                    lock (lockObject)
                    {
                        // 0 and 2 select ESC/POS, 1 and 3 select ZPL; any other value creates no
                        // handler, leaves iError at 0, and the client is simply closed.
                        switch (globals.iEmulation)
                        {
                            case 0:
                            case 2:
                                escP = new ESCPOSPrinter();
                                break;
                            case 1:
                            case 3:
                                zplP = new ZPLPrinter();
                                break;
                        }

                        switch (globals.iEmulation)
                        {
                            case 0:
                            case 2:
                                // Cleared before Proccess so the text shown in later dialogs comes
                                // only from this call.
                                escP.PassErrorMsg = "";
                                // Proccess runs the whole exchange with the client; a non-zero
                                // result drives the branches below and 0 leads to no action.
                                iError = escP.Proccess(client);
                                break;
                            case 1:
                            case 3:
                                zplP.PassErrorMsg = "";
                                iError = zplP.Proccess(client);
                                break;
                        }

                        switch (globals.iEmulation)
                        {
                            case 0:
                            case 2:
                                //포트 연결 실패
                                if (globals.useMultiPrinter > 0)
                                {
                                    // Only when useMultiPrinter is positive: a port open or close
                                    // failure shows its own dialog, and the break at the end
                                    // leaves this switch case, skipping the 100–199 and protocol
                                    // checks.
                                    if (iError == (int)ErrorCode.ERR_PORT_OPEN || iError == (int)ErrorCode.ERR_PORT_CLOSE)
                                    {
                                        frmRestart = new FrmRestart();

                                        switch (iError)
                                        {
                                            case (int)ErrorCode.ERR_PORT_OPEN:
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
                                                break;
                                            case (int)ErrorCode.ERR_PORT_CLOSE:
                                                switch (globals.codepage)
                                                {
                                                    case eCodePage.CodePageKorea:
                                                        frmRestart.PassTitle = "포트 닫기 실패";
                                                        frmRestart.Passvalue = "포트 닫기에 실패했습니다.";
                                                        break;
                                                    default:
                                                        frmRestart.PassTitle = "Close port Error";
                                                        frmRestart.Passvalue = "Failed to close port.";
                                                        break;
                                                }
                                                break;
                                        }


                                        // The dialog result is ignored; this path offers no
                                        // restart.
                                        frmRestart.ShowDialog();
                                        break;
                                    }//if (iError == (int)ErrorCode.ERR_PORT_OPEN || iError == (int)ErrorCode.ERR_PORT_CLOSE)
                                }

                                // Codes from 100 up to but not including 200, e.g. 150, take this
                                // branch; every one except ERR_HOST_CONNECT_WRONG offers a
                                // restart.
                                if (iError >= 100 && iError < 200)
                                {
                                    if (iError != (int)ErrorCode.ERR_HOST_CONNECT_WRONG)
                                    {
                                        frmRestart = new FrmRestart();
                                        switch (globals.codepage)
                                        {
                                            case eCodePage.CodePageKorea:
                                                frmRestart.PassTitle = "프로그램 재시작";
                                                frmRestart.Passvalue = "비정상적인 연결이 발생했습니다" + "\n" + "ERROR=" + iError.ToString() + " : " + escP.PassErrorMsg;

                                                break;
                                            default:
                                                frmRestart.PassTitle = "Program Restart";
                                                frmRestart.Passvalue = "An abnormal connection has occurred." + "\n" + "ERROR=" + iError.ToString() + " : " + escP.PassErrorMsg;
                                                break;
                                        }
                                        frmRestart.TopMost = true;

                                        // OK restarts the application and Environment.Exit(0) ends
                                        // this process at once; any other result falls through and
                                        // the client is closed normally.
                                        if (frmRestart.ShowDialog() == DialogResult.OK)
                                        {
                                            Application.Restart();
                                            Environment.Exit(0);
                                        }
                                    } else
                                    {
                                        // ERR_HOST_CONNECT_WRONG only reports the error, with no
                                        // restart offered and no TopMost.
                                        frmRestart = new FrmRestart();
                                        switch (globals.codepage)
                                        {
                                            case eCodePage.CodePageKorea:
                                                frmRestart.PassTitle = "프로그램 에러";
                                                frmRestart.Passvalue = "비정상적인 연결이 발생했습니다" + "\n" + "ERROR=" + iError.ToString() + " : " + escP.PassErrorMsg;

                                                break;
                                            default:
                                                frmRestart.PassTitle = "Program Error";
                                                frmRestart.Passvalue = "An abnormal connection has occurred." + "\n" + "ERROR=" + iError.ToString() + " : " + escP.PassErrorMsg;
                                                break;
                                        }
                                        frmRestart.ShowDialog();
                                    }
                                }
                                else if (iError != 0)
                                {
                                    // Any other non-zero code, e.g. 7 or 250, lands here; the
                                    // message tells the user the client's scheme did not match the
                                    // server's SSL setting.
                                    lock (lockDispObject)
                                    {
                                        frmRestart = new FrmRestart();

                                        string aDispStr = string.Empty;
                                        if (globals.useSSL > 0)
                                        {
                                            switch (globals.codepage)
                                            {
                                                case eCodePage.CodePageKorea:
                                                    aDispStr = "이 서비스는 https:// 또는 wss://를 지원하도록 시작되었습니다." + "\n" + "SSL/TLS를 자동 해제합니다.";
                                                    break;
                                                default:
                                                    aDispStr = "This service is started to support https:// or wss://." + "\n" + "Disable the SSL/TLS";
                                                    break;
                                            }
                                            // Writes SSL=0 into the aServerInfo section before the
                                            // dialog, so the ini is changed even if the user
                                            // declines the restart; globals.useSSL in memory stays
                                            // as it was.
                                            iniCtl.setIni("aServerInfo", "SSL", "0", strIniFileFolder);
                                        }
                                        else
                                        {
                                            switch (globals.codepage)
                                            {
                                                case eCodePage.CodePageKorea:
                                                    aDispStr = "이 서비스는 http:// 또는 ws://를 지원하도록 시작되었습니다." + "\n" + "SSL/TLS를 자동 설정합니다.";
                                                    break;
                                                default:
                                                    aDispStr = "This service is started to support http:// or ws://." + "\n" + "Enable the SSL/TLS";
                                                    break;
                                            }
                                            // The opposite flip: with SSL off, SSL=1 is written on
                                            // every such error, not only on the one that shows the
                                            // dialog.
                                            iniCtl.setIni("aServerInfo", "SSL", "1", strIniFileFolder);
                                        }

                                        switch (globals.codepage)
                                        {
                                            case eCodePage.CodePageKorea:
                                                frmRestart.PassTitle = "프로그램 재시작";
                                                frmRestart.Passvalue = "비정상적인 연결이 발생했습니다" + "\n" + escP.PassErrorMsg + "\n\n" + aDispStr;
                                                break;
                                            default:
                                                frmRestart.PassTitle = "Program Restart";
                                                frmRestart.Passvalue = "An abnormal connection has occurred." + "\n" + escP.PassErrorMsg + "\n\n" + aDispStr;
                                                break;
                                        }
                                        // With SSL on, the first mismatch already offers a
                                        // restart.
                                        if (globals.useSSL > 0)
                                        {
                                            frmRestart.TopMost = true;
                                            if (frmRestart.ShowDialog() == DialogResult.OK)
                                            {
                                                Application.Restart();
                                                Environment.Exit(0);
                                            }
                                        }
                                        else
                                        {
                                            // With SSL off the dialog appears only when the count
                                            // reaches exactly 2: the first error counts 1 and
                                            // shows nothing, the second counts 2 and offers a
                                            // restart, and the third and later count higher and
                                            // show nothing.
                                            iProtocolError++;
                                            if (iProtocolError == 2)
                                            {
                                                frmRestart.TopMost = true;
                                                if (frmRestart.ShowDialog() == DialogResult.OK)
                                                {
                                                    Application.Restart();
                                                    Environment.Exit(0);
                                                }
                                            }
                                        }

                                    }
                                }

                                break;
                            // Same handling as the ESC/POS branch, with messages taken from zplP
                            // instead of escP.
                            case 1:
                            case 3:
                                //포트 연결 실패
                                if (globals.useMultiPrinter > 0)
                                {
                                    // As above, a port failure with useMultiPrinter positive ends
                                    // this case at the break, skipping the later checks.
                                    if (iError == (int)ErrorCode.ERR_PORT_OPEN || iError == (int)ErrorCode.ERR_PORT_CLOSE)
                                    {
                                        frmRestart = new FrmRestart();
                                        switch (iError)
                                        {
                                            case (int)ErrorCode.ERR_PORT_OPEN:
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
                                                break;
                                            case (int)ErrorCode.ERR_PORT_CLOSE:
                                                switch (globals.codepage)
                                                {
                                                    case eCodePage.CodePageKorea:
                                                        frmRestart.PassTitle = "포트 닫기 실패";
                                                        frmRestart.Passvalue = "포트 닫기에 실패했습니다.";
                                                        break;
                                                    default:
                                                        frmRestart.PassTitle = "Close port Error";
                                                        frmRestart.Passvalue = "Failed to close port.";
                                                        break;
                                                }
                                                break;
                                        }
                                        frmRestart.ShowDialog();
                                        break;
                                    }//if (iError == (int)ErrorCode.ERR_PORT_OPEN || iError == (int)ErrorCode.ERR_PORT_CLOSE)
                                }

                                // Same 100–199 range; ERR_HOST_CONNECT_WRONG again only reports,
                                // and every other code in the range offers a restart.
                                if (iError >= 100 && iError < 200)
                                {
                                    if (iError != (int)ErrorCode.ERR_HOST_CONNECT_WRONG)
                                    {
                                        frmRestart = new FrmRestart();
                                        switch (globals.codepage)
                                        {
                                            case eCodePage.CodePageKorea:
                                                frmRestart.PassTitle = "프로그램 재시작";
                                                frmRestart.Passvalue = "비정상적인 연결이 발생했습니다" + "\n" + "ERROR=" + iError.ToString() + " : " + zplP.PassErrorMsg;
                                                break;
                                            default:
                                                frmRestart.PassTitle = "Program Restart";
                                                frmRestart.Passvalue = "An abnormal connection has occurred." + "\n" + "ERROR=" + iError.ToString() + " : " + zplP.PassErrorMsg;
                                                break;
                                        }
                                        frmRestart.TopMost = true;

                                        if (frmRestart.ShowDialog() == DialogResult.OK)
                                        {
                                            Application.Restart();
                                            Environment.Exit(0);
                                        }
                                    }
                                    else
                                    {
                                        frmRestart = new FrmRestart();
                                        switch (globals.codepage)
                                        {
                                            case eCodePage.CodePageKorea:
                                                frmRestart.PassTitle = "프로그램 에러";
                                                frmRestart.Passvalue = "비정상적인 연결이 발생했습니다" + "\n" + "ERROR=" + iError.ToString() + " : " + zplP.PassErrorMsg;

                                                break;
                                            default:
                                                frmRestart.PassTitle = "Program Error";
                                                frmRestart.Passvalue = "An abnormal connection has occurred." + "\n" + "ERROR=" + iError.ToString() + " : " + zplP.PassErrorMsg;
                                                break;
                                        }
                                        frmRestart.ShowDialog();
                                    }
                                }
                                else if (iError != 0)
                                {
                                    lock (lockDispObject)
                                    {
                                        frmRestart = new FrmRestart();

                                        string aDispStr = string.Empty;
                                        if (globals.useSSL > 0)
                                        {
                                            switch (globals.codepage)
                                            {
                                                case eCodePage.CodePageKorea:
                                                    aDispStr = "이 서비스는 https:// 또는 wss://를 지원하도록 시작되었습니다." + "\n" + "SSL/TLS를 자동 해제합니다.";
                                                    break;
                                                default:
                                                    aDispStr = "This service is started to support https:// or wss://." + "\n" + "Disable the SSL/TLS";
                                                    break;
                                            }
                                            // The ini flip again happens before any dialog is
                                            // shown.
                                            iniCtl.setIni("aServerInfo", "SSL", "0", strIniFileFolder);
                                        }
                                        else
                                        {
                                            switch (globals.codepage)
                                            {
                                                case eCodePage.CodePageKorea:
                                                    aDispStr = "이 서비스는 http:// 또는 ws://를 지원하도록 시작되었습니다." + "\n" + "SSL/TLS를 자동 설정합니다.";
                                                    break;
                                                default:
                                                    aDispStr = "This service is started to support http:// or ws://." + "\n" + "Enable the SSL/TLS";
                                                    break;
                                            }
                                            iniCtl.setIni("aServerInfo", "SSL", "1", strIniFileFolder);
                                        }

                                        switch (globals.codepage)
                                        {
                                            case eCodePage.CodePageKorea:
                                                frmRestart.PassTitle = "프로그램 재시작";
                                                frmRestart.Passvalue = "비정상적인 연결이 발생했습니다" + "\n" + zplP.PassErrorMsg + "\n\n" + aDispStr;
                                                break;
                                            default:
                                                frmRestart.PassTitle = "Program Restart";
                                                frmRestart.Passvalue = "An abnormal connection has occurred." + "\n" + zplP.PassErrorMsg + "\n\n" + aDispStr;
                                                break;
                                        }
                                        if (globals.useSSL > 0)
                                        {
                                            frmRestart.TopMost = true;
                                            if (frmRestart.ShowDialog() == DialogResult.OK)
                                            {
                                                Application.Restart();
                                                Environment.Exit(0);
                                            }
                                        }
                                        else
                                        {
                                            // Shares iProtocolError with the ESC/POS branch, so
                                            // errors from both emulations count toward the same
                                            // second error.
                                            iProtocolError++;
                                            if (iProtocolError == 2)
                                            {
                                                frmRestart.TopMost = true;
                                                if (frmRestart.ShowDialog() == DialogResult.OK)
                                                {
                                                    Application.Restart();
                                                    Environment.Exit(0);
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                        }

                        // Closes the client inside the lock, before a waiting connection can take
                        // lockObject; the using block then disposes it as well.
                        client.Close();
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the handler or the dialogs is reported in a message box
                    // by emulation type and not rethrown, after lockObject has been released;
                    // accepting goes on because the next accept was armed before this one was
                    // handled.
                    switch (globals.iEmulation)
                    {
                        case 0:
                        case 2:
                            MessageBox.Show("ESCPOSPrinter Exception = " + e.ToString());
                            break;
                        case 1:
                        case 3:
                            MessageBox.Show("ZPLPrinter Exception = " + e.ToString());
                            break;
                    }
                }
            }
        }
    }
}
