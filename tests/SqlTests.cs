using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static SQL;

namespace Vocalise.Tests
{
    public class SqlTests
    {
        [Fact]
        public void UpsertKeepsTheNewerCreatedOfEachName()
        {
            using (TestScene.Start())
            {
                // A GUID makes the table unique, so runs sharing the database don't collide. The
                // space tests quoting of the name.
                string table = "Upsert " + Guid.NewGuid().ToString("N");
                TestScene.Sql(() => PlaylistStatic.CreateTable(table, new List<(string, string, string)> { ("a", "/old/a.kfn", "2024-05-01 10:00:00") }));

                // "a" dated 2023 is older than the stored 2024 and must be ignored. "b" is new and
                // is inserted.
                TestScene.Sql(() => PlaylistStatic.UpsertIfNewerByCreated(table, new List<(string, string, string)>
                {
                    ("a", "/older/a.kfn", "2023-01-01 00:00:00"),
                    ("b", "/new/b.kfn", "2024-01-01 00:00:00"),
                }));
                // A later date for "a" replaces its path and date.
                TestScene.Sql(() => PlaylistStatic.UpsertIfNewerByCreated(table, new List<(string, string, string)> { ("a", "/newer/a.kfn", "2025-02-02 12:00:00") }));

                var tracks = TestScene.Sql(() => PlaylistStatic.GetTracksAsync(table));
                Assert.Equal(new[] { ("a", "/newer/a.kfn", "2025-02-02 12:00:00"), ("b", "/new/b.kfn", "2024-01-01 00:00:00") }, tracks);

                // A table that doesn't exist yet is created by the upsert, and a null date is kept
                // as null.
                TestScene.Sql(() => PlaylistStatic.UpsertIfNewerByCreated(table + " new", new List<(string, string, string)> { ("c", "/c.kfn", null) }));
                Assert.Equal(new[] { ("c", "/c.kfn", (string)null) }, TestScene.Sql(() => PlaylistStatic.GetTracksAsync(table + " new")));
            }
        }

        [Fact]
        public void AnOldTableWithoutCreatedGetsTheColumn()
        {
            using (TestScene.Start())
            {
                string table = "Old " + Guid.NewGuid().ToString("N");
                // The old table form has paths only, with no date column.
                TestScene.Sql(() => PlaylistStatic.CreateTable(table, new List<string> { "/music/old.kfn" }));
                // Adding dated tracks must add the column. The old row gets null and a name taken
                // from its file name.
                TestScene.Sql(() => PlaylistStatic.AddTracks(table, new List<(string, string, string)> { ("new.kfn", "/music/new.kfn", "2025-01-01 00:00:00") }));

                var tracks = TestScene.Sql(() => PlaylistStatic.GetTracksAsync(table));
                Assert.Equal(new[] { ("new.kfn", "/music/new.kfn", "2025-01-01 00:00:00"), ("old.kfn", "/music/old.kfn", (string)null) }, tracks);
            }
        }

        // Вызов, пришедший, пока база занята, ждёт своей очереди.
        [Fact]
        public void PlaylistInfoCallsWaitForTheOneRunning()
        {
            using (TestScene.Start())
            {
                string a = "Info " + Guid.NewGuid().ToString("N"), b = a + "b";
                // The calls are started together without waiting, so they overlap while the
                // database is busy.
                var calls = new[] { PlaylistsInfo.AddPlaylistInfo(a, 0).GetAwaiter(), PlaylistsInfo.AddPlaylistInfo(b, 0).GetAwaiter(), PlaylistsInfo.DeletePlaylistInfo(a).GetAwaiter() };
                TestScene.Until(() => calls.All(c => c.IsCompleted));
                var one = PlaylistsInfo.GetPlaylistInfo(b).GetAwaiter();
                var all = PlaylistsInfo.GetAllPlaylistsInfo().GetAwaiter();
                TestScene.Until(() => one.IsCompleted && all.IsCompleted);
                Assert.Equal(b, one.GetResult().Name);
                // b starts with a, so the filter keeps only this test's entries. a must be gone
                // after the delete.
                Assert.Equal(new[] { b }, all.GetResult().Select(i => i.Name).Where(n => n.StartsWith(a)));
            }
        }

        [Fact]
        public void SubscriptionIsOutOfDateOnlyAfterItsDate()
        {
            // Yesterday in dd.MM.yyyy form is out of date.
            var info = new PlaylistInfo("Web", 1, DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy"), "http://x/login", "", "");
            Assert.True(info.isOutDate);
            // A past date in another form is not treated as out of date.
            Assert.False(new PlaylistInfo("Web", 1, "2020-01-01", "http://x/login", "", "").isOutDate);
        }
    }
}
