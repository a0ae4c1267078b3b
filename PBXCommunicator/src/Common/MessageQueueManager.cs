using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace Common
{
    /// <summary>
    /// A queue of items kept as files in a folder, one JSON file per item, named
    /// "type-ticks-id.queue" so that the oldest of a type sorts first.
    /// </summary>
    public static class MessageQueueManager
    {
        const string Extension = ".queue";

        public static string AddItem(string folder, string type, object item)
        {
            Directory.CreateDirectory(folder);
            string fileName = Path.Combine(folder, string.Format("{0}-{1:D19}-{2:N}{3}", type, DateTime.UtcNow.Ticks, Guid.NewGuid(), Extension));
            File.WriteAllText(fileName, JsonConvert.SerializeObject(item));
            return fileName;
        }

        /// <summary>
        /// The oldest item of the type, or null when there is none; the caller deletes fileName
        /// once the item is handled.
        /// </summary>
        public static T CheckReadItem<T>(string folder, string type, out string fileName) where T : class
        {
            fileName = null;
            if (!Directory.Exists(folder))
                return null;
            fileName = Directory.GetFiles(folder, type + "-*" + Extension).OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal).FirstOrDefault();
            if (fileName == null)
                return null;
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(fileName));
        }
    }
}
