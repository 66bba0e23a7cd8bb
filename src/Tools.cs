/*
 * Connects to a virtual machine host over SSH to check a login, read its list of VMs and back up a
 * VM's disks. checkLogin checks that the remote shell echoes back a token. loadVmList runs several
 * vim-cmd queries per VM and fills Program.frmMain.alVms. createBackup snapshots a VM and
 * thin-clones its disks with vmkfstools. It can stream each clone, gzip-compressed, through netcat
 * to bgw_DoWork, which writes a local file; it then undoes its own work from a tagged cleanup
 * list. Each download is paired through the static downloadDone event and downloadError string, so
 * downloads run one at a time.
 */
using System;
using Tamir.SharpSsh;
using System.Net.Sockets;
using System.ComponentModel;
using System.IO;

namespace EsxBack.net
{
    /// <summary>
    /// Holds only static members; the download event and error string are shared by every caller of
    /// createBackup.
    /// </summary>
    class Tools
    {

        /// <summary>
        /// Checks login settings for the esx server
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="pass">The pass.</param>
        /// <param name="server">The server.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", 
            "CA2000:DisposeObjectsBeforeLosingScope", 
            Justification="Resource is disposed by a finally block which is not analysed.")]
        public static bool checkLogin(string user, string pass, string server)
        {
            // Stays false unless the echoed token comes back unchanged; connection or command
            // failures also leave it false.
            bool res = false;
            // Declared outside the try so the finally block can reach it; if the constructor
            // throws, the Close call in finally fails and its empty catch absorbs that.
            SshExec ssh = null;
            try
            {
                string strCmd = "echo ";
                // The current time text serves as a token: only a shell that really ran the echo
                // can return the same text.
                string theCheck = DateTime.Now.ToString();
                ssh = new SshExec(server, user, pass);
                ssh.Connect();
                string strHost = ssh.RunCommand(strCmd + theCheck);
                // The echo output ends with a newline, so every "\n" is removed and Trim drops any
                // remaining whitespace before the comparison; any other difference leaves res
                // false without a message.
                if (string.Compare(strHost.Replace("\n", "").Trim(), theCheck) == 0)
                {
                    res = true;
                }
            }
            catch (Exception ex)
            {
                // Failures are shown to the user here and not rethrown, so the caller only sees
                // false.
                System.Windows.Forms.MessageBox.Show("Error while checking login credentials:\n\n"
                    + ex.Message);

            }
            finally
            {
                try
                {
                    // Errors while closing are ignored so they cannot replace the result.
                    ssh.Close();
                }
                catch { }
            }

            return res;
        }

        /// <summary>
        /// Loads the VM list and saves the info into the mainform
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="pass">The pass.</param>
        /// <param name="server">The server.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", 
            "CA2000:DisposeObjectsBeforeLosingScope", 
            Justification="Resource is disposed by a finally block which is not analysed.")]
        public static bool loadVmList(string user, string pass, string server)
        {
            // Set from the final list size, not from the individual steps.
            bool res = false;
            // Created outside the try, so an exception from the constructor reaches the caller
            // instead of the message box.
            SshExec ssh = new SshExec(server, user, pass);
            try
            {
                // The shared list is emptied first, so a failed or partial load never mixes with
                // results from an earlier load.
                Program.frmMain.alVms.Clear();
                Program.frmMain.setStatusText("Donwloading VM list",false);
                ssh.Connect();


                // The output is expected to start with a header line beginning "VMID", followed by
                // one line per VM whose first space-separated token is its id.
                string theCommand = "vim-cmd vmsvc/getallvms";
                string openResult = ssh.RunCommand(theCommand);
                openResult = openResult.Trim();
                int  vmCount=0;
                // Without the header, the raw output is shown and the list stays empty, so the
                // method returns false.
                if (openResult.StartsWith("VMID", StringComparison.OrdinalIgnoreCase) == true)
                {
                    string[] vmLines = openResult.Split('\n');
                    foreach (string thisOne in vmLines)
                    {
                        string thisVm = thisOne.Trim();
                        // Lines of four characters or fewer are skipped as blank or leftover text.
                        if (thisVm.Length > 4)
                        {
                            if (thisVm.StartsWith("VMID", StringComparison.OrdinalIgnoreCase) == false)
                            {
                                // get id
                                string thisVmId = thisVm.Substring(0, Math.Max(thisVm.IndexOf(" "), 0)).Trim();
                                // The id is the text before the first space. When a line has no
                                // space, IndexOf gives -1, Math.Max turns it into 0 and the id is
                                // empty, so the line is skipped. For example, "12 web01 [ds1] ..."
                                // gives "12".
                                if (string.IsNullOrEmpty(thisVmId) == false)
                                {
                                    // Each VM has its own try, so an error here shows a message
                                    // and skips only this VM.
                                    try
                                    {
                                       

                                        theCommand = "vim-cmd vmsvc/get.summary " + thisVmId;
                                        Program.frmMain.setStatusText("Fetching VM details for VM id:" + thisVmId, false);
                                        vmCount++;
                                        openResult = ssh.RunCommand(theCommand);

                                        // get the position of the config summary.
                                        int idx = openResult.IndexOf("(vim.vm.Summary.ConfigSummary)", StringComparison.OrdinalIgnoreCase);
                                        // The config summary runs up to its first closing brace.
                                        // When the marker is missing, idx is -1 and this call
                                        // throws; the per-VM catch turns that into a skip message.
                                        int idx2 = openResult.IndexOf("}", idx);

                                        // The marker must appear after position 0 and be followed
                                        // by a closing brace; otherwise the VM is skipped with a
                                        // message.
                                        if (idx > 0 && idx2 > 0)
                                        {
                                            // The substring starts at the marker and stops just
                                            // before the first "}", which limits the name search
                                            // to the config summary.
                                            string configSummary = openResult.Substring(idx, idx2 - idx);
                                            idx = configSummary.IndexOf("name = \"", StringComparison.OrdinalIgnoreCase);
                                            if (idx >= 0)
                                            {
                                                // Eight is the length of the text name = " so idx
                                                // now points at the first character of the name. For
                                                // example, name = "web01" gives "web01", read up to
                                                // the next quote.
                                                idx += 8;
                                                string theName = configSummary.Substring(idx, configSummary.IndexOf("\"", idx) - idx);

                                                Program.frmMain.setStatusText("Fetching VM datastore details for VM id:" + thisVmId, false);

                                                // The datastore output is read as lines starting
                                                // with "name" and "url".
                                                theCommand = "vim-cmd vmsvc/get.datastores " + thisVmId;
                                                string theData = ssh.RunCommand(theCommand);
                                                theData = theData.Trim();
                                                // Output of five characters or fewer counts as no
                                                // datastore and raises the per-VM error.
                                                if (theData.Length > 5)
                                                {
                                                    string theDatastore = string.Empty;
                                                    string theDatastorePath = string.Empty;
                                                    string[] stores = theData.Split('\n');
                                                    foreach (string store in stores)
                                                    {
                                                        string s = store.Trim();
                                                        // Only the first name line and the first url line
                                                        // are kept. Substring(5) drops "name" plus one
                                                        // separator and Substring(3) drops "url"; Trim
                                                        // removes the rest. For example, "url /some/path"
                                                        // gives "/some/path".
                                                        if (string.IsNullOrEmpty(theDatastore))
                                                        {
                                                            if (s.StartsWith("name", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                theDatastore = s.Substring(5).Trim();
                                                            }
                                                        }
                                                        if (string.IsNullOrEmpty(theDatastorePath))
                                                        {
                                                            if (s.StartsWith("url", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                theDatastorePath = s.Substring(3).Trim();
                                                            }
                                                        }

                                                        // Scanning stops once both values are found.
                                                        if (string.IsNullOrEmpty(theDatastore) == false
                                                            && string.IsNullOrEmpty(theDatastorePath) == false)
                                                        {
                                                            break;
                                                        }
                                                    }
                                                    Program.frmMain.setStatusText("Fetching VM datastore details for VM id:" + thisVmId, false);

                                                    // The file layout gives the path of the VM's
                                                    // configuration file and the list of its disk files.
                                                    theCommand = "vim-cmd vmsvc/get.filelayout " + thisVmId;
                                                    string resCmd = ssh.RunCommand(theCommand);
                                                    // Output of ten characters or fewer counts as no
                                                    // file layout.
                                                    if (resCmd.Length > 10)
                                                    {
                                                        string vmPath = string.Empty;
                                                        // A result below 5 covers both a missing key (-1)
                                                        // and a key too close to the start to be inside the
                                                        // output.
                                                        idx = resCmd.IndexOf("vmPathName = \"", StringComparison.OrdinalIgnoreCase);
                                                        if (idx < 5)
                                                        {
                                                            throw new Exception("Error resolving vmPathName in VM's filelayout.");
                                                        }
                                                        // Moves past the key and its opening quote, so
                                                        // vmPath becomes the quoted text, for example "[ds1]
                                                        // web01/web01.vmx".
                                                        idx += "vmPathName = \"".Length;
                                                        idx2 = resCmd.IndexOf("\"", idx);
                                                        vmPath = resCmd.Substring(idx, idx2 - idx);

                                                        // Finds the disk layout section; tmpInfo starts
                                                        // right after its opening bracket.
                                                        idx = resCmd.IndexOf("disk = (vim.vm.FileLayout.DiskLayout) [", StringComparison.OrdinalIgnoreCase);
                                                        if (idx < 5)
                                                        {
                                                            throw new Exception("Error finding VM's disks. (Or does it have none ? (" + thisVmId + ")\n");
                                                        }
                                                        string tmpInfo = resCmd.Substring(idx + "disk = (vim.vm.FileLayout.DiskLayout) [".Length);

                                                        System.Collections.ArrayList alDiskNames =new System.Collections.ArrayList();

                                                        // Each pass consumes one diskFile entry. tmpInfo is
                                                        // cut at the entry's closing quote, so the next
                                                        // entry is found at a position greater than 0 until
                                                        // none remain.
                                                        while (tmpInfo.IndexOf("diskFile = (string) [", StringComparison.OrdinalIgnoreCase) > 0)
                                                        {
                                                            idx = tmpInfo.IndexOf("diskFile = (string) [", StringComparison.OrdinalIgnoreCase);
                                                            if (idx < 4)
                                                            {
                                                                throw new Exception("Error finding VM's disks. (Or does it have none ? (" + thisVmId + ")\n");
                                                            }
                                                            // tmpInfo now starts at the entry; the first quoted
                                                            // string after it is the disk path.
                                                            tmpInfo = tmpInfo.Substring(idx);
                                                          idx = tmpInfo.IndexOf("\"", StringComparison.OrdinalIgnoreCase) +1;
                                                          idx2 = tmpInfo.IndexOf("\"", idx );
                                                          string theDisk = tmpInfo.Substring(idx, idx2 - idx);
                                                          // Removes the datastore prefix up to "]" and trims
                                                          // the result. For example, "[ds1] web01/web01.vmdk"
                                                          // gives "web01/web01.vmdk". Without a "]", IndexOf
                                                          // gives -1 and the +1 keeps the whole string.
                                                          idx = theDisk.IndexOf("]")+1;
                                                          theDisk = theDisk.Substring(idx).Trim();
                                                          // Only names ending in .vmdk are collected; other
                                                          // entries are skipped.
                                                          if (theDisk.EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                                                          {
                                                              alDiskNames.Add(theDisk);
                                                          }
                                                          // Cutting at the closing quote moves the next search
                                                          // past this entry.
                                                          tmpInfo = tmpInfo.Substring(idx2);
                                                        }



                                                        bool theVmHasSnapshot=false;
                                                        Program.frmMain.setStatusText("Scanning for snaphots for VM id:" + thisVmId, false);
                                                        theCommand = "vim-cmd vmsvc/get.snapshotinfo " + thisVmId;
                                                        string snapTest = ssh.RunCommand(theCommand);
                                                        // Any snapshot info output longer than three
                                                        // characters counts as a snapshot being present.
                                                        if (snapTest.Length > 3)
                                                        {
                                                            theVmHasSnapshot = true;
                                                        }

                                                        // A VM is added only when every query above
                                                        // succeeded; its disk list can still be empty.
                                                        // vmFilename is the text after the first "]", so
                                                        // "[ds1] web01/web01.vmx" gives " web01/web01.vmx",
                                                        // including the space that followed the bracket.
                                                        Program.frmMain.alVms.Add(new VmInfo { id = thisVmId, snapshotsPresent=theVmHasSnapshot, name = theName, alDisks = alDiskNames, dataStorePath = theDatastorePath, vmFilename = vmPath.Substring(vmPath.IndexOf(']') + 1) });

                                                    }
                                                    else
                                                    {
                                                        throw new Exception("Unable to find VM's filelayout.");
                                                    }
                                                }
                                                else
                                                {
                                                    throw new Exception("Unable to find VM's datastore");
                                                }
                                            }
                                            else
                                            {
                                                throw new Exception("Unable to find VM name");
                                            }

                                        }
                                        else
                                        {
                                            // A missing config summary skips the VM with a message
                                            // and does not raise an exception.
                                            System.Windows.Forms.MessageBox.Show("Unable to fetch VM details for VM:" + thisVmId + "\n\nVM will be skipped!");
                                        }


                                       

                                    }
                                    catch (Exception er)
                                    {
                                        System.Windows.Forms.MessageBox.Show("Error processing VM:" + thisVmId + " (will be skipped)\n\n" + er.Message);
                                    }
                                }
                            }
                        }
                    }


                }
                else
                {
                    // The list stays empty here, so the method returns false.
                    System.Windows.Forms.MessageBox.Show("Unexpected output. Expected was VMID....\n\nSent was:\n" + openResult);
                }


            
            }
            catch (Exception ex)
            {
                // Any failure outside the per-VM handling also empties the list, so the caller
                // gets false and no partial list.
                System.Windows.Forms.MessageBox.Show("Errror fetching VM list:\n" + ex.Message);
                Program.frmMain.alVms.Clear();
            }
            finally
            {
                try
                {
                    // Errors while closing are ignored so they cannot hide the result.
                    ssh.Close();
                }
                catch { }
            }

            // True only if at least one VM was fully read; a run where every VM was skipped
            // returns false.
            if (Program.frmMain.alVms.Count > 0)
            {
                
                res = true;
                
            }
            return res;
        }

        /// <summary>
        /// Quotes a value for use as a single shell argument.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        private static string shellQuote(string value)
        {
            // A null value is treated as empty and becomes ''.
            if (value == null)
            {
                value = string.Empty;
            }
            // Wraps the value in single quotes. Each embedded quote closes the quoting, adds an
            // escaped quote and reopens it, so it's becomes 'it'\''s' and the shell reads it as
            // one argument.
            return "'" + value.Replace("'", "'\\''") + "'";
        }

        /// <summary>
        /// Creates a backup
        /// </summary>
        /// <param name="vmId">The vm id.</param>
        /// <param name="alFiles">The filenames to be cloned.</param>
        /// <param name="keepBackup">if set to <c>true</c> [keep backup].</param>
        /// <param name="downloadFiles">if set to <c>true</c> [download files].</param>
        /// <param name="user">The user.</param>
        /// <param name="pass">The pass.</param>
        /// <param name="server">The server.</param>
        /// <param name="localTargetPath">The local target path.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", 
            "CA2000:DisposeObjectsBeforeLosingScope", 
            Justification="Resource is disposed by a finally block which is not analysed.")]
        public static bool createBackup(string vmId, System.Collections.ArrayList alFiles, bool keepBackup, bool downloadFiles, string user, string pass, string server, string localTargetPath, int transmissionPort)
        {
            // Becomes true only after every clone and download has succeeded.
            bool res = false;
            // Tagged undo tasks for the finally block: "RS:" removes the snapshots, "RF:" plus a
            // folder removes that folder, and "DF:" plus a file deletes the file and its vmdk pair
            // partner. The tasks are processed in reverse, so files and folders are removed before
            // the snapshot.
            System.Collections.ArrayList cleanup = new System.Collections.ArrayList();
            // Clone targets to fetch once all disks have been cloned.
            System.Collections.ArrayList downloadlist = new System.Collections.ArrayList();

            // Created outside the try, so a constructor failure reaches the caller instead of the
            // message box or cleanup.
            SshExec ssh = new SshExec(server, user, pass);
            
           
                try
                {
                   



                    // check for easyway
                    Program.frmMain.setStatusText("Checking for netcat on server.", false);

                    ssh.Connect();
                    // The check only requires the output to start with the path; any other output
                    // triggers an upload over a separate connection.
                    string theCommand = "ls /bin/netcat";
                    string openResult = ssh.RunCommand(theCommand);
                    if (openResult.StartsWith("/bin/netcat", StringComparison.OrdinalIgnoreCase) == false)
                    {
                        Program.frmMain.setStatusText("Netcat is absent. Uploading...", false);
                        // A failed upload aborts the backup before any snapshot is taken.
                        if (uploadNetcat(user, pass, server) == false)
                        {
                            throw new Exception("Eror uploading netcat. Aborting !");
                        }
                    }


                    Program.frmMain.setStatusText("Checking for snapshots on VM " + vmId, false);
                    // Output shorter than 20 characters counts as no existing snapshot. Otherwise
                    // the backup stops, which is why the later removeall only deletes the snapshot
                    // made here.
                    theCommand = " vim-cmd vmsvc/snapshot.get " + shellQuote(vmId); //check for snapshots
                    openResult = ssh.RunCommand(theCommand);
                    if (openResult.Length < 20)
                    {

                        Program.frmMain.setStatusText("Creating snapshot." + vmId, false);
                        // Creates a snapshot named ExsBack.net.
                        theCommand = "vim-cmd vmsvc/snapshot.create " + shellQuote(vmId) + " ExsBack.net";
                        openResult = ssh.RunCommand(theCommand);



                        // Success requires output that starts with "Create Snapshot:" and stays
                        // under 20 characters; anything else is reported as a snapshot error.
                        if (openResult.StartsWith("Create Snapshot:", StringComparison.OrdinalIgnoreCase))
                        {
                            if (openResult.Length < 20)
                            {
                                Program.frmMain.setStatusText("Waiting for snapshot.", false);
                                //wait for snapshot to be finished.
                                for (int i = 0; i < 20; i++)
                                {
                                    System.Threading.Thread.Sleep(2000);
                                    theCommand = " vim-cmd vmsvc/snapshot.get " + shellQuote(vmId);
                                    openResult = ssh.RunCommand(theCommand);
                                    if (openResult.Length > 20)
                                    {
                                        break;
                                    }
                                }


                                // Recorded before any cloning, so the finally block removes the
                                // snapshot whether the later steps succeed or fail.
                                cleanup.Add("RS:");

                                foreach (VmdkToCopy theVmdk in alFiles)
                                {
                                    // The target folder is the target path up to its last '/', for
                                    // example "/vol/backup/web01/disk.vmdk" gives
                                    // "/vol/backup/web01".
                                    string targetFolder = theVmdk.target.Substring(0, theVmdk.target.LastIndexOf('/'));


                                    Program.frmMain.setStatusText("Creating target folder:" + targetFolder, false);
                                    theCommand = "mkdir -p " + shellQuote(targetFolder);
                                    openResult = ssh.RunCommand(theCommand);
                                    // mkdir -p with output of five characters or more is treated
                                    // as a failure and aborts the backup.
                                    if (openResult.Length < 5)
                                    {
                                        if (keepBackup == false)
                                        {
                                            // The folder is only scheduled for removal when the
                                            // backup is not kept on the server.
                                            cleanup.Add("RF:" + targetFolder);
                                        }
                                        Program.frmMain.setStatusText("Cloning vmdk file:" + theVmdk.source, false);
                                        // Clones the source disk to the target as a thin disk.
                                        theCommand = "vmkfstools -i " + shellQuote(theVmdk.source) + " -d thin " + shellQuote(theVmdk.target);
                                        openResult = ssh.RunCommand(theCommand);
                                        // Success is detected only by the "Clone: 100% done" text
                                        // appearing after the start of the output.
                                        if (openResult.IndexOf("Clone: 100% done", StringComparison.OrdinalIgnoreCase) > 0)
                                        {

                                            if (downloadFiles == true)
                                            {
                                                // Files are downloaded after all clones are done, so
                                                // a clone failure stops the backup before any
                                                // download starts.
                                                downloadlist.Add(theVmdk.target);
                                            }
                                            if (keepBackup == false)
                                            {
                                                // Tags the clone for deletion; the download loop may
                                                // delete it sooner and remove the tag.
                                                cleanup.Add("DF:" + theVmdk.target);
                                            }


                                        }

                                        else
                                        {
                                            throw new Exception("Error cloning vm:\n" + openResult);
                                        }
                                    }
                                    else
                                    {
                                        throw new Exception("Error creating targetfolder :\n" + openResult);
                                    }
                                }
                                // Each listed name is downloaded together with its vmdk pair
                                // partner, one file at a time.
                                if (downloadFiles == true)
                                {
                                    foreach (string name in downloadlist)
                                    {
                                        string flatName = string.Empty;
                                        // A disk is a pair: a descriptor x.vmdk and a data file
                                        // x-flat.vmdk. flatName is the other file of the pair, so
                                        // "d/x.vmdk" gives "d/x-flat.vmdk" and "d/x-flat.vmdk"
                                        // gives "d/x.vmdk".
                                        if (name.EndsWith("-flat.vmdk"))
                                        {
                                            flatName = name.Replace("-flat.vmdk", ".vmdk");
                                        }
                                        else
                                        {
                                            flatName = name.Replace(".vmdk", "-flat.vmdk");
                                        }



                                        // Each local name is the remote file name plus ".gz"
                                        // inside localTargetPath, with a backslash added if
                                        // missing. For example, "C:\bak" and ".../x.vmdk" give
                                        // "C:\bak\x.vmdk.gz".
                                        string tName = (localTargetPath.EndsWith("\\") == true ? localTargetPath : localTargetPath + "\\") + name.Substring(name.LastIndexOf('/') + 1) + ".gz";
                                        string ftName = (localTargetPath.EndsWith("\\") == true ? localTargetPath : localTargetPath + "\\") + flatName.Substring(flatName.LastIndexOf('/') + 1) + ".gz";

                                        //start netcat


                                        Program.frmMain.setStatusText("Downloading:" + name, false);
                                        // The host compresses the file and hands it to netcat,
                                        // which listens on transmissionPort for the local worker
                                        // to connect.
                                        theCommand = "gzip -c " + shellQuote(name) + " | netcat -l -c -p " + transmissionPort.ToString() + " -w 30 ";
                                        // The order matters. The event is reset, then the worker
                                        // starts and waits before connecting. RunCommand blocks
                                        // while the remote pipeline sends data, and WaitOne then
                                        // waits until the worker has written and closed the local
                                        // file.
                                        BackgroundWorker bgw = new BackgroundWorker();
                                        bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
                                        // The worker argument has the form "host:port*localfile".
                                        // bgw_DoWork splits it on '*' and then splits the first
                                        // part on ':'.
                                        string data = server + ":" + transmissionPort.ToString() + "*" + tName;
                                        downloadDone.Reset();
                                        bgw.RunWorkerAsync(data);
                                        ssh.RunCommand(theCommand);
                                        downloadDone.WaitOne();
                                        // The worker reports a failure only through this shared
                                        // string, and the check turns it into an exception that
                                        // aborts the backup.
                                        if (downloadError != null)
                                        {
                                            throw new Exception(downloadError);
                                        }



                                        // The pair partner is fetched the same way, reusing the
                                        // same port and event.
                                        Program.frmMain.setStatusText("Downloading:" + flatName, false);
                                        theCommand = "gzip -c " + shellQuote(flatName) + " | netcat -l -c -p " + transmissionPort.ToString() + " -w 30 ";
                                        bgw = new BackgroundWorker();
                                        bgw.DoWork += new DoWorkEventHandler(bgw_DoWork);
                                        data = server + ":" + transmissionPort + "*" + ftName;
                                        downloadDone.Reset();
                                        bgw.RunWorkerAsync(data);
                                        ssh.RunCommand(theCommand);
                                        downloadDone.WaitOne();
                                        if (downloadError != null)
                                        {
                                            throw new Exception(downloadError);
                                        }

                                        // Once both files of the pair are downloaded, the matching
                                        // "DF:" task deletes them right away and is removed from
                                        // the list so the finally block does not repeat it. Only
                                        // the first matching task is handled.
                                        for (int i = 0; i < cleanup.Count; i++)
                                        {
                                            if (string.Compare(cleanup[i].ToString(), "DF:" + name) == 0
                                                || string.Compare(cleanup[i].ToString(), "DF:" + flatName) == 0)
                                            {

                                                theCommand = "rm " + shellQuote(name);
                                                ssh.RunCommand(theCommand);
                                                theCommand = "rm " + shellQuote(flatName);
                                                ssh.RunCommand(theCommand);

                                                cleanup.RemoveAt(i);
                                                break;
                                            }
                                        }


                                    }

                                }

                                // Reached only after every disk was cloned and, if requested,
                                // downloaded.
                                res = true;

                            }
                            else
                            {

                                throw new Exception("Error creating snapshot:\n" + openResult);
                            }
                        }
                        else
                        {
                            throw new Exception("Error creating snapshot:\n" + openResult);
                        }
                    }
                    else
                    {
                        throw new Exception("The VM has snapshot(s). Please resolve them and retry backup!");
                    }
                   
                }
                catch (Exception ex)
                {
             
                    // Any error is shown here instead of being rethrown; the finally block then
                    // runs the undo tasks recorded so far.
                    System.Windows.Forms.MessageBox.Show("Errror creating backup of vm id: " + vmId + " \n" + ex.Message);
                }
                finally
                {
                    // The outer empty catch keeps any housekeeping failure from stopping the
                    // connection from being closed.
                    try
                    {
                        //housekeeping
                        for (int i = cleanup.Count - 1; i >= 0; i--)
                        {
                            // Going from the last task to the first undoes the work in reverse
                            // order, so the snapshot is removed last.
                            string task = cleanup[i].ToString();
                            if (task.StartsWith("RF:"))
                            {
                                try
                                {
                                    Program.frmMain.setStatusText("Removing backup folder.", false);
                                    // Removes the target folder and everything still in it.
                                    string theClean = "rm -r " + shellQuote(task.Substring(3));
                                    ssh.RunCommand(theClean);
                                }
                                catch (Exception er)
                                {
                                    System.Windows.Forms.MessageBox.Show("Error on housekeeping process (task: delete backup folder).\nPlease check server manually for backup artefacts!\n\n" + er.Message);
                                }
                            }
                            if (task.StartsWith("RS:"))
                            {
                                try
                                {
                                    Program.frmMain.setStatusText("Removing snapshot.", false);
                                    // Removes every snapshot of the VM; the earlier check ensured
                                    // the one made here was the only snapshot.
                                    string theClean = "vim-cmd vmsvc/snapshot.removeall  " + shellQuote(vmId);
                                    ssh.RunCommand(theClean);
                                }
                                catch (Exception er)
                                {
                                    System.Windows.Forms.MessageBox.Show("Error on housekeeping process by removing snapshot.\nPlease remove the snapshot manually!\n\n" + er.Message);

                                }
                            }
                            if (task.StartsWith("DF:"))
                            {
                                try
                                {
                                    Program.frmMain.setStatusText("Deleting backup file.", false);
                                    // Deletes the tagged file and then its pair partner, worked
                                    // out the same way as in the download loop.
                                    string theClean = "rm  " + shellQuote(task.Substring(3));
                                    ssh.RunCommand(theClean);
                                    string otherFile;
                                    if (task.EndsWith("-flat.vmdk"))
                                    {
                                        otherFile = task.Substring(3).Replace("-flat.vmdk", ".vmdk");
                                    }
                                    else
                                    {
                                        otherFile = task.Substring(3).Replace(".vmdk", "-flat.vmdk");
                                    }
                                    theClean = "rm  " + shellQuote(otherFile);
                                    ssh.RunCommand(theClean);
                                }
                                catch (Exception er)
                                {
                                    System.Windows.Forms.MessageBox.Show("Error on housekeeping process.\nPlease check server manually for backup artefacts!\n\n" + er.Message);
                                }
                            }
                        }

                    }
                    catch
                    {
                    }

                    try
                    {
                        // Closing errors are ignored so they do not replace the result.
                        ssh.Close();
                    }
                    catch { }

                }



            return res;
        }


        /// <summary>
        /// Set by bgw_DoWork when its download ends.
        /// </summary>
        private static System.Threading.ManualResetEvent downloadDone = new System.Threading.ManualResetEvent(false);

        /// <summary>
        /// The error of the last download, or null.
        /// </summary>
        private static string downloadError;

        /// <summary>
        /// Runs on a background thread and receives the file that the remote netcat sends for one
        /// download. It reports to createBackup only through downloadError and downloadDone.
        /// </summary>
        private static void bgw_DoWork(object sender, DoWorkEventArgs e)
        {
            Socket s = null;
            // Cleared at the start so an error from an earlier download is not reported again.
            downloadError = null;
            try
            {
                string theData = (string)e.Argument;
                string[] data = theData.Split('*');
                // Any other argument shape skips the transfer; the finally still signals
                // completion and downloadError stays null.
                if (data.Length == 2)
                {
                    // Waits three seconds because createBackup starts the remote listener only
                    // after launching this worker; without the wait the connection could be
                    // attempted before the port is open.
                    System.Threading.Thread.Sleep(3000);
                    string[] endp = data[0].Split(':');

                    s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    // The first part is the host name and the second the port number; a port that
                    // is not a number throws and is reported as a download error.
                    s.Connect(endp[0], int.Parse(endp[1]));


                    long received = 0;

                    NetworkStream stream = new NetworkStream(s);
                    // Creates the local target folder if needed; FileMode.Create overwrites an
                    // existing file of the same name.
                    System.IO.Directory.CreateDirectory(Path.GetDirectoryName(data[1]));
                    using (FileStream file = new FileStream(data[1], FileMode.Create))
                    {
                        BinaryWriter writer = new BinaryWriter(file);
                        while (true)
                        {
                            // Reads in 32 KB blocks. A read of 0 means the remote side closed the
                            // connection, which ends the file; the byte count is shown on each
                            // pass.
                            byte[] buffer = new byte[1024 * 32];
                            int read = stream.Read(buffer, 0, buffer.Length);
                            received += read;
                            Program.frmMain.setStatusText(received.ToString() + " bytes received",false);
                            if (read <=0)
                            {
                                break;
                            }

                            writer.Write(buffer, 0, read);
                        }
                        writer.Close();
                        file.Close();
                    }
                    stream.Close();
                    s.Shutdown(SocketShutdown.Both);
                    s.Close();




                }
            }
            catch(Exception ex)
            {
                // The message is stored for the waiting thread, which raises it after WaitOne
                // returns.
                downloadError = "Error downloading data:" + ex.Message;
                if (s != null)
                {
                    s.Close();
                }
            }
            finally
            {
                // Signalled in finally, so the waiting thread is released whether the transfer
                // succeeded or failed.
                downloadDone.Set();
            }
        }


        /// <summary>
        /// Uploads the netcat.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="pass">The pass.</param>
        /// <param name="server">The server.</param>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", 
            "CA2000:DisposeObjectsBeforeLosingScope", 
            Justification="Resource is disposed by a finally block which is not analysed.")]
        private static bool uploadNetcat(string user, string pass, string server)
        {
            // True only if the copy and the chmod command ran without an exception; the chmod
            // output is not checked.
            bool res = false;
            // Opens its own connections instead of reusing createBackup's session.
            Scp scp = new Scp(server, user, pass);
            SshExec ssh = new SshExec(server,user,pass);
            try
            {
                scp.Connect();
                // Copies the netcat file from the application's base directory to /bin/netcat on
                // the host.
                scp.To(AppDomain.CurrentDomain.BaseDirectory + "netcat", "/bin/netcat");
                ssh.Connect();
                // Makes the copied file executable so the download command can run it.
                ssh.RunCommand("chmod +x /bin/netcat");
                res = true;


            }
            catch (Exception ex)
            {
                // Failures are shown here and the caller sees false, which aborts the backup.
                System.Windows.Forms.MessageBox.Show("Error uploading netcat :\n" + ex.Message);
            }
            finally
            {
                try
                {
                    // Each connection is closed in its own try, so a failure closing one still
                    // lets the other close.
                    scp.Close();
                }
                catch
                {
                }
                try
                {
                    ssh.Close();
                }
                catch { }
            }
            return res;
        }
    }
}
