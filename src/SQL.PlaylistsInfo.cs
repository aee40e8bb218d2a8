/*
 * Keeps one catalogue row per playlist in the PlaylistsInfo table of playlists.db, a separate file
 * from the track tables in Database.db. The static constructor sets the connection string and
 * starts CreateTable without awaiting it. CreateTable sets isBusy before its first await, so the
 * flag is already true when the constructor returns. Any method here that waits on isBusy
 * therefore runs only after the table exists. Each method polls the flag every 10 ms, sets it,
 * works on the thread pool with a fresh connection, and in finally clears it and returns to the
 * main thread. Rows are read back as PlaylistInfo objects through its six-argument constructor.
 */
using System.Data.Common;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mono.Data.Sqlite;
using UnityEngine;
using System;
using UnityEngine.UIElements;


public static partial class SQL
    {
        public static class PlaylistsInfo
        {
            /// <summary>
            /// Points at playlists.db under Application.persistentDataPath, not at the file
            /// PlaylistStatic.connectionString uses.
            /// </summary>
            public static string connectionString;
            /// <summary>
            /// Shared by the methods of this class only; PlaylistStatic keeps its own flag.
            /// </summary>
            public static bool isBusy;

            static PlaylistsInfo()
            {
                connectionString = "URI=file:" + Application.persistentDataPath + "/playlists.db";
                InitializeAsync().Forget();
            }


            private static async UniTaskVoid InitializeAsync()
            {
                await CreateTable();
            }

            /// <summary>
            /// IF NOT EXISTS makes repeat calls change nothing. NameTable has no UNIQUE constraint,
            /// so unique names rely on the checks in AddPlaylistInfo and
            /// Playlist.InitializePlaylistAsync.
            /// </summary>
            public static async UniTask CreateTable()
            {
                while (isBusy) await UniTask.Delay(TimeSpan.FromMilliseconds(10));
                isBusy = true;
                await UniTask.SwitchToThreadPool();

                try
                {
                    using var conn = new SqliteConnection(connectionString);
                    await conn.OpenAsync();

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"
                            CREATE TABLE IF NOT EXISTS PlaylistsInfo (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                NameTable TEXT NOT NULL,
                                DateOfEnd TEXT,
                                Type INTEGER NOT NULL,
                                url TEXT,
                                login TEXT,
                                password TEXT
                            )";
                    await cmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    isBusy = false;
                    await UniTask.SwitchToMainThread();
                }
            }

            /// <summary>
            /// Inserts only when no row already has this NameTable, so a repeat call with the same
            /// name changes nothing even if the other values differ. Null or empty strings are
            /// stored as NULL through ToDbValue.
            /// </summary>
            public static async UniTask AddPlaylistInfo(string name, int type, string date = null, string url = null, string login = null, string password = null)
            {
                while (isBusy) await UniTask.Delay(TimeSpan.FromMilliseconds(10));
                isBusy = true;
                await UniTask.SwitchToThreadPool();

                try
                {
                    using var conn = new SqliteConnection(connectionString);
                    await conn.OpenAsync();

                    using (var checkCmd = conn.CreateCommand())
                    {
                        checkCmd.CommandText = "SELECT COUNT(*) FROM PlaylistsInfo WHERE NameTable = @name";
                        checkCmd.Parameters.Add("@name", System.Data.DbType.String).Value = ToDbValue(name);

                        if (Convert.ToInt32(await checkCmd.ExecuteScalarAsync()) > 0)
                        {
                            return;
                        }
                    }

                    using (var insertCmd = conn.CreateCommand())
                    {
                        insertCmd.CommandText = @"
                            INSERT INTO PlaylistsInfo (NameTable, DateOfEnd, Type, url, login, password)
                            VALUES (@name, @date, @type, @url, @login, @password)";

                        insertCmd.Parameters.Add("@name", System.Data.DbType.String).Value = ToDbValue(name);
                        insertCmd.Parameters.Add("@date", System.Data.DbType.String).Value = ToDbValue(date);
                        insertCmd.Parameters.Add("@type", System.Data.DbType.Int32).Value = type;
                        insertCmd.Parameters.Add("@url", System.Data.DbType.String).Value = ToDbValue(url);
                        insertCmd.Parameters.Add("@login", System.Data.DbType.String).Value = ToDbValue(login);
                        insertCmd.Parameters.Add("@password", System.Data.DbType.String).Value = ToDbValue(password);

                        await insertCmd.ExecuteNonQueryAsync();
                    }
                }
                finally
                {
                    isBusy = false;
                    await UniTask.SwitchToMainThread();
                }
            }

            /// <summary>
            /// Unlike the overload above, this inserts without checking for an existing name;
            /// Playlist.InitializePlaylistAsync runs that check itself before calling it. Null or
            /// empty date, url, login and password are stored as NULL.
            /// </summary>
            public static async UniTask AddPlaylistInfo(PlaylistInfo playlistInfo)
            {
                while (isBusy) await UniTask.Delay(TimeSpan.FromMilliseconds(10));
                isBusy = true;
                await UniTask.SwitchToThreadPool();

                try
                {
                    using var conn = new SqliteConnection(connectionString);
                    await conn.OpenAsync();

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"
                            INSERT INTO PlaylistsInfo (NameTable, DateOfEnd, Type, url, login, password)
                            VALUES (@name, @date, @type, @url, @login, @password)";

                    cmd.Parameters.Add("@name", System.Data.DbType.String).Value = ToDbValue(playlistInfo.Name);
                    cmd.Parameters.Add("@date", System.Data.DbType.String).Value = ToDbValue(playlistInfo.Date);
                    cmd.Parameters.Add("@type", System.Data.DbType.Int32).Value = playlistInfo.Type;
                    cmd.Parameters.Add("@url", System.Data.DbType.String).Value = ToDbValue(playlistInfo.Url);
                    cmd.Parameters.Add("@login", System.Data.DbType.String).Value = ToDbValue(playlistInfo.Login);
                    cmd.Parameters.Add("@password", System.Data.DbType.String).Value = ToDbValue(playlistInfo.Password);

                    await cmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    isBusy = false;
                    await UniTask.SwitchToMainThread();
                }
            }

            /// <summary>
            /// Deletes every row with this name; the track table in Database.db is not touched.
            /// </summary>
            public static async UniTask DeletePlaylistInfo(string name)
            {
                while (isBusy) await UniTask.Delay(TimeSpan.FromMilliseconds(10));
                isBusy = true;
                await UniTask.SwitchToThreadPool();

                try
                {
                    using var conn = new SqliteConnection(connectionString);
                    await conn.OpenAsync();

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = "DELETE FROM PlaylistsInfo WHERE NameTable = @name";
                    cmd.Parameters.AddWithValue("@name", name);
                    await cmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    isBusy = false;
                    await UniTask.SwitchToMainThread();
                }
            }

            /// <summary>
            /// Returns null for a blank name or when no row matches; with several rows of one name,
            /// LIMIT 1 returns only one. The SELECT column order must match the constructor's order
            /// of name, type, date, url, login, password. Passing the stored DateOfEnd there
            /// recomputes isOutDate on every read.
            /// </summary>
            public static async UniTask<PlaylistInfo> GetPlaylistInfo(string name)
            {
                if (string.IsNullOrWhiteSpace(name)) return null;

                while (isBusy) await UniTask.Delay(TimeSpan.FromMilliseconds(10));
                isBusy = true;

                try
                {
                    // isBusy is set before the try and the switch happens inside it, so finally
                    // releases the flag however the method leaves.
                    await UniTask.SwitchToThreadPool();

                    using var conn = new SqliteConnection(connectionString);
                    await conn.OpenAsync();

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"
                            SELECT NameTable, Type, DateOfEnd, url, login, password
                            FROM PlaylistsInfo 
                            WHERE NameTable = @name
                            LIMIT 1";

                    cmd.Parameters.Add("@name", System.Data.DbType.String).Value = name;

                    using var reader = await cmd.ExecuteReaderAsync();
                    if (await reader.ReadAsync())
                    {
                        return new PlaylistInfo(
                            reader.GetString(0),
                            reader.GetInt32(1),
                            reader.IsDBNull(2) ? null : reader.GetString(2),
                            reader.IsDBNull(3) ? null : reader.GetString(3),
                            reader.IsDBNull(4) ? null : reader.GetString(4),
                            reader.IsDBNull(5) ? null : reader.GetString(5)
                        );
                    }
                    return null;
                }
                finally
                {
                    isBusy = false;
                    await UniTask.SwitchToMainThread();
                }
            }

            /// <summary>
            /// Returns one PlaylistInfo per row in no set order, or an empty list when there are no
            /// rows. GetString and GetInt32 on NameTable and Type depend on those columns being NOT
            /// NULL.
            /// </summary>
            public static async UniTask<List<PlaylistInfo>> GetAllPlaylistsInfo()
            {
                while (isBusy) await UniTask.Delay(TimeSpan.FromMilliseconds(10));

                isBusy = true;

                try
                {
                    await UniTask.SwitchToThreadPool();

                    using var conn = new SqliteConnection(connectionString);
                    await conn.OpenAsync();

                    using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"
                            SELECT NameTable, Type, DateOfEnd, url, login, password
                            FROM PlaylistsInfo";

                    var playlists = new List<PlaylistInfo>();

                    using var reader = await cmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        playlists.Add(new PlaylistInfo(
                            reader.GetString(0),
                            reader.GetInt32(1),
                            reader.IsDBNull(2) ? null : reader.GetString(2),
                            reader.IsDBNull(3) ? null : reader.GetString(3),
                            reader.IsDBNull(4) ? null : reader.GetString(4),
                            reader.IsDBNull(5) ? null : reader.GetString(5)
                        ));
                    }
                    return playlists;
                }
                finally
                {
                    isBusy = false;
                    await UniTask.SwitchToMainThread();
                }
            }
        }
    }
