namespace EsxBack.net
{
    /// <summary>
    /// A VM of the ESX host, as Tools.loadVmList finds it.
    /// </summary>
    class VmInfo
    {
        /// <summary>
        /// The VM's id on the host.
        /// </summary>
        public string id;

        /// <summary>
        /// The VM's name.
        /// </summary>
        public string name;

        /// <summary>
        /// The path of the VM's datastore on the host.
        /// </summary>
        public string dataStorePath;

        /// <summary>
        /// The VM's .vmx file, relative to the datastore.
        /// </summary>
        public string vmFilename;

        /// <summary>
        /// Whether the VM has snapshots.
        /// </summary>
        public bool snapshotsPresent;

        /// <summary>
        /// The VM's disks (.vmdk), relative to the datastore.
        /// </summary>
        public System.Collections.ArrayList alDisks;
    }
}
