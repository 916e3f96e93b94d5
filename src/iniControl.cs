/*
 * Wraps the Windows private-profile API to read and write INI values, and checks whether a named
 * INI file exists in the current directory. getIni and setIni take the file path on each call and
 * turn exceptions into the text "Fail" or into false.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace BrateTor
{
    public class iniControl
    {
        /// <summary>
        /// 쓰기모드
        /// </summary>
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string lpAppName, string lpKeyName,
        string lpString, string lpFileFilePath);

        /// <summary>
        /// 읽기모드
        /// </summary>
        [DllImport("kernel32")]
        private static extern long GetPrivateProfileString(string lpAppName, string lpKeyName,
            int nDefault, string lpFileFilePath);

        /// <summary>
        /// getIni calls this overload, which takes a StringBuilder buffer and its size. The
        /// long-returning overload above takes an int default and no buffer.
        /// </summary>
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(
            string lpAppName,
            string lpKeyName,
            string lpDefault,
            StringBuilder lpReturnedString,
            int nSize,
            string lpFilePath);

        public string getIni(string lpAppName, string lpKeyName, string lpDefault, string filePath)
        {
            try
            {
                // The API writes at most the buffer's capacity, including the closing null, so a
                // value longer than 255 characters is cut.
                StringBuilder stringBuilder = new StringBuilder(256);
                // The returned count is ignored. When the key is missing, the API copies lpDefault
                // into the buffer.
                GetPrivateProfileString(lpAppName, lpKeyName, lpDefault, stringBuilder, stringBuilder.Capacity, filePath);
                return stringBuilder.ToString();
            }
            catch (Exception)
            {
                return "Fail";
            }
        }

        public bool setIni(string lpAppName, string lpKeyName, string lpValue, string filePath)
        {
            try
            {
                // The API's result is discarded, so true means only that no exception was thrown.
                WritePrivateProfileString(lpAppName, lpKeyName, lpValue, filePath);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// INI 파일이 없는지 확인한다.
        /// </summary>
        /// <param name="strFileName">확인할 파일명, 확장자는 .ini</param>
        /// <returns></returns>
        public bool createIni(string strFileName)
        {
            try
            {
                // The name gets ".ini" and is looked up in the current directory: "config" becomes
                // <current dir>\config.ini. True means the file is absent, and nothing is created
                // here.
                if (!File.Exists(Directory.GetCurrentDirectory() + "\\" + strFileName + ".ini"))
                {
                    return true;
                }
                return false;
            }
            catch (Exception)
            {
                // An exception during the check also gives false, the same answer as for an
                // existing file.
                return false;
            }
        }
    }
}
