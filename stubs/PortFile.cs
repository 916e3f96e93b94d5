// Stand-in for a printer port: the printer SDK stand-ins (LKPrint, ZPLPRINT) write into a file
// instead of a device, so that what a printer would be sent can be read back.
using System;
using System.IO;
using System.Text;

namespace BrateTor
{
    internal class PortFile
    {
        private FileStream file;

        public bool IsOpen
        {
            get { return file != null; }
        }

        /// <summary>Opens the file named by port for appending; 0 on success, -1 when it can't be opened.</summary>
        public long Open(string port)
        {
            Close();
            try
            {
                file = new FileStream(port, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>0, or -1 when no port is open.</summary>
        public long Close()
        {
            if (file == null)
            {
                return -1;
            }
            file.Dispose();
            file = null;
            return 0;
        }

        public int Write(byte[] data, int length)
        {
            if (file == null)
            {
                return -1;
            }
            file.Write(data, 0, length);
            return 0;
        }

        public void Flush()
        {
            if (file != null)
            {
                file.Flush();
            }
        }

        /// <summary>Records a call that the printer would render, as name(arg,arg,...), and answers 0.</summary>
        public int Call(string name, params object[] args)
        {
            byte[] line = Encoding.UTF8.GetBytes(name + "(" + string.Join(",", args) + ")\n");
            Write(line, line.Length);
            Flush();
            return 0;
        }
    }
}
