/*
 * Converts between JSON and objects of a given type with DataContractJsonSerializer; Read and
 * Parse decode the text as UTF-8, and Write serializes straight into a file stream.
 */
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SelnoTo
{
    public static class JsonFile
    {
        public static T Parse<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static T Read<T>(string path)
        {
            return Parse<T>(File.ReadAllText(path));
        }

        public static void Write<T>(string path, T value)
        {
            // FileMode.Create truncates an existing file, so no bytes from a longer earlier file
            // remain after the new JSON.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
        }
    }
}
