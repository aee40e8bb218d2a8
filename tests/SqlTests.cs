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
                string table = "Upsert " + Guid.NewGuid().ToString("N");
                TestScene.Sql(() => PlaylistStatic.CreateTable(table, new List<(string, string, string)> { ("a", "/old/a.kfn", "2024-05-01 10:00:00") }));

                TestScene.Sql(() => PlaylistStatic.UpsertIfNewerByCreated(table, new List<(string, string, string)>
                {
                    ("a", "/older/a.kfn", "2023-01-01 00:00:00"),
                    ("b", "/new/b.kfn", "2024-01-01 00:00:00"),
                }));
                TestScene.Sql(() => PlaylistStatic.UpsertIfNewerByCreated(table, new List<(string, string, string)> { ("a", "/newer/a.kfn", "2025-02-02 12:00:00") }));

                var tracks = TestScene.Sql(() => PlaylistStatic.GetTracksAsync(table));
                Assert.Equal(new[] { ("a", "/newer/a.kfn", "2025-02-02 12:00:00"), ("b", "/new/b.kfn", "2024-01-01 00:00:00") }, tracks);
            }
        }

        [Fact]
        public void AnOldTableWithoutCreatedGetsTheColumn()
        {
            using (TestScene.Start())
            {
                string table = "Old " + Guid.NewGuid().ToString("N");
                TestScene.Sql(() => PlaylistStatic.CreateTable(table, new List<string> { "/music/old.kfn" }));
                TestScene.Sql(() => PlaylistStatic.AddTracks(table, new List<(string, string, string)> { ("new.kfn", "/music/new.kfn", "2025-01-01 00:00:00") }));

                var tracks = TestScene.Sql(() => PlaylistStatic.GetTracksAsync(table));
                Assert.Equal(new[] { ("new.kfn", "/music/new.kfn", "2025-01-01 00:00:00"), ("old.kfn", "/music/old.kfn", (string)null) }, tracks);
            }
        }

        [Fact]
        public void SubscriptionIsOutOfDateOnlyAfterItsDate()
        {
            var info = new PlaylistInfo("Web", 1, DateTime.Today.AddDays(-1).ToString("dd.MM.yyyy"), "http://x/login", "", "");
            Assert.True(info.isOutDate);
            Assert.False(new PlaylistInfo("Web", 1, "2020-01-01", "http://x/login", "", "").isOutDate);
        }
    }
}
