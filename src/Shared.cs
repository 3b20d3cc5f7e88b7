using System;
using System.IO;
using Newtonsoft.Json;

namespace BelteRio.API
{
    /// <summary>
    /// Reads and writes the files kept beside the library: its settings, login details and logs.
    /// </summary>
    public static class Shared
    {
        /// <summary>
        /// Full path of a file beside the library (its original folder, also when it runs from a shadow copy).
        /// </summary>
        public static string LibraryFilePath(string FileName)
        {
            return Path.Combine(Path.GetDirectoryName(new Uri(typeof(Shared).Assembly.CodeBase).LocalPath), FileName);
        }

        public static T LoadConfigFile<T>(string FileName)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(LibraryFilePath(FileName)));
        }

        public static void SaveAPILoginDetails(E_InvoiceApiLoginDetails LoginDetails, string FileName)
        {
            File.WriteAllText(LibraryFilePath(FileName), JsonConvert.SerializeObject(LoginDetails, Formatting.Indented));
        }
    }
}
