/*
 * Drives the main window's buttons as a user would and checks the results on the host's datastore
 * folder and in the chosen local folder. Each test starts from an empty datastore and builds the
 * VMs it needs with makeVm. Message boxes are counted by closingMessageBoxes, which closes each
 * one from a timer so the test is never blocked. The window must be the one in Program.frmMain and
 * must be shown before any button is clicked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EsxBack.net.Tests
{
    /// <summary>
    /// The program's jobs through its main window, against the ESX stand-in that tests/run starts
    /// on the datastore ESX_DATASTORE, root's password ESX_PASSWORD.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly string dataStore = Environment.GetEnvironmentVariable("ESX_DATASTORE");
        private readonly string localFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly frmMain window = new frmMain();
        private readonly List<string> statusTexts = new List<string>();
        private static readonly string[] alphaFiles = { "alpha.vmdk", "alpha-flat.vmdk", "alpha_1.vmdk", "alpha_1-flat.vmdk" };

        public JobTests()
        {
            // Clears every VM folder so that VMs made by an earlier test do not show up in this
            // test's list or backups.
            foreach (string dir in Directory.GetDirectories(dataStore))
            {
                Directory.Delete(dir, true);
            }
            // Tools fills and reports to Program.frmMain, so without this the VM list and status
            // texts would go to another window.
            Program.frmMain = window;
            // Showing the window creates its handle, which the BeginInvoke calls in setStatusText
            // and btnBackup_Click need.
            window.Show();
            window.txtServer.Text = "127.0.0.1";
            window.txtPass.Text = Environment.GetEnvironmentVariable("ESX_PASSWORD");
            window.txtTarget.Text = localFolder;
            // lblStatus keeps only the last text, so every text is recorded here for checks on
            // texts that come and go during a download.
            window.lblStatus.TextChanged += (s, e) => statusTexts.Add(window.lblStatus.Text);
        }

        public void Dispose()
        {
            window.Close();
            if (Directory.Exists(localFolder))
            {
                Directory.Delete(localFolder, true);
            }
        }

        /// <summary>
        /// Makes a VM on the datastore: its .vmx, disks of random bytes, a snapshot if asked.
        /// </summary>
        private void makeVm(string name, int disks, bool snapshot)
        {
            string dir = Path.Combine(dataStore, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name + ".vmx"), "displayName = \"" + name + "\"\n");
            Random random = new Random();
            for (int i = 0; i < disks; i++)
            {
                // The first disk takes the VM's bare name and the rest get "_1", "_2" and so on;
                // for two disks this gives alpha and alpha_1, as in alphaFiles.
                string disk = name + (i == 0 ? "" : "_" + i);
                // Each disk gets a different length (100000, 100001, ...), so two disks mixed up
                // in a copy would not compare equal.
                byte[] data = new byte[100000 + i];
                random.NextBytes(data);
                // The .vmdk is a short descriptor that names its -flat.vmdk file, which holds the
                // random bytes.
                File.WriteAllText(Path.Combine(dir, disk + ".vmdk"), "RW 200 VMFS \"" + disk + "-flat.vmdk\"\n");
                File.WriteAllBytes(Path.Combine(dir, disk + "-flat.vmdk"), data);
            }
            if (snapshot)
            {
                File.WriteAllText(Path.Combine(dir, name + "-Snapshot1.vmsn"), "before");
            }
        }

        /// <summary>
        /// Does an action of the window, closes the message boxes that it shows, and counts them.
        /// </summary>
        private int closingMessageBoxes(Action action)
        {
            int count = 0;
            // A Windows Forms timer ticks on the UI thread, so it runs while a message box's modal
            // loop pumps messages and can close that box.
            Timer timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                // The forms are copied to a list first because closing a form removes it from
                // Application.OpenForms during the loop.
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (form != window)
                    {
                        form.Close();
                        count++;
                    }
                }
            };
            timer.Start();
            action();
            timer.Dispose();
            // Runs the status text that btnBackup_Click queued with BeginInvoke, so lblStatus
            // holds the final result before the caller checks it.
            Application.DoEvents();
            return count;
        }

        /// <summary>
        /// Logs in and loads the VMs, selects the first and backs it up.
        /// </summary>
        private int backup(bool keep, bool download)
        {
            window.btnLogin.PerformClick();
            // btnBackup_Click backs up the first selected item, so selecting item 0 picks the
            // first VM of the list.
            window.lvVms.Items[0].Selected = true;
            window.chkKeep.Checked = keep;
            window.chkDownload.Checked = download;
            return closingMessageBoxes(window.btnBackup.PerformClick);
        }

        [Fact]
        public void loginHoldsWithTheRightPasswordOnly()
        {
            Assert.Equal(0, closingMessageBoxes(window.btnLogin.PerformClick));
            Assert.NotEqual("Login failed.", window.lblStatus.Text);

            window.txtPass.Text += "x";
            // A wrong password must show exactly one message box and leave the status at "Login
            // failed.".
            Assert.Equal(1, closingMessageBoxes(window.btnLogin.PerformClick));
            Assert.Equal("Login failed.", window.lblStatus.Text);
        }

        [Fact]
        public void vmListShowsTheHostsVms()
        {
            makeVm("alpha", 2, false);
            makeVm("beta", 1, true);
            // notes of two lines, the second without a space
            File.AppendAllText(Path.Combine(dataStore, "alpha", "alpha.vmx"), "annotation = \"Web server|0Anightly\"\n");
            Assert.Equal(0, closingMessageBoxes(window.btnLogin.PerformClick));

            Assert.Equal(2, window.lvVms.Items.Count);
            VmInfo alpha = (VmInfo)window.alVms[0];
            VmInfo beta = (VmInfo)window.alVms[1];
            Assert.Equal(new[] { "alpha", "1", "no" }, new[] { alpha.name, alpha.id, window.lvVms.Items[0].SubItems[2].Text });
            Assert.Equal(new[] { "beta", "2", "yes" }, new[] { beta.name, beta.id, window.lvVms.Items[1].SubItems[2].Text });
            // alDisks holds only the descriptor files, as paths relative to the datastore, and
            // never the -flat files.
            Assert.Equal(new object[] { "alpha/alpha.vmdk", "alpha/alpha_1.vmdk" }, alpha.alDisks.ToArray());
            Assert.Equal(dataStore, alpha.dataStorePath);
            Assert.Equal("alpha/alpha.vmx", alpha.vmFilename.Trim());

            Directory.Delete(Path.Combine(dataStore, "alpha"), true);
            Directory.Delete(Path.Combine(dataStore, "beta"), true);
            // With no VMs left on the host, loadVmList returns false and leaves alVms empty.
            Assert.False(Tools.loadVmList("root", window.txtPass.Text, "127.0.0.1"));
            Assert.Empty(window.alVms);
        }

        [Fact]
        public void backupDownloadsTheDisksAndRemovesTheClone()
        {
            makeVm("alpha", 2, false);
            window.txtServer.Text = "localhost";
            Assert.Equal(0, backup(false, true));

            foreach (string file in alphaFiles)
            {
                // Each downloaded file, descriptor and flat alike, is saved as a gzip file named
                // after it with ".gz" added.
                using (GZipStream zip = new GZipStream(File.OpenRead(Path.Combine(localFolder, file + ".gz")), CompressionMode.Decompress))
                using (MemoryStream unzipped = new MemoryStream())
                {
                    zip.CopyTo(unzipped);
                    Assert.Equal(File.ReadAllBytes(Path.Combine(dataStore, "alpha", file)), unzipped.ToArray());
                }
            }
            // Only the VM's own folder remains, so a backup that is not kept leaves no clone
            // folder behind.
            Assert.Equal(new[] { Path.Combine(dataStore, "alpha") }, Directory.GetDirectories(dataStore));
            Assert.Empty(Directory.GetFiles(dataStore, "*.vmsn", SearchOption.AllDirectories));
            Assert.Contains(statusTexts, text => text.EndsWith(" bytes received"));
            Assert.Equal("Backup of alpha done.", window.lblStatus.Text);

            // a local folder that cannot be made: a file stands there
            window.txtTarget.Text = Path.Combine(localFolder, "alpha.vmdk.gz");
            // The earlier VM stays selected; a local folder that cannot be made must give one
            // message box and a failed backup.
            Assert.Equal(1, closingMessageBoxes(window.btnBackup.PerformClick));
            Assert.Equal("Backup of alpha failed.", window.lblStatus.Text);
        }

        [Fact]
        public void backupKeptOnTheHostLeavesTheClone()
        {
            makeVm("alpha", 2, false);
            Assert.Equal(0, backup(true, false));

            // btnBackup_Click names the clone folder after the VM with a dash and a time stamp, so
            // exactly one alpha-* folder is expected.
            string[] clones = Directory.GetDirectories(dataStore, "alpha-*");
            Assert.Single(clones);
            foreach (string file in alphaFiles)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(dataStore, "alpha", file)), File.ReadAllBytes(Path.Combine(clones[0], file)));
            }
            Assert.Empty(Directory.GetFiles(dataStore, "*.vmsn", SearchOption.AllDirectories));
            // Without download nothing is written locally, so the local folder is never made.
            Assert.False(Directory.Exists(localFolder));
        }

        [Fact]
        public void backupRefusesAVmWithSnapshots()
        {
            makeVm("beta", 1, true);
            // A VM with snapshots gives one message box and no backup.
            Assert.Equal(1, backup(false, true));

            Assert.Equal("Backup of beta failed.", window.lblStatus.Text);
            // No clone folder is made and the snapshot file is left in place.
            Assert.Single(Directory.GetDirectories(dataStore));
            Assert.True(File.Exists(Path.Combine(dataStore, "beta", "beta-Snapshot1.vmsn")));
        }
    }
}
