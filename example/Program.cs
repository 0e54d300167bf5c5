using System;
using System.IO;
using com.galnotia.sw.core.system.io;

namespace com.galnotia.sw.core.system.example
{
    /// <summary>
    /// Writes a local file through a DataProvider, reads it back, and prints its size and the number
    /// of files in its folder.
    /// </summary>
    public class Program
    {
        public static int Main(string[] Args)
        {
            if (Args.Length != 2)
            {
                Console.Error.WriteLine("usage: Example.exe <connection string> <file>");
                return 2;
            }
            var Provider = new DataProvider(Args[0]);
            var FileName = Path.GetFileName(Args[1]);
            if (!Provider.WriteAsync(FileName, System.IO.File.ReadAllBytes(Args[1])).Result)
            {
                Console.Error.WriteLine("could not write " + FileName);
                return 1;
            }
            Console.WriteLine(FileName + ": " + Provider.ReadByteAsync(FileName).Result.Length + " bytes");
            Console.WriteLine("files in its folder: " + Provider.FilesCountAsync("").Result);
            return 0;
        }
    }
}
