/*
 * Checks a server for a newer build of the client and, if one is offered, downloads it and hands
 * off to a separate updater. updateCheck first probes the download port over TCP. It then connects
 * an MQTT client, subscribes to a reply topic unique to this request and publishes a check
 * request. The reply reaches client_MqttMsgPublishReceived, which fills the exe name, size, flag
 * and version fields that Connect later reads. Connect runs on a background thread, pulls the file
 * over a plain TCP socket into a folder named after the new version, and on the user's
 * confirmation records it in UpdateInfo.ini, starts Updater.exe and exits.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt;
using uPLibrary.Networking.M2Mqtt.Messages;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace BrateTor{
    /// <summary>
    /// An instance holds the state of one check across the MQTT round trip, so updateCheck must run
    /// before the reply handler and Connect have a name, size and version to work with.
    /// </summary>
    public class CheckUpdate{
        //MqttClient
        private string mqttServer = "203.0.113.10";
        /// <summary>
        /// MQTT broker port; the constructor overwrites it and derives updatePort as one more, e.g.
        /// 18082 gives 18083.
        /// </summary>
        private int mqttPort = 18082;
        /// <summary>
        /// Used both for the reachability probe in checkPortStatus and for the raw TCP download in
        /// Connect.
        /// </summary>
        private int updatePort = 18083;
        /// <summary>
        /// Static, so all instances share one MQTT connection; updateCheck disconnects a connected
        /// earlier client before replacing it.
        /// </summary>
        private static MqttClient mqttClient;
        /// <summary>
        /// A fresh GUID per check; it prefixes the reply topic and must match UpdateClientId in the
        /// reply, or the message is ignored.
        /// </summary>
        private string clientId = string.Empty;
        private string clientTopic = "/updateWebSDK";
        /// <summary>
        /// -1 until a reply sets it from UpdateExeYesNo; a value above zero means a file is
        /// offered.
        /// </summary>
        private int updateYesNo = -1;
        /// <summary>
        /// -1 until Connect finishes: 0 after a failed download, 1 when the download succeeded but
        /// the user did not confirm the restart.
        /// </summary>
        private int updataSuccess = -1;
        /// <summary>
        /// The running build's version; replies offering this version or a lower one are treated as
        /// nothing new.
        /// </summary>
        private int exeThisVersion = 133;
        /// <summary>
        /// Byte count announced by the server; Connect stops reading at exactly this many bytes and
        /// fails on any other total.
        /// </summary>
        private int exeUpdateSize;
        private int exeUpdateYesNo;
        private int exeUpdateVersion;
        private string exeFileName = string.Empty;
        /// <summary>
        /// Set from updateCheck's argument; above zero shows result dialogs, zero runs quietly and
        /// lets Connect skip a file already on disk.
        /// </summary>
        private int iDisplayed;
        public FrmRestart frmRestart=null;
        private FrmResultDisplay frmResult=null;
        private GlobalVariable globals=null;
        private iniControl iniCtl = null;
        public CheckUpdate(String serverIp, String serverPort){
            globals = GlobalVariable.getInstance;
            iniCtl = new iniControl();

            mqttServer = serverIp;
            // int.TryParse leaves mqttPort at 0 when serverPort is not a number, which makes
            // updatePort 1.
            int.TryParse(serverPort,out mqttPort);
            updatePort = mqttPort + 1;
        }

        /// <summary>
        /// Downloads exeFileName for exeUpdateVersion into BaseDirectory\&lt;version&gt;\ and, on
        /// success, offers a restart through Updater.exe. In this class it is started only from the
        /// reply handler, after the fields it reads have been filled.
        /// </summary>
        public void Connect(string server, int port, string message){
            TcpClient ntc = null;
            NetworkStream ns = null;
            // The name comes from the server, so only a bare file name is accepted, keeping the
            // path built below inside the version folder.
            if (!IsPlainFileName(exeFileName)){
                return;
            }
            String baseDir = AppDomain.CurrentDomain.BaseDirectory;
            String newUpdateDir = baseDir + exeUpdateVersion;
            DirectoryInfo di = new DirectoryInfo(newUpdateDir);
            if ( di.Exists == false){
                Directory.CreateDirectory( newUpdateDir );
            }
            String exeFilePath = baseDir + exeUpdateVersion + "\\" + exeFileName;
            // The request sent to the server is the message with the digit 1 appended, e.g.
            // "Download EXE file ...1".
            String exeFileRequest = message + 1;
            //If exe file already exist(if updata failed)
            if ( iDisplayed == 0 && File.Exists(exeFilePath) == true){
                return;
            }
            // Opened before connecting so that the timeout and failure paths below can close and
            // delete it.
            var output = File.OpenWrite(exeFilePath);
            try{
                ntc = new TcpClient();
                // Waits at most 10 seconds for the connection; on timeout the file is closed and
                // deleted so a later check does not take it as downloaded.
                if (ntc.ConnectAsync( server, port ).Wait(10000)==false){
                    if (output != null){output.Close();}
                    File.Delete(exeFilePath);
                    return;
                }
                ns = ntc.GetStream();
                // A read that gets no data for 20 seconds throws, which lands in the catch and
                // discards the partial file.
                ns.ReadTimeout = 20000;
                
                // The receive buffer and the read buffer are both sized to the whole announced
                // file, so one read can take all the data the socket has buffered.
                ntc.ReceiveBufferSize = exeUpdateSize;
                //Data request to server
                var data = Encoding.ASCII.GetBytes(exeFileRequest);
                ns.Write(data, 0, data.Length);
                data = new byte[ntc.ReceiveBufferSize];

                int nb;
                int totalbytes = 0;
                // Reads until the server closes the stream or exactly exeUpdateSize bytes have
                // arrived; e.g. with a size of 3000, reads of 1460, 1460 and 80 reach 3000 and
                // break without waiting for the close.
                while ((nb = ns.Read(data, 0, data.Length)) > 0){
                    output.Write(data, 0, nb);
                    output.Flush();
                    totalbytes += nb;
                    Thread.Sleep(10);
                    if(totalbytes==exeUpdateSize) break;
                }
                //A download cut off before the announced size fails
                if (totalbytes != exeUpdateSize){
                    throw new EndOfStreamException();
                }
                //Close stream
                if (ns != null){ns.Close();ns = null;}
                if (ntc != null){ntc.Close();ntc = null;}
                if (output != null){output.Close();}

                //Restart prompt----
                frmRestart = new FrmRestart();
                if (globals.codepage == eCodePage.CodePageKorea){
                    frmRestart.PassTitle = "프로그램 재시작";
                    frmRestart.Passvalue = "업데이트된 프로그램을 다운로드 완료하였습니다.\n프로그램을 재시작합니다.";
                }else{
                    frmRestart.PassTitle = "Program Restart";
                    frmRestart.Passvalue = "Updated program is downloaded.\nRestart WebSDK client program.";
                }
                frmRestart.TopMost = true;
                //---End Restart prompt

                if (frmRestart.ShowDialog() == DialogResult.OK){
                    //UpdateInfo.ini
                    String readInidir = Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf(Path.DirectorySeparatorChar)) + "\\UpdateInfo.ini";
                    //File write
                    if (File.Exists(readInidir)){
                        iniCtl.setIni("UpdateInfo", "UpdateFile", exeFileName, readInidir);
                        iniCtl.setIni("UpdateInfo", "UpdateVersion", exeUpdateVersion.ToString(), readInidir);
                    }else{
                        iniCtl.setIni("UpdateInfo", "UpdateFile", exeFileName, readInidir);
                        iniCtl.setIni("UpdateInfo", "UpdateVersion", exeUpdateVersion.ToString(), readInidir);
                    }
                    // Updater.exe is started from the executable's directory and the process exits
                    // at once, so the line after this block runs only when the restart was
                    // declined.
                    Process.Start(Application.ExecutablePath.Substring(0, Application.ExecutablePath.LastIndexOf(Path.DirectorySeparatorChar)) + "\\Updater.exe");
                    Environment.Exit(0);
                }
                updataSuccess = 1;
            }catch (Exception){
                //Close stream
                if (ns != null){ns.Close();ns = null;}
                if (ntc != null){ntc.Close();ntc = null;}
                if (output != null){output.Close();}
                //A partial file would count as already updated
                File.Delete(exeFilePath);

                // Only interactive checks report the failure; quiet runs just set updataSuccess to
                // 0.
                if(iDisplayed>0){
                    MessageBox.Show("Failed to update");
                }
                updataSuccess = 0;
            }
        }
        
        /// <summary>
        /// Shared by all instances; it is held only while a download thread is created and started,
        /// not while Connect runs.
        /// </summary>
        private static Object lockObject = new Object();
        //EXE update check
        public void updateCheck( int iDisp ){
            iDisplayed = iDisp;
            // Probes updatePort rather than the MQTT port, so an unreachable download port ends
            // the check here even if the broker is up.
            Boolean bStatus = checkPortStatus();
            frmRestart = new FrmRestart();
            if( bStatus){
                try{
                    clientId = Guid.NewGuid().ToString();
                    // mqttClient is static, so this disconnects a connection left by an earlier
                    // check before the new client replaces it.
                    if (mqttClient != null && mqttClient.IsConnected){
                        mqttClient.Disconnect();
                    }
                    mqttClient = new MqttClient(mqttServer, mqttPort, false, null, null, MqttSslProtocols.None);
                    mqttClient.Connect(clientId);
                    // The handler is attached before the subscribe and publish below, so the reply
                    // cannot arrive before it is hooked up.
                    mqttClient.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
                }catch{
                    // A failed connect shows a dialog in interactive mode; the connected check
                    // that follows then skips the request.
                    if(iDisplayed>0){
                        if(globals.codepage==eCodePage.CodePageKorea){
                            frmRestart.PassTitle = "업데이트 확인 결과";
                            frmRestart.Passvalue = "업데이트 서버에 연결할 수 없습니다.";
                        }else{
                            frmRestart.PassTitle = "Check for updates";
                            frmRestart.Passvalue = "Can't connect to update server.";
                        }
                        frmRestart.TopMost = true;
                        if (frmRestart.ShowDialog() == DialogResult.OK){
                            frmRestart.Dispose();
                        }
                    }
                }
                if (mqttClient != null && mqttClient.IsConnected){
                    // The reply topic is clientId followed by /updateWebSDK; the handler compares
                    // incoming topics against this exact string.
                    SubscribeString = clientId + clientTopic;
                    // Subscribes with QoS 2 before publishing the request, so a reply sent right
                    // after the request is not missed.
                    mqttClient.Subscribe(new string[] { SubscribeString }, new byte[] { 2 });
                    mqttClient.Publish("checkExeUpdate", Encoding.UTF8.GetBytes("Send check updata topic"), 2, false);
                }
            } else{
                // The probe failed; interactive checks report the server as unreachable, quiet
                // ones end silently.
                if(iDisplayed>0){
                    if(globals.codepage==eCodePage.CodePageKorea){
                        frmRestart.PassTitle = "업데이트 확인 결과";
                        frmRestart.Passvalue = "서버에 연결할 수 없습니다.";
                    }else{
                        frmRestart.PassTitle = "Check for updates";
                        frmRestart.Passvalue = "Can't connect to server.";
                    }
                    frmRestart.TopMost = true;
                    if (frmRestart.ShowDialog() == DialogResult.OK){
                        frmRestart.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Rejects null, "." and "..", names with characters invalid in a file name, and any name
        /// Path.GetFileName would shorten, e.g. one containing a directory separator.
        /// </summary>
        private static bool IsPlainFileName(String name){
            return name != null && name != "." && name != ".."
                && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                && Path.GetFileName(name) == name;
        }

        /// <summary>
        /// True when a TCP connection to updatePort opens within 6 seconds; a refused connection
        /// surfaces from Wait as an AggregateException and yields false, and the finally block
        /// closes the client on every path.
        /// </summary>
        private bool checkPortStatus(){
            TcpClient ntci = null;
            try{
                ntci = new TcpClient();
                if( ntci.ConnectAsync(mqttServer, updatePort).Wait(6000) == false){
                    return false;
                }
                return true;
            }catch(AggregateException){
                return false;
            }finally{
                if (ntci != null){ntci.Close();ntci = null;}
            }
        }
        /// <summary>
        /// Set by updateCheck and read by the reply handler to pick out the reply topic.
        /// </summary>
        string SubscribeString;
        /// <summary>
        /// Runs for each message the MQTT client receives and acts only on the reply topic of the
        /// current check.
        /// </summary>
        private void client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e){
            // handle message received
            if (e.Topic != "alertUpdateInfo"){
                if (e.Topic == SubscribeString){
                    Console.WriteLine("Received updataInfo(from server)");
                    JObject ob = JObject.Parse(System.Text.Encoding.UTF8.GetString(e.Message));
                    String responseId = String.Empty;
                    if (ob["UpdateClientId"] != null && ob["UpdateClientId"].ToString().Length > 0){
                        responseId = Convert.ToString(ob["UpdateClientId"]);
                    }
                    if (clientId != responseId){
                        return;
                    }
                    // Each field is read only when present and non-empty; a missing one keeps
                    // whatever value this instance already held.
                    if (ob["UpdateExeName"] != null && ob["UpdateExeName"].ToString().Length > 0){
                        String updateExeName = Convert.ToString(ob["UpdateExeName"]);
                        // An unacceptable name ends handling before size, version or the
                        // unsubscribe below are processed, leaving the subscription open.
                        if (!IsPlainFileName(updateExeName)){
                            return;
                        }
                        exeFileName = updateExeName;
                    }
                    if (ob["UpdateExeSize"] != null && ob["UpdateExeSize"].ToString().Length > 0){
                        exeUpdateSize = Convert.ToInt32(ob["UpdateExeSize"]);
                    }
                    if (ob["UpdateExeYesNo"] != null && ob["UpdateExeYesNo"].ToString().Length > 0){
                        exeUpdateYesNo = Convert.ToInt32(ob["UpdateExeYesNo"]);
                    }
                    if (ob["UpdateExeVersion"] != null && ob["UpdateExeVersion"].ToString().Length > 0){
                        exeUpdateVersion = Convert.ToInt32(ob["UpdateExeVersion"]);
                    }
                    
                    //ReceiveComplete
                    if (mqttClient != null && mqttClient.IsConnected){
                        mqttClient.Unsubscribe(new string[] { SubscribeString });
                        mqttClient.Disconnect();
                    }

                    updateYesNo = exeUpdateYesNo;
                    // Equal or lower versions end the check; e.g. with exeThisVersion 133, a reply
                    // of 133 stops here and 134 goes on.
                    if( exeUpdateVersion<= exeThisVersion){
                        if(iDisplayed>0){
                            frmRestart = new FrmRestart();
                            if(globals.codepage==eCodePage.CodePageKorea){
                                frmRestart.PassTitle = "업데이트 확인 결과";
                                frmRestart.Passvalue = "업데이트 버전이 이전 버전입니다.";
                            }else{
                                frmRestart.PassTitle = "Check for updates";
                                frmRestart.Passvalue = "Update version is older.";
                            }
                            frmRestart.TopMost = true;
                            if (frmRestart.ShowDialog() == DialogResult.OK){
                                frmRestart.Dispose();
                            }
                        }
                        return;
                    }
                    //If update file exist
                    if( updateYesNo > 0 ){
                        // Interactive checks ask first unless the file is already in the version
                        // folder; quiet checks start the download without asking.
                        if(iDisplayed>0){
                            frmResult = new FrmResultDisplay();
                            String baseDir = AppDomain.CurrentDomain.BaseDirectory;
                            String newUpdateDir = baseDir + exeUpdateVersion;
                            DirectoryInfo di = new DirectoryInfo(newUpdateDir);
                            if ( di.Exists == false){
                                Directory.CreateDirectory( newUpdateDir );
                            }
                            String exeFilePath = baseDir + exeUpdateVersion + "\\" + exeFileName;
                            //If exe file already exist
                            if ( File.Exists(exeFilePath) == true){
                                frmResult.setDisplayCancel(0);
                                if(globals.codepage==eCodePage.CodePageKorea){
                                    frmResult.PassTitle = "업데이트 확인 결과";
                                    frmResult.Passvalue = "이미 업데이트가 되었습니다.";
                                }else{
                                    frmResult.PassTitle = "Check for updates";
                                    frmResult.Passvalue = "It has already been updated.";
                                }
                                frmResult.ColorTop = Color.FromArgb(0, 255, 0);
                                frmResult.ColorBottom = Color.FromArgb(0, 255, 0);
                                frmResult.TopMost = true;
                                frmResult.ShowDialog();
                                return;
                            } else{
                                frmResult.setDisplayCancel(1);
                                if(globals.codepage==eCodePage.CodePageKorea){
                                    frmResult.PassTitle = "업데이트 확인 결과";
                                    frmResult.Passvalue = "업데이트 버전이 있습니다.\n업데이트 하시겠습니까 ?";
                                }else{
                                    frmResult.PassTitle = "Check for updates";
                                    frmResult.Passvalue = "There is an updated version. Do you want to update ?";
                                }
                                frmResult.ColorTop = Color.FromArgb(0, 255, 0);
                                frmResult.ColorBottom = Color.FromArgb(0, 255, 0);
                                frmResult.TopMost = true;
                                if (DialogResult.OK == frmResult.ShowDialog()){
                                    frmResult.Dispose();
                                    String msg = "Download EXE file ...";
                                    try{
                                        lock (lockObject){ 
                                            // The download runs on a background thread, so the
                                            // handler returns at once and the thread does not keep
                                            // the process alive.
                                            new Thread(delegate () {
                                                Thread.CurrentThread.IsBackground = true;
                                                Connect(mqttServer, updatePort, msg);
                                            }).Start();
                                        }
                                    }catch (Exception ex){
                                        MessageBox.Show("Exception = " + ex.Message);
                                    }
                                }

                            }
                        }else{
                            // Quiet runs download without a prompt; Connect itself skips a file
                            // that is already present.
                            String msg = "Download EXE file ...";
                            try{
                                lock (lockObject){ 
                                    new Thread(delegate () {
                                        Thread.CurrentThread.IsBackground = true;
                                        Connect(mqttServer, updatePort, msg);
                                    }).Start();
                                }
                            }catch (Exception ex){
                                MessageBox.Show("Exception = " + ex.Message);
                            }
                        }
                    } else{
                        // UpdateExeYesNo was zero or less, or never sent, so no file is offered.
                        if(iDisplayed>0){
                            frmRestart = new FrmRestart();
                            if(globals.codepage==eCodePage.CodePageKorea){
                                frmRestart.PassTitle = "업데이트 확인 결과";
                                frmRestart.Passvalue = "업데이트할 실행 파일이 없습니다.";
                            }else{
                                frmRestart.PassTitle = "Check for updates";
                                frmRestart.Passvalue = "There are no files to update.";
                            }
                            frmRestart.TopMost = true;
                            if (frmRestart.ShowDialog() == DialogResult.OK){
                                frmRestart.Dispose();
                            }
                        }
                    }
                }
            }
        }
    }
}
