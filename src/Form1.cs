/*
 * Builds the main window with a File menu. Each of its two items asks for a file, then passes the
 * dialog and the form's single CalDataSet to Module1 to load or save. Cancelling a dialog does
 * nothing.
 */
using System;
using System.Windows.Forms;

namespace VNAR3
{
    /// <summary>
    /// The main window. It owns the fixture calibration and hands the File menu's load and save
    /// on to Module1.
    /// </summary>
    internal class Form1 : Form
    {
        internal CalDataSet Cal = new CalDataSet();

        /// <summary>
        /// The command-line pointer is accepted but not read here; the constructor only sets the
        /// caption and builds the menu.
        /// </summary>
        internal unsafe Form1(sbyte* cmdLine)
        {
            Text = "VNAR3";
            MenuItem file = new MenuItem("&File");
            file.MenuItems.Add("&Load Fixture Cal...", LoadFixtureCal_Click);
            file.MenuItems.Add("&Save Fixture Cal...", SaveFixtureCal_Click);
            Menu = new MainMenu(new MenuItem[] { file });
        }

        private void LoadFixtureCal_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                // The whole dialog goes to Module1, not just its file name.
                Module1.LoadCalDataSet(dialog, Cal);
            }
        }

        private void SaveFixtureCal_Click(object sender, EventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                Module1.SaveCalDataSet(dialog, Cal);
            }
        }
    }
}
