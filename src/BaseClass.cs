/*
 * Turns objects into single-line JSON text with Json.NET and back, from a string or from UTF-8
 * bytes, for derived classes to use. The byte methods build on the string ones: SerializeAllBytes
 * encodes the output of Serialize, and the byte overload of DeserializeGenerics decodes the bytes
 * before parsing. Each Async variant runs its synchronous method on the thread pool through
 * Task.Run, so an exception reaches the caller when the task is awaited.
 */
using Newtonsoft.Json;
using System.Text;
using System.Threading.Tasks;

namespace com.galnotia.sw.core.system
{
    /// <summary>
    /// Base of the library's classes: turns objects into one line of JSON text and back.
    /// </summary>
    public class BaseClass
    {
        public BaseClass()
        {
        }

        protected static string Serialize<T>(T Data)
        {
            return JsonConvert.SerializeObject(Data, Formatting.None);
        }

        /// <summary>
        /// The UTF-8 bytes of Serialize.
        /// </summary>
        protected static byte[] SerializeAllBytes<T>(T Data)
        {
            return Encoding.UTF8.GetBytes(Serialize<T>(Data));
        }
        protected static async Task<byte[]> SerializeAllBytesAsync<T>(T Data)
        {
            return await Task.Run<byte[]>(() => SerializeAllBytes<T>(Data));
        }

        protected static T DeserializeGenerics<T>(string Data)
        {
            return JsonConvert.DeserializeObject<T>(Data);
        }
        protected static async Task<T> DeserializeGenericsAsync<T>(string Data)
        {
            return await Task.Run<T>(() => DeserializeGenerics<T>(Data));
        }

        protected static T DeserializeGenerics<T>(byte[] Data)
        {
            // Decoding as UTF-8 matches SerializeAllBytes, so its output reads back unchanged.
            return DeserializeGenerics<T>(Encoding.UTF8.GetString(Data));
        }
        protected static async Task<T> DeserializeGenericsAsync<T>(byte[] Data)
        {
            return await Task.Run<T>(() => DeserializeGenerics<T>(Data));
        }
    }
}
