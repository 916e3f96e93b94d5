using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrateTor
{
    static class Program
    {
        [DllImport("kernel32")]
        private static extern int GetACP();
		
        /// <summary>
        /// 해당 응용 프로그램의 주 진입점입니다.
        /// </summary>
        [STAThread]
        static void Main()
        {

            // 권한 획득
            AdminRelauncher.RelaunchIfNotAdmin();

            // MUTEX
            
            bool AppUser;
            // This runs after the elevation check, so an unelevated copy exits before it takes the
            // mutex. AppUser is true only for the first instance holding "BrateTor".
            Mutex mutex = new Mutex(true, "BrateTor", out AppUser);

            if (AppUser)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new FrmMain());
                mutex.ReleaseMutex();
            }
            else
            {
                FrmResultDisplay frmResult = new FrmResultDisplay();
                // Only ANSI code pages 949 and 1252 set a title and message. Any other code page
                // shows the dialog without these texts.
                switch (GetACP())
                {
                    case 949:
                        frmResult.PassTitle = "TELRADOR 웹 SDK";
                        frmResult.Passvalue = "프로그램이 이미 실행 중입니다...";
                        break;
                    case 1252:
                        frmResult.PassTitle = "TELRADOR WebSDK";
                        frmResult.Passvalue = "Program is already running...";
                        break;
                }

                frmResult.setDisplayCancel(0);
                frmResult.ColorTop = System.Drawing.Color.FromArgb(255, 0, 0);
                frmResult.ColorBottom = System.Drawing.Color.FromArgb(255, 0, 0);
                frmResult.ShowDialog();

                Application.ExitThread();
            }
        }
    }
}
