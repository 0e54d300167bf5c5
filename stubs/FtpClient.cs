// Stand-in for the System.Net.FtpClient package, which no registry here serves. It keeps that package's
// names for the members that DataProvider calls, and hands each one on to the served package FluentFTP.
using System.IO;

namespace System.Net.FtpClient
{
    /// <summary>
    /// The transfer mode of a file stream.
    /// </summary>
    public enum FtpDataType
    {
        ASCII,
        Binary
    }

    /// <summary>
    /// An FTP connection, carried out by FluentFTP.
    /// </summary>
    public class FtpClient : IDisposable
    {
        private readonly FluentFTP.FtpClient Client = new FluentFTP.FtpClient();

        public string Host
        {
            get { return Client.Host; }
            set { Client.Host = value; }
        }

        public int Port
        {
            get { return Client.Port; }
            set { Client.Port = value; }
        }

        public NetworkCredential Credentials
        {
            get { return Client.Credentials; }
            set { Client.Credentials = value; }
        }

        public void Connect()
        {
            Client.Connect();
        }

        public void Disconnect()
        {
            Client.Disconnect();
        }

        public void Dispose()
        {
            Client.Dispose();
        }

        public void DeleteFile(string Path)
        {
            Client.DeleteFile(Path);
        }

        public bool DirectoryExists(string Path)
        {
            return Client.DirectoryExists(Path);
        }

        public void CreateDirectory(string Path, bool Force)
        {
            Client.CreateDirectory(Path, Force);
        }

        public bool FileExists(string Path)
        {
            return Client.FileExists(Path);
        }

        public FluentFTP.FtpListItem[] GetListing(string Path)
        {
            return Client.GetListing(Path);
        }

        public Stream OpenWrite(string Path, FtpDataType Type)
        {
            return Client.OpenWrite(Path, ToFluent(Type));
        }

        /// <summary>
        /// The stream's Length is the file's size.
        /// </summary>
        public Stream OpenRead(string Path, FtpDataType Type)
        {
            return Client.OpenRead(Path, ToFluent(Type));
        }

        private static FluentFTP.FtpDataType ToFluent(FtpDataType Type)
        {
            return Type == FtpDataType.ASCII ? FluentFTP.FtpDataType.ASCII : FluentFTP.FtpDataType.Binary;
        }
    }
}
