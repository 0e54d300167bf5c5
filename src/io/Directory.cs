/*
 * Creates and deletes folders, each under a system-wide named mutex built from the lowercased
 * folder name, so callers in this or other processes that use the same name take turns. Create and
 * Delete build the target path the same way, joining UnderlyingPath and DirectoryName only when
 * UnderlyingPath has non-whitespace text. Any failure, including an empty name, is appended as a
 * formatted block to an error log and reported as false rather than thrown. The async methods run
 * the synchronous ones on the thread pool, so each mutex is taken and released on one thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace com.galnotia.sw.core.system.io
{
    public class Directory : BaseClass
    {
        /// <summary>
        /// Suffix that keeps these mutex names apart from the ones File and MemoryFile build from
        /// the same text.
        /// </summary>
        private const string EXT_MUTEX = ".directory.mutex";
        public Directory()
        {
        }
        /// <summary>
        /// Returns whether the folder exists after the call; CreateDirectory also makes missing
        /// parent folders and succeeds when the folder is already there. The mutex name uses
        /// DirectoryName alone, so "Logs" under two different UnderlyingPath values shares one
        /// lock.
        /// </summary>
        public static bool Create(string DirectoryName, string UnderlyingPath = "")
        {
            Mutex Mutex = null;
            try
            {
                if (string.IsNullOrEmpty(DirectoryName))
                    throw new Exception("No DirectoryName received");
                // Opens the mutex when another caller already made it, else creates it unowned;
                // the "Global\\" prefix puts it in the machine-wide namespace so other sessions
                // find the same object.
                try { Mutex = Mutex.OpenExisting("Global\\" + DirectoryName.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + DirectoryName.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                    return System.IO.Directory.CreateDirectory(string.IsNullOrWhiteSpace(UnderlyingPath) ? DirectoryName : System.IO.Path.Combine(UnderlyingPath, DirectoryName)).Exists;
                else
                    return true;
            }
            catch (Exception ex)
            {
                // The second argument true appends to the log, creating it when absent; the block
                // records the method, UTC time, message and full exception text.
                using (var sw = new StreamWriter(Environment.AppPath("com.galnotia.sw.atomicerror.log"), true))
                {
                    sw.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine("LOCATION       : com.galnotia.sw.core.io");
                    sw.WriteLine("CLASS          : Directory()");
                    sw.WriteLine("METHOD         : Create(String DirectoryName, String UnderlyingPath = \"\")");
                    sw.WriteLine("TIMESTAMP UTC  : " + System.DateTime.UtcNow.ToString());
                    sw.WriteLine("ERROR MSG      : " + ex.Message);
                    sw.WriteLine("ERROR STACK    :");
                    sw.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine("");
                    sw.WriteLine(ex.ToString());
                    sw.WriteLine("");
                    sw.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine("END OF ERROR");
                    sw.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.Flush();
                    sw.Close();
                }
                return false;
            }
            finally
            {
                // Releases the mutex and closes this handle before the method returns, on the
                // success path and after logging alike.
                if (Mutex != null)
                {
                    Mutex.ReleaseMutex();
                    Mutex.Dispose();
                }
                Mutex = null;
            }
        }
        public static async Task<bool> CreateAsync(string DirectoryName, string UnderlyingPath = "")
        {
            // Task.Run keeps the whole mutex-held section on one pool thread, which a Mutex needs
            // because only the owning thread may release it.
            return await Task.Run<bool>(() => Create(DirectoryName, UnderlyingPath));
        }
        /// <summary>
        /// Returns true when no folder remains at the path, including when none existed. With
        /// Recursive false, a folder that still holds entries makes Delete throw, which is logged
        /// and returned as false.
        /// </summary>
        public static bool Delete(string DirectoryName, string UnderlyingPath = "", bool Recursive = true)
        {
            Mutex Mutex = null;
            try
            {
                if (string.IsNullOrEmpty(DirectoryName))
                    throw new Exception("No DirectoryName received");
                try { Mutex = Mutex.OpenExisting("Global\\" + DirectoryName.ToLower() + EXT_MUTEX); } catch (Exception) { Mutex = new Mutex(false, "Global\\" + DirectoryName.ToLower() + EXT_MUTEX); }
                if (Mutex.WaitOne())
                {
                    // Example: DirectoryName "Logs" with UnderlyingPath "C:\data" targets
                    // C:\data\Logs; with UnderlyingPath "" it targets Logs under the current
                    // directory.
                    DirectoryInfo tempDirectory = new DirectoryInfo(string.IsNullOrWhiteSpace(UnderlyingPath) ? DirectoryName : System.IO.Path.Combine(UnderlyingPath, DirectoryName));
                    if (tempDirectory.Exists) tempDirectory.Delete(Recursive);
                    // True when the folder is gone.
                    return !System.IO.Directory.Exists(tempDirectory.FullName);
                }
                else
                    return true;
            }
            catch (Exception ex)
            {
                // Same log file and layout as Create, naming this method's signature instead.
                using (var sw = new StreamWriter(Environment.AppPath("com.galnotia.sw.atomicerror.log"), true))
                {
                    sw.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine("LOCATION       : com.galnotia.sw.core.io");
                    sw.WriteLine("CLASS          : Directory()");
                    sw.WriteLine("METHOD         : Delete(String DirectoryName, String UnderlyingPath = \"\", Boolean Recursive = true)");
                    sw.WriteLine("TIMESTAMP UTC  : " + System.DateTime.UtcNow.ToString());
                    sw.WriteLine("ERROR MSG      : " + ex.Message);
                    sw.WriteLine("ERROR STACK    :");
                    sw.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine("");
                    sw.WriteLine(ex.ToString());
                    sw.WriteLine("");
                    sw.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine("END OF ERROR");
                    sw.WriteLine("- - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - - -");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.Flush();
                    sw.Close();
                }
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
            }
        }
        public static async Task<bool> DeleteAsync(string DirectoryName, string UnderlyingPath = "", bool Recursive = true)
        {
            // Same thread-pool wrapping as CreateAsync, keeping the mutex on a single thread.
            return await Task.Run<bool>(() => Delete(DirectoryName, UnderlyingPath, Recursive));
        }
    }
}
