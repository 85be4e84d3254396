// Stand-in for EnterpriseDT.Net.Ftp, which no registry here serves. It holds only the members
// that Datafeed calls and hands each of them on to FluentFTP's FtpClient.
using System.IO;
using FluentFTP;

namespace EnterpriseDT.Net.Ftp
{
    /// <summary>
    /// How files are transferred; each value is FluentFTP's data type of the same name.
    /// </summary>
    public enum FTPTransferType
    {
        ASCII = (int)FtpDataType.ASCII
    }

    /// <summary>
    /// One FTP session. The address, credentials, timeout and transfer type set before Connect
    /// are used by it; any failure throws.
    /// </summary>
    public class FTPConnection
    {
        private FtpClient m_client;

        /// <summary>
        /// Milliseconds to wait for a connect or a read.
        /// </summary>
        public int Timeout { get; set; }
        public string ServerAddress { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public FTPTransferType TransferType { get; set; }
        public bool CloseStreamsAfterTransfer { get; set; } = true;

        public bool IsConnected
        {
            get { return m_client != null && m_client.IsConnected; }
        }

        public void Connect()
        {
            m_client?.Dispose();
            m_client = new FtpClient(ServerAddress, UserName, Password);
            m_client.Config.ConnectTimeout = Timeout;
            m_client.Config.ReadTimeout = Timeout;
            m_client.Config.DataConnectionConnectTimeout = Timeout;
            m_client.Config.DataConnectionReadTimeout = Timeout;
            m_client.Config.DownloadDataType = (FtpDataType)TransferType;
            m_client.Connect();
        }

        public void Close()
        {
            m_client.Disconnect();
        }

        public void ChangeWorkingDirectory(string dir)
        {
            m_client.SetWorkingDirectory(dir);
        }

        /// <summary>
        /// Sends CDUP, since FluentFTP refuses ".." as a path.
        /// </summary>
        public void ChangeWorkingDirectoryUp()
        {
            FtpReply reply = m_client.Execute("CDUP");
            if (!reply.Success)
                throw new IOException("CDUP failed: " + reply.Message);
        }

        /// <summary>
        /// Writes the remote file into the stream, closing it only when CloseStreamsAfterTransfer
        /// is true.
        /// </summary>
        public void DownloadStream(Stream destStream, string remoteFile)
        {
            try
            {
                if (!m_client.DownloadStream(destStream, remoteFile))
                    throw new IOException("Could not download " + remoteFile);
            }
            finally
            {
                if (CloseStreamsAfterTransfer)
                    destStream.Close();
            }
        }
    }
}
