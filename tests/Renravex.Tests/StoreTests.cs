// The saved list: downloads.json in Store.Dir, as MainForm loads it at start and saves it after changes.
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Renravex.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so every test starts
    /// and ends without a saved list, a kept bad copy, a temp file or an old history file.
    /// </summary>
    public class StoreTests : IDisposable
    {
        // Properties, so that Mono reads Store's folder only after Kit.Init has moved it.
        static string json { get { return Path.Combine(Store.Dir, "downloads.json"); } }
        /// <summary>
        /// history.tsv is the older tab-separated list; the import test below shows Load reads it
        /// only while downloads.json is absent.
        /// </summary>
        static string history { get { return Path.Combine(Store.Dir, "history.tsv"); } }

        public StoreTests()
        {
            // Kit.Init runs first because both paths are built from Store.Dir, which Kit.Init may
            // move.
            Kit.Init();
            // Clears files left by an earlier test or run before this one starts.
            Dispose();
            // The folder must exist, because some tests write downloads.json or history.tsv
            // themselves before Store has saved anything.
            Directory.CreateDirectory(Path.GetDirectoryName(json));
        }

        public void Dispose()
        {
            // The .bad and .tmp siblings are the files Load and Save leave beside the list, as the
            // tests show.
            foreach (string f in new[] { json, json + ".bad", json + ".tmp", history }) File.Delete(f);
        }

        [Fact]
        public void Store_SavesAndLoadsTheListWithRunningItemsPaused()
        {
            Data d = new Data();
            d.Items.Add(new Item { Url = "https://x/a.zip", State = State.Active });
            d.Items.Add(new Item { Url = "https://x/b", State = State.Done });
            Store.Save(d);
            // Save writes through a .tmp file, and that file must be gone once Save returns.
            Assert.False(File.Exists(json + ".tmp"));

            Data back = Store.Load();
            // Ids come back in the same order, so the list keeps each item's identity and
            // position.
            Assert.Equal(d.Items.Select(i => i.Id), back.Items.Select(i => i.Id));
            // An item saved as Active comes back Paused, since no download is running after a
            // restart, while Done stays Done.
            Assert.Equal(new[] { State.Paused, State.Done }, back.Items.Select(i => i.State).ToArray());
        }

        [Fact]
        public void Store_ImportsOldHistoryOnlyWhenThereIsNoList()
        {
            string file = Path.Combine(Kit.Home, "song.mp3");
            // Five bytes, so the imported item's Size must be 5.
            File.WriteAllText(file, "12345");
            // Of these five lines, only the first two name a file that exists. The second has an
            // unreadable date, and the last three (missing file, one field, empty) are dropped,
            // which leaves 2 items.
            File.WriteAllLines(history, new[] {
                "2023-01-02 10:00\t" + file, "not a date\t" + file, "2023-01-02\t/no/such/file.mp3", "one field only", "" });

            Data d = Store.Load();
            Assert.Equal(2, d.Items.Count);
            Item i = d.Items[0];
            // "2023-01-02 10:00" is read as 10:00 on that day.
            Assert.Equal(new DateTime(2023, 1, 2, 10, 0, 0), i.Added);
            // The unreadable date does not drop the line; its item gets DateTime.MinValue.
            Assert.Equal(DateTime.MinValue, d.Items[1].Added);
            Assert.Equal(file, i.FilePath);
            Assert.Equal("song.mp3", i.Title);
            Assert.Equal(Kit.Home, i.Folder);
            Assert.Equal(State.Done, i.State);
            Assert.Equal(100, i.Percent);
            Assert.Equal(5, i.Size);
            // The .mp3 extension puts the item under Music.
            Assert.Equal(Category.Music, i.Category);

            Store.Save(d);
            // Once the list is saved, Load reads it and ignores history.tsv, so the count stays 2
            // and does not become 4.
            Assert.Equal(2, Store.Load().Items.Count);
        }

        [Fact]
        public void Store_KeepsACorruptListAsBadAndStartsEmpty()
        {
            // The JSON is cut off mid-item, so it cannot be parsed.
            File.WriteAllText(json, "{\"Items\": [ {\"Url\": ");
            Data d = Store.Load();
            Assert.Empty(d.Items);
            // The unreadable text is kept unchanged in downloads.json.bad rather than lost.
            Assert.Equal("{\"Items\": [ {\"Url\": ", File.ReadAllText(json + ".bad"));
        }
    }
}
