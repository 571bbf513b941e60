/*
 * Window that installs or removes a loader library for one running target program, which it finds
 * by process name. Install checks a version endpoint, stops the program, downloads the loader into
 * its Mono data folder, deletes one legacy file and restarts it. Uninstall stops the program,
 * deletes a fixed list of files and restarts it. The progress, status and button helpers check
 * InvokeRequired, so the async install can call them from any thread. Three buttons switch the UI
 * culture and reapply the localized texts through the text extender.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MPatchrInstaller
{
    public class MPatchrInstaller : Form
    {
        private IContainer components;

        private global::System.Windows.Forms.Label label1;
        private global::System.Windows.Forms.Button InstallButton;
        private global::System.Windows.Forms.Button UninstallButton;
        private global::System.Windows.Forms.Label label2;
        private global::System.Windows.Forms.Label statusLbl;
        private global::System.Windows.Forms.ProgressBar dlProgBar;
        private global::System.Windows.Forms.Label doNotDistribute;
        private global::System.Windows.Forms.Button HelpButton;
        private ControlTextExtender controlTextExtender1;
        private global::System.Windows.Forms.Button about_button;
        private global::System.Windows.Forms.Button enButton;
        private global::System.Windows.Forms.Button jpButton;
        private global::System.Windows.Forms.Button ruButton;
        private global::System.Windows.Forms.Label pver;
        /// <summary>
        /// Command-line arguments; if the first one is "patch", the Load handler starts an install
        /// that exits the application when it finishes.
        /// </summary>
        private string[] args;
        /// <summary>
        /// Returns the single process with the fixed name. When none or more than one is running,
        /// it shows a message and returns null, so callers never have to choose between instances.
        /// </summary>
        private static System.Diagnostics.Process getRunningMCN()
        {
            System.Diagnostics.Process[] processesByName = System.Diagnostics.Process.GetProcessesByName("McnCraft");
            if (processesByName.Length == 0)
            {
                MessageBox.Show(Properties.strings.mcn_notrunning);
                return null;
            }
            if (processesByName.Length > 1)
            {
                MessageBox.Show(Properties.strings.mcn_multiple);
                return null;
            }
            return processesByName[0];
        }
        /// <summary>
        /// Paths come from the running process's executable folder, so the program must be running
        /// for uninstall to find its files. If any delete fails, the error is shown and the program
        /// is not restarted.
        /// </summary>
        private void Uninstall()
        {
            System.Diagnostics.Process proc = getRunningMCN();
            if (proc == null) return;
            string runDir = Path.GetDirectoryName(proc.MainModule.FileName);
            string targetDir = Path.Combine(runDir, Path.Combine("McnCraft_Data", "Mono"));
            string pluginsDir = Path.Combine(runDir, Path.Combine("McnCraft_Data", "Plugins"));

            // Stop the process
            proc.Kill();
            // Kill returns without waiting for the exit, so this pause gives the process time to
            // release its files before they are deleted.
            System.Threading.Thread.Sleep(1000);

            string targetLoaderPath = Path.Combine(targetDir, "__Internal.dll");
            string mainPath = Path.Combine(runDir, "MPatchrMain.dll");
            string jsonPath = Path.Combine(runDir, "mpch.json");
            string discordPath = Path.Combine(runDir, "discord-rpc.dll");
            string speexPath = Path.Combine(runDir, "NSpeex.dll");
            string cscorePath = Path.Combine(runDir, "CSCore.dll");
            string legacyPath = Path.Combine(runDir, "DbgHelp.dll");
            string shortcutPath = Path.Combine(runDir, "McnCraft_VR.lnk");
            string vrPath = Path.Combine(runDir, "vr.dll");
            string oldVrPath = Path.Combine(pluginsDir, "openvr_api.dll");
            // Each file is deleted only if it exists, so a repeated or partial uninstall still
            // succeeds. The first delete that fails skips all the remaining ones.
            try
            {
                if (File.Exists(targetLoaderPath))
                {
                    File.Delete(targetLoaderPath);
                }
                if (File.Exists(mainPath))
                {
                    File.Delete(mainPath);
                }
                if (File.Exists(jsonPath))
                {
                    File.Delete(jsonPath);
                }
                if (File.Exists(discordPath))
                {
                    File.Delete(discordPath);
                }
                if (File.Exists(speexPath))
                {
                    File.Delete(speexPath);
                }
                if (File.Exists(cscorePath))
                {
                    File.Delete(cscorePath);
                }
                if (File.Exists(legacyPath))
                {
                    File.Delete(legacyPath);
                }
                if (File.Exists(shortcutPath))
                {
                    File.Delete(shortcutPath);
                }
                if (File.Exists(vrPath))
                {
                    File.Delete(vrPath);
                }
                if (File.Exists(oldVrPath))
                {
                    File.Delete(oldVrPath);
                }
                MessageBox.Show(Properties.strings.uninstall_success);
            }
            catch (Exception ex)
            {
                MessageBox.Show(Properties.strings.uninstall_failed + ex.Message);
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo()
            {
                FileName = Path.Combine(runDir, "McnCraft.exe"),
                WorkingDirectory = runDir,
            });
        }

        /// <summary>
        /// WebClient raises this during the loader download. Off the UI thread it re-invokes itself
        /// through Invoke, and then the 0 to 100 percentage goes straight into the bar's Value.
        /// </summary>
        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() => { Client_DownloadProgressChanged(sender, e); }));
                return;
            }
            dlProgBar.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// While false, the Load handler hides the red distribution warning label.
        /// </summary>
        static bool testversion = false;
        /// <summary>
        /// Returns false on any delete or download error rather than throwing, so InstallAsync can
        /// report the failure and re-enable the buttons. When loader is false, nothing is fetched
        /// and it returns true. The branch string is appended to the file name: "" fetches
        /// PatchLoader.dll and "abc" fetches PatchLoaderabc.dll.
        /// </summary>
        private async Task<bool> downloadExtraFilesAsync(string betaBranch, bool loader, string loaderPath)
        {
            using (WebClient client = new WebClient())
            {
                client.DownloadProgressChanged += Client_DownloadProgressChanged;
                try
                {
                    if (loader)
                    {
                        if (File.Exists(loaderPath))
                        {
                            File.Delete(loaderPath);
                        }
                        updateStatus(Properties.strings.status_dl_mainpatch);
                        await client.DownloadFileTaskAsync("http://www.patch-host.example/MPatchr/PatchLoader" + betaBranch + ".dll", loaderPath);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it re-invokes itself, then sets the
        /// status label.
        /// </summary>
        private void updateStatus(string status)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() => { updateStatus(status); }));
                return;
            }
            statusLbl.Text = status;
        }

        /// <summary>
        /// Enables or disables install and uninstall together, with the same marshalling as
        /// updateStatus. InstallAsync turns both off at the start and on again before each return,
        /// so a second install cannot start in between.
        /// </summary>
        private void setButton(Boolean status)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((Action)(() => { setButton(status); }));
                return;
            }
            InstallButton.Enabled = status;
            UninstallButton.Enabled = status;
        }

        /// <summary>
        /// Steps run in this order: version check, find and stop the program, download the loader,
        /// delete the legacy file, restart. A failure at any step reports a message and re-enables
        /// the buttons without restarting the program. quitWhenDone exits the application after a
        /// successful install.
        /// </summary>
        private async Task InstallAsync(bool quitWhenDone = false, string betaBranch = "")
        {
            setButton(false);
            try
            {
                using (WebClient versionWebClient = new WebClient())
                {
                    // The reply must contain a comma followed by an integer, or parsing throws and
                    // ends the install before the program is touched. For example, "a,12\r\n"
                    // trims to "a,12" and parses as 12.
                    string latestVersion = versionWebClient.DownloadString("http://www.patch-host.example/api/MPatchr/version?uuid=INSTL&ver=9999");
                    latestVersion = latestVersion.Replace("\n", "").Replace("\r", "").Trim();
                    int version = int.Parse(latestVersion.Split(',')[1]);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(Properties.strings.status_patch_failed + e.Message);
                setButton(true);
                return;
            }
            System.Diagnostics.Process proc = getRunningMCN();
            if (proc == null)
            {
                setButton(true);
                return;
            }
            string runDir = Path.GetDirectoryName(proc.MainModule.FileName);
            string targetDir = Path.Combine(runDir, Path.Combine("McnCraft_Data", "Mono"));
            updateStatus(Properties.strings.status_kill_mcn);
            // WaitForExit blocks until the process has ended, and a short pause follows before the
            // loader file is replaced.
            proc.Kill();
            proc.WaitForExit();
            System.Threading.Thread.Sleep(100);
            string targetLoaderPath = Path.Combine(targetDir, "__Internal.dll");
            string legacyPath = Path.Combine(runDir, "DbgHelp.dll");
            try
            {
                if (!await downloadExtraFilesAsync(betaBranch, true, targetLoaderPath))
                {
                    updateStatus("Install fail");
                    setButton(true);
                    return;
                }
                if (File.Exists(legacyPath))
                {
                    File.Delete(legacyPath);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(Properties.strings.status_patch_failed + e.Message);
                setButton(true);
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo() { FileName = Path.Combine(runDir, "McnCraft.exe"), WorkingDirectory = runDir });
            updateStatus(Properties.strings.status_patch_success);
            setButton(true);

            if (quitWhenDone)
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// The arguments are stored before InitializeComponent and read later by the Load handler.
        /// </summary>
        public MPatchrInstaller(string[] arguments)
        {
            args = arguments;
            InitializeComponent();
        }

        private void InstallButton_Click(object sender, EventArgs e)
        {
            // Shift alone, with no other modifier, asks for a beta key through Prompt.ShowDialog
            // and installs that branch. The returned task is not awaited, so the handler returns
            // at the first await.
            if (ModifierKeys == Keys.Shift)
            {
                string key = Prompt.ShowDialog("Please enter your beta key", "Beta Install");
                InstallAsync(false, key);
            }
            else
            {
                InstallAsync();
            }
        }

        private void UninstallButton_Click(object sender, EventArgs e)
        {
            Uninstall();
        }

        private void label2_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Sets TLS 1.2 for the later web requests and takes the window title from resources. With
        /// "patch" as the first argument it starts an install that quits when done.
        /// </summary>
        private void MPatchrInstaller_Load(object sender, EventArgs e)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            this.Text = Properties.strings.installer;
            if (!testversion)
            {
                doNotDistribute.Hide();
            }
            if (args.Length > 0 && args[0] == "patch")
            {
                InstallAsync(true);
            }
        }

        private void about_button_Click(object sender, EventArgs e)
        {
            MessageBox.Show(Properties.strings.credit_full);
        }

        private void HelpButton_Click(object sender, EventArgs e)
        {
            System.Diagnostics.Process.Start("http://www.patch-host.example/MPatchr/");
        }

        /// <summary>
        /// Each language button sets the thread's UI culture and the resource class culture, then
        /// calls EndInit again so the extender rereads every keyed text in the new language.
        /// </summary>
        private void enButton_Click(object sender, EventArgs e)
        {
            System.Globalization.CultureInfo customCulture = System.Globalization.CultureInfo.GetCultureInfo("en-US");
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            Properties.strings.Culture = customCulture;
            controlTextExtender1.EndInit();
        }

        private void jpButton_Click(object sender, EventArgs e)
        {
            System.Globalization.CultureInfo customCulture = System.Globalization.CultureInfo.GetCultureInfo("ja-JP");
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            Properties.strings.Culture = customCulture;
            controlTextExtender1.EndInit();
        }

        private void ruButton_Click(object sender, EventArgs e)
        {
            System.Globalization.CultureInfo customCulture = System.Globalization.CultureInfo.GetCultureInfo("ru-RU");
            System.Threading.Thread.CurrentThread.CurrentUICulture = customCulture;
            Properties.strings.Culture = customCulture;
            controlTextExtender1.EndInit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Control properties come from the form's resource file. Controls given a key have their
        /// text replaced when the extender's EndInit runs at the end, while a null key keeps the
        /// resource text.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MPatchrInstaller));
            this.label1 = new System.Windows.Forms.Label();
            this.InstallButton = new System.Windows.Forms.Button();
            this.UninstallButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.statusLbl = new System.Windows.Forms.Label();
            this.dlProgBar = new System.Windows.Forms.ProgressBar();
            this.doNotDistribute = new System.Windows.Forms.Label();
            this.HelpButton = new System.Windows.Forms.Button();
            this.about_button = new System.Windows.Forms.Button();
            this.enButton = new System.Windows.Forms.Button();
            this.jpButton = new System.Windows.Forms.Button();
            this.ruButton = new System.Windows.Forms.Button();
            this.pver = new System.Windows.Forms.Label();
            this.controlTextExtender1 = new ControlTextExtender();
            ((System.ComponentModel.ISupportInitialize)(this.controlTextExtender1)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            this.controlTextExtender1.SetResourceKey(this.label1, "installer");
            // 
            // InstallButton
            // 
            resources.ApplyResources(this.InstallButton, "InstallButton");
            this.InstallButton.Name = "InstallButton";
            this.controlTextExtender1.SetResourceKey(this.InstallButton, "install_button");
            this.InstallButton.UseVisualStyleBackColor = true;
            this.InstallButton.Click += new System.EventHandler(this.InstallButton_Click);
            // 
            // UninstallButton
            // 
            resources.ApplyResources(this.UninstallButton, "UninstallButton");
            this.UninstallButton.Name = "UninstallButton";
            this.controlTextExtender1.SetResourceKey(this.UninstallButton, "uninstall_button");
            this.UninstallButton.UseVisualStyleBackColor = true;
            this.UninstallButton.Click += new System.EventHandler(this.UninstallButton_Click);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            this.controlTextExtender1.SetResourceKey(this.label2, "credit");
            this.label2.Click += new System.EventHandler(this.label2_Click);
            // 
            // statusLbl
            // 
            resources.ApplyResources(this.statusLbl, "statusLbl");
            this.statusLbl.Name = "statusLbl";
            this.controlTextExtender1.SetResourceKey(this.statusLbl, "status_idle");
            // 
            // dlProgBar
            // 
            resources.ApplyResources(this.dlProgBar, "dlProgBar");
            this.dlProgBar.Name = "dlProgBar";
            this.controlTextExtender1.SetResourceKey(this.dlProgBar, null);
            // 
            // doNotDistribute
            // 
            this.doNotDistribute.BackColor = System.Drawing.Color.Red;
            resources.ApplyResources(this.doNotDistribute, "doNotDistribute");
            this.doNotDistribute.Name = "doNotDistribute";
            this.controlTextExtender1.SetResourceKey(this.doNotDistribute, null);
            // 
            // HelpButton
            // 
            resources.ApplyResources(this.HelpButton, "HelpButton");
            this.HelpButton.Name = "HelpButton";
            this.controlTextExtender1.SetResourceKey(this.HelpButton, "help_button");
            this.HelpButton.UseVisualStyleBackColor = true;
            this.HelpButton.Click += new System.EventHandler(this.HelpButton_Click);
            // 
            // about_button
            // 
            resources.ApplyResources(this.about_button, "about_button");
            this.about_button.Name = "about_button";
            this.controlTextExtender1.SetResourceKey(this.about_button, "about_button");
            this.about_button.UseVisualStyleBackColor = true;
            this.about_button.Click += new System.EventHandler(this.about_button_Click);
            // 
            // enButton
            // 
            resources.ApplyResources(this.enButton, "enButton");
            this.enButton.Name = "enButton";
            this.controlTextExtender1.SetResourceKey(this.enButton, null);
            this.enButton.UseVisualStyleBackColor = true;
            this.enButton.Click += new System.EventHandler(this.enButton_Click);
            // 
            // jpButton
            // 
            resources.ApplyResources(this.jpButton, "jpButton");
            this.jpButton.Name = "jpButton";
            this.controlTextExtender1.SetResourceKey(this.jpButton, null);
            this.jpButton.UseVisualStyleBackColor = true;
            this.jpButton.Click += new System.EventHandler(this.jpButton_Click);
            // 
            // ruButton
            // 
            resources.ApplyResources(this.ruButton, "ruButton");
            this.ruButton.Name = "ruButton";
            this.controlTextExtender1.SetResourceKey(this.ruButton, null);
            this.ruButton.UseVisualStyleBackColor = true;
            this.ruButton.Click += new System.EventHandler(this.ruButton_Click);
            // 
            // pver
            // 
            resources.ApplyResources(this.pver, "pver");
            this.pver.Name = "pver";
            this.controlTextExtender1.SetResourceKey(this.pver, null);
            // 
            // MPatchrInstaller
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.pver);
            this.Controls.Add(this.ruButton);
            this.Controls.Add(this.jpButton);
            this.Controls.Add(this.enButton);
            this.Controls.Add(this.about_button);
            this.Controls.Add(this.HelpButton);
            this.Controls.Add(this.doNotDistribute);
            this.Controls.Add(this.dlProgBar);
            this.Controls.Add(this.statusLbl);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.UninstallButton);
            this.Controls.Add(this.InstallButton);
            this.Controls.Add(this.label1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "MPatchrInstaller";
            this.controlTextExtender1.SetResourceKey(this, null);
            this.Load += new System.EventHandler(this.MPatchrInstaller_Load);
            ((System.ComponentModel.ISupportInitialize)(this.controlTextExtender1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
