/*
 * Keeps the SMS and fax history on disk and serves it to the history window. Add writes one JSON
 * file under the lock, then RereadStorage runs Cleanup and reloads every JSON file into _Items
 * before OnStorageChanged fires. GetItems hands out a newest-first copy. The column table also
 * lays out the window: each row gives a binding name and a title, and the binding "Link" makes a
 * link column. The subclasses supply the columns and build items from call data; the fax one also
 * writes each fax's files beside its JSON through a callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common;
using Newtonsoft.Json;
using Resources;

namespace ZuluStorage
{
    public enum HistoryColumnType
    {
        Text,
        Link
    }

    /// <summary>
    /// What the history window shows: the items and, for each column, its type, title and the
    /// item property it binds to.
    /// </summary>
    public interface IHistoryFormContext
    {
        IEnumerable<object> GetItems();
        int GetColumnCount();
        HistoryColumnType GetColumnType(int column);
        string GetColumnTitle(int column);
        string GetColumnBinding(int column);
        Action OnStorageChanged { get; set; }
        void RereadStorage();
    }

    public class HistoryItem
    {
        public DateTime Time { get; set; }
        public string Direction { get; set; }
        public string PhoneNumber { get; set; }
        public string Message { get; set; }
    }

    public class SmsHistoryItem : HistoryItem
    {
        public string MyPhoneNumber { get; set; }
    }

    public class FaxHistoryItem : HistoryItem
    {
        public string Name { get; set; }
        /// <summary>
        /// The kept fax files' names in the folder; Link opens the first.
        /// </summary>
        public List<string> Files { get; set; }
        /// <summary>
        /// JsonIgnore keeps Link out of the file; Complete rebuilds it from Files on every load.
        /// </summary>
        [JsonIgnore]
        public string Link { get; set; }
    }

    /// <summary>
    /// A history kept in a folder, one JSON file per item ("ticks-id.json"; a fax's files beside it
    /// as "ticks-id-n.ext"). Items older than the time limit (days), and the oldest while the folder
    /// holds more than the size limit (MB), are removed on each add and reread.
    /// </summary>
    public abstract class StorageFolder<TItem> : IHistoryFormContext where TItem : HistoryItem
    {
        private readonly string _Folder;
        private readonly int _Days;
        private readonly long _MaxBytes;
        private readonly string[,] _Columns;
        /// <summary>
        /// Replaced as a whole on each reread, always under the lock.
        /// </summary>
        private List<TItem> _Items = new List<TItem>();

        protected StorageFolder(string folder, int days, int sizeMB, string[,] columns)
        {
            _Folder = folder;
            _Days = days;
            // Megabytes become bytes in long arithmetic, so 50 gives 52,428,800.
            _MaxBytes = sizeMB * 1024L * 1024L;
            _Columns = columns;
            RereadStorage();
        }

        public Action OnStorageChanged { get; set; }

        public IEnumerable<object> GetItems()
        {
            // A sorted copy is returned, so the caller can enumerate it while a later Add replaces
            // _Items.
            lock (this)
                return _Items.OrderByDescending(i => i.Time).Cast<object>().ToList();
        }

        public int GetColumnCount() { return _Columns.GetLength(0); }
        public string GetColumnBinding(int column) { return _Columns[column, 0]; }
        public string GetColumnTitle(int column) { return _Columns[column, 1]; }
        public HistoryColumnType GetColumnType(int column)
        {
            // Only the binding decides the type; of the two tables here, only the fax table's last
            // row is "Link".
            return _Columns[column, 0] == "Link" ? HistoryColumnType.Link : HistoryColumnType.Text;
        }

        public void RereadStorage()
        {
            lock (this)
            {
                Directory.CreateDirectory(_Folder);
                Cleanup();
                // Every JSON file left after Cleanup is loaded; file order does not matter because
                // GetItems sorts by Time.
                _Items = Directory.GetFiles(_Folder, "*.json").Select(f => Complete(JsonConvert.DeserializeObject<TItem>(File.ReadAllText(f)))).ToList();
            }
        }

        protected void Add(TItem item, string direction, DateTime time, Func<string, List<string>> keepFiles)
        {
            lock (this)
            {
                Directory.CreateDirectory(_Folder);
                // Name is 19-digit zero-padded UTC ticks, then the Guid in "N" form with no
                // dashes, such as "0638400000000000000-" plus 32 hex digits. The padding makes
                // ordinal order match time order. Because the Guid has no dashes, Cleanup can
                // recover the name from the first two dash-separated parts.
                string name = string.Format("{0:D19}-{1:N}", time.ToUniversalTime().Ticks, Guid.NewGuid());
                item.Time = time;
                item.Direction = direction;
                // Only FaxStorageFolder passes keepFiles, so the cast holds. It gets the folder
                // path plus the name without extension, and the files are written before the JSON.
                if (keepFiles != null)
                    (item as FaxHistoryItem).Files = keepFiles(Path.Combine(_Folder, name));
                File.WriteAllText(Path.Combine(_Folder, name + ".json"), JsonConvert.SerializeObject(item));
            }
            // RereadStorage takes the same lock itself, so Cleanup and the reload also run after
            // the write.
            RereadStorage();
            if (OnStorageChanged != null)
                OnStorageChanged();
        }

        private TItem Complete(TItem item)
        {
            FaxHistoryItem fax = item as FaxHistoryItem;
            if (fax != null && fax.Files != null && fax.Files.Count > 0)
                fax.Link = new Uri(Path.GetFullPath(Path.Combine(_Folder, fax.Files[0]))).AbsoluteUri;
            return item;
        }

        private void Cleanup()
        {
            // The files of one item share the name of its JSON file up to the extension or "-n".
            var groups = Directory.GetFiles(_Folder).GroupBy(f => string.Join("-", Path.GetFileNameWithoutExtension(f).Split('-').Take(2)))
                .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            long total = groups.Sum(g => g.Sum(f => new FileInfo(f).Length));
            // The cutoff is in UTC ticks, the same as the name's first part.
            long oldest = DateTime.UtcNow.AddDays(-_Days).Ticks;
            foreach (var group in groups)
            {
                long ticks;
                // A key that does not parse as ticks never counts as expired, but its group is
                // still deleted while the folder is over the size limit.
                bool expired = long.TryParse(group.Key.Split('-')[0], out ticks) && ticks < oldest;
                // Groups are in time order, so the first one that is neither expired nor over the
                // limit ends the sweep. For example, with a 1 MB limit and 1.5 MB in use, an
                // unexpired 0.6 MB oldest group is deleted, 0.9 MB remains, and the next group
                // stops the loop.
                if (!expired && total <= _MaxBytes)
                    break;
                foreach (string file in group)
                {
                    total -= new FileInfo(file).Length;
                    File.Delete(file);
                }
            }
        }
    }

    public class SmsStorageFolder : StorageFolder<SmsHistoryItem>
    {
        public SmsStorageFolder(string folder, int days, int sizeMB)
            : base(folder, days, sizeMB, new string[,] {
                { "Time", ResourceText.ColumnTime }, { "Direction", ResourceText.ColumnDirection },
                { "PhoneNumber", ResourceText.ColumnPhoneNumber }, { "MyPhoneNumber", ResourceText.ColumnMyPhoneNumber },
                { "Message", ResourceText.ColumnMessage } })
        {
        }

        public void AddOutgoing(OutSmsData data, DateTime time)
        {
            // Only outgoing entries record the sender number; incoming ones leave MyPhoneNumber
            // null.
            Add(new SmsHistoryItem { PhoneNumber = data.RecipientPhoneNumber, MyPhoneNumber = data.MyPhoneNumber, Message = data.Message }, ResourceText.Outgoing, time, null);
        }

        public void AddIncoming(InSmsData data, DateTime time)
        {
            Add(new SmsHistoryItem { PhoneNumber = data.PhoneNumber, Message = data.Message }, ResourceText.Incoming, time, null);
        }
    }

    public class FaxStorageFolder : StorageFolder<FaxHistoryItem>
    {
        public FaxStorageFolder(string folder, int days, int sizeMB)
            : base(folder, days, sizeMB, new string[,] {
                { "Time", ResourceText.ColumnTime }, { "Direction", ResourceText.ColumnDirection },
                { "PhoneNumber", ResourceText.ColumnPhoneNumber }, { "Name", ResourceText.ColumnName },
                { "Message", ResourceText.ColumnMessage }, { "Link", ResourceText.ColumnFile } })
        {
        }

        /// <summary>
        /// The fax's files are copied into the folder.
        /// </summary>
        public void AddOutgoing(OutFaxData data, DateTime time)
        {
            // File i is copied with its own extension, so a second file "scan.pdf" becomes
            // "N-1.pdf".
            Add(new FaxHistoryItem { PhoneNumber = data.RecipientPhoneNumber, Name = data.RecipientName, Message = data.Message }, ResourceText.Outgoing, time,
                baseName => data.Files.Select((f, i) => Keep(baseName, i, f.Extension, path => File.Copy(f.FullName, path))).ToList());
        }

        /// <summary>
        /// The fax's files are decoded from their base64 into the folder.
        /// </summary>
        public void AddIncoming(InFaxData data, DateTime time)
        {
            Add(new FaxHistoryItem { PhoneNumber = data.SenderPhoneNumber, Message = data.Message }, ResourceText.Incoming, time,
                baseName => data.Files.Select((f, i) => Keep(baseName, i, "." + MIMEAssistant.GetFileExt(f.MimeType), path => File.WriteAllBytes(path, Base64Converter.ConvertFromBase64(f.Base64)))).ToList());
        }

        private static string Keep(string baseName, int index, string extension, Action<string> write)
        {
            string path = string.Format("{0}-{1}{2}", baseName, index, extension);
            write(path);
            // Only the file name is returned, so the item stores names relative to the folder that
            // Complete resolves.
            return Path.GetFileName(path);
        }
    }
}
