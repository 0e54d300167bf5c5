/*
 * Shares text between callers through named memory-mapped files, each paired with a system-wide
 * mutex, both named from the lowercased name. Write replaces the map for a name with one sized to
 * the new text, stores it NUL-terminated and keeps the map in Maps so it stays alive; Read opens
 * the map by name and returns the text before the first NUL. The generic forms use the lowercased
 * full type name as the name and go through the inherited Serialize and DeserializeGenerics.
 * Failures give false, null or default(T).
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace com.galnotia.sw.core.system.io
{
    public class MemoryFile : BaseClass
    {
        /// <summary>
        /// Suffix separating these mutexes from those of File and Directory for the same text.
        /// </summary>
        private const string EXT_MUTEX = ".memory.mutex";
        /// <summary>
        /// Suffix on map names, keeping them apart from the mutex names.
        /// </summary>
        private const string EXT_MMF = ".mmf";
        /// <summary>
        /// The maps that Write made, held open so that their content outlives the call.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, MemoryMappedFile> Maps = new System.Collections.Concurrent.ConcurrentDictionary<string, MemoryMappedFile>();

        public MemoryFile()
        {
        }

        /// <summary>
        /// Returns false for an empty name or empty content. Example: "abc" has 3 UTF-8 bytes, so
        /// the map holds 4, the last being the NUL.
        /// </summary>
        public static bool Write(string FileName, string Content)
        {
            Mutex Mutex = null;
            StreamWriter sw = null;
            try
            {
                if (
                    string.IsNullOrEmpty(FileName) ||
                    string.IsNullOrEmpty(Content)
                    )
                    throw new Exception("No file name or content was supplied");                
                try { Mutex = Mutex.OpenExisting("Global\\" + FileName.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + FileName.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                {                    
                    // The map holds the UTF-8 bytes of the content and a closing NUL, which ends
                    // the content for Read. The map of an earlier Write is let go first, so that the
                    // new map is sized to this content.
                    if (Maps.TryRemove(FileName.ToLower(), out var OldMap)) OldMap.Dispose();
                    // A StreamWriter's default encoding is UTF-8 without a byte order mark,
                    // matching the GetByteCount size, so text and NUL fill the map exactly.
                    sw = new StreamWriter((Maps[FileName.ToLower()] = MemoryMappedFile.CreateOrOpen(FileName.ToLower() + EXT_MMF, Encoding.UTF8.GetByteCount(Content) + 1)).CreateViewStream());
                    sw.Write(Content + "\0");
                    sw.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (Mutex != null)
                {
                    Mutex.ReleaseMutex();
                    Mutex.Dispose();
                }
                // Closes the writer here as well, so it is closed even when writing threw.
                if (sw != null) {
                    sw.Close(); sw.Dispose();
                }
                Mutex = null;
            }
        }
        public static async Task<bool> WriteAsync(string FileName, string Content)
        {
            return await Task.Run<bool>(() => Write(FileName, Content));
        }

        /// <summary>
        /// The map name is the lowercased full type name, the same name Read&lt;T&gt; opens.
        /// </summary>
        public static bool Write<T>(T Data)
        {
            try
            {
                if (Data == null) throw new Exception("No data submited");
                return Write(typeof(T).FullName.ToLower(), Serialize<T>(Data));
            }            
            catch (Exception)
            {
                return false;
            }
        }
        public static async Task<bool> WriteAsync<T>(T Data)
        {
            return await Task.Run<bool>(() => Write<T>(Data));
        }

        /// <summary>
        /// Returns the whole content up to the closing NUL that Write stored.
        /// Returns null on a missing map or any error.
        /// </summary>
        public static string Read(string FileName)
        {
            Mutex Mutex = null;
            StreamReader sr = null;
            try
            {
                // A null FileName throws at ToLower, and the catch turns that into null.
                try { Mutex = Mutex.OpenExisting("Global\\" + FileName.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + FileName.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                {
                    // OpenExisting throws when no map of that name is open in any process, which
                    // the catch turns into null.
                    using (var mmf = MemoryMappedFile.OpenExisting(FileName.ToLower() + EXT_MMF))
                    {
                        sr = new StreamReader(mmf.CreateViewStream());
                        return sr.ReadToEnd().Split('\0')[0];
                    }
                }
                else
                    return null;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                if (Mutex != null)
                {
                    Mutex.ReleaseMutex();
                    Mutex.Dispose();
                }
                if (sr != null)
                {
                    sr.Close(); sr.Dispose();
                }
                Mutex = null;
            }
        }
        public static async Task<string> ReadAsync(string FileName)
        {
            return await Task.Run<string>(() => Read(FileName));
        }

        /// <summary>
        /// When Read returns null, that null goes to DeserializeGenerics; any exception there gives
        /// default(T).
        /// </summary>
        public static T Read<T>()
        {
            try
            {
                return DeserializeGenerics<T>(Read(typeof(T).FullName.ToLower()));
            }
            catch (Exception)
            {
                return default(T);
            }
        }
        public static async Task<T> ReadAsync<T>()
        {
            try
            {
                // Read runs synchronously here; only deserialization is awaited.
                return await DeserializeGenericsAsync<T>(Read(typeof(T).FullName.ToLower()));
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }
}
