/*
 * Reads, writes, deletes, counts and checks files on one of three back ends: FTP, SFTP or the
 * local file system. A semicolon-separated key=value connection string chooses the back end and
 * configures it. Each public async method dispatches on Provider to a private helper for that back
 * end. Provider and the Host, Port, Username, Password and Path properties are all reparsed from
 * ConnectionString through ExtractValueForKey on every access. Remote helpers open a fresh client
 * per call and dispose it before returning, so no connection is shared between calls. Paths join
 * the configured Path with the caller's path and file name, with backslashes turned into forward
 * slashes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.FtpClient;
using System.Threading.Tasks;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace com.galnotia.sw.core.system.io
{
    /// <summary>
    /// Multi Provider for io operations
    /// </summary>
    public class DataProvider
    {

        /// <summary>
        /// Back ends that ExtractProvider can return; the provider value in the connection string
        /// must name one of these members, in any letter case.
        /// </summary>
        private enum ProviderEnum
        {
            FTP,
            SFTP,
            LOCAL
        }

        /// <summary>
        /// Semicolon-separated key=value pairs such as
        /// provider=sftp;host=h1;port=22;username=u;password=p;path=data. The field is public and
        /// nothing is cached from it, so assigning it later changes every following call without
        /// being revalidated.
        /// </summary>
        public string ConnectionString = string.Empty;

        public DataProvider(string ConnectionString)
        {
            // Only a blank string is rejected; a string with no valid provider still constructs
            // and later falls back to LOCAL.
            if (string.IsNullOrWhiteSpace(ConnectionString))
            {
                throw new ArgumentException("Connection String cannot be null, empty or white space.");
            }
            this.ConnectionString = ConnectionString;
        }

        private ProviderEnum Provider
        {
            get
            {
                // Never fails and is always one of the three members, because ExtractProvider
                // returns LOCAL on any problem.
                return ExtractProvider();
            }
        }

        public string Host
        {
            get
            {
                return ExtractValueForKey("host");
            }
        }

        public string Port
        {
            get
            {
                // Kept as text; the remote helpers call int.Parse on it, so a missing or
                // non-numeric port throws FormatException when a connection is attempted.
                return ExtractValueForKey("port");
            }
        }

        public string Username
        {
            get
            {
                return ExtractValueForKey("username");
            }
        }

        public string Password
        {
            get
            {
                return ExtractValueForKey("password");
            }
        }

        public string Path
        {
            get
            {
                // Base folder put in front of every caller path; when the key is missing it is
                // empty and caller paths are used as given.
                return ExtractValueForKey("path");
            }
        }

        public async Task<bool> DeleteAsync(string FileName, string Path = "")
        {
            // The base path is folded in here, and the result is passed to the helpers as their
            // FileName with their Path left empty, so their Path.Combine returns it unchanged. A
            // rooted Path argument replaces the base, since Path.Combine drops everything before a
            // rooted part.
            Path = System.IO.Path.Combine(this.Path, Path);
            switch (Provider)
            {
                case ProviderEnum.FTP:
                    return await Task.Run(() =>
                    {
                        // Replace turns Windows separators into forward slashes, e.g.
                        // data\in\a.txt becomes data/in/a.txt; the local branch does the same, and
                        // Windows file APIs accept either.
                        return DeleteFromFtp(System.IO.Path.Combine(Path, FileName).Replace("\\", "/"));
                    });
                case ProviderEnum.SFTP:
                    return await Task.Run(() =>
                    {
                        return DeleteFromSftp(System.IO.Path.Combine(Path, FileName).Replace("\\", "/"));
                    });
                case ProviderEnum.LOCAL:
                    return await Task.Run(() =>
                    {
                        return DeleteFromLocal(System.IO.Path.Combine(Path, FileName).Replace("\\", "/"));
                    });
                default:
                    // Not reached in practice, since Provider always yields one of the three
                    // members.
                    return false;
            }
        }

        /// <summary>
        /// The byte array becomes the single params element of the helpers, because byte[] does not
        /// convert to object[] and so is wrapped rather than spread.
        /// </summary>
        public async Task<bool> WriteAsync(string FileName, byte[] FileData, string Path = "")
        {
            switch (Provider)
            {
                case ProviderEnum.FTP:
                    // SaveToFtpAsync and SaveToLocalAsync are awaited directly; only the
                    // synchronous SaveToSftp needs Task.Run.
                    return await SaveToFtpAsync(FileName, Path, FileData);
                case ProviderEnum.SFTP:
                    return await Task.Run(() =>
                    {
                        return SaveToSftp(FileName, Path, FileData);
                    });
                case ProviderEnum.LOCAL:
                    return await SaveToLocalAsync(FileName, Path, FileData);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same dispatch as the byte overload, with the stream wrapped as the single params
        /// element. Only the FTP helper rewinds it first, so SFTP and local writes copy from the
        /// stream's current position.
        /// </summary>
        public async Task<bool> WriteAsync(string FileName, Stream FileData, string Path = "")
        {
            switch (Provider)
            {
                case ProviderEnum.FTP:
                    return await SaveToFtpAsync(FileName, Path, FileData);
                case ProviderEnum.SFTP:
                    return await Task.Run(() =>
                    {
                        return SaveToSftp(FileName, Path, FileData);
                    });
                case ProviderEnum.LOCAL:
                    return await SaveToLocalAsync(FileName, Path, FileData);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the whole file as bytes; a missing file yields an empty array, which callers
        /// cannot tell apart from an empty file.
        /// </summary>
        public async Task<byte[]> ReadByteAsync(string FileName, string Path = "")
        {
            switch (Provider)
            {
                case ProviderEnum.FTP:
                    return await GetBytesFromFtpAsync(FileName, Path);
                case ProviderEnum.SFTP:
                    return await GetBytesFromSftpAsync(FileName, Path);
                case ProviderEnum.LOCAL:
                    return await GetBytesFromLocalAsync(FileName, Path);
                default:
                    // Unlike the write and delete methods, which return false here, the read
                    // methods throw.
                    throw new NotImplementedException("Specified provider not implemented.");
            }
        }

        /// <summary>
        /// Returns an in-memory copy positioned at 0 that the caller owns and should dispose; a
        /// missing file yields an empty MemoryStream, not null.
        /// </summary>
        public async Task<Stream> ReadStreamAsync(string FileName, string Path = "")
        {
            switch (Provider)
            {
                case ProviderEnum.FTP:
                    return await GetStreamFromFtpAsync(FileName, Path);
                case ProviderEnum.SFTP:
                    return await GetStreamFromSftpAsync(FileName, Path);
                case ProviderEnum.LOCAL:
                    return await GetStreamFromLocalAsync(FileName, Path);
                default:
                    throw new NotImplementedException("Specified provider not implemented.");
            }
        }

        /// <summary>
        /// Reads the connection values once into locals, connects, deletes and reports true; any
        /// error from the client propagates as an exception, so false is never returned.
        /// </summary>
        private bool DeleteFromFtp(string FileName, string Path = "")
        {
            string Host = this.Host;
            string Port = this.Port;
            string Username = this.Username;
            string Password = this.Password;

            //Delete File
            using (FtpClient FtpClient = new FtpClient())
            {
                FtpClient.Host = Host;
                FtpClient.Port = int.Parse(Port);
                FtpClient.Credentials = new NetworkCredential(Username, Password);
                FtpClient.Connect();

                // Path is empty when called from DeleteAsync, so this deletes exactly the
                // already-combined FileName.
                FtpClient.DeleteFile(System.IO.Path.Combine(Path, FileName).Replace("\\", "/"));

                //Close
                FtpClient.Disconnect();
            }

            return true;
        }

        private bool DeleteFromSftp(string FileName, string Path = "")
        {
            string Host = this.Host;
            string Port = this.Port;
            string Username = this.Username;
            string Password = this.Password;

            using (var sftpClient = new SftpClient(Host, int.Parse(Port), Username, Password))
            {
                // CheckHostKey sets CanTrust for the presented key, so the connection proceeds
                // only when that key matches the configured fingerprint.
                sftpClient.HostKeyReceived += CheckHostKey;
                sftpClient.Connect();

                sftpClient.Delete(System.IO.Path.Combine(Path, FileName).Replace("\\", "/"));

                sftpClient.Disconnect();
            }

            return true;
        }

        private bool DeleteFromLocal(string FileName, string Path = "")
        {
            // File.Delete does not throw for a missing file, so this returns true whether or not
            // anything was removed; a missing folder still throws.
            File.Delete(System.IO.Path.Combine(Path, FileName));
            return true;
        }

        /// <summary>
        /// Path.Combine with one argument returns Path as is, and the helpers add the configured
        /// base; a null Path throws ArgumentNullException.
        /// </summary>
        public async Task<int> FilesCountAsync(string Path)
        {
            switch (Provider)
            {
                case ProviderEnum.FTP:
                    return await Task.Run(() =>
                    {
                        return FilesCountFromFtp(System.IO.Path.Combine(Path).Replace("\\", "/"));
                    });
                case ProviderEnum.SFTP:
                    return await Task.Run(() =>
                    {
                        return FilesCountFromSftp(System.IO.Path.Combine(Path).Replace("\\", "/"));
                    });
                case ProviderEnum.LOCAL:
                    return await Task.Run(() =>
                    {
                        return FilesCountFromLocal(System.IO.Path.Combine(Path).Replace("\\", "/"));
                    });
                default:
                    return 0;
            }
        }

        /// <summary>
        /// True when the configured base combined with Path exists on the chosen back end.
        /// </summary>
        public async Task<bool> DirectoryExistsAsync(string Path)
        {
            switch (Provider)
            {
                case ProviderEnum.FTP:
                    return await Task.Run(() =>
                    {
                        return DirectoryExistsFromFtp(System.IO.Path.Combine(Path).Replace("\\", "/"));
                    });
                case ProviderEnum.SFTP:
                    return await Task.Run(() =>
                    {
                        return DirectoryExistsFromSftp(System.IO.Path.Combine(Path).Replace("\\", "/"));
                    });
                case ProviderEnum.LOCAL:
                    return await Task.Run(() =>
                    {
                        return DirectoryExistsFromLocal(System.IO.Path.Combine(Path).Replace("\\", "/"));
                    });
                default:
                    return false;
            }
        }

        /// <summary>
        /// Args must hold exactly one Stream or byte[]; the public WriteAsync overloads always
        /// supply one, so the count and type checks only matter for other callers. A null data
        /// value reaches Args[0].GetType() and throws NullReferenceException.
        /// </summary>
        private async Task<bool> SaveToFtpAsync(string FileName, string Path = "", params object[] Args)
        {
            string Host = this.Host;
            string Port = this.Port;
            string FilePath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
            string Username = this.Username;
            string Password = this.Password;

            //Save 
            using (FtpClient FtpClient = new FtpClient())
            {
                FtpClient.Host = Host;
                FtpClient.Port = int.Parse(Port);
                FtpClient.Credentials = new NetworkCredential(Username, Password);
                FtpClient.Connect();

                // Ensures the target folder exists before the upload; the true flag asks the
                // client to create missing parent folders as well.
                if (!FtpClient.DirectoryExists(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/")))
                {
                    FtpClient.CreateDirectory(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/"), true);
                }

                //Save to File
                if (Args.Length != 1)
                {
                    throw new ArgumentException(string.Format("Invalid amount of arguments passed. Allowed: 1, Passed: {0}", Args.Length));
                }

                //Check Type
                Stream WriteStream;
                // IsSubclassOf matches any concrete stream because Stream is abstract, so no
                // argument is ever exactly typeof(Stream).
                if (Args[0].GetType().IsSubclassOf(typeof(Stream)))
                {
                    //Read Data from Parameter
                    var FileData = Args[0] as Stream;

                    //Save Data to File
                    using (WriteStream = FtpClient.OpenWrite(FilePath, FtpDataType.Binary))
                    {
                        // Rewinds so the whole stream is sent even if the caller already read from
                        // it; this needs a seekable stream, otherwise Seek throws
                        // NotSupportedException.
                        FileData.Seek(0, SeekOrigin.Begin);
                        await FileData.CopyToAsync(WriteStream);
                        await WriteStream.FlushAsync();
                        // Returning inside the using blocks disposes the write stream before the
                        // client.
                        return true;
                    }
                }
                else if (Args[0].GetType() == typeof(Byte[]))
                {
                    //Read Data from Parameter
                    var FileData = Args[0] as Byte[];

                    //Save Data to File
                    using (WriteStream = FtpClient.OpenWrite(FilePath, FtpDataType.Binary))
                    {
                        await WriteStream.WriteAsync(FileData, 0, FileData.Length);
                        return true;
                    }
                }
                else
                {
                    throw new ArgumentException("Invalid data type passed to ftp provider. Only Stream and Byte[] is allowed.");
                }
            }
        }

        /// <summary>
        /// Same contract as SaveToFtpAsync but synchronous, which is why WriteAsync wraps it in
        /// Task.Run.
        /// </summary>
        private bool SaveToSftp(string FileName, string Path = "", params object[] Args)
        {
            string Host = this.Host;
            string Port = this.Port;
            string FilePath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
            string Username = this.Username;
            string Password = this.Password;

            using (var sftpClient = new SftpClient(Host, int.Parse(Port), Username, Password))
            {
                sftpClient.HostKeyReceived += CheckHostKey;
                sftpClient.Connect();

                // Checks the target folder over SFTP; only when it is absent is a second, SSH
                // shell session opened with the same host, port and credentials.
                if (!sftpClient.Exists(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/")))
                {
                    //Create directory using ssh
                    using (var sshClient = new SshClient(Host, int.Parse(Port), Username, Password))
                    {
                        sshClient.HostKeyReceived += CheckHostKey;
                        sshClient.Connect();
                        // mkdir -p creates all missing levels. The path is wrapped in single
                        // quotes, and each embedded quote becomes '\'' (close, escaped quote,
                        // reopen), so a folder named it's is sent as 'it'\''s'.
                        sshClient.RunCommand(string.Concat("mkdir -p '", System.IO.Path.Combine(this.Path, Path).Replace("\\", "/").Replace("'", "'\\''"), "'"));
                        sshClient.Disconnect();
                    }
                }

                //Save to File
                if (Args.Length != 1)
                {
                    throw new ArgumentException(string.Format("Invalid amount of arguments passed. Allowed: 1, Passed: {0}", Args.Length));
                }

                //Check Type
                if (Args[0].GetType().IsSubclassOf(typeof(Stream)))
                {
                    //Read Data from Parameter
                    var FileData = Args[0] as Stream;

                    //Save Data to File
                    sftpClient.UploadFile(FileData, FilePath, true);
                    // UploadFile reads from the stream's current position, and the true flag
                    // overwrites an existing file.
                    return true;
                }
                else if (Args[0].GetType() == typeof(Byte[]))
                {
                    //Read Data from Parameter
                    var FileData = Args[0] as Byte[];

                    //Save Data to File
                    using (var FileDataStream = new MemoryStream(FileData))
                    {
                        // The byte array is wrapped in a MemoryStream because UploadFile takes a
                        // stream.
                        sftpClient.UploadFile(FileDataStream, FilePath, true);
                        FileDataStream.Dispose();
                        return true;
                    }
                }
                else
                {
                    throw new ArgumentException("Invalid data type passed to Sftp provider. Only Stream and Byte[] is allowed.");
                }
            }
        }

        /// <summary>
        /// FileMode.Create replaces any existing file, and FileShare.None keeps other openers out
        /// until the write ends. The file is created, or emptied, before Args is validated.
        /// </summary>
        private async Task<bool> SaveToLocalAsync(string FileName, string Path = "", params object[] Args)
        {
            string FilePath = System.IO.Path.Combine(this.Path, Path, FileName);
            // CreateDirectory makes every missing level, so a nested Path such as a/b/c needs only
            // this one call.
            if (!System.IO.Directory.Exists(System.IO.Path.Combine(this.Path, Path)))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.Combine(this.Path, Path));
            }
            using (var FileStream = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                //Save to File
                if (Args.Length != 1)
                {
                    throw new ArgumentException(string.Format("Invalid amount of arguments passed. Allowed: 1, Passed: {0}", Args.Length));
                }

                //Check Type
                if (Args[0].GetType().IsSubclassOf(typeof(Stream)))
                {
                    //Read Data from Parameter
                    var FileData = Args[0] as Stream;

                    //Save to File
                    await FileData.CopyToAsync(FileStream);
                    await FileStream.FlushAsync();
                    FileStream.Close();
                    return true;
                }
                else if (Args[0].GetType() == typeof(Byte[]))
                {
                    //Read Data from Parameter
                    var FileData = Args[0] as Byte[];

                    //Save to File
                    await FileStream.WriteAsync(FileData, 0, FileData.Length);
                    FileStream.Close();
                    return true;
                }
                else
                {
                    throw new ArgumentException("Invalid data type passed to local provider. Only Stream and Byte[] is allowed.");
                }
            }
        }

        /// <summary>
        /// Returns an empty array when the file is missing; otherwise it reads into a buffer sized
        /// by the stream's Length.
        /// </summary>
        private async Task<byte[]> GetBytesFromFtpAsync(string FileName, string Path = "")
        {
            string Host = this.Host;
            string Port = this.Port;
            string FilePath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
            string Username = this.Username;
            string Password = this.Password;

            //Download File
            using (FtpClient FtpClient = new FtpClient())
            {
                FtpClient.Host = Host;
                FtpClient.Port = int.Parse(Port);
                FtpClient.Credentials = new NetworkCredential(Username, Password);
                FtpClient.Connect();

                if (!FtpClient.FileExists(FilePath))
                {
                    return Array.Empty<byte>();
                }

                using (Stream ReadStream = FtpClient.OpenRead(FilePath, FtpDataType.Binary))
                {
                    // The loop keeps reading because ReadAsync may return fewer bytes than asked:
                    // for Length 10, a read of 4 and then one of 6 fill it. If the stream ends
                    // early, the remaining bytes stay zero.
                    byte[] Buffer = new byte[ReadStream.Length];
                    int Offset = 0;
                    while (Offset < Buffer.Length)
                    {
                        int Read = await ReadStream.ReadAsync(Buffer, Offset, Buffer.Length - Offset);
                        if (Read == 0)
                        {
                            break;
                        }
                        Offset += Read;
                    }
                    ReadStream.Close();

                    return Buffer;
                }
            }
        }

        private async Task<Stream> GetStreamFromFtpAsync(string FileName, string Path = "")
        {
            string Host = this.Host;
            string Port = this.Port;
            string FilePath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
            string Username = this.Username;
            string Password = this.Password;
            // Created up front so that a missing file returns an empty stream rather than null.
            MemoryStream ReturnStream = new MemoryStream();

            //Download File
            using (FtpClient FtpClient = new FtpClient())
            {
                FtpClient.Host = Host;
                FtpClient.Port = int.Parse(Port);
                FtpClient.Credentials = new NetworkCredential(Username, Password);
                FtpClient.Connect();

                if (!FtpClient.FileExists(FilePath))
                {
                    return ReturnStream;
                }

                using (Stream ReadStream = FtpClient.OpenRead(FilePath, FtpDataType.Binary))
                {
                    await ReadStream.CopyToAsync(ReturnStream);
                    // Rewound so the caller reads from the start; CopyToAsync leaves the position
                    // at the end.
                    ReturnStream.Seek(0, SeekOrigin.Begin);
                    ReadStream.Close();
                    return ReturnStream;
                }
            }
        }

        private async Task<byte[]> GetBytesFromSftpAsync(string FileName, string Path = "")
        {
            // The SSH.NET calls here are synchronous, so the whole download runs on the thread
            // pool.
            return await Task.Run(() =>
            {
                string Host = this.Host;
                string Port = this.Port;
                string FilePath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
                string Username = this.Username;
                string Password = this.Password;
                MemoryStream ReturnStream = new MemoryStream();

                using (var sftpClient = new SftpClient(Host, int.Parse(Port), Username, Password))
                {
                    sftpClient.HostKeyReceived += CheckHostKey;
                    sftpClient.Connect();

                    if (!sftpClient.Exists(FilePath))
                    {
                        // A missing file gives an empty array, as the FTP and local readers do.
                        return ReturnStream.ToArray();
                    }

                    sftpClient.DownloadFile(FilePath, ReturnStream);

                    sftpClient.Disconnect();

                    return ReturnStream.ToArray();
                }
            });
        }

        private async Task<Stream> GetStreamFromSftpAsync(string FileName, string Path = "")
        {
            return await Task.Run(() =>
            {
                string Host = this.Host;
                string Port = this.Port;
                string FilePath = System.IO.Path.Combine(this.Path, Path, FileName).Replace("\\", "/");
                string Username = this.Username;
                string Password = this.Password;
                MemoryStream ReturnStream = new MemoryStream();

                using (var sftpClient = new SftpClient(Host, int.Parse(Port), Username, Password))
                {
                    sftpClient.HostKeyReceived += CheckHostKey;
                    sftpClient.Connect();

                    if (!sftpClient.Exists(FilePath))
                    {
                        return ReturnStream;
                    }

                    sftpClient.DownloadFile(FilePath, ReturnStream);
                    ReturnStream.Seek(0, SeekOrigin.Begin);

                    sftpClient.Disconnect();
                    return ReturnStream;
                }
            });
        }

        private async Task<byte[]> GetBytesFromLocalAsync(string FileName, string Path = "")
        {
            string FilePath = System.IO.Path.Combine(this.Path, Path, FileName);
            // FileInfo.Exists is also false when the path names a folder, which likewise yields an
            // empty array.
            if (!new FileInfo(FilePath).Exists)
            {
                return Array.Empty<byte>();
            }
            using (var FileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Sized by the file length at open; FileShare.Read lets other readers in but keeps
                // writers out while the file is read.
                byte[] Buffer = new byte[FileStream.Length];
                await FileStream.ReadAsync(Buffer, 0, Buffer.Length);
                FileStream.Close();

                return Buffer;
            }
        }

        private async Task<Stream> GetStreamFromLocalAsync(string FileName, string Path = "")
        {
            string FilePath = System.IO.Path.Combine(this.Path, Path, FileName);
            MemoryStream ReturnStream = new MemoryStream();

            if (!new FileInfo(FilePath).Exists)
            {
                return ReturnStream;
            }

            using (var FileStream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The file is copied fully into memory so its handle is closed before the stream
                // is returned, rewound to 0.
                await FileStream.CopyToAsync(ReturnStream);
                ReturnStream.Seek(0, SeekOrigin.Begin);
                FileStream.Close();
                return ReturnStream;
            }
        }

        /// <summary>
        /// Counts every entry GetListing returns for the base plus Path, with no filter by type;
        /// the SFTP version counts only regular files and the local one only files.
        /// </summary>
        private int FilesCountFromFtp(string Path)
        {
            string Host = this.Host;
            string Port = this.Port;
            string Username = this.Username;
            string Password = this.Password;

            using (FtpClient FtpClient = new FtpClient())
            {
                FtpClient.Host = Host;
                FtpClient.Port = int.Parse(Port);
                FtpClient.Credentials = new NetworkCredential(Username, Password);
                FtpClient.Connect();

                var ListOfFiles = FtpClient.GetListing(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/"));

                //Close
                FtpClient.Disconnect();

                if (ListOfFiles == null || (ListOfFiles != null && ListOfFiles.Length == 0))
                {
                    return 0;
                }
                return ListOfFiles.Length;
            }
        }

        private int FilesCountFromSftp(string Path)
        {
            string Host = this.Host;
            string Port = this.Port;
            string Username = this.Username;
            string Password = this.Password;

            using (var sftpClient = new SftpClient(Host, int.Parse(Port), Username, Password))
            {
                sftpClient.HostKeyReceived += CheckHostKey;
                sftpClient.Connect();

                // IsRegularFile drops folders, links and any other entries that are not plain
                // files.
                var ListOfFiles = sftpClient.ListDirectory(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/")).Where(s => s.IsRegularFile).Select(s => s.FullName).ToList();

                sftpClient.Disconnect();

                if (ListOfFiles == null || (ListOfFiles != null && ListOfFiles?.Count == 0))
                {
                    return 0;
                }
                return ListOfFiles.Count;
            }
        }

        private int FilesCountFromLocal(string Path)
        {
            // EnumerateFiles lists only files in the top folder, and a missing folder throws
            // DirectoryNotFoundException; each Count() call enumerates the folder again.
            var ListOfFile = System.IO.Directory.EnumerateFiles(System.IO.Path.Combine(this.Path, Path));

            if (ListOfFile == null || (ListOfFile != null && ListOfFile.Count() == 0))
            {
                return 0;
            }
            return ListOfFile.Count();
        }

        private bool DirectoryExistsFromFtp(string Path)
        {
            string Host = this.Host;
            string Port = this.Port;
            string Username = this.Username;
            string Password = this.Password;

            using (FtpClient FtpClient = new FtpClient())
            {
                FtpClient.Host = Host;
                FtpClient.Port = int.Parse(Port);
                FtpClient.Credentials = new NetworkCredential(Username, Password);
                FtpClient.Connect();

                var Value = FtpClient.DirectoryExists(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/"));

                //Close
                FtpClient.Disconnect();

                return Value;
            }
        }

        private bool DirectoryExistsFromSftp(string Path)
        {
            string Host = this.Host;
            string Port = this.Port;
            string Username = this.Username;
            string Password = this.Password;

            using (var sftpClient = new SftpClient(Host, int.Parse(Port), Username, Password))
            {
                sftpClient.HostKeyReceived += CheckHostKey;
                sftpClient.Connect();

                // Exists reports any entry at the path, so a file at that path also yields true.
                var Value = sftpClient.Exists(System.IO.Path.Combine(this.Path, Path).Replace("\\", "/"));

                sftpClient.Disconnect();

                return Value;
            }
        }
        private bool DirectoryExistsFromLocal(string Path)
        {
            // Directory.Exists returns false rather than throwing for a missing, invalid or
            // inaccessible path.
            return System.IO.Directory.Exists(System.IO.Path.Combine(this.Path, Path));
        }

        /// <summary>
        /// Trusts an SSH server only when its host key has the SHA256 fingerprint that the connection
        /// string gives under fingerprint, as ssh-keygen -l prints it (SHA256:...).
        /// </summary>
        private void CheckHostKey(object Sender, HostKeyEventArgs HostKey)
        {
            // When no fingerprint key is set, the lookup gives an empty string, which never equals
            // the prefixed text, so the host is rejected. The comparison is exact and
            // case-sensitive.
            HostKey.CanTrust = ExtractValueForKey("fingerprint") == "SHA256:" + HostKey.FingerPrintSHA256;
        }

        /// <summary>
        /// Any failure, a missing value or an unknown name, is caught and LOCAL is returned, so a
        /// bad provider works against the local file system without an error.
        /// </summary>
        private ProviderEnum ExtractProvider()
        {
            try
            {
                string Provider = ExtractValueForKey("provider");
                if (string.IsNullOrWhiteSpace(Provider))
                {
                    throw new ArgumentException("No provider specified.");
                }
                // Title-casing and then upper-casing normalise the name, so sftp, Sftp and SFTP
                // all parse to SFTP.
                Provider = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(Provider);
                // Enum.TryParse also accepts numeric text, so 1 maps to SFTP by declaration order.
                if (!Enum.TryParse(Provider.ToUpper(), out ProviderEnum ReturnValue))
                {
                    throw new ArgumentException("Invalid provider specified. Passed: " + Provider);
                }

                return ReturnValue;
            }
            catch (Exception)
            {
                return ProviderEnum.LOCAL;
            }
        }

        /// <summary>
        /// Splits on ';' and matches parameters whose lower-cased text starts with the lower-cased
        /// key, so matching is by prefix and case-insensitive; spaces are not trimmed. For
        /// host=h1;port=22, key port gives 22. A missing key, a parameter without '=' or a null key
        /// returns an empty string.
        /// </summary>
        public string ExtractValueForKey(string Key)
        {
            try
            {
                var Parameters = ConnectionString.Split(';');
                if (Parameters.Any(x => x.ToLowerInvariant().StartsWith(Key.ToLowerInvariant())) == false)
                {
                    return string.Empty;
                }

                // The last of a repeated key counts; a value may hold "=".
                string Parameter = Parameters.LastOrDefault(x => x.ToLowerInvariant().StartsWith(Key.ToLowerInvariant()));
                var Value = Parameter.Split(new[] { '=' }, 2);
                if (Value.Length != 2)
                {
                    throw new ArgumentException("Invalid " + Key + " formatting. Passed: " + Parameter);
                }

                return Value[1];
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
