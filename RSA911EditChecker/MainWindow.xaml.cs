/*
 * WPF main window that checks a CSV extract against folders of XML edit-check rules and reports
 * what it finds. The constructor reads app settings and makes sure a local rules folder exists
 * under the user's Documents folder, downloading or unzipping rules when needed. It then builds
 * the checkbox list of rule folders. Running a file loads it into a DataTable, inserts it into SQL
 * Server and applies each checked rule folder on a background task. The user can then export a
 * scrubbed CSV or an Excel report with one sheet per checked folder. runState, applied by
 * SetButtonVisibility after every action, decides which controls are enabled, and the loaded data,
 * results and last error pass between steps through instance fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Data;
using System.Diagnostics;
using Microsoft.Win32;
using System.Net;
using System.Reflection;
using RSA911EditCheckerLib;
using System.Collections.ObjectModel;
using OfficeOpenXml;
using System.Configuration;
using System.Data.SqlClient;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows.Threading;
using System.Threading;
using System.Windows.Controls;
using NLog;

namespace RSA911EditChecker
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One entry in the rule-folder checkbox list: TheText is the caption shown, TheValue is
        /// the folder name under the rules root used to build rule paths and worksheet names, and
        /// Checked holds the user's selection.
        /// </summary>
        public class BoolStringClass
        {
            // Properties
            public string TheText { get; set; }
            public string TheValue { get; set; }
            public bool Checked { get; set; }
        }

        // Enums
        private enum RunState
        {
            /// <summary>
            /// Steps of the workflow, in order; SetButtonVisibility enables more controls at each
            /// later step.
            /// </summary>
            BrowseForExtract = 0,
            ExtractFileSelected = 1,
            RunCompletedSuccessfully = 2,
        }

        // Static Fields
        private static Logger logger = LogManager.GetCurrentClassLogger();

        // Fields
        private string myDocumentsRoot;
        /// <summary>
        /// The Documents folder joined with RSAEditCheckerRulesRootFolder, which ends with a
        /// backslash so folder names can be appended directly; it holds the installed rule folders,
        /// the Server extraction folder and ServerRules.zip.
        /// </summary>
        private string RSARulesRoot;
        /// <summary>
        /// Written by the file readers and the SQL insert on the background task in ProcessFile,
        /// then read on the UI thread after the await; an empty or null value means the last run
        /// succeeded.
        /// </summary>
        private string errorMessage;
        private RunState runState;
        /// <summary>
        /// Rule results from the last run; btnGenerate_Click replaces it with a sorted copy and
        /// expects the columns Element Number, Element Name, Error Message, Error Row, Cleaned
        /// Error Row and Edit Type.
        /// </summary>
        private DataTable rulesResults = new DataTable();
        private DataTable csvData = new DataTable();
        /// <summary>
        /// FIPS code table read fresh on every run and passed with the extract to the SQL insert.
        /// </summary>
        private DataTable csvFIPSCodeData = new DataTable();
        /// <summary>
        /// Leading and trailing backslashes let it sit between the Documents path and a subfolder
        /// name by plain string concatenation.
        /// </summary>
        private const string RSAEditCheckerRulesRootFolder = "\\Brightfield RSA-911 Edit Checker Rules\\";
        private const string RSAEditChecks = "RSA Edit Checks";
        private const string RSAEditChecksCheckboxText = "Latest RSA Edit Checks";
        private const string RSAFirstRuleFile = "Element1.xml";
        /// <summary>
        /// Column positions in the results table; the Excel report removes the one at index 4 for
        /// the plain report and the one at index 3 for the cleaned report.
        /// </summary>
        private int uniqueIdentifierColumnIndex = 3;
        private int rowIdentifierColumnIndex = 4;

        // Constructors
        public MainWindow()
        {
            // The logger is static, so it is usable before InitializeComponent creates any
            // controls.
            logger.Info("Starting RSA-911 Edit Checker: " + DateTime.Now.ToString());
            InitializeComponent();
            // Settings must be loaded before the rules check below, because
            // CheckForNewerServerRules reads the URL and backup zip name set here.
            ReadAppSettings();
            // Lets OnDispatcherUnhandledException catch exceptions thrown on the UI thread and
            // keep the window open.
            this.Dispatcher.UnhandledException += new DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);
            myDocumentsRoot = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            RSARulesRoot = myDocumentsRoot + RSAEditCheckerRulesRootFolder;
            // First run on this machine: with no installed RSA Edit Checks folder, the rules are
            // fetched straight away. The null sender suppresses the success message box in
            // btnDownloadRules_Click.
            if (!Directory.Exists(RSARulesRoot + RSAEditChecks))
            {
                Directory.CreateDirectory(RSARulesRoot);
                btnDownloadRules_Click(null, null);
            }
            else
            {
                // Loads the installed first rule, which CheckForNewerServerRules compares against
                // through RulesXml.RSARulesModifiedDate.
                RulesEngine.ReadFirstRule(RSARulesRoot + RSAEditChecks + "\\" + RSAFirstRuleFile);
                string newServerRulesDate;
                // The check itself downloads or copies the rule zip and extracts it into the
                // Server folder, but it installs nothing; the user has to choose Update Rules.
                if (CheckForNewerServerRules(out newServerRulesDate))
                {
                    MessageBox.Show("A new version of the RSA Rules is available dated: " + newServerRulesDate + "\n Click Options -> Update Rules to download");
                }
            }
            // Runs after any download, so the list reflects the folders that exist now; if no
            // rules could be installed, TheList stays null.
            CreateCheckBoxList();
            runState = RunState.BrowseForExtract;
            SetButtonVisibility();
        }

        // Static Methods
        private static void ReadAppSettings()
        {
            // A missing key becomes an empty string, which CheckForNewerServerRules treats as "not
            // available". The SQL settings below stay null when their keys are missing.
            Files.RulesWebsiteURL = ConfigurationManager.AppSettings["RulesWebsiteURL"] ?? string.Empty;
            Files.LocalRulesZipFileToLoadAsBackup = ConfigurationManager.AppSettings["LocalRulesZipFileToLoadAsBackup"] ?? string.Empty;
            Sql.SqlExpressInstance = ConfigurationManager.AppSettings["SqlExpressInstance"];
            Sql.SqlDatabaseName = ConfigurationManager.AppSettings["SqlDatabaseName"];
            Sql.SqlTableName = ConfigurationManager.AppSettings["SqlTableName"];
        }

        // Properties
        public ObservableCollection<BoolStringClass> TheList { get; set; }

        // Methods
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Clears the previous summary; if the dialog is cancelled, runState and the chosen
            // file name are left as they were.
            DisableAllButtons();
            lblResultSummary.Content = "";
            OpenFileDialog openFileDialog = new OpenFileDialog();
            if (openFileDialog.ShowDialog().GetValueOrDefault())
            {
                txtFileName.Text = openFileDialog.FileName;
                runState = RunState.ExtractFileSelected;
            }
            SetButtonVisibility();
        }

        /// <summary>
        /// Writes the loaded extract to a CSV in the current working directory, with the
        /// identifier, SSN and date of birth values blanked, then opens it with the program
        /// associated with .csv files.
        /// </summary>
        private void btnExport_Click(object sender, RoutedEventArgs e)
        {
            DisableAllButtons();
            using (new WaitCursor())
            {
                List<string> lines;
                string[] columnNames;
                string header;
                EnumerableRowCollection<string> rows;
                for (int i = 0; i < csvData.Rows.Count; i++)
                {
                    // Blanks these three columns in csvData itself, not in a copy, so the values
                    // stay blank for the rest of the session. The Row column added by ProcessFile
                    // is exported as well.
                    csvData.Rows[i][Sql.elementUniqueIdentifierColumn] = "";
                    csvData.Rows[i][Sql.elementSSNColumn] = "";
                    csvData.Rows[i][Sql.elementDateofBirthColumn] = "";
                }
                lines = new List<string>();
                // The header is the DataTable's column names joined by commas, without quoting.
                columnNames = csvData.Columns.Cast<DataColumn>().Select(column => column.ColumnName).ToArray();
                header = string.Join(",", columnNames);
                lines.Add(header);
                // A value containing a comma, quote or line break is quoted, with its quotes doubled,
                // so it stays in its own column.
                rows = csvData.AsEnumerable().Select(row => string.Join(",", row.ItemArray.Select(value => value.ToString()).Select(text => text.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"")));
                lines.AddRange(rows);
                try
                {
                    using (StreamWriter writer = new StreamWriter("RSA-911 Edit Checker Secure Extract.csv"))
                    {
                        foreach (string line in lines)
                        {
                            writer.WriteLine(line);
                        }
                        // Flushes before Process.Start opens the file, so the viewer sees the
                        // complete contents.
                        writer.Close();
                    }
                    Process.Start("RSA-911 Edit Checker Secure Extract.csv");
                }
                catch (Exception ex)
                {
                    // Any failure in writing or opening the file is only shown to the user; the
                    // button state is restored below either way.
                    MessageBox.Show(ex.Message);
                }
            }
            SetButtonVisibility();
        }

        private async void btnRun_Click(object sender, RoutedEventArgs e)
        {
            // TheList is null when CreateCheckBoxList found no installed rules folder.
            if (TheList == null)
            {
                MessageBox.Show("No RSA Edit Checks found. Please try to download the rules again.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (TheList.Where(item => item.Checked).ToList().Count == 0)
            {
                MessageBox.Show("Please select at least one RSA Edit Checks to run", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            DisableAllButtons();
            lblResultSummary.Content = "";
            using (new WaitCursor())
            {
                pbRun.Visibility = Visibility.Visible;
                pbRun.IsIndeterminate = true;
                // The await keeps the UI thread free while ProcessFile works on a background task;
                // the progress bar stays indeterminate until it returns.
                string summary = await ProcessFile(txtFileName.Text, chkboxHeaderRow.IsChecked.GetValueOrDefault(), chkboxShowAllErrors.IsChecked.GetValueOrDefault());
                lblResultSummary.Content = summary;
                pbRun.IsIndeterminate = false;
                pbRun.Visibility = Visibility.Hidden;
                // On failure runState keeps its previous value, so a failed run after a successful
                // one still leaves the export and report buttons enabled for the earlier results.
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    MessageBox.Show(errorMessage + "\n");
                }
                else
                {
                    runState = RunState.RunCompletedSuccessfully;
                }
            }
            SetButtonVisibility();
        }

        /// <summary>
        /// Returns the summary text, or an empty string when reading the files or the SQL insert
        /// fails; in those cases errorMessage carries the reason back to btnRun_Click. csvData,
        /// csvFIPSCodeData and rulesResults are replaced as side effects.
        /// </summary>
        private async Task<string> ProcessFile(string fileName, bool extractContainsHeaderRow, bool showAllErrors)
        {
            string result = "";
            await Task.Run(() =>
            {
                Stopwatch stopwatch = Stopwatch.StartNew();
                csvFIPSCodeData = Files.ReadFIPSCodeCsvFile("FIPSCodes.csv", false, out errorMessage);
                // Uses the same out field as the FIPS read, so only this second call's error is
                // checked below.
                csvData = Files.ReadCsvFile(fileName, extractContainsHeaderRow, out errorMessage);
                if (string.IsNullOrEmpty(errorMessage))
                {
                    // Adds a 1-based Row number to every loaded row; for three rows the values are
                    // 1, 2 and 3. The loop sets existing rows explicitly, and the auto-increment
                    // settings apply only to rows added later.
                    DataColumn rowColumn = csvData.Columns.Add("Row", typeof(int));
                    rowColumn.AutoIncrement = true;
                    rowColumn.AutoIncrementSeed = 1L;
                    rowColumn.AutoIncrementStep = 1L;
                    for (int i = 0; i < csvData.Rows.Count; i++)
                    {
                        csvData.Rows[i]["Row"] = i + 1;
                    }
                    // Uses Windows authentication against the configured instance and database;
                    // the connection stays open for the insert, the rule run and the summary title
                    // query, and is disposed at the end of the using block.
                    using (SqlConnection sqlConn = new SqlConnection("Data Source=" + Sql.SqlExpressInstance + ";Initial Catalog=" + Sql.SqlDatabaseName + ";Integrated Security=SSPI;Trusted_Connection=Yes;"))
                    {
                        sqlConn.Open();
                        // A failed insert is logged and reported, and no rules run against whatever
                        // the database still holds.
                        try
                        {
                            Sql.InsertDataIntoSql(csvData, csvFIPSCodeData, sqlConn);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex.Message);
                            WriteEvent(ex.Message);
                            errorMessage = ex.Message;
                            return;
                        }
                        List<string> rsaRulesFolders = new List<string>();
                        // Each checked item becomes the full path Documents + rules root + folder
                        // name, which RulesEngine.ProcessRules reads rules from.
                        foreach (BoolStringClass item in TheList.Where(item => item.Checked).ToList())
                        {
                            if (item.Checked)
                            {
                                rsaRulesFolders.Add(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + RSAEditCheckerRulesRootFolder + item.TheValue);
                            }
                        }
                        int totalEditChecks = 0;
                        int totalErrors = 0;
                        // The two totals come back through out parameters; the number of rows in
                        // the returned table is what the summary reports as unique issues.
                        rulesResults = RulesEngine.ProcessRules(rsaRulesFolders, out totalEditChecks, csvData, out totalErrors, sqlConn, showAllErrors);
                        stopwatch.Stop();
                        TimeSpan ts = stopwatch.Elapsed;
                        // The "mm\:ss" format shows only the minutes and seconds parts, so a run
                        // of 1 h 2 min 5 s shows as 02:05.
                        result = "* " + Sql.RetrieveSummaryTitle(sqlConn) + "\n* Imported " + csvData.Rows.Count.ToString() + " rows\n* Ran a total of " + totalEditChecks.ToString() + " edit checks\n* Found " + rulesResults.Rows.Count.ToString() + " unique issues and " + totalErrors.ToString() + " total errors in the uploaded data\n* Total Processing Time " + ts.ToString("mm\\:ss");
                        sqlConn.Close();
                    }
                }
            });
            return result;
        }

        /// <summary>
        /// Builds an Excel workbook in the Documents folder from rulesResults, with one worksheet
        /// per checked rule folder, then opens it. chkboxGenerate chooses between the plain report
        /// and the cleaned report.
        /// </summary>
        private void btnGenerate_Click(object sender, RoutedEventArgs e)
        {
            DisableAllButtons();
            DataView defaultView = rulesResults.DefaultView;
            // Sorting through the DefaultView and ToTable gives a new table ordered by element
            // number, which every worksheet then keeps.
            defaultView.Sort = "Element Number ASC";
            rulesResults = defaultView.ToTable();
            foreach (DataRow r in rulesResults.Rows)
            {
                // Line breaks are stripped and commas in messages are turned into spaces, so each
                // value stays on one line. This changes the stored rulesResults too, so running it
                // again finds nothing left to change.
                r["Error Row"] = r["Error Row"].ToString().Replace("\n", "");
                r["Cleaned Error Row"] = r["Cleaned Error Row"].ToString().Replace("\n", "");
                r["Error Message"] = r["Error Message"].ToString().Replace(",", " ");
            }
            // Column removal below works on this copy, so rulesResults keeps both row columns for
            // the other report type.
            DataTable dataTable = rulesResults.Copy();
            string fn = "";
            if (chkboxGenerate.IsChecked.GetValueOrDefault())
            {
                fn = "RSA-911 Edit Checker Error Report.xlsx";
                dataTable.Columns.RemoveAt(rowIdentifierColumnIndex);
            }
            else
            {
                fn = "RSA-911 Edit Checker Error Report (Cleaned).xlsx";
                dataTable.Columns.RemoveAt(uniqueIdentifierColumnIndex);
            }
            try
            {
                fn = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), fn);
                FileInfo fi = new FileInfo(fn);
                // Deleting first makes ExcelPackage start an empty workbook instead of opening the
                // previous report.
                if (File.Exists(fn))
                {
                    File.Delete(fn);
                }
                using (ExcelPackage package = new ExcelPackage(fi))
                {
                    foreach (BoolStringClass ruleType in TheList.Where(item => item.Checked).ToList())
                    {
                        if (ruleType.Checked)
                        {
                            // A sheet is added for every checked folder, even one with no matching
                            // results, which is left empty. Sheet names come from folder names, so
                            // two equal names would make Add throw, which the catch below reports.
                            ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(ruleType.TheValue);
                            // Single quotes in the folder name are doubled so the DataTable.Select
                            // filter expression stays valid; for example O'Brien becomes O''Brien.
                            if (dataTable.Select("[Edit Type] = '" + ruleType.TheValue.Replace("'", "''") + "'").Count() > 0)
                            {
                                if (chkboxGenerate.IsChecked.GetValueOrDefault())
                                {
                                    // Only these four columns are kept, in this order, with the
                                    // header row written because the second argument is true; the
                                    // widths below match them.
                                    worksheet.Cells["A1"].LoadFromDataTable(dataTable.Select("[Edit Type] = '" + ruleType.TheValue.Replace("'", "''") + "'").CopyToDataTable().DefaultView.ToTable(false, new string[] {
                                        "Element Number",
                                        "Element Name",
                                        "Error Message",
                                        "Error Row"}), true);
                                }
                                else
                                {
                                    worksheet.Cells["A1"].LoadFromDataTable(dataTable.Select("[Edit Type] = '" + ruleType.TheValue.Replace("'", "''") + "'").CopyToDataTable().DefaultView.ToTable(false, new string[] {
                                        "Element Number",
                                        "Element Name",
                                        "Error Message",
                                        "Cleaned Error Row"}), true);
                                }
                                worksheet.Column(1).Width = 17;
                                worksheet.Column(2).Width = 35;
                                worksheet.Column(3).Width = 75;
                                worksheet.Column(4).Width = 75;
                            }
                        }
                    }
                    package.Save();
                }
                // Opens the workbook with the program associated with .xlsx files; any failure
                // while building, saving or opening is shown with its source.
                Process.Start(fn);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\n" + ex.Source);
            }
            SetButtonVisibility();
        }

        /// <summary>
        /// Called at the start of every action so nothing can be clicked while it runs;
        /// SetButtonVisibility turns the allowed controls back on afterwards.
        /// </summary>
        private void DisableAllButtons()
        {
            this.mnuFile.IsEnabled = false;
            this.btnBrowse.IsEnabled = false;
            this.btnExport.IsEnabled = false;
            this.chkboxHeaderRow.IsEnabled = false;
            this.btnRun.IsEnabled = false;
            this.btnGenerate.IsEnabled = false;
            this.chkboxGenerate.IsEnabled = false;
            this.chkboxShowAllErrors.IsEnabled = false;
        }

        /// <summary>
        /// File menu, Browse and the header-row checkbox are always enabled. ExtractFileSelected
        /// adds Run and Show All Errors. RunCompletedSuccessfully also adds Export, Generate and
        /// the report-type checkbox. BrowseForExtract adds nothing.
        /// </summary>
        private void SetButtonVisibility()
        {
            this.DisableAllButtons();
            this.mnuFile.IsEnabled = true;
            this.btnBrowse.IsEnabled = true;
            this.chkboxHeaderRow.IsEnabled = true;
            switch (runState)
            {
                case RunState.ExtractFileSelected:
                    {
                        this.btnRun.IsEnabled = true;
                        this.chkboxShowAllErrors.IsEnabled = true;
                        break;
                    }
                case RunState.RunCompletedSuccessfully:
                    {
                        this.btnExport.IsEnabled = true;
                        this.btnRun.IsEnabled = true;
                        this.btnGenerate.IsEnabled = true;
                        this.chkboxGenerate.IsEnabled = true;
                        this.chkboxShowAllErrors.IsEnabled = true;
                        break;
                    }
            }
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            DisableAllButtons();
            Process.Start("https://www.vendor.example/solutions/rsa-911/");
            SetButtonVisibility();
        }

        private void btnAbout_Click(object sender, RoutedEventArgs e)
        {
            DisableAllButtons();
            string message;
            // A network-deployed install reports its deployment version; otherwise the assembly
            // version is shown.
            if (System.Deployment.Application.ApplicationDeployment.IsNetworkDeployed)
            {
                message = ("RSA-911 Edit Checker Version: " + System.Deployment.Application.ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString());
            }
            else
            {
                message = ("RSA-911 Edit Checker Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
            // The version and date shown are the values last loaded into RulesXml by
            // ReadFirstRule; if they are empty, a placeholder is shown.
            message = message + "\n\nRSA-911 Edit Specification Used for (Latest) Rules: " +
                (!string.IsNullOrEmpty(RulesXml.RsaRulesVersion) ?
                    RulesXml.RsaRulesVersion : "<No Rules File Found.>");
            message = message + "\nEdit Specification Rules Updated on: " +
                (!string.IsNullOrEmpty(RulesXml.RSARulesModifiedDate) ?
                    RulesXml.RSARulesModifiedDate : "<No Rules File Found.>");
            message = message + "\n\nVisit https://www.vendor.example/solutions/rsa-911/ for more information";
            MessageBox.Show(message, "About RSA-911 Edit Checker");
            SetButtonVisibility();
        }

        private void btnLicense_Click(object sender, RoutedEventArgs e)
        {
            DisableAllButtons();
            Process.Start("http://unlicense.org/");
            SetButtonVisibility();
        }

        /// <summary>
        /// Treats the URL as present when a read stream can be opened on it; any exception, for
        /// example a 404 or a network failure, gives false. Opening the stream starts the request,
        /// and it is closed without reading the body.
        /// </summary>
        public bool RemoteFileExists(string url)
        {
            bool fileExists = false;
            using (WebClient webClient = new WebClient())
            {
                try
                {
                    Stream stream = webClient.OpenRead(url);
                    if (stream != null)
                    {
                        fileExists = true;
                    }
                    stream.Close();
                }
                catch
                {
                    fileExists = false;
                }
            }
            return fileExists;
        }

        /// <summary>
        /// Installs rules only when CheckForNewerServerRules reports a newer version and gives its
        /// date. The check downloads and extracts into the Server folder, and that folder is then
        /// copied over the rules root. The constructor calls this with a null sender, which skips
        /// the success message.
        /// </summary>
        private void btnDownloadRules_Click(object sender, RoutedEventArgs e)
        {
            string newServerRulesDate;
            if (!CheckForNewerServerRules(out newServerRulesDate) || string.IsNullOrEmpty(newServerRulesDate))
            {
                MessageBox.Show("Did not find a newer version of the RSA Rules to install.", "RSA-911 Edit Checker", MessageBoxButton.OK, MessageBoxImage.Information);
                SetButtonVisibility();
                return;
            }
            if (!Directory.Exists(RSARulesRoot))
            {
                Directory.CreateDirectory(RSARulesRoot);
            }
            if (!Directory.Exists(RSARulesRoot + RSAEditChecks))
            {
                Directory.CreateDirectory(RSARulesRoot + RSAEditChecks);
            }
            // The Server folder mirrors the rules root, with RSA Edit Checks and any other rule
            // folders inside it, so copying it onto the root replaces the installed rules folder
            // by folder.
            Files.DirectoryCopy(RSARulesRoot + "Server", RSARulesRoot, true);
            // Reloads the installed first rule, so the About box and later checks see the new
            // version and date.
            RulesEngine.ReadFirstRule(RSARulesRoot + RSAEditChecks + "\\" + RSAFirstRuleFile);
            if (sender != null)
            {
                MessageBox.Show("Rules successfully downloaded and installed to " + RSARulesRoot, "RSA-911 Edit Checker");
            }
            SetButtonVisibility();
        }

        /// <summary>
        /// Fetches the rule zip from the website or, when the site is unreachable, copies the
        /// configured backup zip from the rules root. It extracts the zip into Server and compares
        /// the first rule's modified date with the installed one. Returns true, with the server
        /// date in the out value, when the server date is later or the local date does not parse.
        /// If the local date is empty, any parsable server date counts as newer; equal dates return
        /// false.
        /// </summary>
        private bool CheckForNewerServerRules(out string newServerRulesDate)
        {
            bool onlineRulesExist = !string.IsNullOrEmpty(Files.RulesWebsiteURL) && RemoteFileExists(Files.RulesWebsiteURL);
            string filePathOfLocalZipRulesFile = Path.Combine(RSARulesRoot, Files.LocalRulesZipFileToLoadAsBackup);
            bool localZipRulesFileExists = !string.IsNullOrEmpty(Files.LocalRulesZipFileToLoadAsBackup) && Files.FileExists(filePathOfLocalZipRulesFile);
            string serverZipFilePath = RSARulesRoot + "ServerRules.zip";
            newServerRulesDate = string.Empty;
            logger.Info("Starting check for newer server rules.");
            // This message appears whenever the website is unavailable, even when the local backup
            // zip is then used.
            if (!onlineRulesExist)
            {
                MessageBox.Show(string.Format("The Rules file is not available on the Rules website: {0}\n\nCannot check for the latest rules online, but looking locally for an updated zip file at {1}.", Files.RulesWebsiteURL, filePathOfLocalZipRulesFile), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            if (!onlineRulesExist && !localZipRulesFileExists)
            {
                MessageBox.Show(string.Format("A local rules zip file is not available at: {0}\n\nCannot check for newer rules there either.", filePathOfLocalZipRulesFile), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // From here on the buttons stay disabled until SetButtonVisibility below, except on
            // the early error returns.
            DisableAllButtons();
            logger.Info(string.Format("Checking to see if there's an existing server rules zip file that should be deleted first at: {0}", serverZipFilePath));
            try
            {
                File.Exists(serverZipFilePath);
            }
            catch (Exception ex)
            {
                logger.Error(ex, string.Format("Error checking for existing server rules zip file at: {0}", serverZipFilePath));
                MessageBox.Show(string.Format("Error checking for existing server rules zip file at: {0}\n\n{1}", serverZipFilePath, ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            // The old ServerRules.zip is removed before the new one is written; failing to delete
            // it ends the check with false.
            if (File.Exists(serverZipFilePath))
            {
                logger.Info(string.Format("Attempting to delete the existing server rules zip file: {0}", serverZipFilePath));
                if (!DeleteFileWithRetries(serverZipFilePath, 3, 1000))
                {
                    logger.Error(string.Format("Failed to delete the existing server rules zip file: {0}", serverZipFilePath));
                    MessageBox.Show(string.Format("Failed to delete the existing server rules zip file: {0}\n\nPlease close any applications that may be using this file and try again.", serverZipFilePath), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
            }
            if (onlineRulesExist)
            {
                logger.Info(string.Format("Downloading rules from URL: {0} to local file: {1}", Files.RulesWebsiteURL, serverZipFilePath));
                using (WebClient webClient = new WebClient())
                {
                    if (!Directory.Exists(RSARulesRoot))
                    {
                        Directory.CreateDirectory(RSARulesRoot);
                    }
                    try
                    {
                        webClient.DownloadFile(Files.RulesWebsiteURL, serverZipFilePath);
                    }
                    catch (Exception ex)
                    {
                        string downloadError = string.Format("Error downloading rules from URL: {0} to local file: {1}", Files.RulesWebsiteURL, serverZipFilePath);
                        logger.Error(ex, downloadError);
                        MessageBox.Show(string.Format("{0}\n\n{1}", downloadError, ex.Message), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                }
            }
            else
            {
                logger.Info(string.Format("Using local rules zip file: {0} to copy to {1}", filePathOfLocalZipRulesFile, serverZipFilePath));
                // Overwrites any ServerRules.zip still present; the backup zip itself is left in
                // place.
                File.Copy(filePathOfLocalZipRulesFile, serverZipFilePath, true);
            }
            logger.Info(string.Format("Attempting to extract rules from zip file: {0} to folder: {1}", serverZipFilePath, RSARulesRoot + "Server\\"));
            // Extracts into RSARulesRoot + "Server\", overwriting existing files, with up to three
            // attempts one second apart.
            if (!ExtractRulesZipFileWithRetries(serverZipFilePath, RSARulesRoot, 3, 1000))
            {
                logger.Error(string.Format("Failed to extract rules from zip file: {0} to folder: {1}", serverZipFilePath, RSARulesRoot + "Server\\"));
                MessageBox.Show(string.Format("Failed to extract rules from zip file: {0}\n\nPlease check the file and try again.", serverZipFilePath), "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            logger.Info(string.Format("Checking first server rule file: {0} for version and modified date", RSARulesRoot + "Server\\" + RSAEditChecks + "\\" + RSAFirstRuleFile));
            RulesXml.RsaRules firstRule = RulesEngine.ReadServerFirstRule(RSARulesRoot + "Server\\" + RSAEditChecks + "\\" + RSAFirstRuleFile);
            SetButtonVisibility();
            DateTime firstRuleModifiedDate;
            DateTime localRulesModifiedDate;
            // An unparsable server date counts as "no newer rules", even though the files are
            // already extracted into Server.
            if (!DateTime.TryParse(firstRule.ModifiedDate, out firstRuleModifiedDate))
            {
                logger.Error(string.Format("Failed to parse server rules modified date: {0}", firstRule.ModifiedDate));
                return false;
            }
            if (!DateTime.TryParse(RulesXml.RSARulesModifiedDate, out localRulesModifiedDate) || firstRuleModifiedDate > localRulesModifiedDate)
            {
                logger.Info(string.Format("New server rules version found with modified date: {0}", firstRule.ModifiedDate));
                newServerRulesDate = firstRule.ModifiedDate;
                return true;
            }
            logger.Info(string.Format("No newer server rules version found. Current local rules modified date: {0}", RulesXml.RSARulesModifiedDate));
            return false;
        }

        /// <summary>
        /// Tries up to maxRetries times and returns false only when every attempt threw. A missing
        /// file counts as success, and a successful attempt still waits delayMilliseconds before
        /// returning, so the defaults take at least one second and at most three.
        /// </summary>
        private bool DeleteFileWithRetries(string filePath, int maxRetries = 3, int delayMilliseconds = 1000)
        {
            int retries = 0;
            while (retries < maxRetries)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                    Thread.Sleep(delayMilliseconds);
                    break;
                }
                catch (Exception e)
                {
                    retries = retries + 1;
                    logger.Error(e, string.Format("Attempt {0} to delete file {1} failed. Retrying...", retries, filePath));
                    Thread.Sleep(delayMilliseconds);
                }
            }
            if (retries == maxRetries)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each attempt either finds no zip or throws; both count as a failed attempt and wait
        /// delayMilliseconds before the next. Retries increase only on failure, so a success on the
        /// third of three attempts still returns true.
        /// </summary>
        private bool ExtractRulesZipFileWithRetries(string zipPath, string rsaRulesRoot, int maxRetries = 3, int delayMilliseconds = 1000)
        {
            int retries = 0;
            while (retries < maxRetries)
            {
                try
                {
                    if (!File.Exists(zipPath))
                    {
                        // A missing zip is retried rather than failed at once, giving a file that
                        // is still being written or synced time to appear.
                        logger.Error(string.Format("The rules zip file: {0} doesn't seem to exist yet, so can't continue, but give it another shot, in case of file sync service possiblly running.", zipPath));
                        retries = retries + 1;
                        Thread.Sleep(delayMilliseconds);
                        continue;
                    }
                    using (ZipArchive zip = ZipFile.OpenRead(zipPath))
                    {
                        this.ExtractToDirectory(zip, rsaRulesRoot + "Server\\", true);
                        zip.Dispose();
                    }
                    break;
                }
                catch (Exception e)
                {
                    logger.Error(e, string.Format("Error extracting rules from zip file: {0} to folder: {1}.  Retrying...", zipPath, rsaRulesRoot + "Server\\"));
                    retries = retries + 1;
                    Thread.Sleep(delayMilliseconds);
                }
            }
            if (retries == maxRetries)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// With overwrite false this uses the framework extraction, which throws if a target file
        /// already exists. Otherwise each entry is written individually with overwriting allowed.
        /// </summary>
        public void ExtractToDirectory(ZipArchive archive, string destinationDirectoryName, bool overwrite)
        {
            if (!overwrite)
            {
                archive.ExtractToDirectory(destinationDirectoryName);
            }
            else
            {
                // The trailing separator makes the prefix test below exact: without it, a root of
                // C:\R\Server would also match C:\R\Server2.
                string destinationRoot = Path.GetFullPath(destinationDirectoryName);
                if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    destinationRoot = destinationRoot + Path.DirectorySeparatorChar;
                }
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string destinationPath = Path.GetFullPath(Path.Combine(destinationRoot, entry.FullName));
                    // An entry name such as ..\x.xml resolves outside the root and throws, which
                    // the retry loop in ExtractRulesZipFileWithRetries catches and logs.
                    if (!destinationPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException(string.Format("Zip entry {0} would be extracted outside the destination folder: {1}", entry.FullName, destinationRoot));
                    }
                    string directory = Path.GetDirectoryName(destinationPath);
                    if (!Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }
                    // Entries with an empty Name are folder entries; they only need the directory
                    // created above.
                    if (entry.Name != "")
                    {
                        entry.ExtractToFile(destinationPath, true);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the checkbox list from the rule folders and sets the window as its own
        /// DataContext so the XAML can bind to TheList. If the RSA Edit Checks folder is missing it
        /// returns early, leaving TheList as it was, which is null on the first call.
        /// </summary>
        public void CreateCheckBoxList()
        {
            if (!Directory.Exists(RSARulesRoot + RSAEditChecks))
            {
                return;
            }
            TheList = new ObservableCollection<BoolStringClass>();
            // The installed RSA Edit Checks folder always comes first, under the caption "Latest
            // RSA Edit Checks"; every checkbox starts unchecked.
            TheList.Add(new BoolStringClass
            {
                TheText = RSAEditChecksCheckboxText,
                TheValue = Path.GetFileName(Path.GetDirectoryName(RSAEditChecks + "\\*.*")),
                Checked = false
            });
            foreach (string e in Directory.GetDirectories(RSARulesRoot))
            {
                // Appending \*.* and taking GetDirectoryName then GetFileName yields the folder's
                // own name, for example C:\Docs\Rules\Custom gives Custom. RSA Edit Checks is
                // already listed, and Server only holds the downloaded copy, so both are skipped.
                if (Path.GetFileName(Path.GetDirectoryName(e + "\\*.*")) != RSAEditChecks && Path.GetFileName(Path.GetDirectoryName(e + "\\*.*")) != "Server")
                {
                    TheList.Add(new BoolStringClass
                    {
                        TheText = Path.GetFileName(Path.GetDirectoryName(e + "\\*.*")),
                        TheValue = Path.GetFileName(Path.GetDirectoryName(e + "\\*.*")),
                        Checked = false
                    });
                }
            }
            this.DataContext = this;
        }

        private void CheckBoxZone_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void chkboxHeaderRow_Checked(object sender, RoutedEventArgs e)
        {
        }

        private void chkboxGenerate_Checked(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Shows and records the message and marks the exception handled so the application keeps
        /// running. It then restores the buttons for the current runState and hides the progress
        /// bar, in case the exception interrupted a run.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Only the first inner exception's message is included; deeper inner exceptions are
            // not reported.
            string exceptionMessage = e.Exception.Message != null ? e.Exception.Message : "No exception message found";
            string innerExceptionMessage = e.Exception.InnerException != null ? e.Exception.InnerException.Message : "No inner exception found.";
            string fullMessage = string.Format("An unhandled exception occurred: {0}", exceptionMessage + "\nInner exception: " + innerExceptionMessage);
            MessageBox.Show(fullMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            WriteEvent(fullMessage);
            e.Handled = true;
            SetButtonVisibility();
            pbRun.IsIndeterminate = false;
            pbRun.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Creating an event source needs administrative rights, so the first call on a machine
        /// without the "Application" source can fail; that failure is only logged. Each call writes
        /// two entries, the second tagged as an error with event id 234.
        /// </summary>
        private void WriteEvent(string errorMessage)
        {
            string eventLogName = "Application";
            string eventLogSource = "Application";
            try
            {
                if (!EventLog.SourceExists(eventLogName))
                {
                    EventLog.CreateEventSource(eventLogName, eventLogSource);
                }
                EventLog.WriteEntry(eventLogName, errorMessage);
                EventLog.WriteEntry(eventLogName, errorMessage, EventLogEntryType.Error, 234);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to write to the event log");
            }
        }
    }
}
