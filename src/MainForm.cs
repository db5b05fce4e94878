/*
 * Builds a small window that takes a WordNet folder, a server connection string and a database
 * name, and runs the conversion on a BackgroundWorker so the window stays responsive. A Convert
 * click hands the three texts to the worker, and OnDoWork calls the static Convert, which creates
 * the database, runs the schema script and passes the rest to SQLConverter. Progress text comes
 * back through ReportProgress to the bar and label. The completion handler tells apart an
 * exception, a cancellation, a failure (Result set to null) and a success (Result holding the
 * error count).
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GDALib;

namespace WordNet.SQLConverter
{
    /// <summary>
    /// Main window: converts a WordNet folder into a new database and shows the progress.
    /// </summary>
    class MainForm : Form
    {
        /// <summary>
        /// Schema script run on the new database, shipped beside the program.
        /// </summary>
        private const string schemaFile = "CreateDatabase.sql";

        private TextBox wordNetPathBox;
        private TextBox connectionStringBox;
        private TextBox dbNameBox;
        private Button convertButton;
        private Button cancelButton;
        private ProgressBar progressBar;
        private Label statusLabel;
        private BackgroundWorker workerThread;

        public MainForm()
        {
            Text = "WordNet SQL Converter";
            ClientSize = new Size(520, 190);
            wordNetPathBox = AddTextBox("WordNet folder:", 10, string.Empty);
            // Requires a connection string named WordNet in the application configuration; without
            // one the indexer yields null and building the form throws.
            connectionStringBox = AddTextBox("Connection string:", 40, ConfigurationManager.ConnectionStrings["WordNet"].ConnectionString);
            dbNameBox = AddTextBox("Database name:", 70, "WordNet");

            convertButton = new Button { Text = "Convert", Location = new Point(130, 100) };
            convertButton.Click += OnConvertClick;
            cancelButton = new Button { Text = "Cancel", Location = new Point(220, 100), Enabled = false };
            cancelButton.Click += OnCancelClick;
            progressBar = new ProgressBar { Location = new Point(10, 135), Size = new Size(500, 20) };
            statusLabel = new Label { Location = new Point(10, 162), Size = new Size(500, 20), Text = "Ready." };
            Controls.AddRange(new Control[] { convertButton, cancelButton, progressBar, statusLabel });

            // Both flags are needed, since ReportProgress throws without WorkerReportsProgress and
            // CancelAsync throws without WorkerSupportsCancellation.
            workerThread = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            workerThread.DoWork += OnDoWork;
            workerThread.ProgressChanged += OnProgressChanged;
            workerThread.RunWorkerCompleted += OnRunWorkerCompleted;
        }

        /// <summary>
        /// Creates the database, runs the schema script on it and converts the WordNet files into it.
        /// </summary>
        /// <param name="wordNetPath">Folder of the WordNet files.</param>
        /// <param name="connectionString">Connection string to the server, with Initial Catalog=Master;.</param>
        /// <param name="dbName">Name of the new database.</param>
        /// <param name="workerThread">Worker that runs the conversion.</param>
        /// <param name="eventArgs">Arguments of the worker's DoWork; Result gets the converter's ErrorCount.</param>
        /// <returns>True if conversion is succesful, false otherwise.</returns>
        internal static bool Convert(string wordNetPath, string connectionString, string dbName,
            BackgroundWorker workerThread, DoWorkEventArgs eventArgs)
        {
            workerThread.ReportProgress(0, "Creating database " + dbName + "...");
            DatabaseAccessor dbAccessor = new DatabaseAccessor(connectionString);
            // Runs on the caller's server connection, before the catalog is switched, because the
            // new database does not exist yet.
            dbAccessor.ExecuteNonQuery("CREATE DATABASE " + SQLConverter.QuoteIdentifier(dbName) + ";");
            // Only an Initial Catalog entry followed by ';' is replaced, so the caller's string
            // must keep that semicolon. For example, Initial Catalog=Master; with dbName WordNet
            // becomes Initial Catalog=WordNet;, and every later statement of this accessor,
            // including the schema script, then targets the new database.
            dbAccessor.ConnectionString = Regex.Replace(connectionString, "Initial Catalog=[^;]+;", "Initial Catalog=" + dbName + ";");
            dbAccessor.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schemaFile)));

            SQLConverter converter = new SQLConverter(dbAccessor, wordNetPath, string.Empty, workerThread, eventArgs);
            bool converted = converter.ConvertToSQL(dbName);
            // Result carries the error count even when the conversion returns false; OnDoWork then
            // overwrites it with null.
            eventArgs.Result = converter.ErrorCount;
            return converted;
        }

        private TextBox AddTextBox(string caption, int top, string text)
        {
            TextBox textBox = new TextBox { Location = new Point(130, top), Size = new Size(380, 20), Text = text };
            Controls.Add(new Label { Location = new Point(10, top + 3), Size = new Size(120, 20), Text = caption });
            Controls.Add(textBox);
            return textBox;
        }

        private void OnConvertClick(object sender, EventArgs e)
        {
            // Convert stays disabled until completion, which keeps RunWorkerAsync from being
            // called while the worker is busy; that call would throw.
            convertButton.Enabled = false;
            cancelButton.Enabled = true;
            progressBar.Value = 0;
            // The texts are read here on the UI thread and passed as the argument, so the worker
            // never touches the controls.
            workerThread.RunWorkerAsync(new string[] { wordNetPathBox.Text, connectionStringBox.Text, dbNameBox.Text });
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            cancelButton.Enabled = false;
            statusLabel.Text = "Cancelling...";
            // Only sets CancellationPending, which the conversion must notice; the status stays at
            // Cancelling until the completion handler runs.
            workerThread.CancelAsync();
        }

        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            string[] arguments = (string[])e.Argument;
            // A false return replaces the error count with null, which the completion handler
            // reports as a failure.
            if (!Convert(arguments[0], arguments[1], arguments[2], workerThread, e))
                e.Result = null;
        }

        private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressBar.Value throws above Maximum, so with the default range a report of 105 is
            // shown as 100.
            progressBar.Value = Math.Min(e.ProgressPercentage, progressBar.Maximum);
            statusLabel.Text = (string)e.UserState;
        }

        private void OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            convertButton.Enabled = true;
            cancelButton.Enabled = false;
            // Error and Cancelled are checked before Result because reading Result throws when
            // either one is set.
            if (e.Error != null)
                statusLabel.Text = "Conversion ended with an exception: " + e.Error.Message;
            else if (e.Cancelled)
                statusLabel.Text = "Conversion cancelled.";
            else if (e.Result == null)
                statusLabel.Text = "Conversion failed, see the log.";
            else
            {
                // A success fills the bar even if the last report was lower, and the reported
                // count may be 0.
                progressBar.Value = progressBar.Maximum;
                statusLabel.Text = "Conversion finished with " + e.Result + " errors.";
            }
        }
    }
}
