/*
 * Runs one write-read-count-delete scenario against a DataProvider backed by local disk, FTP and
 * SFTP. The remote servers come from connection strings in environment variables. Separate checks
 * cover how connection strings are split into their values.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using com.galnotia.sw.core.system.io;
using Xunit;

namespace com.galnotia.sw.core.system.tests
{
    public class DataProviderTests
    {
        /// <summary>
        /// The connection string of a test server, which tests/run.sh starts and names in this variable.
        /// </summary>
        private static string Server(string Variable)
        {
            // A missing variable stops the test with a message saying how to run it, instead of
            // letting it connect to nothing.
            return System.Environment.GetEnvironmentVariable(Variable) ?? throw new InvalidOperationException(Variable + " is not set: run the tests with tests/run.sh");
        }

        private static async Task StoresFiles(DataProvider Provider)
        {
            Assert.True(await Provider.WriteAsync("a.bin", new byte[] { 1, 2, 3 }, "sub/dir"));
            Assert.True(await Provider.WriteAsync("b.bin", new MemoryStream(new byte[] { 4, 5 }), "sub/dir"));
            Assert.Equal(new byte[] { 1, 2, 3 }, await Provider.ReadByteAsync("a.bin", "sub/dir"));
            using (var Stream = (MemoryStream)await Provider.ReadStreamAsync("b.bin", "sub/dir"))
                Assert.Equal(new byte[] { 4, 5 }, Stream.ToArray());
            // A file that does not exist is expected to read back as an empty array, not throw.
            Assert.Empty(await Provider.ReadByteAsync("none.bin", "sub/dir"));
            // The count is two because both writes went to sub/dir.
            Assert.Equal(2, await Provider.FilesCountAsync("sub/dir"));
            Assert.True(await Provider.DirectoryExistsAsync("sub/dir"));
            Assert.False(await Provider.DirectoryExistsAsync("sub/none"));
            Assert.True(await Provider.DeleteAsync("a.bin", "sub/dir"));
            // After the delete, only b.bin remains in the folder.
            Assert.Equal(1, await Provider.FilesCountAsync("sub/dir"));
        }

        [Fact]
        public async Task StoresFilesOnLocalDisk()
        {
            // A new GUID each run keeps runs from sharing a folder.
            var Folder = Path.Combine(Path.GetTempPath(), "dp-" + Guid.NewGuid());
            await StoresFiles(new DataProvider("provider=local;path=" + Folder));
            System.IO.Directory.Delete(Folder, true);
        }

        [Fact]
        public async Task StoresFilesOverFtp()
        {
            await StoresFiles(new DataProvider(Server("FTP_CONNECTION")));
        }

        [Fact]
        public async Task StoresFilesOverSftp()
        {
            await StoresFiles(new DataProvider(Server("SFTP_CONNECTION")));
            // Changing the fingerprint value must make the first call fail with
            // SshConnectionException.
            var Impostor = new DataProvider(Server("SFTP_CONNECTION").Replace("fingerprint=", "fingerprint=x"));
            await Assert.ThrowsAsync<Renci.SshNet.Common.SshConnectionException>(() => Impostor.DirectoryExistsAsync("sub"));
        }

        [Fact]
        public void ReadsConnectionString()
        {
            var Provider = new DataProvider("provider=ftp;host=ftp.local;port=21;username=ann;password=secret;path=/data");
            Assert.Equal("ftp.local", Provider.Host);
            // Port comes back as a string, not a number.
            Assert.Equal("21", Provider.Port);
            Assert.Equal("ann", Provider.Username);
            Assert.Equal("secret", Provider.Password);
            Assert.Equal("/data", Provider.Path);
            Assert.Equal("", new DataProvider("provider=local").ExtractValueForKey("path"));
            // Only the first '=' in a pair splits key from value, so a=b stays whole, and a
            // repeated key keeps its last value, here /two.
            Provider = new DataProvider("provider=sftp;password=a=b;path=/one;path=/two");
            Assert.Equal("a=b", Provider.Password);
            Assert.Equal("/two", Provider.Path);
            // An empty connection string is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => new DataProvider(""));
        }
    }
}
