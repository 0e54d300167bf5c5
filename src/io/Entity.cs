/*
 * Saves an object of type T to a file and loads it back, with the path picked from the type name,
 * an optional FileName and an optional FileExtension. Write serializes through the inherited
 * SerializeAllBytes and hands the bytes to File.Write, so the file mutex and its overwrite rules
 * apply; Read uses File.Read and DeserializeGenerics. Every failure, including a missing file or a
 * null entity, turns into false or default(T). The async forms take the same path steps and await
 * the File and serialize calls.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace com.galnotia.sw.core.system.io
{
    public class Entity : BaseClass
    {
        public Entity()
        {
        }
        /// <summary>
        /// Path rules, for T of My.App.Settings: no arguments gives my.app.settings.ajson in the
        /// current directory; FileName "out/data" gives the full path of out/data plus ".ajson";
        /// adding FileExtension "bin" then swaps ".ajson" for ".bin", giving out/data.bin. ".ajson"
        /// is appended even when FileName has an extension, so "data.txt" becomes "data.txt.ajson".
        /// </summary>
        public static bool Write<T>(T Entity, string FileName = "", string FileExtension = "")
        {
            FileInfo fi = null;
            try
            {
                if (Entity == null)
                    throw new Exception("No Entity was supplied");
                fi = new FileInfo(typeof(T).FullName.ToLower() + ".ajson");
                if (!string.IsNullOrEmpty(FileName)) fi = new FileInfo(new FileInfo(FileName).FullName + fi.Extension);
                // Cuts the current extension's length off the name and appends the new one;
                // FileExtension is given without a dot, since "." is added here.
                if (!string.IsNullOrEmpty(FileExtension)) fi = new FileInfo(System.IO.Path.Combine(fi.Directory.FullName, fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length)) + "." + FileExtension);
                // File.Write with its default Overwrite deletes an existing file first, and
                // returns false when the serialized bytes are empty.
                return com.galnotia.sw.core.system.io.File.Write(fi.FullName, SerializeAllBytes<T>(Entity));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                fi = null;
            }
        }
        /// <summary>
        /// Same naming as Write; serialization and writing are awaited one after the other.
        /// </summary>
        public static async Task<bool> WriteAsync<T>(T Entity, string FileName = "", string FileExtension = "")
        {
            FileInfo fi = null;
            try
            {
                if (Entity == null)
                    throw new Exception("No Entity was supplied");
                fi = new FileInfo(typeof(T).FullName.ToLower() + ".ajson");
                if (!string.IsNullOrEmpty(FileName)) fi = new FileInfo(new FileInfo(FileName).FullName + fi.Extension);
                if (!string.IsNullOrEmpty(FileExtension)) fi = new FileInfo(System.IO.Path.Combine(fi.Directory.FullName, fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length)) + "." + FileExtension);
                return await com.galnotia.sw.core.system.io.File.WriteAsync(fi.FullName, await SerializeAllBytesAsync<T>(Entity));
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                fi = null;
            }
        }
        /// <summary>
        /// A default(T) result stands for every failure: a missing file, an unreadable file or
        /// content that does not deserialize.
        /// </summary>
        public static T Read<T>(string FileName = "", string FileExtension = "")
        {
            FileInfo fi = null;
            try
            {
                fi = new FileInfo(typeof(T).FullName.ToLower() + ".ajson");
                if (!string.IsNullOrEmpty(FileName))
                {
                    // First tries "<FileName>.ajson", or "<FileName>.<FileExtension>" as Write names
                    // it. If neither applies, FileName plus ".ajson" is treated as a folder and the
                    // type-named file is looked up inside it.
                    if (!string.IsNullOrEmpty(FileExtension) || System.IO.File.Exists(new FileInfo(FileName).FullName + fi.Extension))
                        fi = new FileInfo(new FileInfo(FileName).FullName + fi.Extension);
                    else
                        fi = new FileInfo(System.IO.Path.Combine(new FileInfo(FileName + fi.Extension).FullName, fi.Name));
                }
                // Runs after the FileName step, so with both given the ".ajson" chosen there is
                // replaced, matching the name Write produces.
                if (!string.IsNullOrEmpty(FileExtension)) fi = new FileInfo(System.IO.Path.Combine(fi.Directory.FullName, fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length)) + "." + FileExtension);
                // Checked here so a missing file never reaches File.Read, which opens with
                // OpenOrCreate and would leave an empty file behind.
                if (!System.IO.File.Exists(fi.FullName)) throw new Exception("File does not exists");
                return DeserializeGenerics<T>(com.galnotia.sw.core.system.io.File.Read(fi.FullName));
            }
            catch (Exception)
            {
                return default(T);
            }
            finally
            {
                fi = null;
            }
        }
        /// <summary>
        /// Same path rules as Read; reading and deserializing are awaited in turn.
        /// </summary>
        public static async Task<T> ReadAsync<T>(string FileName = "", string FileExtension = "")
        {
            FileInfo fi = null;
            try
            {
                fi = new FileInfo(typeof(T).FullName.ToLower() + ".ajson");
                if (!string.IsNullOrEmpty(FileName))
                {
                    if (!string.IsNullOrEmpty(FileExtension) || System.IO.File.Exists(new FileInfo(FileName).FullName + fi.Extension))
                        fi = new FileInfo(new FileInfo(FileName).FullName + fi.Extension);
                    else
                        fi = new FileInfo(System.IO.Path.Combine(new FileInfo(FileName + fi.Extension).FullName, fi.Name));
                }
                if (!string.IsNullOrEmpty(FileExtension)) fi = new FileInfo(System.IO.Path.Combine(fi.Directory.FullName, fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length)) + "." + FileExtension);
                if (!System.IO.File.Exists(fi.FullName)) throw new Exception("File does not exists");
                return await DeserializeGenericsAsync<T>(await com.galnotia.sw.core.system.io.File.ReadAsync(fi.FullName));
            }
            catch (Exception)
            {
                return default(T);
            }
            finally
            {
                fi = null;
            }
        }
    }
}
