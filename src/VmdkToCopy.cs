namespace EsxBack.net
{
    /// <summary>
    /// A disk that Tools.createBackup clones, both as full paths on the host.
    /// </summary>
    class VmdkToCopy
    {
        /// <summary>
        /// The disk's .vmdk file.
        /// </summary>
        public string source;

        /// <summary>
        /// The clone's .vmdk file.
        /// </summary>
        public string target;
    }
}
