using System;
using System.Drawing;
using System.Windows.Forms;

namespace EsxBack.net
{
    /// <summary>
    /// The main window: logs in to the ESX host, lists its VMs and backs up the selected one.
    /// </summary>
    class frmMain : Form
    {
        /// <summary>
        /// The host's VMs (VmInfo), filled by Tools.loadVmList.
        /// </summary>
        public System.Collections.ArrayList alVms = new System.Collections.ArrayList();

        internal TextBox txtServer = new TextBox { Location = new Point(110, 12), Width = 150 };
        internal TextBox txtUser = new TextBox { Location = new Point(110, 40), Width = 150, Text = "root" };
        internal TextBox txtPass = new TextBox { Location = new Point(110, 68), Width = 150, UseSystemPasswordChar = true };
        internal Button btnLogin = new Button { Location = new Point(280, 66), Width = 190, Text = "Login and load VMs" };
        internal ListView lvVms = new ListView { Location = new Point(12, 100), Size = new Size(460, 180), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        internal CheckBox chkKeep = new CheckBox { Location = new Point(12, 290), Width = 200, Text = "Keep backup on server" };
        internal CheckBox chkDownload = new CheckBox { Location = new Point(220, 290), Width = 200, Text = "Download files", Checked = true };
        internal TextBox txtTarget = new TextBox { Location = new Point(110, 320), Width = 360, Text = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) };
        internal NumericUpDown numPort = new NumericUpDown { Location = new Point(110, 350), Minimum = 1, Maximum = 65535, Value = 8000 };
        internal Button btnBackup = new Button { Location = new Point(360, 348), Width = 110, Text = "Backup" };
        internal Label lblStatus = new Label { Dock = DockStyle.Bottom, BorderStyle = BorderStyle.Fixed3D };

        /// <summary>
        /// Initializes a new instance of the <see cref="frmMain"/> class.
        /// </summary>
        public frmMain()
        {
            Text = "EsxBack.net";
            ClientSize = new Size(484, 410);
            lvVms.Columns.Add("Name", 250);
            lvVms.Columns.Add("Id", 60);
            lvVms.Columns.Add("Snapshots", 100);
            btnLogin.Click += new EventHandler(btnLogin_Click);
            btnBackup.Click += new EventHandler(btnBackup_Click);
            Controls.AddRange(new Control[] {
                new Label { Location = new Point(12, 15), AutoSize = true, Text = "ESX host:" }, txtServer,
                new Label { Location = new Point(12, 43), AutoSize = true, Text = "User:" }, txtUser,
                new Label { Location = new Point(12, 71), AutoSize = true, Text = "Password:" }, txtPass,
                btnLogin, lvVms, chkKeep, chkDownload,
                new Label { Location = new Point(12, 323), AutoSize = true, Text = "Local folder:" }, txtTarget,
                new Label { Location = new Point(12, 353), AutoSize = true, Text = "Port:" }, numPort,
                btnBackup, lblStatus });
        }

        /// <summary>
        /// Shows a text in the status line; from another thread without waiting for this one,
        /// which may itself wait for that thread's download.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="append">if set to <c>true</c> [append] the text to the status line.</param>
        public void setStatusText(string text, bool append)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, bool>(setStatusText), text, append);
                return;
            }
            lblStatus.Text = append ? lblStatus.Text + text : text;
            lblStatus.Refresh();
        }

        /// <summary>
        /// Checks the login and loads the host's VMs into the list.
        /// </summary>
        private void btnLogin_Click(object sender, EventArgs e)
        {
            lvVms.Items.Clear();
            setStatusText("Checking login.", false);
            if (Tools.checkLogin(txtUser.Text, txtPass.Text, txtServer.Text) == false)
            {
                setStatusText("Login failed.", false);
                return;
            }
            Tools.loadVmList(txtUser.Text, txtPass.Text, txtServer.Text);
            foreach (VmInfo vm in alVms)
            {
                ListViewItem item = new ListViewItem(new string[] { vm.name, vm.id, vm.snapshotsPresent ? "yes" : "no" });
                item.Tag = vm;
                lvVms.Items.Add(item);
            }
            setStatusText(alVms.Count + " VM(s) loaded.", false);
        }

        /// <summary>
        /// Backs up the selected VM: clones its disks into a new folder on its datastore.
        /// </summary>
        private void btnBackup_Click(object sender, EventArgs e)
        {
            if (lvVms.SelectedItems.Count == 0)
            {
                setStatusText("No VM selected.", false);
                return;
            }
            VmInfo vm = (VmInfo)lvVms.SelectedItems[0].Tag;
            string backupFolder = vm.dataStorePath + "/" + vm.name + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            System.Collections.ArrayList alFiles = new System.Collections.ArrayList();
            foreach (string disk in vm.alDisks)
            {
                alFiles.Add(new VmdkToCopy { source = vm.dataStorePath + "/" + disk, target = backupFolder + "/" + disk.Substring(disk.LastIndexOf('/') + 1) });
            }
            bool res = Tools.createBackup(vm.id, alFiles, chkKeep.Checked, chkDownload.Checked, txtUser.Text, txtPass.Text, txtServer.Text, txtTarget.Text, (int)numPort.Value);
            // queued behind the status texts of the download
            BeginInvoke(new Action<string, bool>(setStatusText), "Backup of " + vm.name + (res ? " done." : " failed."), false);
        }
    }
}
