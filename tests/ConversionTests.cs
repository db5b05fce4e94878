/*
 * Calls MainForm.Convert directly, with a BackgroundWorker that is never started, against the
 * server in connectionString, and reads the results back with plain queries. Each test uses a
 * fresh database name. The full run is checked table by table against the sample folder, and the
 * cancelled and missing-file runs are checked to return false and leave no database behind. Rows
 * turns each query result into sorted, '|'-joined strings, so the expected values are plain string
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using GDALib;
using Xunit;

namespace WordNet.SQLConverter.Tests
{
    /// <summary>
    /// Runs the window's conversion on the few WordNet lines under tests/wordnet, on MariaDB.
    /// </summary>
    public class ConversionTests
    {
        /// <summary>
        /// Initial Catalog=Master; must end with ';' for Convert's catalog swap, and Master must
        /// appear only once, because Rows swaps it for the test database by plain text replacement.
        /// </summary>
        private const string connectionString = "Data Source=localhost;Initial Catalog=Master;User ID=wordnet;Password=wordnet;";
        private static string wordNetPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wordnet");

        [Fact]
        public void ConvertFillsEveryTable()
        {
            // A fresh name keeps each run from colliding with databases left by earlier runs.
            string dbName = NewDbName();
            DoWorkEventArgs eventArgs;
            try
            {
                Assert.True(Convert(wordNetPath, dbName, false, out eventArgs));
                // Result holds the converter's error count, so the sample data must convert
                // without a single error.
                Assert.Equal(0, eventArgs.Result);

                // the malformed lexnames line is skipped
                Assert.Equal(new[] { "0|adj.all|3", "2|adv.all|4", "38|verb.motion|2", "3|noun.Tops|1", "5|noun.animal|1" },
                    Rows(dbName, "SELECT [CategoryId], [Name], [PosId] FROM Categories"));
                Assert.Equal(new[] { "animal|1", "bad|1", "dog|1", "fine|1", "good|1", "run|1", "well|1" },
                    Rows(dbName, "SELECT [Lemma], [WordCount] FROM Words"));
                Assert.Equal(new[] {
                        "animal|100000194|1||1|20|3|1|a living organism",
                        "bad|300000105|1||1|7|0|3|having undesirable or negative qualities",
                        "dog|100000095|1||1|42|5|1|a domesticated carnivorous mammal",
                        "fine|300000193|1|a|1|3|0|5|superior to the average",
                        "good|300000000|1||1|10|0|3|having desirable or positive qualities",
                        "run|200000000|1||1|100|38|2|move fast by using one's feet",
                        "well|400000000|1||1|5|2|4|in a good or proper manner" },
                    Rows(dbName, @"SELECT w.[Lemma], s.[SynsetId], s.[Index], s.[Marker], s.[SenseNumber], s.[TagCount],
                        y.[CategoryId], y.[PosId], y.[Glossary] FROM Senses s JOIN Words w ON w.[WordId] = s.[WordId]
                        JOIN Synsets y ON y.[SynsetId] = s.[SynsetId]"));
                // the & row from 300000193 is the reverse similar_to that ExecuteFixes adds
                Assert.Equal(new[] {
                        "!|bad|300000105|good|300000000", "!|good|300000000|bad|300000105", "&||300000000||300000193",
                        "&||300000193||300000000", "+|dog|100000095|run|200000000", "+|run|200000000|dog|100000095",
                        "@||100000095||100000194", "~||100000194||100000095" },
                    Rows(dbName, @"SELECT t.[Symbol], sw.[Lemma], r.[SourceSynsetId], tw.[Lemma], r.[TargetSynsetId]
                        FROM Relations r JOIN RelationTypes t ON t.[RelationTypeId] = r.[TypeId]
                        LEFT JOIN Words sw ON sw.[WordId] = r.[SourceWordId] LEFT JOIN Words tw ON tw.[WordId] = r.[TargetWordId]"));
                // Adding 0 to IsFrame prints the flag as 0 or 1. Ordinal sorting puts run|22
                // before run|2| because '2' sorts before '|'.
                Assert.Equal(new[] { "run|1|0|The children %s to the playground", "run|22|1|Somebody ----s PP", "run|2|1|Somebody ----s" },
                    Rows(dbName, @"SELECT w.[Lemma], n.[WordNetId], n.[IsFrame] + 0, n.[Text] FROM SenseSentenceAssociations a
                        JOIN Sentences n ON n.[SentenceId] = a.[SentenceId] JOIN Senses s ON s.[SenseId] = a.[SenseId]
                        JOIN Words w ON w.[WordId] = s.[WordId]"));
                Assert.Equal(new[] { "dog|dogs|1", "good|better|3", "run|ran|2", "well|best|4", "well|better|3" },
                    Rows(dbName, "SELECT w.[Lemma], e.[Exception], e.[PosId] FROM Exceptions e JOIN Words w ON w.[WordId] = e.[WordId]"));
            }
            finally
            {
                // The drop is in finally and uses IF EXISTS on the server connection, so it cleans
                // up even when an assertion fails or the database was never created.
                new DatabaseAccessor(connectionString).ExecuteNonQuery("DROP DATABASE IF EXISTS " + SQLConverter.QuoteIdentifier(dbName));
            }
        }

        [Fact]
        public void CancelledConversionDropsTheDatabase()
        {
            string dbName = NewDbName();
            DoWorkEventArgs eventArgs;
            // CancelAsync was called before Convert, so a cancellation is pending from the first
            // check. The conversion is expected to return false, set eventArgs.Cancel and leave no
            // database.
            Assert.False(Convert(wordNetPath, dbName, true, out eventArgs));
            Assert.True(eventArgs.Cancel);
            Assert.DoesNotContain(dbName, Rows(null, "SHOW DATABASES"));
        }

        [Fact]
        public void MissingFileFailsAndDropsTheDatabase()
        {
            string dbName = NewDbName();
            string path = Path.Combine(Path.GetTempPath(), dbName);
            Directory.CreateDirectory(path);
            foreach (string file in Directory.GetFiles(wordNetPath))
                File.Copy(file, Path.Combine(path, Path.GetFileName(file)));
            // Without data.verb the conversion is expected to fail rather than be cancelled, and
            // still leave no database.
            File.Delete(Path.Combine(path, "data.verb"));

            DoWorkEventArgs eventArgs;
            Assert.False(Convert(path, dbName, false, out eventArgs));
            Assert.False(eventArgs.Cancel);
            Assert.DoesNotContain(dbName, Rows(null, "SHOW DATABASES"));
            Directory.Delete(path, true);
        }

        private static string NewDbName()
        {
            return "wordnet_test_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        private static bool Convert(string path, string dbName, bool cancel, out DoWorkEventArgs eventArgs)
        {
            // The worker is never started, so Convert runs synchronously on the test thread; with
            // no handler attached, its progress reports have no effect.
            BackgroundWorker workerThread = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            if (cancel)
                workerThread.CancelAsync();
            // A fresh DoWorkEventArgs starts with Cancel false and Result null, so whatever the
            // tests read afterwards was set by Convert.
            eventArgs = new DoWorkEventArgs(null);
            return MainForm.Convert(path, connectionString, dbName, workerThread, eventArgs);
        }

        /// <summary>
        /// Runs a query on a database, or on the server when dbName is null, and gives its rows sorted, as fields joined by '|'.
        /// </summary>
        private static List<string> Rows(string dbName, string sql)
        {
            // For a database, Master in the server string is replaced by that database's name.
            // Null keeps Master, which DatabaseAccessor opens with no database chosen.
            DatabaseAccessor dbAccessor = new DatabaseAccessor(dbName == null ? connectionString : connectionString.Replace("Master", dbName));
            List<string> rows = new List<string>();
            // DBNull fields join as empty strings, so a word column that the LEFT JOIN leaves NULL
            // shows as an empty field, as in @||100000095||100000194.
            foreach (DataRow row in dbAccessor.ExecuteReader(sql).Rows)
                rows.Add(string.Join("|", row.ItemArray));
            // Ordinal sorting fixes the order no matter how the server returns the rows.
            rows.Sort(StringComparer.Ordinal);
            return rows;
        }
    }
}
