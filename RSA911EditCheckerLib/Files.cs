/*
 * Loads comma-separated extract and FIPS code files into DataTables of string columns named
 * Element1, Element2 and so on, and finds rule folders and XML rule files on disk. Both CSV
 * readers work the same way. The first data row sets the column count, empty fields become nulls,
 * and any exception becomes an error message instead of being thrown. The extract path and rules
 * folder are kept in static properties shared across the process, so a null file name reuses the
 * last path set. The directory helpers list the top-level rule folders, gather the XML files
 * beneath one folder, and copy a folder tree recursively.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Microsoft.VisualBasic.FileIO;

namespace RSA911EditCheckerLib
{
    public class Files
    {
        /// <summary>
        /// Shared by CsvFilePath and ReadCsvFile, which overwrites it whenever it receives a
        /// non-null file name.
        /// </summary>
        private static string csvFilePath;
        private static string rsaRulesFolder;

        public static string CsvFilePath
        {
            get { return csvFilePath; }
            set { csvFilePath = value; }
        }

        public static string RsaRulesFolder
        {
            get { return rsaRulesFolder; }
            set { rsaRulesFolder = value; }
        }

        public static string RulesWebsiteURL { get; set; }

        public static string LocalRulesZipFileToLoadAsBackup { get; set; }

        /// <summary>
        /// Returns whatever was loaded even on failure, so callers must check errorMessage, where
        /// an empty string means success. A null fileName falls back to CsvFilePath.
        /// </summary>
        public static DataTable ReadCsvFile(string fileName, bool containsHeaderRow, out string errorMessage)
        {
            var csvFileData = new DataTable();
            errorMessage = String.Empty;

            if (fileName != null)
            {
                csvFilePath = fileName;
            }

            try
            {
                using (var parser = new TextFieldParser(csvFilePath))
                {
                    parser.SetDelimiters(new string[] { "," });
                    // Quoted fields may contain commas, so "a,b" in quotes stays a single value.
                    parser.HasFieldsEnclosedInQuotes = true;

                    // Preparing instance to storage records data
                    string[] currentRow = parser.ReadFields();
                    if (containsHeaderRow)
                    {
                        // The header row is skipped, not used for column names. If the file holds
                        // only a header, currentRow becomes null, the indexing below throws, and
                        // the catch reports the file as corrupt.
                        currentRow = parser.ReadFields();
                    }
                    //Try to Determine if the file is a valid RSA file
                    if (!Int32.TryParse(currentRow[0], out int year) || year < 2020)
                    {
                        // A first field of "2019", or a non-numeric title such as an unflagged
                        // header, ends the load here with no columns added.
                        errorMessage = "Not a valid RSA-911 Extract File, first column not 2020 or later";
                        return csvFileData;
                    }

                    // Adding rows into DataTable
                    int i = 1;
                    // The column count comes from the first data row, so three fields give
                    // Element1 to Element3. These are the names the Sql table builder and the rule
                    // queries rely on.
                    foreach (string str in currentRow)
                    {
                        // "Element" is the column name that will be used when data is imported into database
                        DataColumn col = new DataColumn("Element" + i++, typeof(string));
                        col.AllowDBNull = true;
                        csvFileData.Columns.Add(col);
                    }

                    while (true)
                    {
                        for (int j = 0; j < currentRow.Length; j++)
                        {
                            // Blank fields become nulls so they load as database NULL rather than
                            // empty strings; a row "2021,,4" stores "2021", null and "4".
                            if (currentRow[j] == "")
                            {
                                currentRow[j] = null;
                            }
                        }

                        // A row with more fields than the first data row throws here and ends the
                        // load through the catch, keeping the rows added so far. A shorter row
                        // leaves its remaining columns null.
                        csvFileData.Rows.Add(currentRow);

                        if (parser.EndOfData)
                        {
                            break;
                        }

                        currentRow = parser.ReadFields();
                    }
                }
            }
            catch
            {

                // Every exception lands here, including a missing file, and all of them get this
                // one message.
                errorMessage = "RSA-911 Extract File is corrupt";
            }

            return csvFileData;
        }

        /// <summary>
        /// Parses the same way as ReadCsvFile, without the year check or the shared path.
        /// </summary>
        public static DataTable ReadFIPSCodeCsvFile(string fileName, bool containsHeaderRow, out string errorMessage)
        {
            var csvFIPSCodeData = new DataTable();
            errorMessage = String.Empty;

            try
            {
                using (var parser = new TextFieldParser(fileName))
                {
                    parser.SetDelimiters(new string[] { "," });
                    parser.HasFieldsEnclosedInQuotes = true;

                    // Preparing instance to storage records data
                    string[] currentRow = parser.ReadFields();
                    if (containsHeaderRow)
                    {
                        currentRow = parser.ReadFields();
                    }

                    // Adding rows into DataTable
                    int i = 1;
                    foreach (string str in currentRow)
                    {
                        DataColumn col = new DataColumn("Element" + i++, typeof(string));
                        col.AllowDBNull = true;
                        csvFIPSCodeData.Columns.Add(col);
                    }

                    while (true)
                    {
                        for (int j = 0; j < currentRow.Length; j++)
                        {
                            if (currentRow[j] == "")
                            {
                                currentRow[j] = null;
                            }
                        }

                        csvFIPSCodeData.Rows.Add(currentRow);

                        if (parser.EndOfData)
                        {
                            break;
                        }

                        currentRow = parser.ReadFields();
                    }
                }
            }
            catch
            {
                errorMessage = "FIPS Code File is corrupt";
            }

            return csvFIPSCodeData;
        }

        /// <summary>
        /// Returns full paths of the immediate subfolders only. ProcessRules later uses each
        /// folder's own name as the Edit Type of its results.
        /// </summary>
        public static List<string> GetRsaEditCheckFolders(string RSARuleRootFolder)
        {
            List<string> rsaEditCheckFolders = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(RSARuleRootFolder);
            DirectoryInfo[] directories = dir.GetDirectories("*.*", System.IO.SearchOption.TopDirectoryOnly);
            foreach (var directory in directories)
            {
                rsaEditCheckFolders.Add(directory.FullName);
            }
            return rsaEditCheckFolders;
        }

        /// <summary>
        /// Searches all nested folders, so rule files at any depth under rulesFolder are returned.
        /// </summary>
        public static List<string> GetRsaEditCheckFiles(string rulesFolder)
        {
            List<string> rsaEditCheckFiles = new List<string>();
            DirectoryInfo dir = new DirectoryInfo(rulesFolder);
            FileInfo[] files = dir.GetFiles("*.xml", System.IO.SearchOption.AllDirectories);
            foreach (var file in files)
            {
                rsaEditCheckFiles.Add(file.FullName);
            }
            return rsaEditCheckFiles;
        }

        public static bool FileExists(string file)
        {
            if (File.Exists(file))
            {
                return true;
            }
            return false;
        }

        public static bool DirectoryExists(string directory)
        {
            if (Directory.Exists(directory))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies every file of sourceDirName into destDirName, replacing files of the same name,
        /// and recurses into subfolders when copySubDirs is true. It throws
        /// DirectoryNotFoundException when the source is missing.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            // Get the subdirectories for the specified directory.
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
            }

            // Subfolders are listed before the destination is created, so a destination placed
            // directly inside the source is not copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();

            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // File.Delete does nothing for a missing file, so this delete followed by a
                // non-overwriting copy handles both new and existing files.
                File.Delete(temppath);
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }
}
