using System.Drawing;
using System.Windows.Forms;

namespace BrateTor
{
    /// <summary>
    /// Result dialog: the message dialog with a coloured band across its top and its bottom, and a
    /// Cancel button that can be hidden.
    /// </summary>
    public class FrmResultDisplay : FrmRestart
    {
        private Panel pnlTop;
        private Panel pnlBottom;

        public FrmResultDisplay()
        {
            pnlTop = new Panel();
            pnlBottom = new Panel();
            pnlTop.Dock = DockStyle.Top;
            pnlTop.Height = 12;
            pnlBottom.Dock = DockStyle.Bottom;
            pnlBottom.Height = 12;
            Controls.Add(pnlTop);
            Controls.Add(pnlBottom);
        }

        public Color ColorTop
        {
            get { return pnlTop.BackColor; }
            set { pnlTop.BackColor = value; }
        }

        public Color ColorBottom
        {
            get { return pnlBottom.BackColor; }
            set { pnlBottom.BackColor = value; }
        }

        /// <summary>0 hides the Cancel button and centres OK, 1 shows it.</summary>
        public void setDisplayCancel(int iDisplay)
        {
            btnCancel.Visible = iDisplay > 0;
            btnOK.Left = iDisplay > 0 ? 110 : (ClientSize.Width - btnOK.Width) / 2;
        }
    }
}
