/*
 * File operations on disk, most guarded by a system-wide named mutex built from the lowercased
 * file name without its folder, so callers in any process using the same name take turns. Write,
 * Read, Delete and IsFileLocked take the mutex, do their work and release it in finally; Copy,
 * Move and Rotate touch the disk without it, and Move builds on Copy. ConfigWrite and ConfigRead
 * store an object as text under a name made from its type. Failures come back as false, null or
 * default(T) rather than exceptions. Most async forms run the synchronous method on the thread
 * pool, keeping each mutex on the thread that took it.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace com.galnotia.sw.core.system.io
{
    public class File : BaseClass
    {
        /// <summary>
        /// Suffix separating file mutexes from those of Directory and MemoryFile for the same text.
        /// </summary>
        private const string EXT_MUTEX = ".file.mutex";
        public File()
        {
        }
        /// <summary>
        /// Returns true only when opening the file for exclusive read-write fails with one of two
        /// IO error codes; a file that opens, a missing file, or any other failure gives false.
        /// </summary>
        public static bool IsFileLocked(string FileName)
        {
            Mutex Mutex = null;
            FileInfo fi = null;
            try
            {
                if (string.IsNullOrEmpty(FileName))
                    throw new Exception("No file name was supplied");
                fi = new FileInfo(FileName);
                if (fi == null)
                    throw new Exception("File does not exists");
                // Keyed on fi.Name, so files with the same name in different folders share one
                // mutex.
                try { Mutex = Mutex.OpenExisting("Global\\" + fi.Name.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + fi.Name.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                {
                    try
                    {
                        // FileShare.None asks for sole access; the stream is closed straight away,
                        // so a successful probe leaves the file unchanged.
                        using (new FileStream(fi.FullName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                            return false;
                    }
                    catch (IOException ex)
                    {
                        // Keeps the low 16 bits of the HRESULT: (1 << 16) - 1 is 65535, mask
                        // 0xFFFF, so an HRESULT of 0x80070020 yields 0x20, which is 32.
                        var errorCode = System.Runtime.InteropServices.Marshal.GetHRForException(ex) & ((1 << 16) - 1);
                        if (errorCode == 32 || errorCode == 33) return true;
                    }
                }
                return false;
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
                Mutex = null;
                fi = null;
            }
        }
        public static async Task<bool> IsFileLockedAsync(string FileName)
        {
            return await Task.Run<bool>(() => IsFileLocked(FileName));
        }
        /// <summary>
        /// Encodes Content with the given encoding, or UTF-8 when Encoding is null, and forwards
        /// the bytes to the byte overload.
        /// </summary>
        public static bool Write(string FileName, string Content, bool Append = false, System.Text.Encoding Encoding = null, bool Overwrite = true)
        {
            return Write(FileName, Encoding == null ? System.Text.Encoding.UTF8.GetBytes(Content) : Encoding.GetBytes(Content), Append, Overwrite);
        }
        /// <summary>
        /// An empty FileName or null or empty Content gives false. Mode choice: Append opens with
        /// FileMode.Append, adding to the end and creating a missing file; otherwise Overwrite
        /// picks Create, and without it CreateNew throws on an existing file, so that case returns
        /// false. Returns true once the bytes are written and flushed.
        /// </summary>
        public static bool Write(string FileName, byte[] Content, bool Append = false, bool Overwrite = true)
        {
            Mutex Mutex = null;
            FileInfo fi = null;
            try
            {
                if (
                    string.IsNullOrEmpty(FileName) ||
                    Content == null ||
                    (Content != null && Content.Length < 1)
                    )
                    throw new Exception("No file name or content was supplied");
                fi = new FileInfo(FileName);
                if (fi == null)
                    throw new Exception("FileName does not match valid conventions");
                try { Mutex = Mutex.OpenExisting("Global\\" + fi.Name.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + fi.Name.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                {
                    // The existing file is deleted under the lock, after any reader or writer is done.
                    if (Overwrite && !Append && System.IO.File.Exists(System.IO.Path.Combine(fi.FullName)))
                        System.IO.File.Delete(System.IO.Path.Combine(fi.FullName));
                    using (var fs = new FileStream(fi.FullName, Append ? FileMode.Append : Overwrite ? FileMode.Create : FileMode.CreateNew, Append ? FileAccess.Write : FileAccess.ReadWrite))
                    {
                        // Only a fresh write moves to the start; a FileMode.Append stream throws
                        // when asked to seek before its end.
                        if (!Append) fs.Position = 0;
                        fs.Write(Content, 0, Content.Length); fs.Flush();
                    }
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
                Mutex = null;
                fi = null;
            }
        }

        /// <summary>
        /// Same encoding choice as the synchronous string overload.
        /// </summary>
        public static async Task<bool> WriteAsync(string FileName, string Content, bool Append = false, System.Text.Encoding Encoding = null, bool Overwrite = true)
        {
            return await WriteAsync(FileName, Encoding == null ? System.Text.Encoding.UTF8.GetBytes(Content) : Encoding.GetBytes(Content), Append, Overwrite);
        }
        /// <summary>
        /// Same rules and steps as the synchronous byte Write; with no await inside, it runs to the
        /// end on the caller's thread and returns a finished task.
        /// </summary>
        public static async Task<bool> WriteAsync(string FileName, byte[] Content, bool Append = false, bool Overwrite = true)
        {
            Mutex Mutex = null;
            FileInfo fi = null;
            try
            {
                if (
                    string.IsNullOrEmpty(FileName) ||
                    Content == null ||
                    (Content != null && Content.Length < 1)
                    )
                    throw new Exception("No file name or content was supplied");
                fi = new FileInfo(FileName);
                if (fi == null)
                    throw new Exception("FileName does not match valid conventions");
                try { Mutex = Mutex.OpenExisting("Global\\" + fi.Name.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + fi.Name.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                {
                    if (Overwrite && !Append && System.IO.File.Exists(System.IO.Path.Combine(fi.FullName)))
                        System.IO.File.Delete(System.IO.Path.Combine(fi.FullName));
                    using (var fs = new FileStream(fi.FullName, Append ? FileMode.Append : Overwrite ? FileMode.Create : FileMode.CreateNew, Append ? FileAccess.Write : FileAccess.ReadWrite))
                    {
                        if (!Append) fs.Position = 0;
                        // Written without await, so the mutex is released by the thread that took it.
                        fs.Write(Content, 0, Content.Length); fs.Flush();
                    }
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
                Mutex = null;
                fi = null;
            }
        }

        /// <summary>
        /// Decodes with the given encoding, or UTF-8 when null. A null from the byte read makes
        /// GetString throw, which ConfigRead catches.
        /// </summary>
        public static string Read(string FileName, System.Text.Encoding Encoding = null)
        {
            return (Encoding != null ?
                Encoding.GetString(Read(FileName))
                : System.Text.Encoding.UTF8.GetString(Read(FileName)));
        }
        /// <summary>
        /// Returns the file's bytes, or null on an empty name or any error. FileMode.OpenOrCreate
        /// means a missing file is created empty and read as zero bytes; FileShare.None keeps other
        /// handles out during the read.
        /// </summary>
        public static byte[] Read(string FileName)
        {
            Mutex Mutex = null;
            FileInfo fi = null;
            byte[] data = null;
            try
            {
                if (
                    string.IsNullOrEmpty(FileName)
                    )
                    throw new Exception("No file name was supplied");
                fi = new FileInfo(FileName);
                if (fi == null)
                    throw new Exception("FileName does not match valid conventions");                
                try { Mutex = Mutex.OpenExisting("Global\\" + fi.Name.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + fi.Name.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                {
                    using (var fs = System.IO.File.Open(fi.FullName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.None))
                    {
                        for (int i = 0; i < fi.Length; i++) fs.ReadByte();
                        using (var ms = new MemoryStream())
                        {                            
                            // Back to the start so CopyTo moves the whole file into the memory
                            // stream.
                            fs.Position = 0;
                            fs.CopyTo(ms);
                            ms.Position = 0;                            
                            data = ms.ToArray();
                        }
                    }
                }                
                return data;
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
                Mutex = null;
                fi = null;
            }
        }
        public static async Task<string> ReadAsync(string FileName, System.Text.Encoding Encoding = null)
        {
            return await Task.Run<string>(() => Read(FileName, Encoding));
        }
        public static async Task<byte[]> ReadAsync(string FileName)
        {
            return await Task.Run<byte[]>(() => Read(FileName));
        }

        /// <summary>
        /// Returns true when no file remains, including when none existed; false on an empty name
        /// or a delete that throws.
        /// </summary>
        public static bool Delete(string FileName)
        {
            Mutex Mutex = null;
            FileInfo fi = null;
            try
            {
                if (
                    string.IsNullOrEmpty(FileName)
                    )
                    throw new Exception("No file name was supplied");
                fi = new FileInfo(FileName);
                if (fi == null)
                    throw new Exception("FileName does not match valid conventions");
                try { Mutex = Mutex.OpenExisting("Global\\" + fi.Name.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + fi.Name.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                {
                    if (System.IO.File.Exists(fi.FullName))
                        System.IO.File.Delete(fi.FullName);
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
                Mutex = null;
                fi = null;
            }
        }
        public static async Task<bool> DeleteAsync(string FileName)
        {
            return await Task.Run<bool>(() => Delete(FileName));
        }

        /// <summary>
        /// Works without the file mutex. With Overwrite, an existing Dst is deleted first; without
        /// it, File.Copy throws on an existing Dst, giving false. Returns whether Dst exists
        /// afterwards.
        /// </summary>
        public static bool Copy(string Src, string Dst, bool Overwrite = true)
        {            
            try
            {
                if (string.IsNullOrEmpty(Src) ||
                    string.IsNullOrEmpty(Dst))
                    throw new Exception("Both source and destination file parameters must be supplied");
                var SourceFile = new FileInfo(Src);
                if (Overwrite && System.IO.File.Exists(Dst))
                    System.IO.File.Delete(Dst);
                System.IO.File.Copy(SourceFile.FullName, Dst, Overwrite);
                return System.IO.File.Exists(new FileInfo(Dst).FullName);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static async Task<bool> CopyAsync(string Src, string Dst, bool Overwrite = true)
        {
            return await Task.Run<bool>(() => Copy(Src, Dst, Overwrite));
        }

        /// <summary>
        /// Copies Src to Dst through Copy, then deletes Src; a failed copy returns false and leaves
        /// Src in place.
        /// </summary>
        public static bool Move(string Src, string Dst, bool Overwrite = true)
        {
            try
            {
                if (string.IsNullOrEmpty(Src) ||
                    string.IsNullOrEmpty(Dst))
                    throw new Exception("Both source and destination file parameters must be supplied");
                var SourceFile = new FileInfo(Src);
                if (!Copy(SourceFile.FullName, Dst, Overwrite)) throw new Exception("Could not copy file");
                System.IO.File.Delete(SourceFile.FullName);
                return !System.IO.File.Exists(SourceFile.FullName) || System.IO.File.Exists(new FileInfo(Dst).FullName);
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static async Task<bool> MoveAsync(string Src, string Dst, bool Overwrite = true)
        {
            return await Task.Run<bool>(() => Move(Src, Dst, Overwrite));
        }

        /// <summary>
        /// Stored under the name of T, the same name ConfigRead&lt;T&gt; reads.
        /// </summary>
        public static bool ConfigWrite<T>(T Entity)
        {
            try
            {
                if (Entity == null)
                    throw new Exception("No object was supplied");
                // The name is the lowercased full type name plus ".acfg", relative to the current
                // directory; Serialize's string result goes through the string Write, so it is
                // stored as UTF-8.
                return Write(typeof(T).FullName.ToLower() + ".acfg", Serialize<T>(Entity));
            }
            catch (Exception)
            {
                return false;
            }
        }
        public static async Task<bool> ConfigWriteAsync<T>(T Entity)
        {
            return await Task.Run<bool>(() => ConfigWrite<T>(Entity));
        }

        public static T ConfigRead<T>()
        {
            try
            {
                // The null encoding selects the string Read and UTF-8. A missing file is created
                // empty by the byte Read, and any exception here gives default(T).
                return DeserializeGenerics<T>(Read(typeof(T).FullName.ToLower() + ".acfg", null));
            }
            catch (Exception)
            {
                return default(T);
            }
        }
        public static async Task<T> ConfigReadAsync<T>()
        {
            try
            {
                // Reading runs synchronously on the caller's thread; only deserialization is
                // awaited.
                return await DeserializeGenericsAsync<T>(Read(typeof(T).FullName.ToLower() + ".acfg", null));
            }
            catch (Exception)
            {
                return default(T);
            }
        }
        
        /// <summary>
        /// Example for ShadowCopies 3: f.3 is deleted, f.2 moves to f.3, f.1 to f.2, then f to f.1,
        /// so f.1 holds the newest copy and at most three are kept. Returns false when FileName
        /// does not exist or ShadowCopies is below 1.
        /// </summary>
        public static bool Rotate(string FileName, int ShadowCopies)
        {
            try
            {
                if (string.IsNullOrEmpty(FileName)) throw new Exception("No file name was supplied");
                if (ShadowCopies < 1) throw new Exception("Shadow copies must be greater/equal 1");

                if (System.IO.File.Exists(FileName))
                {
                    if (System.IO.File.Exists(FileName + "." + ShadowCopies.ToString()))
                        System.IO.File.Delete(FileName + "." + ShadowCopies.ToString());

                    // Counts down so each move lands on a number already freed; counting up would
                    // move f.1 onto a still existing f.2.
                    for (int i = ShadowCopies -1; i > 0; i--)
                    {
                        if (System.IO.File.Exists(FileName + "." + i.ToString()))
                            System.IO.File.Move(FileName + "." + i.ToString(), FileName + "." + (i + 1).ToString());
                    }

                    if (System.IO.File.Exists(FileName))
                    {
                        System.IO.File.Move(FileName, FileName + ".1");
                        System.IO.File.Delete(FileName);
                    }

                    return true;
                }
                throw new Exception("File name " + FileName + " doesnt exist. Rotation not possible.");
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static async Task<bool> RotateAsync(string FileName, int ShadowCopies)
        {
            try
            {
                // The catch covers exceptions escaping the wrapped task; Rotate itself reports its
                // errors as false.
                return await Task.Run<bool>(() => Rotate(FileName, ShadowCopies));
            }
            catch(Exception)
            {
                return false;
            }
        }
    }
}
