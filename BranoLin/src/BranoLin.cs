/*
 * Shows a form where the user picks a package file path, a set of collection categories and a
 * start date, then hands them to an IVeldaLin engine that collects and reports back through
 * OnProgress and OnCompletion. The constructor only localizes texts and stores the values it is
 * given; the engine, the marshalling delegates and the system menu are created in the Load
 * handler, and every engine call relies on that having run. SetProgress and SetCompletion check
 * InvokeRequired and re-run on the UI thread through delegates, so engine callbacks may arrive on
 * any thread. Window position, last path, the driver-logging warning and the logging-restore
 * choice persist as values under one HKEY_CURRENT_USER key. EnableCollection toggles the inputs
 * against the Cancel button, and buttonCancel.Enabled is what closing and the run-as menu command
 * read to tell whether a collection is running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VeldaLin;

namespace BranoLin
{
    public partial class BranoLin : Form, ICallback
    {
        /// <summary>
        /// Every visible text is looked up here by resource ID through GetString; the same manager
        /// is passed by reference to the about box.
        /// </summary>
        ResourceManager m_ResourceManager = new ResourceManager("BranoLin.BranoLinLang", Assembly.GetExecutingAssembly());
        /// <summary>
        /// IDs of the items added to the window's system menu, numbered 256 to 260 in a row;
        /// WndProc matches the WParam of WM_SYSCOMMAND against them.
        /// </summary>
        private const int m_AboutID = 256;
        private const int m_RunAsID = m_AboutID + 1;
        private const int m_RestoreLogID = m_RunAsID + 1;
        private const int m_HelpID = m_RestoreLogID + 1;
        private const int m_ClearLogID = m_HelpID + 1;
        /// <summary>
        /// Kept so SetCompletion and SetProgress can Invoke themselves on the UI thread; both are
        /// created in Load before the engine is.
        /// </summary>
        private SetCompletionCallback m_SetCompletionDelegate;
        private SetProgressCallback m_SetProgressDelegate;
        /// <summary>
        /// Null until Load builds it; FormClosing checks for null so a failed start can still
        /// close.
        /// </summary>
        private IVeldaLin m_iEngine;
        /// <summary>
        /// Values from the constructor that Load applies: an empty path means the MRU registry
        /// value, UInt32.MaxValue as filter means the engine's own setting, and
        /// DateTimePicker.MinimumDateTime means the engine's start time.
        /// </summary>
        private String m_initFilePath;
        private UInt32 m_initFilter;
        private DateTime m_initDT;   
        /// <summary>
        /// When set, Load minimizes and starts collecting at once; Collect clears it after its
        /// first use so later runs read the check boxes.
        /// </summary>
        bool m_bSilent;
        /// <summary>
        /// When set, the form skips the overwrite prompt, the MRU save, elevation and the tray
        /// icon, and closes itself after a collection ends or fails.
        /// </summary>
        bool m_bEmbedded;
        /// <summary>
        /// Lower-cased name last picked in the Save dialog; Collect skips its own overwrite
        /// question for that exact path and then empties this field.
        /// </summary>
        String m_strBrowsedFile;
        /// <summary>
        /// Three flags decide whether closing asks about keeping the logging change: the current
        /// restore choice, whether any choice was stored in the registry, and whether the question
        /// was already asked this session.
        /// </summary>
        bool m_bRestoreLoggingLevelOnExit;
        bool m_bRestoreConfiguredOnStart = true;
        bool m_bRestoreWarned;
        /// <summary>
        /// Set by the first Load so its body never runs twice for this form.
        /// </summary>
        bool m_bLoaded;
        /// <summary>
        /// Created on the first ShowToolTip call, owned by components and disposed with them.
        /// </summary>
        ToolTip m_toolTip;

        /// <summary>
        /// No engine call happens here; the arguments are only stored and take effect in Load.
        /// </summary>
        public BranoLin(ref String strFile,           
                           UInt32 nFilter,
                           ref DateTime dtFilter,
                           bool bSilent,
                           bool bEmbedded)
        {
            InitializeComponent();
            // ModifySystemMenu adds the Help item only if the file at this path exists.
            helpProvider.HelpNamespace = HelpFileFullPath;
            // Mirrors the form and the date picker when the UI culture reads right to left.
            RightToLeft = dateTimePicker.RightToLeft = System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? RightToLeft.Yes : RightToLeft.No;
            dateTimePicker.RightToLeftLayout = this.RightToLeftLayout = System.Globalization.CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft;

            Text = GetString("IDS_APP_TITLE");
            labelPackagePath.Text = GetString("IDS_PACKAGE_NAME");
            buttonBrowse.Text = GetString("IDS_BROWSE");
            labelColItems.Text = GetString("IDS_COLLECTION_ITEMS");
            labelStartTime.Text = GetString("IDS_START_TIME");
            buttonSelectAll.Text = GetString("IDS_SELECT_ALL");
            buttonClearAll.Text = GetString("IDS_CLEAR_ALL");
            buttonCollect.Text = GetString("IDS_COLLECT");
            buttonCancel.Text = GetString("IDS_CANCEL");
            notifyIcon.Text = Text;
            notifyIcon.BalloonTipTitle = Text;
            notifyIcon.BalloonTipText = GetString("IDS_BALLOON_TEXT");

            // The gap between text box and Browse button, after resources are applied, is reused
            // between label and box so the box fills what the localized label leaves. Example:
            // label right 90, Browse left 300, box right 294 gives gap 6, box left 96 and width
            // 300 - 6 - 96 = 198.
            int gap = buttonBrowse.Left - textBoxPackagePath.Right;
            textBoxPackagePath.Left = labelPackagePath.Right + gap;
            textBoxPackagePath.Width = buttonBrowse.Left - gap - textBoxPackagePath.Left;

            // Order matters: item i stands for the filter bit FilterMaskBase << i, so these four
            // use bits 24 to 27.
            checkedListBox.Items.AddRange(new object[] { GetString("IDS_CATEGORY_APP"), 
                                                         GetString("IDS_CATEGORY_DRV"), 
                                                         GetString("IDS_CATEGORY_DEV"),
                                                         GetString("IDS_CATEGORY_SYS") });
            
            m_initFilePath = strFile; 
            m_initFilter = nFilter;
            m_initDT = dtFilter;
            m_bSilent = bSilent;
            m_bEmbedded = bEmbedded;
        }

        /// <summary>
        /// Engine callback; writes "source --&gt; destination" to the status bar through
        /// SetProgress, which marshals to the UI thread.
        /// </summary>
        public void OnProgress(String strSrc, String strDest)
        {
            Console.WriteLine("OnProgress - from {0} to {1})", strSrc, strDest);
            SetProgress(strSrc + " --> " + strDest);
        }

        /// <summary>
        /// A null path with zero count is how SetCompletion tells a finished log clearing from a
        /// finished collection.
        /// </summary>
        public void OnCompletion(String strPackagePath, UInt32 uiCollected)
        {
            SetCompletion(strPackagePath, uiCollected);
        }

        /// <summary>
        /// Runs once and in this order: position, restore choice, system menu (which shows that
        /// choice), engine, then inputs filled from arguments or engine, and finally either a
        /// silent collection or the driver-logging warning.
        /// </summary>
        private void BranoLin_Load(Object sender, EventArgs e)
        {
            // Load's work runs once for the form. Mono raises Load again when a ShowInTaskbar
            // change makes the window anew; Windows does not.
            if (m_bLoaded)
            {
                return;
            }
            m_bLoaded = true;

            try
            {
                // Stored position, 200 if absent, is clamped to the primary screen's working area.
                // Example: right edge 1920, width 400, x 1700 gives 1700 + 400 > 1920, so x
                // becomes 1519. Any conversion failure puts the form at 200,200.
                Int32 x = Convert.ToInt32(GetRegValue(AppKey, LocationXValueName, 200));
                Int32 y = Convert.ToInt32(GetRegValue(AppKey, LocationYValueName, 200));

                if (x < Screen.PrimaryScreen.WorkingArea.Left)
                {
                    x = Screen.PrimaryScreen.WorkingArea.Left;
                }
                else if(x + Width > Screen.PrimaryScreen.WorkingArea.Right)
                {
                    x = Screen.PrimaryScreen.WorkingArea.Right - Width - 1;
                }

                if (y < Screen.PrimaryScreen.WorkingArea.Top)
                {
                    y = Screen.PrimaryScreen.WorkingArea.Top;
                }
                else if (y + Height > Screen.PrimaryScreen.WorkingArea.Bottom)
                {
                    y = Screen.PrimaryScreen.WorkingArea.Bottom - Height - 1;
                }

                Location = new System.Drawing.Point(x, y);
            }
            catch(Exception)
            {
                Location = new System.Drawing.Point(200, 200);
            }

            try
            {
                // Nothing stored reads as NotConfigured, which clears both flags so closing will
                // ask; any other stored value counts as a choice already made.
                Int32 i = Convert.ToInt32(GetRegValue(AppKey, RestoreLogLevelOnExitValueName, (int)LoggingLevelRestoration.NotConfigured));
                m_bRestoreLoggingLevelOnExit = ((int)LoggingLevelRestoration.OnExit == i);
                m_bRestoreConfiguredOnStart = ((int)LoggingLevelRestoration.NotConfigured != i);
            }
            catch(Exception)
            {
                m_bRestoreLoggingLevelOnExit = false; 
                m_bRestoreConfiguredOnStart = false;
            }

            try
            {
                ModifySystemMenu();
                m_SetCompletionDelegate = new SetCompletionCallback(SetCompletion);
                m_SetProgressDelegate = new SetProgressCallback(SetProgress);
                // Callbacks are registered before any engine call that could raise them.
                m_iEngine = new CVeldaLin();
                m_iEngine.RegisterDelegateProgressCallback(OnProgress);
                m_iEngine.RegisterDelegateCompletionCallback(OnCompletion);
                try
                {
                    // Setting Value raises ValueChanged, which clamps a future date to today; if
                    // the engine throws, today is used.
                    dateTimePicker.Value = (DateTimePicker.MinimumDateTime == m_initDT) ? m_iEngine.GetStartTime() : m_initDT; 
                }
                catch(Exception)
                {
                    dateTimePicker.Value = System.DateTime.Today;
                }

                // UInt32.MaxValue marks a filter that was not given, so the engine's stored
                // selection is used.
                if (m_initFilter == UInt32.MaxValue)
                {
                    m_initFilter = m_iEngine.GetObjectsToCollect();
                }

                // Checks each item whose bit is set. Example: filter 0x05000000 checks items 0 and
                // 2.
                UInt32 i_mask = FilterMaskBase;
                for (int i = 0; i < checkedListBox.Items.Count; i++, i_mask <<= 1)
                {
                    checkedListBox.SetItemChecked(i, ((m_initFilter & i_mask) != 0));
                }

                EnableCollection(true); //to make buttonCollect enabled if necessary

                try
                {
                    // Setting Text raises TextChanged, which re-evaluates the Collect button; a
                    // registry failure leaves the box empty.
                    textBoxPackagePath.Text = (m_initFilePath.Length == 0) ? GetRegValue(AppKey, MRUValueName, "") : m_initFilePath;
                }
                catch(Exception)
                {
                    textBoxPackagePath.Clear();
                }

                textBoxPackagePath.Focus();
                
                StatusText = "IDS_COLLECTION_HELP";

                // Minimizing first moves the form to the tray before the collection starts with
                // m_initFilter.
                if(m_bSilent)
                {
                    WindowState = FormWindowState.Minimized;
                    Minimize(true);
                    Collect();
                }
                else
                {
                    // The warning repeats at each start until the user answers No, which stores 1;
                    // answering Yes stores nothing.
                    bool bDriverLoggingWarned = false;
                    try
                    {
                        bDriverLoggingWarned = (1 == Convert.ToInt32(GetRegValue(AppKey, DriverLoggingWarned, 0)));
                    }
                    catch(Exception)
                    {
                        bDriverLoggingWarned = false;
                    }

                    if ((false == bDriverLoggingWarned) &&
                        (DialogResult.No == MessageBoxEx.Show(this, GetString("IDS_INFO_DRIVERLOGGING"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1)))
                    {
                        Registry.SetValue(AppKey, DriverLoggingWarned, 1, RegistryValueKind.DWord);
                    }
                }
            }
            catch (Exception exc)
            {
                // Any failure while setting up the engine or its inputs is logged, reported and
                // closes the form.
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
                MessageBoxEx.Show(this, GetString("IDS_ERR_ENGINE_INIT_FAILURE"), Text, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
                Close();
            }
        }

        /// <summary>
        /// Runs from Load and again each time the window comes back from the tray, since the
        /// ShowInTaskbar change can rebuild the window and its system menu.
        /// </summary>
        private void ModifySystemMenu()
        {
            try
            {
                // A form without a system menu throws NoSystemMenuException, which is caught at
                // the end so the form simply lacks these items.
                SystemMenu sysMenu = SystemMenu.FromForm(this);

                sysMenu.AppendSeparator();
                sysMenu.AppendMenu(m_RestoreLogID, GetString("IDS_RESTORE_LOGGING_LEVEL"));
                // The check mark reflects m_bRestoreLoggingLevelOnExit, which Load reads from the
                // registry before calling this method.
                sysMenu.CheckMenuItem(m_RestoreLogID, m_bRestoreLoggingLevelOnExit);
                sysMenu.AppendSeparator();
                // Run-as is offered only when not elevated; a failure getting the shield bitmaps
                // leaves the item without icons.
                if (false == Program.IsRunAsAdmin())
                {
                    sysMenu.AppendMenu(m_RunAsID, GetString("IDS_RUNAS_MENU"));
                    try
                    {
                        sysMenu.SetMenuItemBitmaps(m_RunAsID,
                                                   StockIcon.GetBitmapSource(StockIconIdentifier.Shield, StockIconOptions.Small).GetHbitmap(),
                                                   StockIcon.GetBitmapSource(StockIconIdentifier.Shield, StockIconOptions.Small | StockIconOptions.Selected).GetHbitmap());
                    }
                    catch (Exception) { }
                }

                // Help appears only when the file chosen by HelpFileFullPath exists.
                if (File.Exists(helpProvider.HelpNamespace))
                {
                    sysMenu.AppendMenu(m_HelpID, GetString("IDS_HELP_MENU"));
                }

                sysMenu.AppendMenu(m_AboutID, GetString("IDS_ABOUT_MENU"));
                Icon aboutIcon = new Icon(Icon, 16, 16);
                sysMenu.SetMenuItemBitmaps(m_AboutID, aboutIcon.ToBitmap().GetHbitmap(), aboutIcon.ToBitmap().GetHbitmap());
            }
            catch (NoSystemMenuException) { }
        }

        /// <summary>
        /// Order: stop a running collection (user closes must confirm, other close reasons cancel
        /// without asking), settle the logging change for a user close of a non-embedded form,
        /// release the engine, then save settings.
        /// </summary>
        private void BranoLin_FormClosing(Object sender, FormClosingEventArgs e)
        {
            if (null != m_iEngine)
            {
                // Cancel being enabled means a collection is running; declining the confirmation
                // cancels the close and leaves it running.
                if (true == buttonCancel.Enabled)
                {
                    if ((e.CloseReason != CloseReason.UserClosing) || (ConfirmClosing()))
                    {
                        CancelCollection();                     
                    }
                    else
                    {
                        e.Cancel = true;
                        return;
                    }
                }

                // Only a user close of a standalone form asks about or keeps the logging change;
                // other closes skip KeepLoggingChange.
                if ((false == m_bEmbedded) &&
                    (CloseReason.UserClosing == e.CloseReason))
                {
                    // Asked only when nothing was stored, restore is off and the question was not
                    // yet put this session; answering No turns restore on.
                    if ((false == m_bRestoreLoggingLevelOnExit) &&
                        (false == m_bRestoreConfiguredOnStart) &&
                        (false == m_bRestoreWarned))
                    {
                        m_bRestoreLoggingLevelOnExit = (DialogResult.No == MessageBoxEx.Show(this, GetString("IDS_RESTORE_TBDLOGGING"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1));
                    }

                    if (false == m_bRestoreLoggingLevelOnExit)
                    {
                        // Called only when the user keeps the change; otherwise Cleanup is left to
                        // handle the logging level.
                        m_iEngine.KeepLoggingChange();
                    }
                }

                // Runs for every close once the engine exists.
                m_iEngine.Cleanup();
            }

            // Position and restore choice are written only on user closes, so a system shutdown
            // leaves the previous values.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                Registry.SetValue(AppKey, RestoreLogLevelOnExitValueName, m_bRestoreLoggingLevelOnExit, RegistryValueKind.DWord);
                Registry.SetValue(AppKey, LocationXValueName, Location.X, RegistryValueKind.DWord);
                Registry.SetValue(AppKey, LocationYValueName, Location.Y, RegistryValueKind.DWord);
            }
        }

        private void buttonCollect_Click(object sender, EventArgs e)
        {
            Collect();
        }

        /// <summary>
        /// strID is a resource ID. The text goes to the status bar and to the window's tooltip, shown
        /// for 2 seconds. The tooltip is made once and disposed with the window.
        /// </summary>
        private void ShowToolTip(Control control, string strID)
        {
            string strMsg = GetString(strID);
            toolStripStatusLabel.Text = strMsg;
            if (null == m_toolTip)
            {
                m_toolTip = new ToolTip(components);
            }
            m_toolTip.SetToolTip(control, strMsg);
            m_toolTip.Show(strMsg, control, 2000);
        }

        /// <summary>
        /// Validates the path and selection, records the path, disables inputs, may start an
        /// elevated copy, then starts the engine; a true result means completion arrives later
        /// through OnCompletion.
        /// </summary>
        private void Collect()
        {
            try
            {
                StatusText = null;

                // The cleaned path is written back so the box shows what will actually be used.
                String strFile = CleanupPath(textBoxPackagePath.Text);
                textBoxPackagePath.Text = strFile; 

                UInt32 uiFilter = 0;
                if (m_bSilent)
                {
                    uiFilter = m_initFilter;
                    m_bSilent = false; // skip this for subsequent collection
                }
                else
                {
                    foreach (int i in checkedListBox.CheckedIndices)
                    {
                        // Builds the filter from checked items. Example: items 0 and 3 give
                        // 0x01000000 + 0x08000000 = 0x09000000.
                        uiFilter += FilterMaskBase << i;
                    }
                }

                try
                {
                    // Path.GetDirectoryName throws on invalid characters and returns null for a
                    // root, which fails this check; the thrown message is a resource ID that
                    // ShowToolTip looks up.
                    if(!Directory.Exists(Path.GetDirectoryName(strFile)))
                    {
                        throw new Exception("IDS_ERR_INVALID_PATH");
                    }
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc.Message);
                    Console.WriteLine(exc.StackTrace);
                    WindowState = FormWindowState.Normal;
                    textBoxPackagePath.SelectAll();
                    textBoxPackagePath.Focus();
                    ShowToolTip(textBoxPackagePath, exc.Message);
                    return;
                }

                if (false == m_bEmbedded)
                {
                    // Both sides are lower case, so a browsed file differing only in case is not
                    // asked about again; the prompt defaults to No.
                    if ((strFile.ToLower() != m_strBrowsedFile) && (File.Exists(strFile)))
                    {
                        WindowState = FormWindowState.Normal;
                        if (DialogResult.Yes != MessageBoxEx.Show(this,
                                                                  String.Format(GetString("IDS_CONFIRM_OVERWRITE"), Path.GetFileName(strFile)),
                                                                  GetString("IDS_CONFIRM_OVERWRITE_TITLE"),
                                                                  MessageBoxButtons.YesNo,
                                                                  MessageBoxIcon.Warning,
                                                                  MessageBoxDefaultButton.Button2))
                        {
                            return;
                        }
                    }
                }

                m_strBrowsedFile = "";
                
                if (false == m_bEmbedded)
                {
                    // The MRU is saved before collecting, so it holds the path even if the
                    // collection then fails.
                    Registry.SetValue(AppKey, MRUValueName, strFile);
                }

                notifyIcon.Text = GetString("IDS_COLLECTING");

                EnableCollection(false);

                // A standalone, unelevated form starts an elevated copy with the date, filter and
                // a package path in the temp folder; if that copy starts, bit 30 is added to the
                // filter this engine gets.
                if((false == m_bEmbedded) && (false == Program.IsRunAsAdmin()))
                {
                    String[] arrayArgs = new String[7];
                    arrayArgs[0] = "-b";
                    arrayArgs[1] = "-d";
                    // The "s" format writes the date as yyyy-MM-ddTHH:mm:ss.
                    arrayArgs[2] = String.Format("{0:s}", dateTimePicker.Value);
                    arrayArgs[3] = "-f";
                    arrayArgs[4] = uiFilter.ToString();
                    arrayArgs[5] = "-p";
                    arrayArgs[6] = Path.Combine(Path.GetTempPath(), "JaldetoAdminLogs.zip");
                    if(Program.RunAsAdmin(true, arrayArgs))
                    {
                        uiFilter |= (0x01 << 30);
                    }
                }
                
                m_iEngine.SetObjectsToCollect(uiFilter);
                m_iEngine.SetStartTime(this.dateTimePicker.Value);
                // On false no callback follows, so the form restores its inputs here; after the
                // assignment StatusText holds the localized text, which the tray icon also shows.
                if (!m_iEngine.Collect(strFile))
                {
                    StatusText = "IDS_COLLECTION_FAILED";
                    notifyIcon.Text = StatusText;
                    EnableCollection(true);
                }
            }
            catch (Exception exc)
            {
                // An embedded form closes on any failure; a standalone one shows the message and
                // re-enables its inputs.
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
                if (m_bEmbedded)
                {
                    Close();
                }
                else
                {
                    toolStripStatusLabel.Text = exc.Message;
                    notifyIcon.Text = GetString("IDS_COLLECTION_FAILED");
                    EnableCollection(true);
                }
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            CancelCollection();
        }

        /// <summary>
        /// Stops the engine, restores the inputs and reports the cancel; FormClosing and the run-as
        /// command call this as well as the Cancel button.
        /// </summary>
        private void CancelCollection()
        {
            //disable buttonCancel to guarantee FormClosing event fires only once
            this.buttonCancel.Enabled = false;

            m_iEngine.CancelCollection();
            EnableCollection(true);
            StatusText = "IDS_COLLECTION_CANCELLED";
        }

        /// <summary>
        /// Any edit clears the old status and re-evaluates whether Collect can be pressed.
        /// </summary>
        private void textBoxPackagePath_TextChanged(object sender, EventArgs e)
        {
            StatusText = null;
            buttonCollect.Enabled = ShouldEnableCollectBtn;
        }

        /// <summary>
        /// The dialog starts at the folder and name in the text box; on OK the box is updated,
        /// which raises TextChanged.
        /// </summary>
        private void buttonBrowse_Click(object sender, EventArgs e)
        {
            StatusText = null;

            SaveFileDialog fileDialog = new SaveFileDialog();
            fileDialog.Title = GetString("IDS_FILE_DIALOG_TITLE");
            fileDialog.Filter = GetString("IDS_FILE_DIALOG_FILTER");
            if (textBoxPackagePath.TextLength > 0)
            {
                // A path with invalid characters makes these throw; the dialog then opens with no folder
                // or name.
                try
                {
                    fileDialog.InitialDirectory = Path.GetDirectoryName(textBoxPackagePath.Text);
                    fileDialog.FileName = Path.GetFileName(textBoxPackagePath.Text);
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc.Message);
                    Console.WriteLine(exc.StackTrace);
                }
            }

            if (DialogResult.OK == fileDialog.ShowDialog())
            {
                textBoxPackagePath.Text = fileDialog.FileName;
                // Stored lower case to match Collect's lower-cased comparison.
                m_strBrowsedFile = fileDialog.FileName.ToLower();
            }
        }

        private void buttonSelectAll_Click(object sender, EventArgs e)
        {
            EnableSelections(true);
        }

        private void buttonClearAll_Click(object sender, EventArgs e)
        {
            EnableSelections(false);
        }

        /// <summary>
        /// Checks or unchecks every category, then refreshes the three buttons from the new state.
        /// </summary>
        private void EnableSelections(bool bEnable)
        {
            this.StatusText = null;
            for (int i = 0; i < checkedListBox.Items.Count; i++)
            {
                checkedListBox.SetItemChecked(i, bEnable);
            }
            UpdateBtns();
        }

        /// <summary>
        /// Both handlers recompute the buttons from CheckedIndices after the user works the list.
        /// </summary>
        private void checkedListBox_SelectedValueChanged(object sender, EventArgs e)
        {
            this.UpdateBtns();
        }

        private void checkedListBox_DoubleClick(object sender, EventArgs e)
        {
            this.UpdateBtns();
        }

        /// <summary>
        /// Collect needs a path and at least one category; Select All is disabled when all are
        /// checked, Clear All when none are.
        /// </summary>
        private void UpdateBtns()
        {
            buttonCollect.Enabled = ShouldEnableCollectBtn;
            buttonSelectAll.Enabled = !AllSelected;
            buttonClearAll.Enabled = (checkedListBox.CheckedIndices.Count > 0);
        }

        /// <summary>
        /// An embedded form never asks; the standalone question defaults to No, so a careless Enter
        /// keeps the collection.
        /// </summary>
        private bool ConfirmClosing()
        {
            return m_bEmbedded || (DialogResult.Yes == MessageBoxEx.Show(this, GetString("IDS_CLOSE_WARNING"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2));
        }

        /// <summary>
        /// Handles the added system menu items; base.WndProc still runs afterwards so the standard
        /// commands such as move and close keep working.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_SYSCOMMAND = 0x0112;
            if (m.Msg == WM_SYSCOMMAND)
            {
                switch (m.WParam.ToInt32())
                {
                    case m_AboutID:
                        using (BranoLinAbout aboutBox = new BranoLinAbout(ref m_ResourceManager))
                        {
                            aboutBox.ShowDialog(this);
                        }
                        break;

                    // A running collection is cancelled only after confirmation; declining leaves
                    // the menu command without effect.
                    case m_RunAsID:
                        if (buttonCancel.Enabled)
                        {
                            if (ConfirmClosing())
                            {
                                CancelCollection();
                            }
                            else
                            {
                                break;
                            }
                        }

                        if ((false == m_bRestoreLoggingLevelOnExit) &&
                            (false == m_bRestoreConfiguredOnStart) &&
                            (false == m_bRestoreWarned))
                        {
                            // m_bRestoreWarned is set before asking so the close that follows a
                            // successful elevation does not ask again.
                            m_bRestoreWarned = true;
                            m_bRestoreLoggingLevelOnExit = (DialogResult.No == MessageBoxEx.Show(this, GetString("IDS_RESTORE_TBDLOGGING"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1));
                        }

                        if(Program.RunAsAdmin(false, null))
                        {
                            Close();
                        }
                        break;

                    // Toggles the restore choice. Turning it off asks once per session; answering
                    // No turns it back on. Example: true becomes false, the user says No, it ends
                    // as true and the check mark stays.
                    case m_RestoreLogID:
                        m_bRestoreLoggingLevelOnExit = !m_bRestoreLoggingLevelOnExit;
                        if ((false == m_bRestoreLoggingLevelOnExit) &&
                            (false == m_bRestoreWarned))
                        {
                            m_bRestoreWarned = true;
                            if (DialogResult.No == MessageBoxEx.Show(this, GetString("IDS_RESTORE_TBDLOGGING"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1))
                            {
                                m_bRestoreLoggingLevelOnExit = true;
                            }
                        }
                        
                        try
                        {
                            SystemMenu.FromForm(this).CheckMenuItem(m_RestoreLogID, m_bRestoreLoggingLevelOnExit);
                        }
                        catch (NoSystemMenuException) { }
                        break;

                    case m_HelpID:
                        Help.ShowHelp(this, helpProvider.HelpNamespace);
                        break;

                    // Disables inputs and Cancel while the engine clears logs; its completion
                    // arrives as a null path with zero count.
                    case m_ClearLogID:
                        notifyIcon.Text = GetString("IDS_CLEARING");
                        EnableCollection(false);
                        buttonCancel.Enabled = false;
                        m_iEngine.CleanLogFiles();
                        break;
                }
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// On a foreign thread it re-runs itself on the UI thread through Invoke. Otherwise it
        /// reports the result, gives the current user full control of the package file when
        /// embedded or elevated, closes an embedded form, and for a standalone form restores the
        /// window and offers to open the result.
        /// </summary>
        private void SetCompletion(String strResult, UInt32 uiResult)
        {
            if (labelPackagePath.InvokeRequired)
            {
                this.Invoke(m_SetCompletionDelegate, new object[] { strResult, uiResult });
            }
            else
            {
                // A null path with zero count is the log-clearing completion; it gets no result
                // prompt.
                bool bClear = (strResult == null) && (uiResult == 0);

                if (bClear)
                {
                    Console.WriteLine("OnCompletion(clear log)");
                    StatusText = "IDS_CLEARLOG_FINISHED";
                }
                else
                {
                    Console.WriteLine("OnCompletion(strPackagePath = {0}, uiCollected = {1:X})", strResult, uiResult);
                    StatusText = (0 != uiResult) ? "IDS_COLLECTION_FINISHED" : "IDS_COLLECTION_FAILED";
                }

                // The file named in the text box is the one whose access rules are changed;
                // failures are only logged.
                if(m_bEmbedded || Program.IsRunAsAdmin())
                {
                    try
                    {
                        FileInfo logFile = new FileInfo(textBoxPackagePath.Text);
                        FileSecurity logFileAcl = logFile.GetAccessControl();
                        logFileAcl.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.FullControl, AccessControlType.Allow));
                        logFile.SetAccessControl(logFileAcl);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine(exc.Message);
                        Console.WriteLine(exc.StackTrace);
                    }

                    if (m_bEmbedded)
                    {
                        Close();
                        return;
                    }
                }

                // Restoring the window raises Resize, which brings it back from the tray.
                WindowState = FormWindowState.Normal;
                notifyIcon.Text = Text;
                EnableCollection(true);

                if (false == bClear)
                {
                    CompletedPrompt(strResult, uiResult);
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread, re-invoking itself there when called from another.
        /// </summary>
        private void SetProgress(String strStatus)
        {
            if (labelPackagePath.InvokeRequired)
            {
                this.Invoke(m_SetProgressDelegate, new object[] { strStatus });
            }
            else
            {
                toolStripStatusLabel.Text = strStatus;
            }
        }

        /// <summary>
        /// Inputs follow bEnable and Cancel the opposite, so exactly one of collecting and
        /// cancelling is available; the three action buttons also depend on the current path and
        /// checks.
        /// </summary>
        private void EnableCollection(bool bEnable)
        {
            labelPackagePath.Enabled = bEnable;
            textBoxPackagePath.Enabled = bEnable;
            buttonBrowse.Enabled = bEnable;
            labelColItems.Enabled = bEnable;
            checkedListBox.Enabled = bEnable;
            labelStartTime.Enabled = bEnable;
            dateTimePicker.Enabled = bEnable;
            buttonSelectAll.Enabled = (bEnable && !AllSelected);
            buttonClearAll.Enabled = (bEnable && checkedListBox.CheckedIndices.Count > 0);
            buttonCollect.Enabled = bEnable && ShouldEnableCollectBtn;
            buttonCancel.Enabled = !bEnable;
        }

        /// <summary>
        /// On Yes a success opens Explorer with the package selected and a failure opens strResult
        /// with its associated program; errors are only logged.
        /// </summary>
        private void CompletedPrompt(String strResult, UInt32 uiResult)
        {
            try
            {
                if (DialogResult.Yes == MessageBoxEx.Show(this,
                                                          String.Format(GetString((0 != uiResult) ? "IDS_SUCCESS_INFO" : "IDS_FAIL_INFO"), Path.GetFileName(strResult)),
                                                          Text,
                                                          MessageBoxButtons.YesNo,
                                                          (0 != uiResult) ? MessageBoxIcon.Information : MessageBoxIcon.Warning,
                                                          MessageBoxDefaultButton.Button1))
                {
                    Process process = new Process();
                    if (0 != uiResult)
                    {
                        process.StartInfo.FileName = "explorer.exe";
                        process.StartInfo.CreateNoWindow = true;
                        process.StartInfo.Arguments = @"/select," + strResult;
                    }
                    else
                    {
                        process.StartInfo.FileName = strResult;
                    }
                    process.Start();
                    process.Dispose();
                }
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                Console.WriteLine(exc.StackTrace);
            }
        }

        /// <summary>
        /// The setter takes a resource ID and shows its text, null clears the bar; the getter
        /// returns the displayed text, not an ID.
        /// </summary>
        private String StatusText
        {
            get { return toolStripStatusLabel.Text; }
            set { toolStripStatusLabel.Text = (value == null) ? "" : GetString(value); }
        }

        /// <summary>
        /// True only with a non-empty path and at least one checked category.
        /// </summary>
        private bool ShouldEnableCollectBtn
        {
            get
            {
                return ((textBoxPackagePath.TextLength > 0) && (checkedListBox.CheckedIndices.Count > 0));
            }
        }

        private bool AllSelected
        {
            get
            {
                return (checkedListBox.CheckedIndices.Count == checkedListBox.Items.Count);
            }
        }

        private String GetString(String strId)
        {
            return m_ResourceManager.GetString(strId);
        }

        /// <summary>
        /// Bit of the first category; item i uses this value shifted left by i.
        /// </summary>
        private UInt32 FilterMaskBase
        {
            get
            {
                return 1 << 24;
            }
        }

        /// <summary>
        /// Full key path in the form the static Registry.GetValue and SetValue take.
        /// </summary>
        private String AppKey
        {
            get
            {
                return @"HKEY_CURRENT_USER\SOFTWARE\JalleTro Inc\Diagnostics Utility";
            }
        }

        private String MRUValueName
        {
            get
            {
                return "MRU";
            }
        }

        private String LocationXValueName
        {
            get
            {
                return "X";
            }
        }

        private String LocationYValueName
        {
            get
            {
                return "Y";
            }
        }

        private String RestoreLogLevelOnExitValueName
        {
            get
            {
                return "RestoreLogLevel";
            }
        }

        private String DriverLoggingWarned
        {
            get
            {
                return "DriverLoggingWarned";
            }
        }

        /// <summary>
        /// Uses the help file in a subfolder named after the two-letter UI language if it exists,
        /// else the one beside the executable. Example: for German it first tries the "de" folder.
        /// </summary>
        private String HelpFileFullPath
        {
            get
            {
                string appPath = System.IO.Path.GetDirectoryName(Application.ExecutablePath);
                string helpFileName = "JalleTro Diagnostics Utility Online Help.chm";
                string localPath = System.IO.Path.Combine(appPath, System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName);
                localPath = System.IO.Path.Combine(localPath, helpFileName);
                if (false == File.Exists(localPath))
                {
                    return System.IO.Path.Combine(appPath, helpFileName);
                }
                else
                {
                    return localPath;
                }
            }
        }

        /// <summary>
        /// Minimizing sends the form to the tray; any other state brings it back.
        /// </summary>
        private void BranoLin_Resize(Object sender, EventArgs e)
        {
            Minimize(FormWindowState.Minimized == WindowState);
        }

        /// <summary>
        /// An embedded form never shows in the taskbar or tray. The early return, when the tray
        /// icon already matches, avoids a repeated balloon and a repeated system menu rebuild.
        /// </summary>
        private void Minimize(bool bMin)
        {
            if (m_bEmbedded)
            {
                ShowInTaskbar = false;
                notifyIcon.Visible = false;
                return;
            }

            if (notifyIcon.Visible == bMin)
            {
                return;
            }

            ShowInTaskbar = !bMin;
            notifyIcon.Visible = bMin;
            if (bMin)
            {
                notifyIcon.ShowBalloonTip(500);
            }
            else
            {
                ModifySystemMenu();
            }
        }

        /// <summary>
        /// Doubled backslashes and spaces before a backslash are collapsed. "C:\\logs \out.zip"
        /// becomes "C:\logs\out.zip". The leading double backslash of a network path stays.
        /// </summary>
        private string CleanupPath(string strPath)
        {
            // Tested before collapsing, since collapsing turns the leading "\\" into one
            // backslash; the prefix adds it back. Example: "\\srv\\a" becomes "\srv\a", then
            // "\\srv\a".
            bool bNetwork = strPath.StartsWith(@"\\");
            strPath = ReplaceString(strPath, @"\\", @"\");
            strPath = ReplaceString(strPath, @" \", @"\");
            return bNetwork ? @"\" + strPath : strPath;
        }

        /// <summary>
        /// Loops because one Replace pass can leave the pattern. Example: four backslashes become
        /// two after one pass and one after the second.
        /// </summary>
        private string ReplaceString(string str, string strOld, string strNew)
        {
            while (str.Contains(strOld))
            {
                str = str.Replace(strOld, strNew);
            }
            return str;
        }

        /// <summary>
        /// Setting Normal raises Resize, which hides the tray icon and shows the taskbar button
        /// again.
        /// </summary>
        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// A future date is replaced by today with a tooltip; the assignment raises this handler
        /// again, which stops because today is not later than today.
        /// </summary>
        private void dateTimePicker_ValueChanged(object sender, EventArgs e)
        {
            StatusText = null;
            if (dateTimePicker.Value > System.DateTime.Today)
            {
                ShowToolTip(dateTimePicker, "IDS_FUTURE_DATE");
                dateTimePicker.Value = System.DateTime.Today;
            }
        }

        /// <summary>
        /// Registry.GetValue returns null for a missing key and defValue for a missing value; any
        /// exception also falls back to defValue, and a null defValue gives an empty string.
        /// </summary>
        private String GetRegValue(String key, String value, object defValue)
        {
            try
            {
                object objValue = Registry.GetValue(key, value, defValue);
                if (null != objValue) return objValue.ToString();
            }
            catch(Exception)
            {                
            }

            return (null == defValue) ? "" : defValue.ToString();
        }

        /// <summary>
        /// Signatures of SetCompletion and SetProgress, used by Invoke to re-enter them on the UI
        /// thread.
        /// </summary>
        private delegate void SetCompletionCallback(String strResult, UInt32 uiResult);
        private delegate void SetProgressCallback(String strStatus);
    }
}
