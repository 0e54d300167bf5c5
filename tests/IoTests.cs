/*
 * Exercises the library's File, Directory, Entity and MemoryFile helpers in a temporary folder
 * that a field initializer creates and Dispose deletes. xUnit builds a new instance for each test,
 * so each test gets its own folder. The tests cover writing and appending, refusing to overwrite
 * or write empty content, waiting on the named mutex that guards a file, and telling when a file
 * is locked. They also cover copy, move and delete, rotation, folder creation with error logging,
 * storing objects by type name and extension, and sharing strings and objects in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using com.galnotia.sw.core.system.io;
using Xunit;
using File = com.galnotia.sw.core.system.io.File;
using Directory = com.galnotia.sw.core.system.io.Directory;

namespace com.galnotia.sw.core.system.tests
{
    public class Item
    {
        public string Name { get; set; }
        public int Age { get; set; }
    }

    /// <summary>
    /// The subtype lets a test write a derived object through the base type's settings call.
    /// </summary>
    public class DerivedItem : Item
    {
        public string Extra { get; set; }
    }

    public class IoTests : IDisposable
    {
        /// <summary>
        /// The folder name is unique for each test-class instance.
        /// </summary>
        private readonly string Folder = System.IO.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "io-" + Guid.NewGuid())).FullName;

        public void Dispose()
        {
            System.IO.Directory.Delete(Folder, true);
        }

        [Fact]
        public async Task WritesAndReadsFile()
        {
            var Name = Path.Combine(Folder, "one.txt");
            Assert.True(File.Write(Name, "ab"));
            // With Append set, the byte is added after "ab", giving "abc".
            Assert.True(await File.WriteAsync(Name, new byte[] { (byte)'c' }, Append: true));
            Assert.Equal("abc", File.Read(Name, null));
            Assert.Equal(new byte[] { 97, 98, 99 }, await File.ReadAsync(Name));
            // With Overwrite false, an existing file is left alone and Write returns false.
            Assert.False(File.Write(Name, "x", Overwrite: false));
            // An empty byte array is refused.
            Assert.False(File.Write(Name, new byte[0]));
            Assert.True(File.Write(Name, "xy"));
            Assert.Equal("xy", File.Read(Name, null));

            // While another holds the file's lock, Write waits and leaves the file as it is.
            using (var Lock = new System.Threading.Mutex(false, "Global\\one.txt.file.mutex"))
            {
                // The mutex name is the file's name followed by .file.mutex, the name this test
                // expects Write to take, so holding it first makes Write block.
                Lock.WaitOne();
                var Writing = Task.Run(() => File.Write(Name, "z"));
                // The pause gives the writer time to reach its wait, and the file must still read
                // xy.
                System.Threading.Thread.Sleep(300);
                Assert.Equal("xy", System.IO.File.ReadAllText(Name));
                Lock.ReleaseMutex();
                // Once the mutex is released, the blocked Write finishes and succeeds.
                Assert.True(Writing.Result);
            }
            Assert.Equal("z", File.Read(Name, null));
        }

        [Fact]
        public void TellsLockedFile()
        {
            var Name = Path.Combine(Folder, "locked.txt");
            File.Write(Name, "a");
            using (new FileStream(Name, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                Assert.True(File.IsFileLocked(Name));
            Assert.False(File.IsFileLocked(Name));
        }

        [Fact]
        public async Task DeletesFile()
        {
            var Name = Path.Combine(Folder, "gone.txt");
            File.Write(Name, "a");
            Assert.True(await File.DeleteAsync(Name));
            Assert.False(System.IO.File.Exists(Name));
        }

        [Fact]
        public void CopiesAndMovesFile()
        {
            string Source = Path.Combine(Folder, "src.txt"), Copy = Path.Combine(Folder, "copy.txt"), Moved = Path.Combine(Folder, "moved.txt");
            File.Write(Source, "data");
            Assert.True(File.Copy(Source, Copy));
            Assert.Equal("data", System.IO.File.ReadAllText(Copy));
            Assert.True(File.Move(Copy, Moved));
            Assert.False(System.IO.File.Exists(Copy));
            Assert.Equal("data", System.IO.File.ReadAllText(Moved));
        }

        [Fact]
        public async Task KeepsSettingsByTheTypeThatWroteThem()
        {
            // The object is written as a DerivedItem through ConfigWrite<Item> and read back as
            // Item. The file is named after the lower-cased full name of Item with .acfg, in the
            // working directory, which is why the test deletes it there.
            Assert.True(File.ConfigWrite<Item>(new DerivedItem { Name = "Ann", Age = 31, Extra = "x" }));
            Assert.Equal("Ann", (await File.ConfigReadAsync<Item>()).Name);
            System.IO.File.Delete(typeof(Item).FullName.ToLower() + ".acfg");
        }

        [Fact]
        public void RotatesFile()
        {
            var Name = Path.Combine(Folder, "log.txt");
            // With a limit of 2, each Rotate moves log.txt to .1 and shifts .1 to .2. Trace: after
            // "1", .1 holds 1. After "2", .1 holds 2 and .2 holds 1. After "3", .1 holds 3 and .2
            // holds 2, and the oldest content is dropped.
            foreach (var Content in new[] { "1", "2", "3" })
            {
                File.Write(Name, Content);
                Assert.True(File.Rotate(Name, 2));
            }
            Assert.False(System.IO.File.Exists(Name));
            Assert.Equal("3", System.IO.File.ReadAllText(Name + ".1"));
            Assert.Equal("2", System.IO.File.ReadAllText(Name + ".2"));
            Assert.False(System.IO.File.Exists(Name + ".3"));
            // With no current file left to rotate, Rotate returns false.
            Assert.False(File.Rotate(Name, 2));
        }

        [Fact]
        public void CreatesAndDeletesFolder()
        {
            Assert.True(Directory.Create("made", Folder));
            Assert.True(System.IO.Directory.Exists(Path.Combine(Folder, "made")));
            Assert.True(Directory.Delete("made", Folder));
            Assert.False(System.IO.Directory.Exists(Path.Combine(Folder, "made")));
            // Deleting a folder that does not exist still reports success.
            Assert.True(Directory.Delete("never", Folder));

            // A failed call is expected to append to this log in the application folder, so the
            // test compares its length before and after.
            var Log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "com.galnotia.sw.atomicerror.log");
            var Before = System.IO.File.Exists(Log) ? new FileInfo(Log).Length : 0;
            Assert.False(Directory.Create(""));
            Assert.True(new FileInfo(Log).Length > Before);
        }

        [Fact]
        public async Task StoresObjectAsFile()
        {
            var Ann = new Item { Name = "Ann", Age = 31 };
            Assert.True(Entity.Write(Ann));
            Assert.Equal("Ann", Entity.Read<Item>().Name);
            // With no name, the object is stored under the lower-cased full type name with .ajson,
            // in the working directory.
            System.IO.File.Delete(typeof(Item).FullName.ToLower() + ".ajson");

            var Name = Path.Combine(Folder, "one");
            Assert.True(Entity.Write(Ann, Name));
            Assert.Equal(31, Entity.Read<Item>(Name).Age);
            // A given extension replaces .ajson, so one.ajson, one.json and one.txt are separate
            // files. Deleting one.ajson leaves one.json readable.
            Assert.True(await Entity.WriteAsync(Ann, Name, "json"));
            Assert.True(Entity.Write(new Item { Name = "Bob" }, Name, "txt"));
            System.IO.File.Delete(Name + ".ajson");
            Assert.True(System.IO.File.Exists(Name + ".json"));
            Assert.Equal("Ann", (await Entity.ReadAsync<Item>(Name, "json")).Name);
            Assert.Equal("Bob", Entity.Read<Item>(Name, "txt").Name);
        }

        [Fact]
        public async Task SharesStringAndObjectInMemory()
        {
            var Long = new string('a', 4096);
            Assert.True(await MemoryFile.WriteAsync("io-tests", "a\nb"));
            Assert.Equal("a\nb", await MemoryFile.ReadAsync("io-tests"));
            // A longer string replaces the short one under the same name.
            Assert.True(MemoryFile.Write("io-tests", Long));
            // The read after a forced collection and finalization checks that the stored value
            // outlasts garbage collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Assert.Equal(Long, MemoryFile.Read("io-tests"));

            // Without a name, the object is stored and read back by its type.
            Assert.True(MemoryFile.Write(new Item { Name = "Ann", Age = 31 }));
            Assert.Equal(31, (await MemoryFile.ReadAsync<Item>()).Age);
        }
    }
}
