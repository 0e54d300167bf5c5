namespace com.galnotia.sw.core.system
{
    /// <summary>
    /// The application's surroundings.
    /// </summary>
    public class Environment
    {
        /// <summary>
        /// The path of FileName in the application's folder.
        /// </summary>
        public static string AppPath(string FileName)
        {
            return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, FileName);
        }
    }
}
