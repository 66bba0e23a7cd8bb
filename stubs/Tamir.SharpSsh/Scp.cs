// Stand-in for Tamir.SharpSsh's Scp, with the members that EsxBack.net calls: copies a file to
// a host over SSH (port 22) through SSH.NET.
using System.IO;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    public class Scp
    {
        private readonly ScpClient client;

        /// <summary>
        /// Initializes a new instance of the <see cref="Scp"/> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        public Scp(string host, string user, string password)
        {
            client = new ScpClient(host, 22, user, password, RemotePathTransformation.ShellQuote);
        }

        /// <summary>
        /// Connects and logs in.
        /// </summary>
        public void Connect()
        {
            client.Connect();
        }

        /// <summary>
        /// Copies a local file to a file on the host.
        /// </summary>
        /// <param name="localFile">The local file.</param>
        /// <param name="remoteFile">The remote file.</param>
        public void To(string localFile, string remoteFile)
        {
            client.Upload(new FileInfo(localFile), remoteFile);
        }

        /// <summary>
        /// Closes the connection.
        /// </summary>
        public void Close()
        {
            client.Dispose();
        }
    }
}
