/*
 * Starts an FTP server process that serves root anonymously on a loopback port chosen by FreePort,
 * with a config file written beside root. The constructor returns only once that port accepts
 * connections, and Dispose kills the process and waits for it to end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Updater.Tests
{
    /// <summary>
    /// A real vsftpd serving a folder anonymously on a free loopback port, with a config file of its own.
    /// </summary>
    sealed class FtpSite : IDisposable
    {
        public readonly int Port;
        private readonly Process myServer;

        public FtpSite(string root, int maxRate = 0)
        {
            Port = FreePort();
            // The empty folder is a sibling of root, so it sits outside the tree that is served.
            string empty = Directory.CreateDirectory(root + ".empty").FullName;
            string config = root + ".vsftpd.conf";
            // background=NO keeps the server in the foreground, so the started process is the
            // server itself and Kill in Dispose stops it.
            File.WriteAllText(config, "listen=YES\nlisten_address=127.0.0.1\nlisten_port=" + Port +
                "\nbackground=NO\nanonymous_enable=YES\nlocal_enable=NO\nno_anon_password=YES\nanon_root=" + root +
                "\nseccomp_sandbox=NO\nsecure_chroot_dir=" + empty + "\nanon_max_rate=" + maxRate + "\n");
            myServer = Process.Start(new ProcessStartInfo("vsftpd", config) { UseShellExecute = false });
            // Tries a fresh connection every 100 ms. The filter absorbs the first 50 refusals, so
            // after about five seconds the next SocketException escapes the constructor.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new TcpClient("127.0.0.1", Port).Close();
                    return;
                }
                catch (SocketException) when (tries < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Binding port 0 lets the OS pick a port. The listener is stopped at once, so the port
            // is free again for the caller.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            myServer.Kill();
            myServer.WaitForExit();
        }
    }
}
