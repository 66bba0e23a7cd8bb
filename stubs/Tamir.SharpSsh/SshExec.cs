// Stand-in for Tamir.SharpSsh's SshExec, with the members that EsxBack.net calls: runs commands
// on a host over SSH (port 22) through SSH.NET.
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    public class SshExec
    {
        private readonly SshClient client;

        /// <summary>
        /// Initializes a new instance of the <see cref="SshExec"/> class.
        /// </summary>
        /// <param name="host">The host.</param>
        /// <param name="user">The user.</param>
        /// <param name="password">The password.</param>
        public SshExec(string host, string user, string password)
        {
            client = new SshClient(host, 22, user, password);
        }

        /// <summary>
        /// Connects and logs in.
        /// </summary>
        public void Connect()
        {
            client.Connect();
        }

        /// <summary>
        /// Runs a command on the host and waits for its end.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <returns>The command's standard output.</returns>
        public string RunCommand(string command)
        {
            using (SshCommand cmd = client.RunCommand(command))
            {
                return cmd.Result;
            }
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
