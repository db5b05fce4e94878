/*
 * Loads the WordNet text files found under wordNetPath into a SQL Server database through a
 * DatabaseAccessor, on a BackgroundWorker that receives progress and cancellation requests.
 * ConvertToSQL runs the parsing steps in a fixed order, stops at the first one that returns false,
 * and then drops the database. The order matters because later steps look up rows that earlier
 * steps wrote: Words ids by lemma, Sentences before frame and example links, and Synsets and
 * Senses before relations and sense updates. The steps share the fileReader field, the progress
 * percentage, the relationTypes dictionary and commands cached on the accessor by name.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GDALib;
using NLog;

namespace WordNet.SQLConverter
{
    /// <summary>
    /// One instance serves one conversion: errorCount starts at zero and progress at 5 only in the
    /// constructor, and both only grow after that. The order of the files array carries meaning.
    /// Position k names the data, index and exception files, and k + 1 is the digit put in front of
    /// synset ids (noun 1, verb 2, adj 3, adv 4). verbFileIndex and adjFileIndex must match it. The
    /// relation type count only sizes the dictionary, so extra types still fit.
    /// </summary>
    class SQLConverter
    {
        /// <summary>
        /// Maximum number of errors before halting execution.
        /// </summary>
        private const int maxErrors = 50;

        /// <summary>
        /// Index of the verb file in the files array.
        /// </summary>
        private const int verbFileIndex = 1;

        /// <summary>
        /// Index of the adjective file in the files array.
        /// </summary>
        private const int adjFileIndex = 2;

        /// <summary>
        /// Number of WordNet relation types.
        /// </summary>
        private const int relationTypesCount = 26;

        /// <summary>
        /// Word net file suffixes.
        /// </summary>
        private static string[] files = new string[] { "noun", "verb", "adj", "adv" };

        /// <summary>
        /// File names of verb sentence and verb frames sentence files.
        /// </summary>
        private static string[] verbSentenceFiles = new string[] { "sents.vrb", "frames.vrb" };

        /// <summary>
        /// WordNet sense file name.
        /// </summary>
        private static string senseFile = "index.sense";

        /// <summary>
        /// Regex of compound words. Compound character: _ and -
        /// </summary>
        private static Regex compoundWordRegex = new Regex("_|-", RegexOptions.Compiled);

        /// <summary>
        /// Regex for retrieveng lemma, POS and category ids from sense keys.
        /// </summary>
        private static Regex senseKeyRegex = new Regex("(\\d+):(\\d+):", RegexOptions.Compiled);

        /// <summary>
        /// Directory that holds the WordNet files; every input path is this directory combined with
        /// a fixed file name.
        /// </summary>
        private string wordNetPath;
        private string verbNetPath;
        /// <summary>
        /// Shared by ParseLexnames, ParseIndexes, ParseDataFiles and ParseSenseFile. Each of them
        /// assigns a new reader here and closes it before leaving, so these methods must not run at
        /// the same time. The exception, sentence and sentidx parsers, and GetDuplicateWordId, use
        /// local readers instead.
        /// </summary>
        private StreamReader fileReader;
        private DatabaseAccessor dbAccessor;
        private NLog.Logger logger;
        /// <summary>
        /// Maps a WordNet pointer symbol, as read from the Symbol column, to its RelationTypeId
        /// kept as a string. FillRelationTypesDictionary fills it once, and ParseDataFiles looks up
        /// every pointer in it; a pointer with an unknown symbol is dropped there.
        /// </summary>
        private Dictionary<string,string> relationTypes;
        /// <summary>
        /// Each parsing loop polls CancellationPending before every input line. The worker also
        /// receives ReportProgress calls and is cancelled by the error handlers. A step that sees
        /// the request sets Cancel on eventArgs and returns false.
        /// </summary>
        private BackgroundWorker workerThread;
        private DoWorkEventArgs eventArgs;
        /// <summary>
        /// Percentage passed to ReportProgress. Each step adds fixed amounts, some when a file is
        /// opened and some at the end. A full successful run climbs through 5, 7, 10, 30, 35, 40,
        /// 80, 90 and 95, so the final report reads 95.
        /// </summary>
        private int progress;

        /// <summary>
        /// Indicates how many errors are found during parsing.
        /// </summary>
        public int ErrorCount
        {
            get { return errorCount; }
        }
        /// <summary>
        /// Counts only the database errors raised through the accessor's events; lines the parsers
        /// reject are logged and skipped without changing it.
        /// </summary>
        private int errorCount;

        /// <summary>
        /// Subscribing here means database errors from every later step, including the drop after a
        /// failure, feed errorCount and may cancel the worker. Nothing here touches the files, so a
        /// bad path shows up only when a step opens it.
        /// </summary>
        public SQLConverter(DatabaseAccessor dbAccessor,
            string wordNetPath, string verbNetPath, BackgroundWorker workerThread, DoWorkEventArgs eventArgs)
        {
            this.wordNetPath = wordNetPath;
            this.verbNetPath = verbNetPath;
            this.dbAccessor = dbAccessor;
            this.workerThread = workerThread;
            this.eventArgs = eventArgs;
            logger = NLog.LogManager.GetCurrentClassLogger();

            // The dictionary is filled by the first step; its capacity is only a sizing hint.
            relationTypes = new Dictionary<string, string>(relationTypesCount);
            // 5 percent for the wordnet and db initialization
            progress = 5;
            errorCount = 0;

            dbAccessor.BulkExecError += OnBulkExecError;
            dbAccessor.AsyncExecError += OnAsyncExecError;
        }

        /// <summary>
        /// A single bulk error is enough to stop. CancelAsync only raises CancellationPending, so
        /// the running step stops at its next check, sets Cancel and returns false. ConvertToSQL
        /// then treats that step as failed. CancelAsync needs a worker that supports cancellation.
        /// </summary>
        private void OnBulkExecError(object sender, DatabaseAccessorEventArgs e)
        {
            logger.Error("Fatal BulkExec error. Aborting...");
            errorCount++;
            workerThread.CancelAsync();
        }

        /// <summary>
        /// Asynchronous statement errors are tolerated up to maxErrors. The counter is shared with
        /// bulk errors, so with a limit of 50 the cancel is first requested on the 51st error of
        /// either kind, and again on every later one.
        /// </summary>
        private void OnAsyncExecError(object sender, DatabaseAccessorEventArgs e)
        {
            errorCount++;
            if (errorCount > maxErrors)
            {
                workerThread.CancelAsync();
            }
        }

        /// <summary>
        /// Converts the WordNet dictionary to SQL server database.
        /// </summary>
        /// <returns>True if conversion is succesful, false otherwise.</returns>
        public bool ConvertToSQL(string dbName)
        {
            // GetWordId must be cached before any step looks up a lemma. ParseExceptionFiles,
            // ParseDataFiles, ParseSenseFile, ParseSentidx and GetDuplicateWordId all use it, and
            // all treat a null result as a missing word.
            Initialize();
            bool retVal = true;
            // The || operator short-circuits, so the first step that returns false, whether from a
            // failed file or a cancellation, skips all later ones. The order carries dependencies.
            // ParseIndexes fills Words before anything looks lemmas up. ParseVerbSentenceFiles
            // inserts Sentences before ParseDataFiles links frames. ParseDataFiles writes Senses
            // before ParseSenseFile updates them and ParseSentidx links examples to them.
            if (!FillRelationTypesDictionary()
                || !ParseLexnames()
                || !ParseIndexes()
                || !ParseExceptionFiles()
                || !ParseVerbSentenceFiles()
                || !ParseDataFiles()
                || !ParseSenseFile()
                || !ParseSentidx()  )
            {
                retVal = false;
                // Ends any bulk batch a failed step left open, passing the same true argument the
                // cancel paths use. Steps that fail on a file error return without ending their
                // own batch.
                dbAccessor.EndBulkExec(true);
                dbAccessor.EmptyCache();
                // switch to master and drop database
                dbAccessor.ConnectionString = Regex.Replace(dbAccessor.ConnectionString, "Initial Catalog=[^;]+;", "Initial Catalog=Master;");
                // SINGLE_USER WITH ROLLBACK IMMEDIATE rolls back and disconnects other sessions so
                // the DROP does not wait on them. The name is spliced into the statement text, so
                // QuoteIdentifier brackets it.
                dbAccessor.ExecuteNonQueryAsync(String.Format(@"ALTER DATABASE {0} SET SINGLE_USER WITH ROLLBACK IMMEDIATE;
                      DROP DATABASE {0};", QuoteIdentifier(dbName)));
            }
            else
            {
                // Runs only after every step has succeeded. Both methods only queue asynchronous
                // statements, and the WaitForAsyncQueries call below follows on either path.
                RebuildIndexes();
                ExecuteFixes();
            }

            // These calls run on both the success and the failure path. WaitForAsyncQueries is
            // called after every statement, including the drop, has been queued, and the pools are
            // cleared only once that call returns.
            workerThread.ReportProgress(progress, "Finishing database operations...");
            dbAccessor.EmptyCache();
            dbAccessor.WaitForAsyncQueries();
            dbAccessor.ClearAllConnectionPools();

            logger.Debug("Finished conversion with {0} errors.", errorCount);

            return retVal;
        }

        /// <summary>
        /// Quotes a database object name so it can be placed in a SQL statement.
        /// </summary>
        /// <param name="name">Name to be quoted.</param>
        /// <returns>Bracket-quoted name.</returns>
        internal static string QuoteIdentifier(string name)
        {
            // Doubling each closing bracket stops the name from ending the bracketed identifier
            // early: a]b becomes [a]]b]. A null name yields the empty identifier [].
            return "[" + (name ?? string.Empty).Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Caches common database commands used to retrieve ids by their foreign ids.
        /// </summary>
        private void Initialize()
        {
            // Scalar lookup of a lemma's WordId, reused by name through ExecuteCachedCommand.
            // Callers pass an object by ref and treat null as no matching Words row, so every use
            // depends on ParseIndexes having flushed Words first.
            dbAccessor.CacheCommand("GetWordId", @"SELECT [WordId] FROM Words WHERE [Lemma] = @Lemma", SqlCommandType.Scalar);
        }

        /// <summary>
        /// Fills the dictionary with relation types.
        /// </summary>
        /// <returns>True if the relation types are cached, false if the conversion was cancelled.</returns>
        
private bool FillRelationTypesDictionary()
{
    // Checked once at the start, since this step reads a single table and has no loop.
    if (workerThread.CancellationPending)
    {
        eventArgs.Cancel = true;
        return false;
    }

    workerThread.ReportProgress(progress, "Caching relation types...");

    // Rows are never inserted into RelationTypes in this class, so the table must already hold one
    // row per pointer symbol before conversion starts.
    DataTable dt = dbAccessor.ExecuteReader("SELECT [RelationTypeId], [Symbol] FROM RelationTypes");

    foreach (DataRow dr in dt.Rows)
    {
        // Values are kept as strings because they are later passed straight to EnqueForBulkExec. A
        // Symbol that appears twice makes Dictionary.Add throw, and nothing in this method catches
        // it.
        relationTypes.Add(dr["Symbol"].ToString(), dr["RelationTypeId"].ToString());
    }
    dt.Dispose();

    progress += 2;
    return true;
}

/// <summary>
/// Queues rebuilds for eight tables. Words and Senses are not listed because ParseIndexes and
/// ParseDataFiles rebuild those right after their own bulk inserts end.
/// </summary>
private void RebuildIndexes()
{
    dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON Categories REBUILD;");
    dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON Exceptions REBUILD;");
    dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON PartsOfSpeech REBUILD;");
    dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON Relations REBUILD;");
    dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON RelationTypes REBUILD;");
    dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON SenseSentenceAssociations REBUILD;");
    dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON Sentences REBUILD;");
    dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON Synsets REBUILD;");
}

        /// <summary>
        /// Parses all the indexes and stores all the words.
        /// </summary>
        /// <returns>True if parsing is successful, false otherwise.</returns>
        public bool ParseIndexes()
        {
            // Declared outside the loop so the per-line catch can log the line that failed.
            string line = string.Empty;
            // Each index line queues one Words row. Rows are flushed by EndBulkExec after the loop.
            if (!dbAccessor.BeginBulkExecTrans("INSERT INTO Words([Lemma],[WordCount]) VALUES(@Lemma,@WordCount);", IsolationLevel.ReadCommitted, true))
                return false;

            // Reads index.noun, index.verb, index.adj and index.adv into one batch. A lemma listed
            // under several parts of speech is therefore queued once for each file that lists it.
            for (int j = 0; j < files.Length; j++)
            {
                string filename = "index." + files[j];
                string path = Path.Combine(wordNetPath, filename);
                try
				{
					fileReader = new StreamReader(path);
					workerThread.ReportProgress(progress, "Extracting word lemmas from " + filename + "...");
					// Two points per file, added when the file opens; a file that fails to open
					// adds nothing.
					progress += 2;
					while (!fileReader.EndOfStream)
					{
						try
						{
							// On cancellation mid-file the batch is ended with true before
							// returning, unlike the normal flush with false after the loop.
							if (workerThread.CancellationPending)
							{
								fileReader.Close();
                                dbAccessor.EndBulkExec(true);
								eventArgs.Cancel = true;
								return false;
							}
							// License lines are recognised by two leading spaces. Every other line
							// must start with the lemma followed by a space.
							line = fileReader.ReadLine();
							// skip license 
							if (line.StartsWith("  ")) continue;

							// remove spaces
							string[] strings = line.Split(' ');

							// count words in index. Count compound chars as words.
							int wordCount = 1;
							// The lemma is the first space-separated field. Each underscore or
							// hyphen counts as one more word: a_b gives 2, and a-b_c-d gives 4.
							wordCount += compoundWordRegex.Matches(strings[0]).Count;

							// The lemma is stored as written in the file, underscores included;
							// later lookups pass lemmas in the same raw form read from the other
							// files.
							dbAccessor.EnqueForBulkExec(strings[0], wordCount.ToString());
						}
						catch (Exception ex)
						{
							// A bad line is logged and skipped; the rest of the file still loads.
							logger.Error("Couldn't process row in {0} -> {1}. Error: {2}", filename, line, ex.Message);
						}
					}
					fileReader.Close();
				}
                catch (Exception ex)
				{
					// Failing to open or read a whole file fails the step. The open batch is left
					// for ConvertToSQL to end.
					logger.Error("Couldn't parse " + path + ". Error: " + ex.Message);
					if (fileReader != null)
						fileReader.Close();
					return false;
				}
            }

            workerThread.ReportProgress(progress, "Finishing database operations...");
            dbAccessor.EndBulkExec(false);
            // Checked again after the flush: a bulk error reported during it requests cancellation
            // through OnBulkExecError, and this is the first check after that point.
            if (workerThread.CancellationPending)
            {
                eventArgs.Cancel = true;
                return false;
            }
            // rebuild Words table indexes
            dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON Words REBUILD;");

            // Together with 2 points for each of the four files, this step adds 20.
            progress += 12;
            return true;
        }

        /// <summary>
        /// Returns the part of speech id of a WordNet synset type.
        /// </summary>
        /// <param name="pos">Synset type letter: n, v, a, r or s.</param>
        /// <returns>Part of speech id.</returns>
        private byte GetPOSId(string pos)
        {
            // Maps the ss_type letter to the PartsOfSpeech id stored in Synsets. For n, v, a and r
            // the result equals the file position plus 1, which lets ParseDataFiles reuse it as
            // the synset id digit of pointer targets. s gives 5, and satellites are stored in the
            // adjective file. Any other letter gives 0.
            switch (pos)
            {
                case "n": return 1;
                case "v": return 2;
                case "a": return 3;
                case "r": return 4;
                case "s": return 5;
                default: return 0;
            }
        }

        private void CleanUp()
        {
            dbAccessor.ExecuteNonQuery(
            @"DELETE FROM Categories;
                                DELETE FROM PartsOfSpeech;
                                DELETE FROM Relations;
                                DELETE FROM RelationTypes;
                                DELETE FROM Senses;
                                DELETE FROM Synsets;
                                DELETE FROM Words;");
        }

        /// <summary>
        /// Parses the lexnames file and fills up the PartsOfSpeech and Categories database tables.
        /// </summary>
        /// <returns>True if parsing is successful, false otherwise.</returns>
        public bool ParseLexnames()
        {
			string line = string.Empty;
			try
			{
				// lexnames is tab-separated: category number, category name, then part of speech
				// number.
				fileReader = new StreamReader(Path.Combine(wordNetPath, "lexnames"));
				workerThread.ReportProgress(progress, "Parsing lexnames...");

				while (!fileReader.EndOfStream)
				{
					try
					{
						if (workerThread.CancellationPending)
						{
							fileReader.Close();
							eventArgs.Cancel = true;
							return false;
						}

						line = fileReader.ReadLine();

						// skip license 
						if (line.StartsWith("  ")) continue;
						// remove spaces
						string[] strings = line.Split('\t');
						// Lines with fewer than three fields are skipped without a log entry.
						if (strings.Length < 3) continue;

						int categoryId, posId;
						// Both numbers are parsed before they are formatted into the SQL text, so
						// only integers reach those two columns of the statement.
						if (!Int32.TryParse(strings[0], out categoryId) || !Int32.TryParse(strings[2], out posId))
						{
							logger.Error("Invalid category in line: " + line);
							continue;
						}

						// The name goes inside a quoted literal, so each apostrophe is doubled:
						// it's becomes 'it''s'.
						string queryString = string.Format("INSERT INTO Categories([CategoryId], [Name], [PosId]) VALUES({0},'{1}',{2});",
							categoryId, strings[1].Replace("'", "''"), posId);
						// Each row is sent as its own asynchronous statement, not through a bulk
						// batch. A failure is counted by OnAsyncExecError and is not seen by this
						// method.
						dbAccessor.ExecuteNonQueryAsync(queryString);
					}
					catch (Exception ex)
					{
						logger.Error("Failed to parse line: " + line + " Error: " + ex.Message);
					}
				}

				fileReader.Close();
			}
			catch (Exception ex)
			{
				logger.Error("Failed to parse lexnames. Error: " + ex.Message);
				if (fileReader != null)
					fileReader.Close();
				// Only a failure to open or read lexnames fails this step; bad lines are just
				// logged.
				return false;
			}
            progress += 3;
            return true;
        }

        /// <summary>
        /// Parses all data files, creates synsets and all their senses, and then parses the relations.
        /// </summary>
        /// <returns>True if parsing is successful, false otherwise.</returns>
        public bool ParseDataFiles()
        {
			// objectId does double duty. It carries the gloss as the last argument of NewSynset,
			// and it is also the ref slot every cached command writes its result into, so it is
			// read right after each call.
			object objectId = null;
			string line = string.Empty;

            // start bulk execution of sense queries
            if (!dbAccessor.BeginBulkExecTrans("INSERT INTO Senses([WordId],[SynsetId],[Index],[Marker]) VALUES(@WordId,@SynsetId,@Index,@Marker);", IsolationLevel.ReadCommitted, true))
                return false;

            // Synsets rows are inserted one statement at a time, outside the Senses batch.
            // WIdFmSenses is used only in the second pass, after Senses has been flushed.
            dbAccessor.CacheCommand("NewSynset", @"INSERT INTO Synsets([SynsetId],[CategoryId],[PosId],[Glossary]) VALUES(@SynsetId,@CategoryId,@PosId,@Glossary);", SqlCommandType.NonQuery);
            dbAccessor.CacheCommand("WIdFmSenses", @"SELECT [WordId] FROM [Senses] WHERE [SynsetId]=@SynsetId AND [Index]=@Index", SqlCommandType.Scalar);

			string[] dataStrings;
            string synsetId, targetSynsetId, index;
            int count;
            // Declared outside the loop because the relations pass reuses it.
            int k = 0;
            for (; k < files.Length; k++)
            {
                string filename = "data." + files[k];
                string path = Path.Combine(wordNetPath, filename);
                try
				{
					// First pass: for every synset line of the four data files, one Synsets row
					// and one queued Senses row per word.
					fileReader = new StreamReader(path);
					workerThread.ReportProgress(progress, "Extracting synsets and senses from " + filename + "...");
					progress += 3;
					while (!fileReader.EndOfStream)
					{
						try
						{
							if (workerThread.CancellationPending)
							{
								fileReader.Close();
                                dbAccessor.EndBulkExec(true);
								eventArgs.Cancel = true;
								return false;
							}

							line = fileReader.ReadLine();
							// skip license 
							if (line.StartsWith("  ")) continue;

							// Everything after the first | is the gloss, which is trimmed and
							// stored on the synset; a line without one stores DBNull. The synset
							// id is the digit k + 1 followed by the offset text, so offset
							// 00012345 in data.verb gives 200012345.
							int commentIndex = line.IndexOf('|');
							if (commentIndex < 0)
							{
								// remove spaces
								dataStrings = line.Split(' ');
								objectId = System.DBNull.Value;
							}
							else
							{
                                dataStrings = line.Substring(0, commentIndex).Split(' ');
								objectId = line.Substring(commentIndex + 1, line.Length - commentIndex - 1).Trim();
							}

							// synset id is: category + synset key
							synsetId = (k+1) + dataStrings[0];

                            // add synset
                            dbAccessor.ExecuteCachedCommand("NewSynset", ref objectId, synsetId, dataStrings[1], GetPOSId(dataStrings[2]), objectId);

                            // w_cnt is two hex digits, so 0a means 10 words. The words occupy
                            // positions 4 to wordsEnd - 1 as lemma and lex_id pairs. With 2 words,
                            // the lemmas sit at 4 and 6 and wordsEnd is 8, which is where the
                            // second pass reads p_cnt.
                            if (Int32.TryParse(dataStrings[3], System.Globalization.NumberStyles.HexNumber, null, out count))
                            {
                                int wordsEnd = count * 2 + 4;
                                // The sense index counts from 1 in word order and is stored as
                                // text; the second pass finds a target word by this same number.
                                index = "0";
                                // read words
                                for (int i = 4; i < wordsEnd; i+=2)
                                {
                                    // increase the index
                                    index = Convert.ToString(Convert.ToInt32(index) + 1);
                                    // get lemma and marker
                                    string lemma;
                                    object marker;

                                    // Only adjective lines carry syntactic markers attached to the
                                    // lemma.
                                    if (k != adjFileIndex)
                                    {
                                        lemma = dataStrings[i];
                                        marker = System.DBNull.Value;
                                    }
                                    else
                                    {
                                        // in adjective files remove syntactic markers
                                        int markerIndex = dataStrings[i].IndexOf('(');
                                        // For word(p), markerIndex is 4, so the lemma is word and
                                        // the marker is the single character between the
                                        // parentheses, p.
                                        if (markerIndex != -1)
                                        {
                                            lemma = dataStrings[i].Substring(0, markerIndex);
                                            marker = dataStrings[i].Substring(markerIndex+1, dataStrings[i].Length-markerIndex-2);
                                        }
                                        else
                                        {
                                            lemma = dataStrings[i];
                                            marker = System.DBNull.Value;
                                        }
                                    }

                                    // add sense
                                    dbAccessor.ExecuteCachedCommand("GetWordId", ref objectId, lemma);
                                    // A missing word skips only this sense. The index has already
                                    // advanced, so the later senses keep their positions.
                                    if(objectId != null)
                                        dbAccessor.EnqueForBulkExec(objectId.ToString(), synsetId, index, marker);
                                    else
                                        logger.Error("WNError: Failed to get WordId for " + lemma);
                                }
                            }
                            else
                            {
                                // NewSynset has already run at this point, so the synset row
                                // exists even when its word count cannot be read.
                                logger.Error("WNError: Failed to get w_cnt from line: " + line);
                                continue;
                            }

						}
						catch (Exception ex)
						{
							// Any other failure on a line, such as a missing field, drops the rest
							// of that line.
							logger.Error("Failed to parse line: " + line + " Error: " + ex.Message);
						}
					}

					fileReader.Close();
				}
				catch (Exception ex)
				{
					logger.Error("Failed to parse " + path + " Error: " + ex.Message);
					if (fileReader != null)
					{
						fileReader.Close();
					}
					// An unreadable data file fails the whole step while the Senses batch is still
					// open.
					return false;
				}
            }

            // Senses must be flushed before the second pass, because its WIdFmSenses and NewFrame
            // commands read them back.
            workerThread.ReportProgress(progress, "Finishing database operations...");
            dbAccessor.EndBulkExec(false);
            if (workerThread.CancellationPending)
            {
                eventArgs.Cancel = true;
                return false;
            }
            // rebuild index
            dbAccessor.ExecuteNonQueryAsync("ALTER INDEX ALL ON Senses REBUILD;");
            // Eight points after the first flush, on top of 3 for each file opened.
            progress += 8;

            // start bulk execution of relations
            if (!dbAccessor.BeginBulkExecTrans(@"INSERT INTO Relations ([SourceWordId],[SourceSynsetId],[TargetWordId],[TargetSynsetId],[TypeId]) 
                            VALUES(@SourceWordId,@SourceSynsetId,@TargetWordId,@TargetSynsetId,@TypeId)", IsolationLevel.ReadCommitted, true))
                return false;

            // cache new frame command once to save on compilation time
            List<string> lexList = null;
            // Second pass over the same four files. Every pointer becomes a Relations row, and
            // verb lines also link senses to frame sentences.
            for (k = 0; k < files.Length; k++)
            {
                string filename = "data." + files[k];
                string path = Path.Combine(wordNetPath, filename);

                if (k == verbFileIndex)
                {
                    // NewFrame finds the sentence by its frame number with IsFrame = 1, and the
                    // sense by word and synset. It is cached only for the verb file and deleted after
                    // it.
                    dbAccessor.CacheCommand("NewFrame", @"INSERT INTO SenseSentenceAssociations(SentenceId, SenseId)
                          SELECT (SELECT SentenceId FROM Sentences WHERE WordNetId=@WordNetId AND IsFrame=1),
                          (SELECT SenseId FROM Senses WHERE WordId=@WordId AND SynsetId=@SynsetId)", SqlCommandType.NonQuery);
                    // Holds the WordIds of the current synset's words in word order, with an empty
                    // string for each word that was not found. It is cleared for every line and
                    // refilled only when a frame applies to all words.
                    lexList = new List<string>(30);
                }

                try
                {
                    fileReader = new StreamReader(path);
                    workerThread.ReportProgress(progress, "Extracting relations from " + filename + "...");
                    progress += 3;
                    while (!fileReader.EndOfStream)
                    {
                        try
                        {
                            if (workerThread.CancellationPending)
                            {
                                fileReader.Close();
                                dbAccessor.EndBulkExec(true);
                                eventArgs.Cancel = true;
                                return false;
                            }

                            line = fileReader.ReadLine();

                            // skip license 
                            if (line.StartsWith("  ")) continue;

                            // The whole line is split, gloss included. Every field read here lies
                            // before the gloss, so the positions match the first pass.
                            dataStrings = line.Split(' ');

                            // synset id is: category + synset key
                            synsetId = (k + 1) + dataStrings[0];

                            int wordsEnd;
                            if (Int32.TryParse(dataStrings[3], System.Globalization.NumberStyles.HexNumber, null, out count))
                            {
                                //w_cnt ends
                                wordsEnd = count * 2 + 4;
                            }
                            else
                            {
                                logger.Error("WNError: Failed to get w_cnt from line: " + line);
                                continue;
                            }

                            // get pointer count
                            int pcnt;
                            // p_cnt is decimal, unlike the hex w_cnt, and comes right after the
                            // word pairs.
                            if (Int32.TryParse(dataStrings[wordsEnd], out pcnt))
                            {
                                //pointers end or word number start
                                int pointersEnd;
                                if (pcnt != 0)
                                {
                                    //pointers ends
                                    pointersEnd = wordsEnd + 1 + pcnt * 4;

                                    // Each pointer is four fields: symbol, target offset, target
                                    // part of speech, and the source/target word numbers. With
                                    // wordsEnd 8 and pcnt 2, the pointers occupy positions 9 to 16
                                    // and pointersEnd is 17.
                                    for (int i = wordsEnd + 1; i < pointersEnd; i += 4)
                                    {
                                        // the source/target field holds two hex word indexes
                                        int sourceWordIndex, targetWordIndex;
                                        // 0203 gives source word 2 and target word 3; 0000 marks a
                                        // relation between whole synsets.
                                        if (!Int32.TryParse(dataStrings[i + 3].Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out sourceWordIndex))
                                        {
                                            logger.Error("WNError: Failed to get sourceWordIndex from line: " + line);
                                            continue;
                                        }

                                        if (!Int32.TryParse(dataStrings[i + 3].Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out targetWordIndex))
                                        {
                                            logger.Error("WNError: Failed to get targetWordIndex from line: " + line);
                                            continue;
                                        }

                                        string relationTypeId;
                                        if (!this.relationTypes.TryGetValue(dataStrings[i], out relationTypeId))
                                        {
                                            logger.Error("WNError: Failed to get RelationTypeId for " + dataStrings[i]);
                                            continue;
                                        }

                                        // The target synset id is built with the same "file digit +
                                        // offset" rule as synsetId, so it can match rows inserted
                                        // into Synsets. Satellites are in the adjective file.
                                        targetSynsetId = (dataStrings[i + 2] == "s" ? adjFileIndex + 1 : GetPOSId(dataStrings[i + 2])) + dataStrings[i + 1];

                                        // if both word indexes are 0, this is a relation between synsets, not words
                                        if (sourceWordIndex == 0 && targetWordIndex == 0)
                                        {
                                            // Both word ids are left null for a synset-level
                                            // relation.
                                            dbAccessor.EnqueForBulkExec(System.DBNull.Value, synsetId, System.DBNull.Value, targetSynsetId
                                                , relationTypeId);
                                        }
                                        else
                                        {
                                            // Source word n is read from position (n - 1) * 2 + 4
                                            // of this same line: word 1 at 4, word 3 at 8.
                                            string sourceWord = dataStrings[(sourceWordIndex - 1) * 2 + 4];
                                            // adjectives can contain marker
                                            if (k == adjFileIndex)
                                            {
                                                int markerIndex = sourceWord.IndexOf('(');
                                                // Strips the marker so the lookup uses the bare
                                                // lemma, as the first pass did.
                                                if (markerIndex > 0)
                                                {
                                                    sourceWord = sourceWord.Substring(0, markerIndex);
                                                }
                                            }
                                            // get wordId for lemma
                                            dbAccessor.ExecuteCachedCommand("GetWordId", ref objectId, sourceWord);
                                            string sourceWordId;
                                            if(objectId != null)
                                                sourceWordId = objectId.ToString();
                                            else
                                            {
                                                logger.Error("WNError: Failed to get WordId for " + sourceWord);
                                                continue;
                                            }

                                            // target sense might not have been stored
                                            string targetWordId;
                                            // Finds the target word through the Senses row stored
                                            // for the target synset at that sense number, so no
                                            // file has to be read when the first pass stored that
                                            // sense.
                                            dbAccessor.ExecuteCachedCommand("WIdFmSenses", ref objectId, targetSynsetId, targetWordIndex);
                                            if(objectId != null)
                                                targetWordId = objectId.ToString();
                                            else
                                            {
                                                // Fallback: reread the target synset line from its
                                                // data file at the byte offset the pointer gives,
                                                // and look up its lemma by position.
                                                logger.Warn("WNError: Failed to get WordId for SynsetId={0} and Index={1}", targetSynsetId, targetWordIndex);
                                                long targetOffset;
                                                if (long.TryParse(dataStrings[i + 1], out targetOffset))
                                                {
                                                    // The part of speech id minus 1 picks the data file
                                                    // in files order: n 0, v 1, a 2, r 3. s gives 4,
                                                    // which GetDuplicateWordId sends to the adjective
                                                    // file. An empty result drops this pointer.
                                                    targetWordId = GetDuplicateWordId(GetPOSId(dataStrings[i + 2]) - 1, targetOffset, targetWordIndex);
                                                    if (targetWordId.Length == 0)
                                                    {
                                                        continue;
                                                    }
                                                    else
                                                    {
                                                        logger.Debug("Succesfuly retrieved word id from the WordNet files.");
                                                    }
                                                }
                                                else
                                                {
                                                    logger.Error("WNError: Invalid synset id {0} at line {1} in file {2}.", dataStrings[i + 1], line, filename);
                                                    continue;
                                                }
                                            }

                                            // create relation
                                            dbAccessor.EnqueForBulkExec(sourceWordId, synsetId, targetWordId, targetSynsetId, relationTypeId);
                                        }
                                    }
                                }
                                else
                                {
                                    // there are no pointers, frame data begins after w_cnt
                                    pointersEnd = wordsEnd + 1;
                                }

                                // only verb files have verb example frames
                                if (k == verbFileIndex)
                                {
                                    // extract verb frames
                                    int frameCount;
                                    // f_cnt is the decimal field right after the pointers; when
                                    // there are no pointers it directly follows p_cnt.
                                    if (Int32.TryParse(dataStrings[pointersEnd], out frameCount))
                                    {
                                        // clear the local word id list
                                        lexList.Clear();

                                        // each verb frame is a string of 3 columns
                                        int verbFramesEnd = pointersEnd + 1 + frameCount * 3;
                                        // Each frame is three fields: a plus sign, the frame
                                        // number, and a hex word number. A word number of 00
                                        // applies the frame to every word of the synset; any other
                                        // value applies it to that one word.
                                        for (int i = pointersEnd + 1; i < verbFramesEnd; i += 3)
                                        {
                                            int targetWordIndex;
                                            if (!Int32.TryParse(dataStrings[i + 2], System.Globalization.NumberStyles.HexNumber, null, out targetWordIndex))
                                            {
                                                logger.Error("WNError: Failed to get word index from frames in line: " + line);
                                                continue;
                                            }

                                            if (targetWordIndex != 0)
                                            {
                                                // get lemma
                                                string lemma;

                                                // retrieve the current wordId
                                                string currWordId;

                                                // use list where word ids were already retrieved, since they do not change between frames
                                                if (lexList.Count == 0)
                                                {
                                                    // Until an all-words frame has filled lexList, the
                                                    // word is looked up every time. After that lexList
                                                    // is used, and an empty entry there skips the frame
                                                    // below.
                                                    lemma = dataStrings[(targetWordIndex - 1) * 2 + 4];
                                                    dbAccessor.ExecuteCachedCommand("GetWordId", ref objectId, lemma);
                                                    if (objectId != null)
                                                        currWordId = objectId.ToString();
                                                    else
                                                    {
                                                        logger.Error("WNError: Failed to get wordId for lemma: " + lemma);
                                                        continue;
                                                    }
                                                }
                                                else
                                                    currWordId = lexList[targetWordIndex - 1];

                                                if (currWordId.Length == 0) continue;

                                                // create the new frame(SenseSentenceAssociation) for the current sense
                                                dbAccessor.ExecuteCachedCommand("NewFrame", ref objectId, dataStrings[i + 1], currWordId, synsetId);
                                            }
                                            else
                                            {
                                                // an index of 0 means that the sentence frame is applicable to all variants
                                                if (lexList.Count == 0)
                                                {
                                                    // Fills lexList with one entry per word in word
                                                    // order, even when a lookup fails, so lexList[n - 1]
                                                    // stays the id of word n for later frames on this
                                                    // line.
                                                    for (int j = 4; j < wordsEnd; j += 2)
                                                    {
                                                        string lemma = dataStrings[j];

                                                        string currWordId;
                                                        dbAccessor.ExecuteCachedCommand("GetWordId", ref objectId, lemma);
                                                        if (objectId != null)
                                                        {
                                                            currWordId = objectId.ToString();
                                                            // cache retrieved wordId
                                                            lexList.Add(currWordId);
                                                        }
                                                        else
                                                        {
                                                            lexList.Add(string.Empty);
                                                            logger.Error("WNError: Failed to get wordId for lemma: " + lemma);
                                                            continue;
                                                        }

                                                        // create the new frame for the current sense
                                                        dbAccessor.ExecuteCachedCommand("NewFrame", ref objectId, dataStrings[i + 1], currWordId, synsetId);
                                                    }
                                                }
                                                else
                                                {
                                                    // Later all-words frames on the same line reuse the
                                                    // cached ids and skip the empty entries.
                                                    for (int j = 0; j < lexList.Count; j++)
                                                    {
                                                        if (lexList[j].Length > 0)
                                                        {
                                                            //create teh new frame for the current sense
                                                            dbAccessor.ExecuteCachedCommand("NewFrame", ref objectId, dataStrings[i + 1], lexList[j], synsetId);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        logger.Error("WNError: Failed to get f_cnt from line: " + line);
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                logger.Error("WNError: Failed to get p_cnt from line: " + line);
                                continue;
                            }

                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to parse line: " + line + " Error: " + ex.Message);
                        }
                    }

                    fileReader.Close();
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to parse " + path + " Error: " + ex.Message);
                    if (fileReader != null)
                        fileReader.Close();
                    return false;
                }

                // release the lexList
                if (k == verbFileIndex)
                {
                    // NewFrame exists only for the verb file: it is cached before that file is
                    // read and removed after it finishes.
                    dbAccessor.DeleteCachedCommand("NewFrame");
                    lexList = null;
                }
            }

            workerThread.ReportProgress(progress, "Finishing database operations...");
            // Flushes the Relations batch. As after the first flush, a cancellation raised in the
            // meantime turns the step into a failure.
            dbAccessor.EndBulkExec(false);
            if (workerThread.CancellationPending)
            {
                eventArgs.Cancel = true;
                return false;
            }

            // With 3 points per file in each pass and 8 after each flush, this step adds 40 in
            // all.
            progress += 8;
            return true;
        }

        /// <summary>
        /// Retrieves the word id of the sense at the specified index by reading its synset directly from the WordNet data file.
        /// </summary>
        /// <param name="posId">Zero based part of speech index.</param>
        /// <param name="synsetId">Byte offset of the synset in the data file.</param>
        /// <param name="index">Index of Sense in the Synset.</param>
        /// <returns>Word id, or an empty string on failure.</returns>
        private string GetDuplicateWordId(int posId, long synsetId, int index)
        {
			object objectId = null;
			string[] splitResults;
            StreamReader reader;
            // Opens its own reader rather than using fileReader, because fileReader is still
            // partway through the current data file.
            try
            {
                // adjective satellites are stored in the adjective file
                if (posId == 4)
                    posId = adjFileIndex;

                // open the appropriate data file
                reader = new StreamReader(Path.Combine(wordNetPath, "data." + files[posId]));
                reader.DiscardBufferedData();

                // move to read the file from the specific line
                reader.BaseStream.Seek(synsetId, SeekOrigin.Begin);
                // WordNet data file offsets are the byte positions of line starts, so seeking
                // there and reading one line yields the target synset.
                string line = reader.ReadLine();

                // split and extract the lemma at specified index
                splitResults = line.Split(' ');
                reader.Close();

                // The lemma of sense index n sits at 4 + (n - 1) * 2, the same layout
                // ParseDataFiles uses.
                dbAccessor.ExecuteCachedCommand("GetWordId", ref objectId, splitResults[4 + (index - 1) * 2]);
                if (objectId != null)
                    return objectId.ToString();
                else
                {
                    logger.Error("WNError: Failed to get wordId for lemma: " + splitResults[4 + (index - 1) * 2]);
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                logger.Error("Failed to get id of duplicate word from file {0}. Error: {1}"
                    , "data." + files[posId], ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Parses the index.sense and updates the Sense table with SenseNumber and TagCount column values.
        /// </summary>
        /// <returns>True if parsing is successful, false otherwise.</returns>
        public bool ParseSenseFile()
        {
            // start bulk execution of synset and sense updates
            if (!dbAccessor.BeginBulkExecTrans(@"UPDATE [Senses] SET [SenseNumber]=@SenseNumber, [TagCount]=@TagCount
                WHERE [WordId]=@WordId AND [SynsetId]=@SynsetId", IsolationLevel.ReadCommitted, true))
                return false;

            // Unlike the other parsers, this loop does not wrap each line in its own try. Any
            // exception on one line, such as a line with fewer than four fields, fails the whole
            // step.
            string line;
			string[] splitResults;
			string lemma, POSId, categoryId;
			object objectId = null;
            
            try
            {
                // index.sense lines hold a sense key, synset offset, sense number and tag count,
                // separated by spaces.
                fileReader = new StreamReader(Path.Combine(wordNetPath, senseFile));
                workerThread.ReportProgress(progress, "Updating word senses data...");
                progress += 5;
                while (!fileReader.EndOfStream)
                {
                    if (workerThread.CancellationPending)
                    {
                        fileReader.Close();
                        dbAccessor.EndBulkExec(true);
                        eventArgs.Cancel = true;
                        return false;
                    }
                    line = fileReader.ReadLine();

                    // skip license 
                    if (line.StartsWith("  ")) continue;

                    splitResults = line.Split(' ');
                    // For run%2:38:00:: the key yields lemma run, POSId 2 and categoryId 38; only
                    // lemma and POSId are used. The update targets SynsetId POSId + offset, the
                    // same digit + offset form the first data pass stored: 2 and 00012345 give
                    // 200012345.
                    if (InterpretSenseKey(splitResults[0], out lemma, out POSId, out categoryId))
                    {
                        dbAccessor.ExecuteCachedCommand("GetWordId", ref objectId, lemma);
                        string wordId;
                        if(objectId != null)
                            wordId = objectId.ToString();
                        else
                        {
                            logger.Error("WNError: Failed to get WordId for " + lemma);
                            continue;
                        }
                        // synsets of adjective satellites are stored as adjectives, so satellites are mapped to adjectives
                        if (POSId == "5")
                            POSId = "3";

                        // create update query
                        dbAccessor.EnqueForBulkExec(splitResults[2], splitResults[3], wordId, POSId + splitResults[1]);
                    }
                    else
                    {
                        logger.Error("WNError: Failed to interpret sense key in line: " + line);
                    }
                }

                fileReader.Close();
                workerThread.ReportProgress(progress, "Finishing database operations...");
                // All updates are flushed in one batch. A key whose word and synset match no
                // Senses row updates nothing.
                dbAccessor.EndBulkExec(false);
                // Together with the 5 added on opening the file, this step adds 10.
                progress += 5;
            }
            catch (Exception ex)
            {
                logger.Error("Failed to parse sense file. Error: " + ex.Message);
                if (fileReader != null)
                    fileReader.Close();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses the exceptions files and assigns all the exceptions to the appropriate words.
        /// </summary>
        /// <returns>True if parsing is successful, false otherwise.</returns>
        public bool ParseExceptionFiles()
        {
			// prevVar, wordId and foundIds carry over from line to line and across files.
			// Consecutive lines with the same text after the first space therefore reuse the
			// earlier lookups.
			object wordObject = null, exceptionObject = null;
			string line;
			string lemma = string.Empty, exception = string.Empty;
			StreamReader reader = null;
            string[] variations;
            List<string> foundIds = new List<string>(4);
            string prevVar = string.Empty;
            string wordId = string.Empty;
            // Rows are inserted one statement at a time through the cached command. PosId is the
            // file position plus 1, the same digits used as synset id prefixes.
            dbAccessor.CacheCommand("NewException", @"INSERT INTO Exceptions([WordId],[Exception],[PosId])
                      VALUES(@WordId,@Exception,@PosId);", SqlCommandType.NonQuery);

            for (int i = 0; i < files.Length; i++)
            {
                // Reads noun.exc, verb.exc, adj.exc and adv.exc, in files order.
                string filename = files[i] + ".exc";
                string path = Path.Combine(wordNetPath, filename);
                line = string.Empty;
                try
                {
                    reader = new StreamReader(path);
                    workerThread.ReportProgress(progress, "Extracting exceptions from " + filename + "...");
                    progress++;
                    while (!reader.EndOfStream)
                    {
                        try
                        {
                            if (workerThread.CancellationPending)
                            {
                                reader.Close();
                                eventArgs.Cancel = true;
                                return false;
                            }

                            line = reader.ReadLine();

                            // skip license 
                            if (line.StartsWith("  ")) continue;

                            // The first field goes to lemma and the trimmed rest to exception.
                            // Each space-separated word of that rest gets its own Exceptions row,
                            // holding the looked-up WordId with lemma as the Exception text.
                            int separatorPos = line.IndexOf(' ');
                            if (separatorPos < 0)
                            {
                                logger.Error("Invalid line: " + line);
                                continue;
                            }

                            lemma = line.Substring(0, separatorPos);
                            exception = line.Substring(separatorPos + 1, line.Length -1 - separatorPos).Trim();

                            variations = exception.Split(' ');
                            // One word after the first field: a repeat of the previous line's word
                            // reuses wordId, so lines a x then b x look x up once. prevVar is set
                            // only after a successful lookup, so a failed word is looked up again
                            // on the next line.
                            if (variations.Length == 1)
                            {
                                if (exception != prevVar)
                                {
                                    dbAccessor.ExecuteCachedCommand("GetWordId", ref wordObject, exception);
                                    if (wordObject != null)
                                        wordId = wordObject.ToString();
                                    else
                                    {
                                        logger.Error("Failed to get word id for lemma " + exception);
                                        continue;
                                    }
                                    prevVar = exception;
                                }

                                dbAccessor.ExecuteCachedCommand("NewException", ref exceptionObject, wordId, lemma, i + 1);
                            }
                            else
                            {
                                // Several words: the set is looked up only when its text differs
                                // from the previous line's.
                                if (exception != prevVar)
                                {
                                    // foundIds stays aligned with variations and holds an empty
                                    // string for each form that has no WordId. Repeated lines
                                    // replay it below without new lookups.
                                    foundIds.Clear();
                                    for (int j = 0; j < variations.Length; j++)
                                    {
                                        dbAccessor.ExecuteCachedCommand("GetWordId", ref wordObject, variations[j]);
                                        if (wordObject != null)
                                            wordId = wordObject.ToString();
                                        else
                                        {
                                            foundIds.Add(string.Empty);
                                            logger.Error("Failed to get word id for lemma " + variations[j]);
                                            continue;
                                        }
                                        foundIds.Add(wordId);

                                        dbAccessor.ExecuteCachedCommand("NewException", ref exceptionObject, wordId, lemma, i + 1);
                                    }
                                    // cache change
                                    prevVar = exception;
                                }
                                else
                                {
                                    for (int j = 0; j < foundIds.Count; j++)
                                    {
                                        if (foundIds[j].Length > 0)
                                            dbAccessor.ExecuteCachedCommand("NewException", ref exceptionObject, foundIds[j], lemma, i + 1);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to parse line: " + line + ", Error: " + ex.Message);
                        }
                    }
                    reader.Close();
                }
                catch (Exception ex)
                {
                    // A missing or unreadable exception file is logged and the next file is tried;
                    // the step still succeeds.
                    logger.Error("Failed to parse {0}. Error: {1}", filename, ex.Message);
                    if(reader!=null)
                        reader.Close();
                }
            }
            dbAccessor.EndBulkExec(false);
            if (workerThread.CancellationPending)
            {
                eventArgs.Cancel = true;
                return false;
            }
            // With 1 point for each of the four files, this step adds 5.
            progress++;
            return true;
        }

        /// <summary>
        /// Parses verb sentence files and fills up the Sentences table.
        /// </summary>
        /// <returns>True if parsing is successful, false otherwise.</returns>
        private bool ParseVerbSentenceFiles()
        {
			StreamReader reader = null;
			string line = string.Empty;
            int spacePos;
            // The loop index doubles as IsFrame: rows from sents.vrb get 0 and rows from
            // frames.vrb get 1. This is how ParseSentidx and the NewFrame command tell examples
            // from frames that share a WordNetId.
            for (int i = 0; i < verbSentenceFiles.Length; i++)
            {
                try
                {
                    reader = new StreamReader(System.IO.Path.Combine(wordNetPath, verbSentenceFiles[i]));
                    workerThread.ReportProgress(progress, "Extracting example sentences from " + verbSentenceFiles[i] + "...");
                    progress += 2;
                    while (!reader.EndOfStream)
                    {
                        try
                        {
                            if (workerThread.CancellationPending)
                            {
                                reader.Close();
                                eventArgs.Cancel = true;
                                return false;
                            }

                            line = reader.ReadLine();

                            // skip license 
                            if (line.StartsWith("  ")) continue;

                            spacePos = line.IndexOf(' ');
                            // Lines are a numeric id, a space and the text. A line that starts
                            // with a space, or has no space at all, is skipped without a log
                            // entry.
                            if (spacePos > 0)
                            {
                                int wordNetId;
                                if (!Int32.TryParse(line.Substring(0, spacePos), out wordNetId))
                                {
                                    logger.Error("Invalid sentence id in line: " + line);
                                    continue;
                                }

                                // The text is trimmed and its apostrophes are doubled because it
                                // is embedded in a quoted literal; the id was already parsed as an
                                // integer.
                                dbAccessor.ExecuteNonQueryAsync(string.Format("INSERT INTO Sentences([WordNetId], [IsFrame], [Text]) VALUES({0},{1},'{2}');"
                                    , wordNetId, i, line.Substring(spacePos + 1, line.Length - spacePos - 1).Trim().Replace("'","''")));
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error("Failed to parse line: " + line + " Error: " + ex.Message);
                        }
                    }
                    reader.Close();
                }
                catch (Exception ex)
                {
                    // As with the exception files, a failed file is only logged; this step returns
                    // false only when it is cancelled.
                    logger.Error("Failed to parse {0}. Error: {1}", verbSentenceFiles[i], ex.Message);
                    if(reader!=null)
                        reader.Close();
                }
            }

            // Together with 2 points per file, this step adds 5.
            progress++;
            return true;
        }

        /// <summary>
        /// Parses sentidx file, retrieves example sentence associations to all senses that has one.
        /// </summary>
        /// <returns>True if parsing is successful, false otherwise.</returns>
        private bool ParseSentidx()
        {
			StreamReader reader = null;
			string line = string.Empty;
			object objectId = null;
            
			int spacePos;
			string lemma, POSId, categoryId, examples;

            try
            {
                // sentidx.vrb lines are a sense key, a space, and a comma-separated list of
                // sentence numbers.
                reader = new StreamReader(System.IO.Path.Combine(wordNetPath, "sentidx.vrb"));
                workerThread.ReportProgress(progress, "Associating word senses with examples...");
                while (!reader.EndOfStream)
                {
                    try
                    {
                        if (workerThread.CancellationPending)
                        {
                            reader.Close();
                            eventArgs.Cancel = true;
                            return false;
                        }

                        line = reader.ReadLine();

                        // skip license 
                        if (line.StartsWith("  ")) continue;

                        // get sense key position
                        spacePos = line.IndexOf(' ');
                        // A line with no space has no sentence list, so it is logged and skipped.
                        if (spacePos < 0)
                        {
                            logger.Error("WNError: Invalid line: " + line);
                            continue;
                        }

                        // parse the sense key
                        if (InterpretSenseKey(line.Substring(0, spacePos), out lemma, out POSId, out categoryId))
                        {
                            dbAccessor.ExecuteCachedCommand("GetWordId", ref objectId, lemma);
                            string wordId;
                            if(objectId != null)
                                wordId = objectId.ToString();
                            else
                            {
                                logger.Error("WNError: Failed to get WordId for " + lemma);
                                continue;
                            }

                            // get comma separated list of example sentence ids
                            examples = line.Substring(spacePos + 1, line.Length - spacePos - 1).Trim();
                            // Only the word and the part of speech from the key are used. Every
                            // sense of the word whose synset has that part of speech is linked to
                            // every non-frame sentence with a listed number, so 2 such senses and
                            // the list 3,7 give 4 rows.
                            if (examples.Length > 0)
                            {
                                // The list is spliced into an IN clause, so it must hold only
                                // integers: 3,7 passes, while 3,,7 and 3;7 do not.
                                if (!IsIdList(examples))
                                {
                                    logger.Error("WNError: Invalid sentence ids in line: " + line);
                                    continue;
                                }

                                // join all senses and all examples
                                dbAccessor.ExecuteNonQueryAsync(string.Format(@"INSERT INTO SenseSentenceAssociations(SentenceId, SenseId)
                                      SELECT Sentences.SentenceId, SS.SenseId FROM Sentences
                                      CROSS JOIN (SELECT Senses.SenseId FROM Senses
			                                      LEFT JOIN Synsets ON Synsets.SynsetId = Senses.SynsetId
			                                      WHERE Senses.WordId = {0} AND Synsets.PosId = {1}) AS SS
                                      WHERE Sentences.WordNetId IN ({2}) AND Sentences.IsFrame = 0"
                                    , wordId, POSId, examples));
                            }
                            else
                            {
                                logger.Error("WNError: No sentence ids found for word {0}. Line: {1}", lemma, line);
                            }
                        }
                        else
                        {
                            logger.Error("WNError: Failed to interpret sense key in line: " + line);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Error("Failed to parse line: " + line + " Error: " + ex.Message);
                    }
                }
                reader.Close();
            }
            catch (Exception ex)
            {
                logger.Error("Failed to parse sentidx.vrb. Error: " + ex.Message);
                if(reader!=null)
                    reader.Close();
                // Only a failure to open or read the file fails this step.
                return false;
            }

            progress += 5;
            return true;
        }

        /// <summary>
        /// Checks that a comma separated list holds numeric ids only.
        /// </summary>
        /// <param name="ids">Comma separated list of ids.</param>
        /// <returns>True if every item is a number, false otherwise.</returns>
        private static bool IsIdList(string ids)
        {
            int id;
            // Each comma-separated item is trimmed and must parse as an Int32, which also accepts
            // a leading sign. An empty item, as in 3,,7, fails the check.
            foreach (string item in ids.Split(','))
            {
                if (!Int32.TryParse(item.Trim(), out id))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Interprets specified sense key in order to return its lemma, part of speech and category.
        /// </summary>
        /// <param name="senseKey">Key to be interpreted.</param>
        /// <param name="lemma">Lemma of the sense.</param>
        /// <param name="posId">Part of speech id of the sense.</param>
        /// <param name="categoryId">Category id of the sense.</param>
        /// <returns>True if the key is interpreted, false otherwise.</returns>
        private bool InterpretSenseKey(string senseKey, out string lemma, out string posId, out string categoryId)
        {
            // the lemma precedes the % separator
            int separatorPos = senseKey.IndexOf('%');
            if (separatorPos < 0)
            {
                lemma = posId = categoryId = null;
                return false;
            }

            lemma = senseKey.Substring(0, separatorPos);

            // Matching starts after the %, and senseKeyRegex only captures the two numbers, so for
            // run%2:38:00:: group 1 is 2 and group 2 is 38. The pattern is not anchored, so it
            // takes the first pair of colon-ended numbers found from that point.
            Match match = senseKeyRegex.Match(senseKey, separatorPos+1);
            if (!match.Success)
            {
                // Every output is set to null on both failure paths, including the lemma already
                // set above, so callers get either all three values or none.
                lemma = posId = categoryId = null;
                return false;
            }

            posId = match.Groups[1].Value;
            categoryId = match.Groups[2].Value;

            return true;
        }

        /// <summary>
        /// Performs additional fixes on execution.
        /// </summary>
        private void ExecuteFixes()
        {
            //execute fixes to the WordNet database on reverse similar_to backpointers, add reverse similar_to relations
            dbAccessor.ExecuteNonQueryAsync(@"INSERT INTO [Relations] ([SourceWordId],[SourceSynsetId],[TargetWordId],[TargetSynsetId],[TypeId])
                  SELECT [TargetWordId], [TargetSynsetId], [SourceWordId], [SourceSynsetId], [TypeId] FROM Relations [r]
                  WHERE [TypeId]=13 AND 
                 (SELECT COUNT(*) FROM Relations WHERE [TypeId]=13 AND [SourceSynsetId]=[r].[TargetSynsetId] AND
                 [TargetSynsetId]=[r].[SourceSynsetId])=0;");
        }
    }
}
