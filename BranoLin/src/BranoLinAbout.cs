/*
 * Builds a fixed-size about box entirely in code, taking the caption, title and button texts from
 * the given resource manager and the version from the running assembly.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;

namespace BranoLin
{
    /// <summary>
    /// About dialog: the title and the version.
    /// </summary>
    public class BranoLinAbout : Form
    {
        /// <summary>
        /// Create the dialog with the texts of resourceManager.
        /// </summary>
        public BranoLinAbout(ref ResourceManager resourceManager)
        {
            Text = resourceManager.GetString("IDS_ABOUT_MENU");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // A dialog needs no maximize or minimize box and no taskbar button of its own.
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(300, 110);

            Label labelTitle = new Label();
            labelTitle.AutoSize = true;
            labelTitle.Location = new Point(12, 15);
            labelTitle.Text = resourceManager.GetString("IDS_APP_TITLE");

            Label labelVersion = new Label();
            labelVersion.AutoSize = true;
            labelVersion.Location = new Point(12, 40);
            // This is the version of the assembly that holds this class, printed in four parts
            // such as 1.2.0.0.
            labelVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            Button buttonOK = new Button();
            buttonOK.Location = new Point(208, 75);
            buttonOK.Text = resourceManager.GetString("IDS_OK");
            buttonOK.DialogResult = DialogResult.OK;
            // Enter and Esc both press OK, which ends a ShowDialog call with DialogResult.OK.
            AcceptButton = CancelButton = buttonOK;

            Controls.AddRange(new Control[] { labelTitle, labelVersion, buttonOK });
        }
    }
}
