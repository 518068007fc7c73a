/*
 * Stores a catalogue of image files in one SQLite table: each row holds the file path, its tags as
 * a CSV string, a Base64 perceptual hash and a gzip-compressed BMP thumbnail. Every database
 * method first takes one shared semaphore, then opens its own connection, so only one operation
 * runs at a time across the instance. Writers work inside a transaction, log failures and report
 * them through a bool or a null result rather than by throwing. Readers decode the stored hash,
 * tags and thumbnail back into QuickImage objects, and the streaming readers keep the semaphore
 * until their enumeration ends. ImportImageAsync builds a new row from a file on disk and sends it
 * through AddImageAsync.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using QuickImage.Utilities.Serialization.Comma_Separated_Values;
using Serilog;
using Shipwreck.Phash;
using Shipwreck.Phash.Bitmaps;

namespace QuickImage.Database
{
    /// <summary>
    /// The constructor must finish before any other member is used, since it creates the table that
    /// every query relies on.
    /// </summary>
    public class QuickImageDatabase
    {
        /// <summary>
        /// The UNIQUE rule with ON CONFLICT REPLACE makes an insert or rename onto an existing File
        /// value delete the old row and write a new one with a new id. That is why AddImageAsync
        /// acts as an upsert, and why re-adding a file drops its earlier tags.
        /// </summary>
        private const string CreateImageTableSql = "CREATE TABLE IF NOT EXISTS \"Images\" (\"id\" INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, \"File\" TEXT NOT NULL, \"Tags\" TEXT NOT NULL, \"Hash\" TEXT NOT NULL, \"Thumbnail\" BLOB, UNIQUE (\"File\") ON CONFLICT REPLACE)";

        /// <summary>
        /// Because File is unique, each of these per-file queries matches at most one row.
        /// </summary>
        private const string RetrieveImageTagsSql = "SELECT \"Tags\" FROM \"Images\" WHERE File = @file";
        private const string RetrieveImageHashSql = "SELECT \"Hash\" FROM \"Images\" WHERE File = @file";
        private const string RetrieveImageIdSql = "SELECT \"id\" FROM \"Images\" WHERE File = @file";
        private const string UpdateImageTagsSql = "UPDATE \"Images\" SET Tags = @tags WHERE File = @file";
        private const string UpdateImageHashSql = "UPDATE \"Images\" SET Hash = @hash WHERE File = @file";
        /// <summary>
        /// Every row whose stored hash equals the given one is renamed; with the UNIQUE replace
        /// rule, two such rows would collide on the same file name, so SetFile rolls that back.
        /// </summary>
        private const string UpdateFileHashSql = "UPDATE \"Images\" SET File = @file WHERE Hash = @hash";
        /// <summary>
        /// Renaming onto a name that another row already holds removes that other row, through the
        /// table's REPLACE rule.
        /// </summary>
        private const string UpdateFileSql = "UPDATE \"Images\" SET File = @to WHERE File = @from";
        /// <summary>
        /// zeroblob only reserves space of the given length. The bytes are written afterwards
        /// through SQLiteBlob, which cannot change a blob's size.
        /// </summary>
        private const string UpdateImageThumbnailSql = "UPDATE \"Images\" SET Thumbnail = zeroblob(@thumbnailLength) WHERE File = @file";
        /// <summary>
        /// COUNT(*) always returns exactly one row, which holds zero when the file is absent.
        /// </summary>
        private const string CheckForFileSql = "SELECT COUNT(*) FROM \"Images\" WHERE File = @file";
        private const string CountImagesSql = "SELECT COUNT(*) FROM \"Images\"";

        /// <summary>
        /// The thumbnail is inserted as zero bytes of its final length, so that the incremental
        /// blob write that follows fits exactly.
        /// </summary>
        private const string InsertImageSql = "INSERT INTO \"Images\" ( \"File\", \"Tags\", \"Hash\", \"Thumbnail\" ) VALUES ( @file, @tags, @hash, zeroblob(@thumbnailLength) )";
        private const string RemoveImageSql = "DELETE FROM \"Images\" WHERE File = @file";

        /// <summary>
        /// The readers use column ordinal 4 for the thumbnail, so they depend on the column order
        /// id, File, Tags, Hash, Thumbnail from the CREATE statement.
        /// </summary>
        private const string RetrieveImagesSql = "SELECT * FROM \"Images\"";
        private const string RetrieveImageSql = "SELECT * FROM \"Images\" WHERE File = @file";
        /// <summary>
        /// Readers treat an empty Tags value as no tags, so this clears the file's tags without
        /// deleting its row.
        /// </summary>
        private const string StripImageTagsSql = "UPDATE \"Images\" SET Tags = \"\" WHERE File = @file";

        private const string SetAutoVacuumSql = "PRAGMA auto_vacuum = FULL";
        /// <summary>
        /// This is read on the same connection and in the same transaction as the insert, so it
        /// returns the id of the row that insert just wrote.
        /// </summary>
        private const string GetLastRowInsertSql = "SELECT last_insert_rowid()";

        /// <summary>
        /// Every method builds a fresh connection from this string, so they all share the one
        /// database file and hold no connection between calls.
        /// </summary>
        private static readonly string DatabaseConnectionString = $"Data Source={Constants.DatabaseFilePath};";

        /// <summary>
        /// This is used only by the start-up steps run in the constructor. The public methods each
        /// take their own token.
        /// </summary>
        private readonly CancellationToken _cancellationToken = new CancellationToken();
        /// <summary>
        /// Counts 1 and 1 make this a mutex. SemaphoreSlim is not reentrant, so a method that
        /// already holds it must not call another method of this class.
        /// </summary>
        private readonly SemaphoreSlim _databaseLock;

        /// <summary>
        /// Creating the directory first lets SQLite create the database file on the first open.
        /// CreateDirectory does nothing when the directory already exists.
        /// </summary>
        private QuickImageDatabase()
        {
            // Always create the database directory
            Directory.CreateDirectory(Constants.DatabaseDirectory);

            // Create the lock
            _databaseLock = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// If the token is cancelled while the constructor waits, Wait throws
        /// OperationCanceledException out of the constructor. Cancellation before the lock is taken
        /// lets CreateDatabase and SetAutoVacuum return without doing anything.
        /// </summary>
        public QuickImageDatabase(CancellationToken cancellationToken)
            : this()
        {
            // Create the database
            _cancellationToken = cancellationToken;
            // The constructor blocks until table creation and the vacuum setting have finished, so
            // the table exists before any other method runs. Failures are logged and swallowed, so
            // the object is still built when the database could not be prepared. The async
            // continuation's own task is unwrapped, so the wait covers the vacuum setting too.
            CreateDatabase(_cancellationToken)
                .ContinueWith(async createDatabaseTask =>
                {
                    // The continuation receives the finished CreateDatabase task. Awaiting it here
                    // rethrows that task's exception, which lands in the outer catch.
                    try
                    {
                        // When table creation fails, the vacuum step is skipped, because control
                        // jumps straight to the outer catch.
                        await createDatabaseTask;
                        try
                        {
                            // Use auto vacuum
                            await SetAutoVacuum(_cancellationToken);
                        }
                        catch (Exception e)
                        {
                            Log.Error(e, "Unable to set auto vacuum for database.");
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error(e, "Unable to create database;");
                    }
                })
                .Unwrap()
                .Wait(_cancellationToken);
        }

        /// <summary>
        /// Runs after CreateDatabase under the same lock, using a connection of its own. Failures
        /// propagate to the constructor's continuation, which logs them.
        /// </summary>
        private async Task SetAutoVacuum(CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            // As in every method below, a failed or cancelled wait returns quietly. The lock was
            // not taken, so the finally that releases it must not run.
            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var sqliteCommand = new SQLiteCommand(SetAutoVacuumSql, sqliteConnection);
                await sqliteCommand.ExecuteNonQueryAsync(cancellationToken);
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Takes the lock, sets the vacuum mode, then creates the table inside a transaction. Any
        /// failure is rethrown so that the constructor's continuation can log it.
        /// </summary>
        private async Task CreateDatabase(CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };
            
            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                // SQLite takes the auto vacuum mode only before the first table is created.
                using (var autoVacuumCommand = new SQLiteCommand(SetAutoVacuumSql, sqliteConnection))
                    await autoVacuumCommand.ExecuteNonQueryAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                using var sqliteCommand = new SQLiteCommand(CreateImageTableSql, sqliteConnection, transaction);
                try
                {
                    await sqliteCommand.ExecuteNonQueryAsync(cancellationToken);
                    // CREATE TABLE IF NOT EXISTS leaves an existing table and its rows untouched,
                    // so this step is safe to repeat on every start-up.
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not create database table.");
                    transaction.Rollback();
                    // The exception is rethrown after rollback. The finally block still releases
                    // the lock.
                    throw;
                }
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// This blocking variant waits on the same semaphore as the async methods. It returns false
        /// when the wait is cancelled, just as it does for a missing file.
        /// </summary>
        public bool Exists(string file, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                _databaseLock.Wait(cancellationToken);
            }
            catch
            {
                return false;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                sqliteConnection.Open();
                using var sqliteCommand = new SQLiteCommand(CheckForFileSql, sqliteConnection);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@file", file)
                });
                sqliteCommand.Prepare();
                using var sqlDataReader = sqliteCommand.ExecuteReader();
                // Only the first row is read. A non-long value sets -1, which the check below
                // counts as present; for example, a stored count of 1 gives true and 0 gives
                // false.
                var count = 0L;
                while (sqlDataReader.Read())
                {
                    if (sqlDataReader[0] is long storedCount)
                        count = storedCount;
                    else
                        count = -1;
                    break;
                }
                // Cancellation or database errors after the lock is taken are not caught here.
                // They reach the caller, and the lock is still released.
                return count != 0;
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// This is the asynchronous twin of Exists, with the same result rules: false for a
        /// cancelled wait, and true for any count other than zero.
        /// </summary>
        public async Task<bool> ExistsAsync(string file, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return false;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var sqliteCommand = new SQLiteCommand(CheckForFileSql, sqliteConnection);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@file", file)
                });
                sqliteCommand.Prepare();
                using var sqlDataReader = await sqliteCommand.ExecuteReaderAsync(cancellationToken);
                var count = 0L;
                while (await sqlDataReader.ReadAsync(cancellationToken))
                {
                    if (sqlDataReader[0] is long storedCount)
                        count = storedCount;
                    else
                        count = -1;
                    break;
                }
                return count != 0;
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Returns -1 both when the wait is cancelled and when the count is not a long. Callers can
        /// tell these apart from a real count, which is never negative.
        /// </summary>
        public async Task<long> CountAsync(CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return -1;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var sqliteCommand = new SQLiteCommand(CountImagesSql, sqliteConnection);
                sqliteCommand.Prepare();
                using var sqlDataReader = await sqliteCommand.ExecuteReaderAsync(cancellationToken);
                var count = 0L;
                while (await sqlDataReader.ReadAsync(cancellationToken))
                {
                    if (sqlDataReader[0] is long storedCount) count = storedCount;
                    else
                    {
                        count = -1;
                    }
                    break;
                }
                return count;
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Returns true after any successful delete statement, including one that matched no row,
        /// so true does not prove the file was catalogued.
        /// </summary>
        public async Task<bool> RemoveImageAsync(string file, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return false;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                using var sqliteCommand = new SQLiteCommand(RemoveImageSql, sqliteConnection, transaction);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@file", file)
                });
                sqliteCommand.Prepare();
                try
                {
                    // An error or cancellation inside this try is logged and rolled back, and the
                    // method returns false instead of throwing.
                    await sqliteCommand.ExecuteNonQueryAsync(cancellationToken);
                    transaction.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not remove.");
                    transaction.Rollback();
                }
                return false;
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Stores a new row or replaces the one for the same file. Empty and duplicate keywords are
        /// dropped, and the hash is stored as Base64 text of its coefficient bytes. Returns false
        /// on a cancelled wait or any failure, which is logged.
        /// </summary>
        public async Task<bool> AddImageAsync(string file, Digest hash, IEnumerable<string> keywords, Bitmap thumbnail,
            CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return false;
            }

            try
            {
                // The thumbnail is compressed before the connection opens, so its final length is
                // known for the zeroblob reservation.
                using var bitmapMemoryStream = new MemoryStream();
                // leaveOpen is true, so closing the gzip stream flushes its trailer while the
                // memory stream stays usable.
                using var bitmapZipStream = new GZipStream(bitmapMemoryStream, CompressionMode.Compress, true);
                thumbnail.Save(bitmapZipStream, ImageFormat.Bmp);
                // Close must come before Length and ToArray are read. Without it, the compressed
                // bytes and trailer might not all be in the buffer yet.
                bitmapZipStream.Close();
                bitmapMemoryStream.Position = 9;
                // Errors before the inner try, such as those from saving the bitmap or opening the
                // connection, are not caught here. They reach the caller after the lock is
                // released.
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                try
                {
                    using var insertImageSqliteCommand = new SQLiteCommand(InsertImageSql, sqliteConnection, transaction);
                    // The set removes repeated keywords, so the list ["a", "a", ""] is stored as
                    // the one tag "a".
                    var tags = new HashSet<string>();
                    foreach (var tag in keywords.Where(tag => !string.IsNullOrEmpty(tag)))
                        tags.Add(tag);
                    // The Csv object is passed as the tags value, so how it is turned into text
                    // depends on that type.
                    insertImageSqliteCommand.Parameters.AddRange(new[]
                    {
                        new SQLiteParameter("@file", file),
                        new SQLiteParameter("@tags", new Csv(tags)),
                        new SQLiteParameter("@hash", Convert.ToBase64String(hash.Coefficients)),
                        new SQLiteParameter("@thumbnailLength", bitmapMemoryStream.Length)
                    });
                    insertImageSqliteCommand.Prepare();
                    // With the REPLACE rule, an existing row for this file is deleted here, and
                    // the new row gets a fresh id.
                    await insertImageSqliteCommand.ExecuteNonQueryAsync(cancellationToken);
                    using (var getRowIdSqliteCommand =
                        new SQLiteCommand(GetLastRowInsertSql, sqliteConnection, transaction))
                    {
                        getRowIdSqliteCommand.Prepare();
                        // The id is needed to open the blob handle, because SQLiteBlob addresses a
                        // cell by table, column and rowid.
                        var rowId =
                            (long) (await getRowIdSqliteCommand.ExecuteScalarAsync(cancellationToken));
                        // The final false opens the blob for writing. It shares the transaction,
                        // so a rollback also discards the bytes written.
                        using var sqliteBlob =
                            SQLiteBlob.Create(sqliteConnection, "main", "Images", "Thumbnail", rowId, false);
                        // ToArray copies the whole buffer no matter where Position stands. The
                        // array's length therefore equals the length reserved through zeroblob.
                        var bitmapBuffer = bitmapMemoryStream.ToArray();
                        sqliteBlob.Write(bitmapBuffer, bitmapBuffer.Length, 0);
                    }
                    transaction.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not insert.");
                    transaction.Rollback();
                }
                return false;
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Clears every tag of one file but keeps its hash and thumbnail. Returns true even when no
        /// row matched.
        /// </summary>
        public async Task<bool> StripTagsAsync(string file, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return false;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                try
                {
                    using var stripTagsSqliteCommand = new SQLiteCommand(StripImageTagsSql, sqliteConnection, transaction);
                    stripTagsSqliteCommand.Parameters.AddRange(new[]
                    {
                        new SQLiteParameter("@file", file)
                    });
                    stripTagsSqliteCommand.Prepare();
                    await stripTagsSqliteCommand.ExecuteNonQueryAsync(cancellationToken);
                    transaction.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not insert.");
                    transaction.Rollback();
                }
                return false;
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Reads the file's current tags, removes the given keywords and writes back the rest, all
        /// in one transaction. Matching is exact and case-sensitive, because the set uses the
        /// default string comparer.
        /// </summary>
        public async Task<bool> RemoveTagsAsync(string file, IEnumerable<string> keywords, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return false;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                try
                {
                    using var retrieveImageTagsSqliteCommand = new SQLiteCommand(RetrieveImageTagsSql, sqliteConnection,
                        transaction);
                    retrieveImageTagsSqliteCommand.Parameters.AddRange(new[]
                    {
                        new SQLiteParameter("@file", file)
                    });
                    retrieveImageTagsSqliteCommand.Prepare();

                    // The read and the later update run on one connection inside one transaction,
                    // and the semaphore is held throughout. No other call can change the tags in
                    // between.
                    using var sqlDataReader =
                        await retrieveImageTagsSqliteCommand.ExecuteReaderAsync(cancellationToken);
                    var tagWords = new HashSet<string>();
                    while (await sqlDataReader.ReadAsync(cancellationToken))
                    {
                        var tags = (string) sqlDataReader["Tags"];
                        if (string.IsNullOrEmpty(tags)) continue;
                        var fileTags = new Csv(tags);
                        foreach (var tag in fileTags.Where(tag => !string.IsNullOrEmpty(tag))) tagWords.Add(tag);
                    }
                    // The reader must be closed before the update command runs on the same
                    // connection.
                    sqlDataReader.Close();
                    // For example, stored tags {cat, dog} with keywords ["dog", "Cat"] leave
                    // {cat}, since "Cat" does not match "cat". A file with no row updates nothing,
                    // and the method still returns true.
                    var newTags = new Csv(tagWords.Except(keywords));
                    using var updateTagsSqliteCommand = new SQLiteCommand(UpdateImageTagsSql, sqliteConnection, transaction);
                    updateTagsSqliteCommand.Parameters.AddRange(new[]
                    {
                        new SQLiteParameter("@file", file),
                        new SQLiteParameter("@tags", newTags)
                    });
                    updateTagsSqliteCommand.Prepare();
                    await updateTagsSqliteCommand.ExecuteNonQueryAsync(cancellationToken);
                    transaction.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not insert.");
                    transaction.Rollback();
                }
                return false;
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Merges the given keywords into the file's stored tags in one transaction, dropping empty
        /// strings and duplicates. Returns true even when no row matched the file.
        /// </summary>
        public async Task<bool> AddTagsAsync(string file, IEnumerable<string> keywords, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return false;
            }
            
            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                try
                {
                    using var retrieveImageTagsSqliteCommand = new SQLiteCommand(RetrieveImageTagsSql, sqliteConnection,
                        transaction);
                    retrieveImageTagsSqliteCommand.Parameters.AddRange(new[]
                    {
                        new SQLiteParameter("@file", file)
                    });
                    retrieveImageTagsSqliteCommand.Prepare();

                    using var sqlDataReader =
                        await retrieveImageTagsSqliteCommand.ExecuteReaderAsync(cancellationToken);
                    var tagWords = new HashSet<string>();
                    while (await sqlDataReader.ReadAsync(cancellationToken))
                    {
                        var tags = (string) sqlDataReader["Tags"];
                        if (string.IsNullOrEmpty(tags)) continue;
                        var fileTags = new Csv(tags);
                        var fileTagsList = new List<string>();
                        foreach (var tag in fileTags.Where(tag => !string.IsNullOrEmpty(tag)))
                        {
                            fileTagsList.Add(tag);
                        }
                        // Stored tags are gathered into a set first, so the union below keeps each
                        // tag only once.
                        tagWords.UnionWith(fileTagsList);
                    }
                    sqlDataReader.Close();
                    var newTagsList = new List<string>();
                    foreach (var tag in keywords.Where(tag => !string.IsNullOrEmpty(tag)))
                    {
                        newTagsList.Add(tag);
                    }
                    // For example, stored {cat} plus keywords ["dog", "cat", ""] gives {cat, dog}.
                    tagWords.UnionWith(newTagsList);
                    var newTags = new Csv(tagWords);
                    using var updateTagsSqliteCommand = new SQLiteCommand(UpdateImageTagsSql, sqliteConnection, transaction);
                    updateTagsSqliteCommand.Parameters.AddRange(new[]
                    {
                        new SQLiteParameter("@file", file),
                        new SQLiteParameter("@tags", newTags)
                    });
                    updateTagsSqliteCommand.Prepare();
                    await updateTagsSqliteCommand.ExecuteNonQueryAsync(cancellationToken);
                    transaction.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not insert.");
                    transaction.Rollback();
                }
                return false;
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Streams the catalogued images whose tags, or whose file names when Metadata is set,
        /// match the keywords. The semaphore stays held until enumeration ends or the enumerator is
        /// disposed. While looping over the results, do not call another method of this class,
        /// since the lock is already held.
        /// </summary>
        public async IAsyncEnumerable<QuickImage> Search(IEnumerable<string> keywords, QuickImageSearchType searchType,
            QuickImageSearchParameters searchParameters, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // The comparer is used for set lookups and the StringComparison for file-name
            // substring checks. Both switch to ordinal together when CaseSensitive is set.
            var keywordComparer = StringComparer.OrdinalIgnoreCase;
            var stringComparison = StringComparison.OrdinalIgnoreCase;
            var caseSensitive = searchParameters.HasFlag(QuickImageSearchParameters.CaseSensitive);
            if (caseSensitive)
            {
                keywordComparer = StringComparer.Ordinal;
                stringComparison = StringComparison.Ordinal;
            }

            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                // A cancelled wait ends the sequence empty instead of throwing.
                yield break;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var sqliteCommand = new SQLiteCommand(RetrieveImagesSql, sqliteConnection);
                sqliteCommand.Prepare();
                using var sqlDataReader = await sqliteCommand.ExecuteReaderAsync(cancellationToken);
                // Keywords are deduplicated under the chosen comparer, so "Cat" and "cat" count
                // once unless the search is case-sensitive.
                var searchKeywords = new HashSet<string>(keywords, keywordComparer);
                // With Split, each keyword is also broken on runs of whitespace, and the parts are
                // added while the whole phrase is kept. For example, "red car" yields {red car,
                // red, car}.
                if (searchParameters.HasFlag(QuickImageSearchParameters.Split))
                    foreach (var tag in new HashSet<string>(searchKeywords))
                        foreach (var splitTag in Regex.Split(tag, @"\s+",
                            RegexOptions.Compiled))
                            if (!string.IsNullOrEmpty(splitTag))
                                searchKeywords.Add(splitTag);
                // Every row is read and filtered in memory. The query has no WHERE clause, so the
                // time taken grows with the size of the table.
                while (await sqlDataReader.ReadAsync(cancellationToken))
                {
                    // Name matching uses the file name without directory or extension, while the
                    // result carries the full stored path.
                    var fileName = Path.GetFileNameWithoutExtension((string) sqlDataReader["File"]);
                    var fileTagsCsv = (string) sqlDataReader["Tags"];
                    // Rows without tags are skipped before any matching, so they are never
                    // returned, even when Metadata would match their file name.
                    if (string.IsNullOrEmpty(fileTagsCsv)) continue;
                    var fileTags = new Csv(fileTagsCsv);
                    var fileTagsHashSet = new HashSet<string>(fileTags);
                    // Stored tags are split only on single spaces, unlike the keywords, which are
                    // split on any whitespace run. Each part is added next to the original tag.
                    if (searchParameters.HasFlag(QuickImageSearchParameters.Split))
                        foreach (var tag in new List<string>(fileTagsHashSet))
                            foreach (var splitTag in tag.Split(' ')) 
                                if (!string.IsNullOrEmpty(splitTag))
                                    fileTagsHashSet.Add(splitTag);
                    // A searchType other than All or Any skips both checks, so every tagged row is
                    // returned.
                    switch (searchType)
                    {
                        case QuickImageSearchType.All:
                            // A row is kept when every keyword is among its tags, or when Metadata
                            // is set and every keyword occurs in the file name. For example,
                            // keywords {cat, dog} with tags {cat} and name "dog_cat" pass only
                            // with Metadata. An empty keyword set keeps every tagged row.
                            if (searchKeywords.Except(fileTagsHashSet, keywordComparer).Any() &&
                                (!searchParameters.HasFlag(QuickImageSearchParameters.Metadata)
                                    || !searchKeywords.All(tag => fileName.IndexOf(tag, stringComparison) != -1))) continue;
                            break;
                        case QuickImageSearchType.Any:
                            // A row is kept when any keyword is among its tags, or when Metadata
                            // is set and any keyword occurs in the file name. An empty keyword set
                            // matches no row.
                            if (!searchKeywords.Intersect(fileTagsHashSet, keywordComparer).Any() &&
                                (!searchParameters.HasFlag(QuickImageSearchParameters.Metadata)
                                    || !searchKeywords.Any(tag => fileName.IndexOf(tag, stringComparison) != -1))) continue;
                            break;
                    }
                    // The hash is decoded only for rows that passed the filter. A value that is
                    // not valid Base64 throws out of the iteration.
                    var hashBytes = Convert.FromBase64String((string) sqlDataReader["Hash"]);
                    var hash = new Digest() {Coefficients = hashBytes};
                    Bitmap thumbnail = null;
                    // A row stored without a thumbnail yields a null thumbnail instead of a decode
                    // attempt.
                    if (!(sqlDataReader["Thumbnail"] is DBNull))
                    {
                        // Ordinal 4 is the Thumbnail column, given the table's column order and
                        // SELECT *.
                        using (var zipStream = sqlDataReader.GetStream(4))
                        {
                            // The stream is rewound so that decompression starts at the first byte
                            // of the gzip data.
                            zipStream.Position = 0;
                            using (var gZipStream = new GZipStream(zipStream, CompressionMode.Decompress))
                            using (var image = Image.FromStream(gZipStream))
                            {
                                // Image.FromStream needs its stream for as long as the image is
                                // alive. Copying into a new Bitmap lets both streams be disposed
                                // right after.
                                thumbnail = new Bitmap(image);
                            }
                        }
                    }
                    // The explicit conversion of the Csv to string[] is defined by the Csv type.
                    yield return new QuickImage(
	                    (string) sqlDataReader["File"],
                        hash,
                        (string[]) fileTags,
                        thumbnail);
                }
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Returns the row for one file, or null when none exists or the wait is cancelled. Decode
        /// errors propagate to the caller after the lock is released.
        /// </summary>
        public async Task<QuickImage> GetImageAsync(string file, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return null;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var sqliteCommand = new SQLiteCommand(RetrieveImageSql, sqliteConnection);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@file", file)
                });
                sqliteCommand.Prepare();
                using var sqlDataReader = await sqliteCommand.ExecuteReaderAsync(cancellationToken);
                // Because File is unique, at most one row comes back, so the first read either
                // returns a result or the loop ends.
                while (await sqlDataReader.ReadAsync(cancellationToken))
                {
                    var fileName = (string)sqlDataReader["File"];
                    var fileTagsCsv = (string) sqlDataReader["Tags"];
                    var hashBytes = Convert.FromBase64String((string)sqlDataReader["Hash"]);
                    
                    var hash = new Digest
                    {
                        Coefficients = hashBytes
                    };
                    // Unlike Search, an untagged row is still returned here, with an empty tag
                    // list.
                    var fileTags = new Csv();
                    if (!string.IsNullOrEmpty(fileTagsCsv))
                    {
                        fileTags = new Csv(fileTagsCsv);
                    }

                    Bitmap thumbnail = null;
                    if (!(sqlDataReader["Thumbnail"] is DBNull))
                    {
                        using (var zipStream = sqlDataReader.GetStream(4))
                        {
                            zipStream.Position = 0;
                            using (var gZipStream = new GZipStream(zipStream, CompressionMode.Decompress))
	                        using (var image = Image.FromStream(gZipStream))
	                        {
		                        thumbnail = new Bitmap(image);
	                        }
                        }
                    }

                    // Returning from inside the try still runs the finally, so the lock is
                    // released before the caller gets the image.
                    return new QuickImage(
	                    fileName,
                        hash,
	                    (string[]) fileTags, thumbnail);
                }
            }
            finally
            {
                _databaseLock.Release();
            }
            // Reached only when no row matched, after the lock is released.
            return null;
        }

        /// <summary>
        /// Streams every catalogued image, including untagged ones, and holds the semaphore until
        /// enumeration ends. Do not call other methods of this class from inside the loop.
        /// </summary>
        public async IAsyncEnumerable<QuickImage> GetAll([EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                yield break;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var sqliteCommand = new SQLiteCommand(RetrieveImagesSql, sqliteConnection);
                sqliteCommand.Prepare();
                using var sqlDataReader = await sqliteCommand.ExecuteReaderAsync(cancellationToken);
                while (await sqlDataReader.ReadAsync(cancellationToken))
                {
                    var fileName = (string) sqlDataReader["File"];
                    var fileTagsCsv = (string) sqlDataReader["Tags"];
                    var hashBytes = Convert.FromBase64String((string) sqlDataReader["Hash"]);
                    var hash = new Digest
                    {
                        Coefficients = hashBytes
                    };
                    // An empty or missing tag string becomes an empty Csv, so the conversion to
                    // string[] below still gets a value.
                    var fileTags = new Csv();
                    if (!string.IsNullOrEmpty(fileTagsCsv))
                    {
                        fileTags = new Csv(fileTagsCsv);
                    }

                    Bitmap thumbnail = null;
                    if (!(sqlDataReader["Thumbnail"] is DBNull))
                    {
                        using (var zipStream = sqlDataReader.GetStream(4))
                        {
                            zipStream.Position = 0;
                            using (var gZipStream = new GZipStream(zipStream, CompressionMode.Decompress))
                            using (var image = Image.FromStream(gZipStream))
                            {
                                thumbnail = new Bitmap(image);
                            }
                        }
                    }

                    yield return new QuickImage(
	                    fileName,
                        hash,
                        (string[]) fileTags,
                        thumbnail);
                }
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Finds the row by hash and gives it this file name, so a moved file whose fingerprint is
        /// known can be relinked. When several rows have the hash, none is renamed, as the rename
        /// would replace all but one of them. Failures are logged and not reported to the caller.
        /// </summary>
        public async Task SetFile(string file, Digest hash, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                using var sqliteCommand = new SQLiteCommand(UpdateFileHashSql, sqliteConnection, transaction);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@file", file),
                    new SQLiteParameter("@hash", Convert.ToBase64String(hash.Coefficients))
                });
                sqliteCommand.Prepare();
                try
                {
                    // The hash is matched by exact Base64 text, not by perceptual distance. When
                    // no row matches, nothing changes, and the transaction still commits.
                    if (await sqliteCommand.ExecuteNonQueryAsync(cancellationToken) > 1)
                    {
                        throw new InvalidOperationException("More than one image has the hash.");
                    }
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not update hash.");
                    transaction.Rollback();
                }
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Renames a row's File value in place, keeping its id, tags, hash and thumbnail. If the
        /// target name is already catalogued, that other row is removed by the REPLACE rule.
        /// </summary>
        public async Task<bool> SetFile(string from, string to, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return false;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                using var sqliteCommand = new SQLiteCommand(UpdateFileSql, sqliteConnection, transaction);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@from", @from),
                    new SQLiteParameter("@to", to)
                });
                sqliteCommand.Prepare();
                try
                {
                    // A statement that matched no row still counts as success, so the method
                    // returns true.
                    await sqliteCommand.ExecuteNonQueryAsync(cancellationToken);
		            transaction.Commit();
                    return true;
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not update file.");
                    transaction.Rollback();
                }
            }
            finally
            {
                _databaseLock.Release();
            }
            return false;
        }

        /// <summary>
        /// Overwrites the stored hash of one file with the Base64 form of the digest's
        /// coefficients. Failures are only logged, so the caller cannot tell whether the update
        /// took effect.
        /// </summary>
        public async Task SetHash(string file, Digest hash, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                using var sqliteCommand = new SQLiteCommand(UpdateImageHashSql, sqliteConnection, transaction);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@file", file),
                    new SQLiteParameter("@hash", Convert.ToBase64String(hash.Coefficients))
                });
                sqliteCommand.Prepare();
                try
                {
                    await sqliteCommand.ExecuteNonQueryAsync(cancellationToken);
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not update hash.");
                    transaction.Rollback();
                }
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Replaces a file's thumbnail with a gzip-compressed BMP, in the same stored format that
        /// AddImageAsync uses and the readers decode. Failures inside the transaction are logged
        /// and rolled back, with nothing reported to the caller.
        /// </summary>
        public async Task SetThumbnail(string file, Bitmap thumbnail, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };
            
            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return;
            }

            try
            {
                // Compression happens before the connection opens, as in AddImageAsync, so the
                // byte length is known for the zeroblob resize.
                using var bitmapMemoryStream = new MemoryStream();
                using var bitmapZipStream = new GZipStream(bitmapMemoryStream, CompressionMode.Compress, true);
                thumbnail.Save(bitmapZipStream, ImageFormat.Bmp);
                bitmapZipStream.Close();
                bitmapMemoryStream.Position = 9;
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var transaction = sqliteConnection.BeginTransaction();
                try
                {
                    using var sqliteCommand =
                        new SQLiteCommand(UpdateImageThumbnailSql, sqliteConnection, transaction);
                    sqliteCommand.Parameters.AddRange(new[]
                    {
                        new SQLiteParameter("@file", file),
                        new SQLiteParameter("@thumbnailLength", bitmapMemoryStream.Length)
                    });
                    sqliteCommand.Prepare();
                    // Setting a zeroblob of the new length resizes the cell, which the fixed-size
                    // blob write below requires.
                    await sqliteCommand.ExecuteNonQueryAsync(cancellationToken);
                    using (var getRowIdSqliteCommand = new SQLiteCommand(RetrieveImageIdSql, sqliteConnection, transaction))
                    {
                        getRowIdSqliteCommand.Parameters.AddRange(new[]
                        {
                            new SQLiteParameter("@file", file)
                        });
                        getRowIdSqliteCommand.Prepare();
                        // The id is looked up by file name because an UPDATE sets no last-insert
                        // id. If no row has the file, the scalar is null and the cast throws, so
                        // the transaction is rolled back.
                        var rowId = (long) (await getRowIdSqliteCommand.ExecuteScalarAsync(cancellationToken));
                        // Opened for writing inside the same transaction, so a failure in the
                        // later steps discards these bytes as well.
                        using var sqliteBlob = SQLiteBlob.Create(sqliteConnection, "main", "Images", "Thumbnail", rowId, false);
                        var bitmapBuffer = bitmapMemoryStream.ToArray();
                        sqliteBlob.Write(bitmapBuffer, bitmapBuffer.Length, 0);
                    }
                    transaction.Commit();
                }
                catch (Exception e)
                {
                    Log.Error(e, "Could not update hash.");
                    transaction.Rollback();
                }
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Returns the stored digest for one file, or null when the file has no row or the wait is
        /// cancelled.
        /// </summary>
        public async Task<Digest> GetHash(string file, CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                return null;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var sqliteCommand = new SQLiteCommand(RetrieveImageHashSql, sqliteConnection);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@file", file)
                });
                sqliteCommand.Prepare();
                using var sqlDataReader = await sqliteCommand.ExecuteReaderAsync(cancellationToken);
                // At most one row matches, so the first read's hash is returned directly, and the
                // finally releases the lock.
                while (await sqlDataReader.ReadAsync(cancellationToken))
                {
                    var hashBytes = Convert.FromBase64String((string) sqlDataReader["Hash"]);
                    return new Digest
                    {
                        Coefficients = hashBytes
                    };
                }
            }
            finally
            {
                _databaseLock.Release();
            }
            return null;
        }

        /// <summary>
        /// Yields the stored tags of one file one at a time, skipping empty entries. The semaphore
        /// is held until the sequence is fully read or disposed.
        /// </summary>
        public async IAsyncEnumerable<string> GetTags(string file, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var connectionStringBuilder = new SQLiteConnectionStringBuilder { ConnectionString = DatabaseConnectionString };

            try
            {
                await _databaseLock.WaitAsync(cancellationToken);
            }
            catch
            {
                yield break;
            }

            try
            {
                using var sqliteConnection = new SQLiteConnection(connectionStringBuilder.ConnectionString);
                await sqliteConnection.OpenAsync(cancellationToken);
                using var sqliteCommand = new SQLiteCommand(RetrieveImageTagsSql, sqliteConnection);
                sqliteCommand.Parameters.AddRange(new[]
                {
                    new SQLiteParameter("@file", file)
                });
                sqliteCommand.Prepare();
                using var sqlDataReader = await sqliteCommand.ExecuteReaderAsync(cancellationToken);
                while (await sqlDataReader.ReadAsync(cancellationToken))
                {
                    var tags = (string)sqlDataReader["Tags"];
                    if (string.IsNullOrEmpty(tags)) continue;
                    var tagsCsv = new Csv(tags);
                    // The enumerator is driven by hand so that each tag can be yielded while the
                    // reader and lock stay open. The using disposes the enumerator even if the
                    // consumer stops early.
                    using var enumerator = tagsCsv.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var tag = enumerator.Current;
                        if (string.IsNullOrEmpty(tag)) continue;
                        yield return tag;
                    }
                }
            }
            finally
            {
                _databaseLock.Release();
            }
        }

        /// <summary>
        /// Unpacks a QuickImage into the full overload. The cast means its Thumbnail must be a
        /// Bitmap or null; any other Image type throws an InvalidCastException.
        /// </summary>
        public async Task<bool> AddImageAsync(QuickImage image, CancellationToken cancellationToken)
        {
            return await AddImageAsync(image.File, image.Hash, image.Tags,
                (Bitmap) image.Thumbnail,
                cancellationToken);
        }

        /// <summary>
        /// Removes by file path only, so the image's other fields play no part.
        /// </summary>
        public async Task<bool> RemoveImageAsync(QuickImage image, CancellationToken cancellationToken)
        {
            return await RemoveImageAsync(image.File, cancellationToken);
        }

        /// <summary>
        /// Catalogues a file without tags: the first frame (of a video too) gives the perceptual
        /// hash and the thumbnail. Returns null when the file cannot be read or stored.
        /// </summary>
        public async Task<QuickImage> ImportImageAsync(string file, CancellationToken cancellationToken)
        {
            try
            {
                // The read settings limit decoding to frame 0, so multi-frame files and videos
                // decode only one frame.
                using var imageCollection = new MagickImageCollection();
                await imageCollection.ReadAsync(file, new MagickReadSettings { FrameIndex = 0, FrameCount = 1 }, cancellationToken);
                using var bitmapMemoryStream = new MemoryStream();
                // PNG rather than BMP: Mono's libgdiplus cannot read the BMP with alpha that
                // ImageMagick writes for images with transparency.
                await imageCollection[0].WriteAsync(bitmapMemoryStream, MagickFormat.Png, cancellationToken);
                // The stream is rewound so that Image.FromStream reads the PNG from its start.
                bitmapMemoryStream.Position = 0;
                Digest hash;
                using (var hashBitmap = Image.FromStream(bitmapMemoryStream))
                {
                    // The digest comes from a luminance-only version of the decoded frame. The
                    // Image is disposed straight after, since only the digest is kept.
                    hash = ImagePhash.ComputeDigest(hashBitmap.ToBitmap(PixelFormat.Undefined).ToLuminanceImage(), 3.5f, 1f, 180);
                }
                // The same PNG buffer is read a second time, so it has to be rewound again.
                bitmapMemoryStream.Position = 0;
                // The thumbnail is built from the PNG bytes with 128 and 128 passed as its size
                // limits.
                var thumbnail = await Form1.CreateThumbnail(bitmapMemoryStream, 128, 128, cancellationToken);
                // The imported row starts with no tags. Because of the table's REPLACE rule,
                // importing a file that is already catalogued replaces its row and discards its
                // old tags.
                var image = new QuickImage(file, hash, Array.Empty<string>(), thumbnail);
                // A false result from AddImageAsync is turned into an exception so that it goes
                // through the same catch and logging as read and decode failures, and the method
                // then returns null.
                if (!await AddImageAsync(image, cancellationToken))
                {
                    throw new ArgumentException($"Could not add image {file} to database.");
                }
                return image;
            }
            catch (Exception e)
            {
                Log.Error(e, "Could not import image {File}.", file);
                return null;
            }
        }
    }
}
