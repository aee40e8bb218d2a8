/*
 * Stores each playlist's tracks in a table of its own inside Database.db, named by the table name
 * the caller passes. Each method that opens a connection follows one pattern. It waits in 10 ms
 * steps while isBusy is true, sets the flag, switches to the thread pool, and opens a fresh
 * connection; its finally block clears the flag and returns to Unity's main thread. Helpers that
 * take an open SqliteConnection (AddTracksInternal with a connection, and the Ensure methods)
 * never read the flag, so they run inside a held section. A method that waits on isBusy must not
 * be called from inside such a section, because it would wait for itself. Tracks travel as (name,
 * path, created) tuples, and ToTrackList and GetNewList build them with created null.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using Cysharp.Threading.Tasks;
using Mono.Data.Sqlite;
using UnityEngine;

public static partial class SQL
{
    /// <summary>
    /// Binds null and empty strings as SQL NULL and passes every other string unchanged.
    /// PlaylistsInfo and Playlist use it for optional columns.
    /// </summary>
    private static object ToDbValue(string value)
    {
        if (!string.IsNullOrEmpty(value))
            return value;

        return System.DBNull.Value;
    }

    public static class PlaylistStatic
    {
        public static string connectionString = "URI=file:" + Application.persistentDataPath + "/Database.db";
        /// <summary>
        /// One flag shared by all methods of this class. It is separate from PlaylistsInfo.isBusy,
        /// so work on the two database files is not ordered between them.
        /// </summary>
        public static bool isBusy = false;

        /// <summary>
        /// Returns a new list with created set to null; a null _list throws when iterated.
        /// </summary>
        public static System.Collections.Generic.List<(string name, string path, string created)> GetNewList(System.Collections.Generic.List<(string name, string path)> _list)
        {
            System.Collections.Generic.List<(string name, string path, string created)> returnValue = new();
            foreach (var item in _list)
            {
                returnValue.Add((item.name, item.path, null));
            }
            return returnValue;
        }

        /// <summary>
        /// Table names cannot be bound as parameters, so statements splice them in through this. It
        /// wraps the name in double quotes and doubles any inner quote: my"list becomes "my""list".
        /// </summary>
        private static string QuoteIdentifier(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Creates the table with a created column if it is absent, then appends the tracks. Rows
        /// are always appended, so calling it twice with the same list stores each track twice. A
        /// blank name returns before the flag is taken.
        /// </summary>
        public static async UniTask CreateTable(string tableName, System.Collections.Generic.List<(string name, string path, string created)> tracks = null)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return;

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $@"
                            CREATE TABLE IF NOT EXISTS {QuoteIdentifier(tableName)} (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                name TEXT NOT NULL,
                                path TEXT NOT NULL,
                                created TEXT,
                                videopath TEXT DEFAULT ''
                            )";
                    await cmd.ExecuteNonQueryAsync();
                }

                // The connection overload reuses this open connection and skips isBusy, which is
                // held here.
                if (tracks != null && tracks.Count > 0)
                    await AddTracksInternal(conn, tableName, tracks);
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Syncs by name with no transaction, so each statement commits on its own and a failure
        /// part way keeps the earlier rows. A name already stored is skipped unless updateExisting
        /// is true. In that case every row with that name gets the new path and created, and its
        /// videopath is reset to an empty string.
        /// </summary>
        public static async UniTask UpdateTable(string tableName, System.Collections.Generic.List<(string name, string path, string created)> tracks, bool updateExisting = false)
        {
            if (string.IsNullOrWhiteSpace(tableName) || tracks == null || tracks.Count == 0)
                return;

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                // One command serves every statement. Its text changes before each execute, so
                // Parameters.Clear is needed to drop the previous statement's bindings.
                using var cmd = conn.CreateCommand();
                
                foreach (var track in tracks)
                {
                    // Проверяем, существует ли такой name в таблице
                    cmd.CommandText = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)} WHERE name = @name";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@name", track.name);
                    
                    // SQLite returns COUNT(*) as a 64-bit integer, hence the cast to long. For
                    // duplicates inside tracks, two entries named a give one insert; the second
                    // entry then counts as existing and updates only if updateExisting is true.
                    long exists = (long)await cmd.ExecuteScalarAsync();
                    
                    if (exists == 0)
                    {
                        // Добавляем новую запись
                        cmd.CommandText = $"INSERT INTO {QuoteIdentifier(tableName)} (name, path, created, videopath) VALUES (@name, @path, @created, @videopath)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@name", track.name);
                        cmd.Parameters.AddWithValue("@path", track.path);
                        cmd.Parameters.AddWithValue("@created", track.created);
                        cmd.Parameters.AddWithValue("@videopath", "");
                        await cmd.ExecuteNonQueryAsync();
                    }
                    else if (updateExisting)
                    {
                        // Обновляем существующую запись, если разрешено
                        cmd.CommandText = $"UPDATE {QuoteIdentifier(tableName)} SET path = @path, created = @created, videopath = @videopath WHERE name = @name";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@name", track.name);
                        cmd.Parameters.AddWithValue("@path", track.path);
                        cmd.Parameters.AddWithValue("@created", track.created);
                        cmd.Parameters.AddWithValue("@videopath", "");
                        await cmd.ExecuteNonQueryAsync();
                    }
                    // Если updateExisting == false, не обновляем существующую запись
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Works like the overload above but never reads or writes created. It therefore also suits
        /// tables made by the paths overload of CreateTable, which lack that column.
        /// </summary>
        public static async UniTask UpdateTable(string tableName, System.Collections.Generic.List<(string name, string path)> tracks, bool updateExisting = false)
        {
            if (string.IsNullOrWhiteSpace(tableName) || tracks == null || tracks.Count == 0)
                return;

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                
                foreach (var track in tracks)
                {
                    // Проверяем, существует ли такой name в таблице
                    cmd.CommandText = $"SELECT COUNT(*) FROM {QuoteIdentifier(tableName)} WHERE name = @name";
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue("@name", track.name);
                    
                    long exists = (long)await cmd.ExecuteScalarAsync();
                    
                    if (exists == 0)
                    {
                        // Добавляем новую запись
                        cmd.CommandText = $"INSERT INTO {QuoteIdentifier(tableName)} (name, path, videopath) VALUES (@name, @path, @videopath)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@name", track.name);
                        cmd.Parameters.AddWithValue("@path", track.path);
                        cmd.Parameters.AddWithValue("@videopath", "");
                        await cmd.ExecuteNonQueryAsync();
                    }
                    else if (updateExisting)
                    {
                        // Обновляем существующую запись, если разрешено
                        cmd.CommandText = $"UPDATE {QuoteIdentifier(tableName)} SET path = @path, videopath = @videopath WHERE name = @name";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@name", track.name);
                        cmd.Parameters.AddWithValue("@path", track.path);
                        cmd.Parameters.AddWithValue("@videopath", "");
                        await cmd.ExecuteNonQueryAsync();
                    }
                    // Если updateExisting == false, не обновляем существующую запись
                }
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }


        /// <summary>
        /// Merges server tracks into a table, keyed by name, keeping the newest created. It first
        /// ensures the table and created column exist. It then collapses incoming to one entry per
        /// name and loads the stored created value for each name. Finally, in one transaction, it
        /// inserts unknown names and updates names whose incoming created parses as later. Entries
        /// with a blank name are dropped.
        /// </summary>
        public static async UniTask UpsertIfNewerByCreated(string tableName, List<(string name, string path, string created)> incoming)
        {
            if (string.IsNullOrWhiteSpace(tableName) || incoming == null || incoming.Count == 0)
                return;

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                await EnsureCreatedColumnExistsAsync(conn, tableName);

                // For a repeated name the first entry is kept unless a later one's created parses
                // as later. Entries (a, p1, t1) then (a, p2, t2) with t2 after t1 keep p2; if t2
                // is unparseable they keep p1.
                var latestIncomingByName = new Dictionary<string, (string path, string created)>(incoming.Count);
                foreach (var track in incoming)
                {
                    if (string.IsNullOrWhiteSpace(track.name))
                        continue;

                    if (!latestIncomingByName.TryGetValue(track.name, out var existing))
                    {
                        latestIncomingByName[track.name] = (track.path, track.created);
                        continue;
                    }

                    if (IsIncomingCreatedNewer(track.created, existing.created))
                        latestIncomingByName[track.name] = (track.path, track.created);
                }

                // 1 << 16 is 65536 and is only an initial capacity; the dictionary grows past it.
                // If several stored rows share a name, the newest created among them is kept, the
                // same rule used for incoming.
                var dbCreatedByName = new Dictionary<string, string>(1 << 16);
                using (var readCmd = conn.CreateCommand())
                {
                    readCmd.CommandText = $"SELECT name, created FROM {QuoteIdentifier(tableName)}";
                    using var reader = await readCmd.ExecuteReaderAsync();
                    while (await reader.ReadAsync())
                    {
                        if (reader.IsDBNull(0))
                            continue;

                        var name = reader.GetString(0);
                        if (string.IsNullOrWhiteSpace(name))
                            continue;

                        var created = reader.IsDBNull(1) ? null : reader.GetString(1);
                        if (!dbCreatedByName.TryGetValue(name, out var existingCreated))
                        {
                            dbCreatedByName[name] = created;
                            continue;
                        }

                        if (IsIncomingCreatedNewer(created, existingCreated))
                            dbCreatedByName[name] = created;
                    }
                }

                // Both commands are prepared once inside one transaction, and only their parameter
                // values change per row. Everything is written together at Commit.
                using var tx = conn.BeginTransaction();

                using var insertCmd = conn.CreateCommand();
                insertCmd.Transaction = tx;
                insertCmd.CommandText = $"INSERT INTO {QuoteIdentifier(tableName)} (name, path, created, videopath) VALUES (@name, @path, @created, @videopath)";
                var insName = insertCmd.Parameters.Add("@name", System.Data.DbType.String);
                var insPath = insertCmd.Parameters.Add("@path", System.Data.DbType.String);
                var insCreated = insertCmd.Parameters.Add("@created", System.Data.DbType.String);
                var insVideo = insertCmd.Parameters.Add("@videopath", System.Data.DbType.String);

                using var updateCmd = conn.CreateCommand();
                updateCmd.Transaction = tx;
                updateCmd.CommandText = $"UPDATE {QuoteIdentifier(tableName)} SET path=@path, created=@created, videopath=@videopath WHERE name=@name";
                var updName = updateCmd.Parameters.Add("@name", System.Data.DbType.String);
                var updPath = updateCmd.Parameters.Add("@path", System.Data.DbType.String);
                var updCreated = updateCmd.Parameters.Add("@created", System.Data.DbType.String);
                var updVideo = updateCmd.Parameters.Add("@videopath", System.Data.DbType.String);

                int total = latestIncomingByName.Count;
                int processed = 0;

                foreach (var kv in latestIncomingByName)
                {
                    var name = kv.Key;
                    var (path, created) = kv.Value;

                    // A name absent from the table is inserted. A stored row whose created is NULL
                    // or unparseable is overwritten by any incoming created that parses. A
                    // parseable stored created is overwritten only by a strictly later one. The
                    // UPDATE matches by name, so it rewrites every row with that name and clears
                    // its videopath.
                    if (!dbCreatedByName.TryGetValue(name, out var dbCreated))
                    {
                        insName.Value = name;
                        insPath.Value = path ?? "";
                        insCreated.Value = created ?? (object)System.DBNull.Value;
                        insVideo.Value = "";
                        await insertCmd.ExecuteNonQueryAsync();
                        dbCreatedByName[name] = created;
                    }
                    else if (IsIncomingCreatedNewer(created, dbCreated))
                    {
                        updName.Value = name;
                        updPath.Value = path ?? "";
                        updCreated.Value = created ?? (object)System.DBNull.Value;
                        updVideo.Value = "";
                        await updateCmd.ExecuteNonQueryAsync();
                        dbCreatedByName[name] = created;
                    }

                    processed++;
                    // Every 300 entries the loop hops to the main thread to update the progress
                    // text, then returns to the pool. With 1000 entries the text updates at 300,
                    // 600 and 900, and the final message reads 1000/1000.
                    if (processed % 300 == 0)
                    {
                        await UniTask.SwitchToMainThread();
                        if (ApplicationData.StringInfo != null)
                            ApplicationData.StringInfo.text = $"Обновление web коллекции... {processed}/{total}";
                        await UniTask.SwitchToThreadPool();
                    }
                }

                tx.Commit();

                await UniTask.SwitchToMainThread();
                if (ApplicationData.StringInfo != null)
                    ApplicationData.StringInfo.text = $"Web коллекция обновлена ({processed}/{total})";
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Replaces each character that is not a letter or digit with an underscore, so My List-1
        /// becomes My_List_1; null or empty gives tbl.
        /// </summary>
        private static string NormalizeSqlIdentifier(string s)
        {
            // Нужна только для безопасного идентификатора в имени индекса.
            if (string.IsNullOrEmpty(s))
                return "tbl";

            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s)
                sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
            return sb.ToString();
        }

        /// <summary>
        /// Returns false when the incoming value does not parse and true when only the incoming one
        /// parses. When both parse it compares strictly, so equal times give false.
        /// </summary>
        private static bool IsIncomingCreatedNewer(string incomingCreated, string dbCreated)
        {
            if (!TryParseCreated(incomingCreated, out var incomingDt))
                return false;

            if (!TryParseCreated(dbCreated, out var dbDt))
                return true;

            return incomingDt > dbDt;
        }

        /// <summary>
        /// First tries the exact layout yyyy-MM-dd HH:mm:ss on the trimmed text, then falls back to
        /// a general invariant-culture parse; both read the value as local time. Null or blank
        /// input returns false with dt at default.
        /// </summary>
        private static bool TryParseCreated(string s, out System.DateTime dt)
        {
            dt = default;
            if (string.IsNullOrWhiteSpace(s))
                return false;

            string[] formats = { "yyyy-MM-dd HH:mm:ss" };
            if (System.DateTime.TryParseExact(
                s.Trim(),
                formats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out dt))
            {
                return true;
            }

            return System.DateTime.TryParse(
                s,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal | System.Globalization.DateTimeStyles.AllowWhiteSpaces,
                out dt);
        }

        /// <summary>
        /// Deletes every row whose path matches exactly, whatever its name; no match simply logs a
        /// count of 0. Blank arguments log a warning and return without touching isBusy. Errors are
        /// logged on the main thread and rethrown, and finally still releases the flag.
        /// </summary>
        public static async UniTask DeleteTrack(string tableName, string path)
        {
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(path))
            {
                Debug.LogWarning("DeleteTrack: Неверные параметры");
                return;
            }

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = $@"
                            DELETE FROM {QuoteIdentifier(tableName)}
                            WHERE path = @path";

                cmd.Parameters.AddWithValue("@path", path);

                int rowsAffected = await cmd.ExecuteNonQueryAsync();
                Debug.Log($"DeleteTrack: Удалено {rowsAffected} записей с path = {path} в таблице {tableName}");
            }
            catch (System.Exception ex)
            {
                await UniTask.SwitchToMainThread();
                Debug.LogError($"Ошибка при удалении трека из таблицы {tableName}: {ex.Message}");
                throw;
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Rewrites path on every row whose path equals targetPath and logs the count. On a table
        /// created by EnsureCreatedColumnExistsAsync, path is UNIQUE. Moving rows onto a path
        /// already present therefore fails with a constraint error, which is logged and rethrown.
        /// </summary>
        public static async UniTask ChangePath(string tableName, string targetPath, string newPath)
        {
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(targetPath) || string.IsNullOrWhiteSpace(newPath))
            {
                Debug.LogWarning("ChangePath: Неверные параметры");
                return;
            }

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = $@"
                            UPDATE {QuoteIdentifier(tableName)}
                            SET path = @newPath
                            WHERE path = @targetPath";

                cmd.Parameters.AddWithValue("@newPath", newPath);
                cmd.Parameters.AddWithValue("@targetPath", targetPath);

                int rowsAffected = await cmd.ExecuteNonQueryAsync();
                Debug.Log($"ChangePath: Обновлено {rowsAffected} записей в таблице {tableName}");
            }
            catch (System.Exception ex)
            {
                await UniTask.SwitchToMainThread();
                Debug.LogError($"Ошибка при обновлении пути в таблице {tableName}: {ex.Message}");
                throw;
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// The tracks are built before the name check, so a null paths list throws even when the
        /// name is blank. This schema has no created column. It is added by
        /// EnsureCreatedColumnExists only when there are tracks to insert, or later by any method
        /// that ensures it.
        /// </summary>
        public static async UniTask CreateTable(string tableName, System.Collections.Generic.List<string> paths)
        {
            var tracks = ToTrackList(paths);
            if (string.IsNullOrWhiteSpace(tableName))
                return;

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = $@"
                            CREATE TABLE IF NOT EXISTS {QuoteIdentifier(tableName)} (
                                id INTEGER PRIMARY KEY AUTOINCREMENT,
                                name TEXT NOT NULL,
                                path TEXT NOT NULL,
                                videopath TEXT DEFAULT ''
                            )";
                    await cmd.ExecuteNonQueryAsync();
                }

                if (tracks != null && tracks.Count > 0)
                    await AddTracksInternal(conn, tableName, tracks);
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Drops only the track table; the playlist's row lives in playlists.db and is not touched.
        /// </summary>
        public static async UniTask DeleteTable(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName)) return;
            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();
            
            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $@"DROP TABLE IF EXISTS {QuoteIdentifier(tableName)}";
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Deletes all rows but keeps the table. AUTOINCREMENT ids continue from the previous
        /// highest value, because SQLite keeps that counter in sqlite_sequence.
        /// </summary>
        public static async UniTask ClearTable(string tableName)
        {
            if (string.IsNullOrWhiteSpace(tableName)) return;
            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();
            
            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"DELETE FROM {QuoteIdentifier(tableName)}";
                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Every AddTracks overload converts its input to tuples and goes through
        /// AddTracksInternal, which waits on isBusy. Overloads taking only a path name the track by
        /// file name, so C:/songs/a.kfn gives a.kfn. All overloads except this one set created to
        /// null.
        /// </summary>
        public static UniTask AddTracks(string tableName, List<(string name, string path, string created)> tracks)
        {
            return AddTracksInternal(tableName, tracks);
        }

        public static UniTask AddTracks(string tableName, List<(string name, string path)> tracks)
        {
            return AddTracksInternal(tableName, ToTrackList(tracks));
        }

        public static UniTask AddTracks(string tableName, List<string> paths)
        {
            return AddTracksInternal(tableName, ToTrackList(paths));
        }
        public static UniTask AddTracks(string tableName, string name, string path)
        {
            return AddTracksInternal(tableName, ToTrackList(name, path));
        }
        public static UniTask AddTracks(string tableName, string path)
        {
            return AddTracksInternal(tableName, ToTrackList(path));
        }

        /// <summary>
        /// Adds the blank-name guard and the isBusy section around the connection overload. It
        /// always appends, with no check for existing names or paths.
        /// </summary>
        private static async UniTask AddTracksInternal(string tableName, List<(string name, string path, string created)> tracks)
        {
            if (string.IsNullOrWhiteSpace(tableName))
                return;

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();
                await AddTracksInternal(conn, tableName, tracks);
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Uses the caller's open connection and never touches isBusy. After ensuring the created
        /// column, it runs all inserts through one prepared command in a transaction. Any failure,
        /// such as a repeated path in a UNIQUE-path table or a null tracks list, rolls back every
        /// insert and rethrows. videopath is not bound, so new rows take the column default.
        /// </summary>
        private static async UniTask AddTracksInternal(SqliteConnection conn, string tableName, List<(string name, string path, string created)> tracks)
        {
            // Убеждаемся, что колонка created существует
            await EnsureCreatedColumnExists(conn, tableName);

            using var transaction = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();

            try
            {
                cmd.CommandText = $"INSERT INTO {QuoteIdentifier(tableName)} (name, path, created) VALUES (@name, @path, @created)";
                SqliteParameter nameParam        = cmd.Parameters.Add("@name", System.Data.DbType.String);
                SqliteParameter pathParam        = cmd.Parameters.Add("@path", System.Data.DbType.String);
                SqliteParameter createdParam = cmd.Parameters.Add("@created", System.Data.DbType.String);

                foreach (var track in tracks)
                {
                    nameParam.Value        = track.name;
                    pathParam.Value        = track.path;
                    createdParam.Value = track.created;
                    await cmd.ExecuteNonQueryAsync();
                }

                transaction.Commit();
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }

        private static async UniTask EnsureCreatedColumnExists(SqliteConnection conn, string tableName)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT COUNT(*) 
                FROM pragma_table_info(@tableName) 
                WHERE name = 'created'";
            cmd.Parameters.AddWithValue("@tableName", tableName);

            int columnExists = System.Convert.ToInt32(await cmd.ExecuteScalarAsync());

            if (columnExists == 0)
            {
                // Добавляем колонку created, если её нет
                cmd.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN created TEXT DEFAULT NULL";
                cmd.Parameters.Clear();
                await cmd.ExecuteNonQueryAsync();
            }
        }

        private static async UniTask EnsureRemoteIdColumnExistsAsync(SqliteConnection conn, string tableName)
        {
            // Проверяем схему таблицы.
            using var pragmaCmd = conn.CreateCommand();
            pragmaCmd.CommandText = $"PRAGMA table_info({QuoteIdentifier(tableName)});";
            using var reader = await pragmaCmd.ExecuteReaderAsync();

            bool hasRemoteId = false;
            while (await reader.ReadAsync())
            {
                var colName = reader["name"]?.ToString();
                if (string.Equals(colName, "remote_id", System.StringComparison.OrdinalIgnoreCase))
                {
                    hasRemoteId = true;
                    break;
                }
            }

            if (!hasRemoteId)
            {
                using var alter = conn.CreateCommand();
                alter.CommandText = $"ALTER TABLE {QuoteIdentifier(tableName)} ADD COLUMN remote_id TEXT;";
                await alter.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// The index name comes from NormalizeSqlIdentifier, so table My List gives
        /// idx_My_List_remote_id. IF NOT EXISTS makes repeated calls change nothing.
        /// </summary>
        private static async UniTask EnsureRemoteIdUniqueIndexAsync(SqliteConnection conn, string tableName)
        {
            // В SQLite UNIQUE допускает несколько NULL, что нам ок для старых записей.
            var indexName = $"idx_{NormalizeSqlIdentifier(tableName)}_remote_id";
            using var idxCmd = conn.CreateCommand();
            idxCmd.CommandText = $"CREATE UNIQUE INDEX IF NOT EXISTS [{indexName}] ON {QuoteIdentifier(tableName)} (remote_id);";
            await idxCmd.ExecuteNonQueryAsync();
        }

        public static List<(string name, string path, string created)> ToTrackList(List<string> paths)
        {
            List<(string name, string path, string created)> returnValue = new();
            foreach (var path in paths)
            {
                string name = Path.GetFileName(path);
                returnValue.Add((name, path, null));
            }

            return returnValue;
        }

        public static List<(string name, string path, string created)> ToTrackList(string name, string path)
        {
            return new List<(string name, string path, string created)>
            {
                (name, path, null)
            };
        }

        public static List<(string name, string path, string created)> ToTrackList(List<(string name, string path)> tracks)
        {
            return GetNewList(tracks);
        }

        /// <summary>
        /// Path.GetFileName returns an empty string for a path ending in a separator, which gives a
        /// track with an empty name.
        /// </summary>
        public static List<(string name, string path, string created)> ToTrackList(string path)
        {
            string name = Path.GetFileName(path);
            return new List<(string name, string path, string created)>
            {
                (name, path, null)
            };
        }

        /// <summary>
        /// Получает список треков из указанной таблицы
        /// </summary>
        /// <param name="tableName">Имя таблицы</param>
        /// <returns>Список кортежей (name, path, created) или null, если имя пустое</returns>
        public static async UniTask<List<(string name, string path, string created)>> GetTracksAsync(string tableName)
        {
            // A blank name returns null without waiting. EnsureCreatedColumnExistsAsync runs
            // before the SELECT, so an unknown name creates an empty table and yields an empty
            // list instead of an error. Rows are sorted by name, and created is null where the
            // column holds NULL.
            if (string.IsNullOrWhiteSpace(tableName))
                return null;

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;

            try
            {
                await UniTask.SwitchToThreadPool();

                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                // Проверяем, существует ли колонка created, и добавляем если нет
                await EnsureCreatedColumnExistsAsync(conn, tableName);

                using var cmd = conn.CreateCommand();
                cmd.CommandText = $@"
                            SELECT name, path, created 
                            FROM {QuoteIdentifier(tableName)}
                            ORDER BY name";

                var tracks = new List<(string name, string path, string created)>();

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    string name    = reader.GetString(0);
                    string path    = reader.GetString(1);
                    string created = reader.IsDBNull(2) ? null : reader.GetString(2);

                    tracks.Add((name, path, created));
                }

                return tracks;
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }

        /// <summary>
        /// Проверяет существование колонки created в таблице и добавляет её если необходимо
        /// </summary>
        private static async UniTask EnsureCreatedColumnExistsAsync(SqliteConnection conn, string tableName)
        {
            // A missing table is created with created already present and path UNIQUE, unlike both
            // CreateTable schemas, so inserting a repeated path into such a table fails. Every
            // error here is logged and swallowed, so callers continue even when the table or
            // column could not be prepared.
            try
            {
                // Проверяем существование таблицы
                using var checkTableCmd = conn.CreateCommand();
                checkTableCmd.CommandText = @"
                SELECT name FROM sqlite_master 
                WHERE type='table' AND name=@tableName";
                checkTableCmd.Parameters.AddWithValue("@tableName", tableName);

                // ExecuteScalarAsync gives null when no row matches, which is how a missing table
                // is detected.
                var tableExists = await checkTableCmd.ExecuteScalarAsync();
                if (tableExists == null)
                {
                    // Создаем таблицу, если ее нет
                    using var createTableCmd = conn.CreateCommand();
                    createTableCmd.CommandText = $@"
                    CREATE TABLE {QuoteIdentifier(tableName)} (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        name TEXT NOT NULL,
                        path TEXT NOT NULL UNIQUE,
                        created TEXT DEFAULT NULL,
                        videopath TEXT DEFAULT ''
                    )";
                    await createTableCmd.ExecuteNonQueryAsync();
                    return;
                }

                // Проверяем существование колонки created
                using var checkCmd = conn.CreateCommand();
                checkCmd.CommandText = @"
                SELECT COUNT(*) 
                FROM pragma_table_info(@tableName) 
                WHERE name = 'created'";
                checkCmd.Parameters.AddWithValue("@tableName", tableName);

                int columnExists = System.Convert.ToInt32(await checkCmd.ExecuteScalarAsync());

                if (columnExists == 0)
                {
                    // Добавляем колонку created
                    using var addColumnCmd = conn.CreateCommand();
                    addColumnCmd.CommandText = $@"
                    ALTER TABLE {QuoteIdentifier(tableName)} 
                    ADD COLUMN created TEXT DEFAULT NULL";
                    await addColumnCmd.ExecuteNonQueryAsync();
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Error ensuring created column exists: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs the same UPDATE as ChangePath, but blank arguments return silently and errors
        /// propagate without being logged.
        /// </summary>
        public static async UniTask UpdatePathByOldPath(string tableName, string oldPath, string newPath)
        {
            if (string.IsNullOrWhiteSpace(tableName) || string.IsNullOrWhiteSpace(oldPath) || string.IsNullOrWhiteSpace(newPath))
                return;

            while (isBusy) await UniTask.Delay(System.TimeSpan.FromMilliseconds(10));
            isBusy = true;
            await UniTask.SwitchToThreadPool();

            try
            {
                using var conn = new SqliteConnection(connectionString);
                await conn.OpenAsync();

                using var cmd = conn.CreateCommand();
                cmd.CommandText = $"UPDATE {QuoteIdentifier(tableName)} SET path = @newPath WHERE path = @oldPath";
                cmd.Parameters.Add("@newPath", System.Data.DbType.String).Value = newPath;
                cmd.Parameters.Add("@oldPath", System.Data.DbType.String).Value = oldPath;

                await cmd.ExecuteNonQueryAsync();
            }
            finally
            {
                isBusy = false;
                await UniTask.SwitchToMainThread();
            }
        }
    }
}
