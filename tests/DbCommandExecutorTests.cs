/*
 * Exercises DbCommandExecutor against a real database file: creating and opening it, running
 * statements, queries and scalars, turning rejected SQL into DbCommandExecutionException, handling
 * transactions and their events, and compacting. Each test gets a fresh folder from the
 * constructor, and Dispose deletes it. Most tests share one pattern: CreateNew, run SQL, then
 * assert through ExecuteScalar or a reader. The transaction tests pin down a single slot per
 * executor. BeginTransaction gives a real DbTransaction only when no transaction is open,
 * otherwise a NullDbTransaction, and the slot must be free again after a failed begin or after a
 * refused commit followed by Rollback.
 */
namespace Schema.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Agilent.B1500.Library.Schema;
    using Xunit;

    /// <summary>
    /// Tests of creating, opening, querying, transacting in and compacting a database, each in its own temporary folder.
    /// </summary>
    public class DbCommandExecutorTests : IDisposable
    {
        /// <summary>
        /// Temporary folder of this test.
        /// </summary>
        private readonly string folder;

        /// <summary>
        /// Database file path inside the folder.
        /// </summary>
        private readonly string dbpath;

        /// <summary>Yet another constructor.</summary>
        public DbCommandExecutorTests()
        {
            // A random name keeps each test's folder apart, since xUnit builds a new instance for
            // every test.
            this.folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(this.folder);
            this.dbpath = Path.Combine(this.folder, "modules.db");
        }

        /// <summary>Remove the temporary folder.</summary>
        public void Dispose()
        {
            // The recursive delete also removes the database and anything else a test leaves in
            // the folder.
            Directory.Delete(this.folder, true);
        }

        /// <summary>CreateNew and ModuleTables make the module tables, indexes and revision.</summary>
        [Fact]
        public void CreateNewMakesModuleTables()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery(TableSchema.ModuleTables);
                var names = new List<string>();
                // Names starting with sqlite are SQLite's own objects and are filtered out;
                // ordering by name makes the list comparable.
                using (var reader = exec.ExecuteQuery("SELECT name FROM sqlite_master WHERE name NOT LIKE 'sqlite%' ORDER BY name;"))
                {
                    while (reader.Read()) { names.Add(reader.GetString(0)); }
                }

                // ModuleTables is expected to create three tables and three indexes, nothing more.
                Assert.Equal(new[] { "dependencies", "dependencies_child_index", "dependencies_parent_index", "metainfo", "modules", "modules_class_index" }, names);
                // The revision is stored as the text "1.0", not as a number.
                Assert.Equal("1.0", exec.ExecuteScalar("SELECT value FROM metainfo WHERE key = 'revision';"));
            }

            Assert.True(File.Exists(this.dbpath));
        }

        /// <summary>Open reads an existing file; a second Dispose is harmless.</summary>
        [Fact]
        public void OpenReadsExistingFileAndDisposeTwiceIsHarmless()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                // The creating executor is disposed first, so Open below reads a closed, written
                // file.
                exec.ExecuteNonQuery("CREATE TABLE t(v); INSERT INTO t VALUES(7);");
            }

            var opened = DbCommandExecutor.Open(this.dbpath);
            // SQLite integers come back as long, hence 7L rather than 7.
            Assert.Equal(7L, opened.ExecuteScalar("SELECT v FROM t;"));
            opened.Dispose();
            // The second Dispose must not throw.
            opened.Dispose();
        }

        /// <summary>Open and Compact refuse a missing path and create no file.</summary>
        [Fact]
        public void MissingPathThrowsFileNotFoundAndCreatesNoFile()
        {
            Assert.Throws<FileNotFoundException>(() => DbCommandExecutor.Open(this.dbpath));
            Assert.Throws<FileNotFoundException>(() => DbCommandExecutor.Compact(this.dbpath));
            // Neither failed call may leave a new file behind.
            Assert.False(File.Exists(this.dbpath));
        }

        /// <summary>ExecuteNonQuery runs several statements at once.</summary>
        [Fact]
        public void ExecuteNonQueryRunsSeveralStatements()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                // The whole string is passed in one call, and all three statements must run.
                exec.ExecuteNonQuery("CREATE TABLE t(v); INSERT INTO t VALUES(1); INSERT INTO t VALUES(2);");
                Assert.Equal(2L, exec.ExecuteScalar("SELECT COUNT(*) FROM t;"));
            }
        }

        /// <summary>Rejected SQL becomes DbCommandExecutionException in every Execute method.</summary>
        [Fact]
        public void RejectedStatementsThrowDbCommandExecutionException()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery(TableSchema.ModuleTables);
                // Running ModuleTables again fails because its tables already exist.
                Assert.Throws<DbCommandExecutionException>(() => exec.ExecuteNonQuery(TableSchema.ModuleTables));
                Assert.Throws<DbCommandExecutionException>(() => exec.ExecuteQuery("SELECT * FROM missing;"));
                // The misspelled keyword is rejected when the statement is prepared.
                Assert.Throws<DbCommandExecutionException>(() => exec.ExecuteScalar("SELEKT 1;"));
            }
        }

        /// <summary>ExecuteQuery steps through rows, NULL path included.</summary>
        [Fact]
        public void ExecuteQueryReadsRowsWithNullPath()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery(TableSchema.ModuleTables);
                // The second insert leaves path out, so g2's path is NULL.
                exec.ExecuteNonQuery("INSERT INTO modules VALUES('g1', 'Test', 3, 'a/b', 'm1'); INSERT INTO modules(guid, class, properties, md5sum) VALUES('g2', 'Lib', 5, 'm2');");
                using (var reader = exec.ExecuteQuery("SELECT guid, class, properties, path FROM modules ORDER BY guid;"))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("g1", reader.GetString(0));
                    Assert.Equal(3, reader.GetInt32(2));
                    Assert.False(reader.IsDBNull(3));
                    Assert.Equal("a/b", reader.GetString(3));
                    Assert.True(reader.Read());
                    Assert.Equal("Lib", reader.GetString(1));
                    Assert.Equal(5, reader.GetInt32(2));
                    Assert.True(reader.IsDBNull(3));
                    // After the two rows a third Read returns false.
                    Assert.False(reader.Read());
                }
            }
        }

        /// <summary>ExecuteScalar gives the first value, or null without rows.</summary>
        [Fact]
        public void ExecuteScalarGivesFirstValueOrNull()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery("CREATE TABLE t(v); INSERT INTO t VALUES('x'); INSERT INTO t VALUES('y');");
                Assert.Equal("x", exec.ExecuteScalar("SELECT v FROM t ORDER BY v;"));
                // No matching row gives null, not DBNull.
                Assert.Null(exec.ExecuteScalar("SELECT v FROM t WHERE v = 'z';"));
            }
        }

        /// <summary>Commit keeps, Rollback discards, and each acts once.</summary>
        [Fact]
        public void CommitKeepsAndRollbackDiscardsOnce()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery("CREATE TABLE t(v);");
                var kept = exec.BeginTransaction();
                exec.ExecuteNonQuery("INSERT INTO t VALUES(1);");
                kept.Commit();
                // Once committed, the transaction ignores the later Rollback and Commit, so row 1
                // stays.
                kept.Rollback();
                kept.Commit();

                var discarded = exec.BeginTransaction();
                exec.ExecuteNonQuery("INSERT INTO t VALUES(2);");
                discarded.Rollback();
                // A Commit after Rollback must not bring row 2 back.
                discarded.Commit();

                Assert.Equal(1L, exec.ExecuteScalar("SELECT COUNT(*) FROM t;"));
                Assert.Equal(1L, exec.ExecuteScalar("SELECT v FROM t;"));
            }
        }

        /// <summary>A nested BeginTransaction gives a NullDbTransaction until the first ends.</summary>
        [Fact]
        public void NestedBeginGivesNullTransactionUntilTheFirstEnds()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery("CREATE TABLE t(v);");
                var outer = exec.BeginTransaction();
                // The outer transaction still holds the slot, so the inner one is a
                // NullDbTransaction whose calls do nothing.
                var inner = exec.BeginTransaction();
                Assert.IsType<DbTransaction>(outer);
                Assert.IsType<NullDbTransaction>(inner);
                exec.ExecuteNonQuery("INSERT INTO t VALUES(1);");
                // The inner Commit keeps nothing; the insert belongs to the outer transaction, and
                // its Rollback discards it, giving a count of 0.
                inner.Commit();
                inner.Rollback();
                outer.Rollback();

                Assert.Equal(0L, exec.ExecuteScalar("SELECT COUNT(*) FROM t;"));
                // With the outer transaction ended, the slot is free and a real transaction comes
                // back.
                var next = exec.BeginTransaction();
                Assert.IsType<DbTransaction>(next);
                next.Commit();
            }
        }

        /// <summary>Transacted comes from the executor, Committed and Rollbacked from the transaction.</summary>
        [Fact]
        public void EventsFireWithTheirSenders()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                var log = new List<Tuple<string, object>>();
                exec.Transacted += (s, e) => log.Add(Tuple.Create("transacted", s));
                exec.Committed += (s, e) => log.Add(Tuple.Create("committed", s));
                exec.Rollbacked += (s, e) => log.Add(Tuple.Create("rollbacked", s));

                var first = exec.BeginTransaction();
                // The nested begin gets a NullDbTransaction, so it raises neither Transacted nor
                // Committed; only four entries are logged.
                exec.BeginTransaction().Commit();
                first.Commit();
                var second = exec.BeginTransaction();
                second.Rollback();

                // Transacted carries the executor as sender, while Committed and Rollbacked carry
                // the transaction object.
                Assert.Equal(
                    new[]
                    {
                        Tuple.Create("transacted", (object)exec),
                        Tuple.Create("committed", (object)first),
                        Tuple.Create("transacted", (object)exec),
                        Tuple.Create("rollbacked", (object)second),
                    },
                    log);
            }
        }

        /// <summary>A throwing Transacted handler rolls back, frees the slot and raises no Rollbacked.</summary>
        [Fact]
        public void ThrowingTransactedHandlerRollsBackAndFreesTheSlot()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                var rollbacks = 0;
                EventHandler fail = (s, e) => throw new InvalidOperationException("refused");
                exec.Rollbacked += (s, e) => rollbacks++;
                exec.Transacted += fail;
                // The handler's exception leaves BeginTransaction as it is, not wrapped.
                Assert.Throws<InvalidOperationException>(() => exec.BeginTransaction());
                exec.Transacted -= fail;

                // A real transaction here shows the failed begin released the slot.
                var next = exec.BeginTransaction();
                Assert.IsType<DbTransaction>(next);
                next.Commit();
                // The rollback after the handler failed must not raise Rollbacked.
                Assert.Equal(0, rollbacks);
            }
        }

        /// <summary>A refused BEGIN throws and leaves the slot free for a real transaction.</summary>
        [Fact]
        public void RefusedBeginLeavesTheSlotFree()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery(TableSchema.ModuleTables);
                // A raw BEGIN opens a transaction the executor does not track, so SQLite refuses
                // the executor's own BEGIN.
                exec.ExecuteNonQuery("BEGIN;");
                Assert.Throws<DbCommandExecutionException>(() => exec.BeginTransaction());
                // Ending the raw transaction lets the next BeginTransaction succeed.
                exec.ExecuteNonQuery("COMMIT;");

                var next = exec.BeginTransaction();
                Assert.IsType<DbTransaction>(next);
                exec.ExecuteNonQuery("INSERT INTO modules VALUES('stray', 'Stray', 1, NULL, '22');");
                next.Rollback();
                // The Rollback removed the stray row, so the insert really ran inside the new
                // transaction.
                Assert.Equal(0L, exec.ExecuteScalar("SELECT COUNT(*) FROM modules;"));
            }
        }

        /// <summary>A COMMIT refused while another reader holds the file leaves the transaction open for Rollback.</summary>
        [Fact]
        public void RefusedCommitLeavesTheTransactionToRollback()
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery(TableSchema.ModuleTables);
                var transaction = exec.BeginTransaction();
                exec.ExecuteNonQuery("INSERT INTO modules VALUES('stray', 'Stray', 1, NULL, '22');");
                // A reader stepping on a second connection keeps a read lock on the file, so
                // SQLite cannot finish the COMMIT.
                using (var other = DbCommandExecutor.Open(this.dbpath))
                using (var reader = other.ExecuteQuery("SELECT key FROM metainfo;"))
                {
                    Assert.True(reader.Read());
                    Assert.Throws<DbCommandExecutionException>(() => transaction.Commit());
                }

                // The failed Commit left the transaction open, so this Rollback still discards the
                // stray row.
                transaction.Rollback();
                Assert.Equal(0L, exec.ExecuteScalar("SELECT COUNT(*) FROM modules;"));
                // A real transaction here shows the slot was freed by the Rollback.
                var next = exec.BeginTransaction();
                Assert.IsType<DbTransaction>(next);
                next.Commit();
            }
        }

        /// <summary>Compact shrinks a file only over 1024 free pages, keeping its rows.</summary>
        /// <param name="overLimit">true to leave more than 1024 free pages in the file.</param>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CompactShrinksOnlyOverTheFreePageLimit(bool overLimit)
        {
            using (var exec = DbCommandExecutor.CreateNew(this.dbpath))
            {
                exec.ExecuteNonQuery("CREATE TABLE kept(v); INSERT INTO kept VALUES('row');");
                // Each 4000-byte blob takes about one page at SQLite's default 4096-byte page
                // size. Dropping the table frees about 3000 pages, over the 1024 limit, or about
                // 500, under it.
                exec.ExecuteNonQuery(overLimit
                    ? "CREATE TABLE junk AS WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 3000) SELECT randomblob(4000) AS b FROM n; DROP TABLE junk;"
                    : "CREATE TABLE junk AS WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n WHERE i < 500) SELECT randomblob(4000) AS b FROM n; DROP TABLE junk;");
            }

            // The size is read after the executor is disposed, so the file is closed and written.
            var before = new FileInfo(this.dbpath).Length;
            DbCommandExecutor.Compact(this.dbpath);
            var after = new FileInfo(this.dbpath).Length;

            // Over the limit the file must shrink below a tenth of its size; under it the length
            // must not change at all.
            if (overLimit) { Assert.True(after < before / 10); } else { Assert.Equal(before, after); }
            using (var exec = DbCommandExecutor.Open(this.dbpath))
            {
                // Either way the kept row must survive compaction.
                Assert.Equal("row", exec.ExecuteScalar("SELECT v FROM kept;"));
            }
        }
    }
}
