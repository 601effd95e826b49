using System;
using System.Windows.Forms;

namespace TempMonViewer
{
    static class Program
    {
        /// <summary>
        /// Loads the settings and opens the main window
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string ErrorMessage;
            if (!TempMonViewerSettingsManager.LoadSettings(out ErrorMessage))
            {
                MessageBox.Show(ErrorMessage, "TempMonViewer", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Application.Run(new MainForm());
        }
    }
}
