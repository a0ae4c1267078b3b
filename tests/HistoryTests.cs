/*
 * Writes SMS and fax items into storage folders and reads them back, sometimes through a second
 * instance on the same folder. Items come back newest first, and their values are read through
 * each column's binding name by reflection. The fax test checks that the link column points at a
 * stored copy of each fax file. The last test checks that items are removed by age and by size.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Common;
using Xunit;
using ZuluStorage;

namespace Tests
{
    /// <summary>
    /// The SMS and fax history folders behind the history windows.
    /// </summary>
    public class HistoryTests
    {
        /// <summary>
        /// Looks up the property named by a column binding. If the item has no such property,
        /// GetProperty returns null and GetValue throws a NullReferenceException.
        /// </summary>
        static object Value(object item, string binding)
        {
            return item.GetType().GetProperty(binding).GetValue(item);
        }

        [Fact]
        public void SmsHistoryIsReadBackNewestFirst()
        {
            string folder = Helpers.TempFolder();
            var sms = new SmsStorageFolder(folder, 30, 10);
            int changes = 0;
            // Each add raises the callback once, so two adds give 2.
            sms.OnStorageChanged = () => changes++;
            // The outgoing item is a minute older, so after the reread it comes second.
            sms.AddOutgoing(new OutSmsData { RecipientPhoneNumber = "5551", MyPhoneNumber = "15550001", Message = "out" }, DateTime.Now.AddMinutes(-1));
            sms.AddIncoming(new InSmsData { PhoneNumber = "5552", Message = "in", Guid = Guid.NewGuid() }, DateTime.Now);
            Assert.Equal(2, changes);

            // A second instance with only RereadStorage shows the items were written to the
            // folder.
            var reread = new SmsStorageFolder(folder, 30, 10);
            reread.RereadStorage();
            var items = reread.GetItems().ToList();
            var columns = Enumerable.Range(0, reread.GetColumnCount()).Select(reread.GetColumnBinding).ToList();
            Assert.Equal(new[] { "Time", "Direction", "PhoneNumber", "MyPhoneNumber", "Message" }, columns);
            Assert.Equal(Resources.ResourceText.ColumnMessage, reread.GetColumnTitle(4));
            Assert.All(Enumerable.Range(0, columns.Count), i => Assert.Equal(HistoryColumnType.Text, reread.GetColumnType(i)));
            // Skip(1) leaves out Time, whose value depends on the clock. The incoming item has no
            // MyPhoneNumber, so it reads as null.
            Assert.Equal(new object[] { Resources.ResourceText.Incoming, "5552", null, "in" }, columns.Skip(1).Select(c => Value(items[0], c)));
            Assert.Equal(new object[] { Resources.ResourceText.Outgoing, "5551", "15550001", "out" }, columns.Skip(1).Select(c => Value(items[1], c)));
        }

        [Fact]
        public void FaxHistoryKeepsTheFaxFiles()
        {
            string folder = Helpers.TempFolder();
            // The source lives in another folder and is deleted below, so the last assertion can
            // only pass if the history keeps its own copy.
            string source = Path.Combine(Helpers.TempFolder(), "out.pdf");
            File.WriteAllText(source, "%PDF-out");
            var faxes = new FaxStorageFolder(folder, 30, 100);
            faxes.AddOutgoing(new OutFaxData { RecipientPhoneNumber = "5551", RecipientName = "Bob", Message = "cover", Files = new ObservableCollection<FileInfo> { new FileInfo(source) } }, DateTime.Now.AddMinutes(-1));
            var incoming = new InFaxData { SenderPhoneNumber = "5552", Guid = Guid.NewGuid() };
            incoming.Files.Add(new FileFaxData_String { Base64 = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("II*-tiff")), MimeType = "image/tiff" });
            faxes.AddIncoming(incoming, DateTime.Now);
            File.Delete(source);

            // Single also asserts that exactly one column has the Link type.
            int link = Enumerable.Range(0, faxes.GetColumnCount()).Single(i => faxes.GetColumnType(i) == HistoryColumnType.Link);
            // The link value is a file URI, and LocalPath turns it into a path that File can read.
            var links = faxes.GetItems().Select(i => new Uri((string)Value(i, faxes.GetColumnBinding(link))).LocalPath).ToList();
            // links[0] is the newer incoming fax, stored with .tif for its image/tiff MIME type.
            Assert.EndsWith(".tif", links[0]);
            Assert.Equal("II*-tiff", File.ReadAllText(links[0]));
            Assert.Equal("%PDF-out", File.ReadAllText(links[1]));
            // The oldest item is the outgoing fax, whose Name binding gives RecipientName.
            Assert.Equal("Bob", Value(faxes.GetItems().Last(), "Name"));
        }

        [Fact]
        public void OldItemsAndItemsPastTheSizeLimitAreRemoved()
        {
            string folder = Helpers.TempFolder();
            // With limits 5 and 1, an item six days old is dropped when added. Two 600 KB messages
            // cannot both stay, so only the newer one is kept.
            var sms = new SmsStorageFolder(folder, 5, 1);
            sms.AddIncoming(new InSmsData { PhoneNumber = "5550", Message = "too old" }, DateTime.Now.AddDays(-6));
            sms.AddIncoming(new InSmsData { PhoneNumber = "5551", Message = new string('a', 600 * 1024) }, DateTime.Now.AddMinutes(-2));
            Assert.Equal(new[] { "5551" }, sms.GetItems().Select(i => (string)Value(i, "PhoneNumber")));
            sms.AddIncoming(new InSmsData { PhoneNumber = "5552", Message = new string('b', 600 * 1024) }, DateTime.Now.AddMinutes(-1));
            Assert.Equal(new[] { "5552" }, sms.GetItems().Select(i => (string)Value(i, "PhoneNumber")));

            // An item that ages past the limit is gone after a reread.
            File.WriteAllText(Path.Combine(folder, string.Format("{0:D19}-x.json", DateTime.UtcNow.AddDays(-7).Ticks)), "{\"PhoneNumber\":\"5553\"}");
            sms.RereadStorage();
            Assert.Single(Directory.GetFiles(folder));
        }
    }
}
