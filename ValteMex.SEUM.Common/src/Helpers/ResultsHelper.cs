/*
 * Packages the outcome of a playback run into a zip archive in a results folder under the common
 * application data folder. SaveResults picks a file name that is not yet taken and has
 * SequenceResultsWriter write the results to that .xml file. It also saves the page HTML, but only
 * for a failed run. It then zips those files together with every log file in the folder through
 * ZipResults and deletes the XML and HTML, which leaves the zip and the logs. The return value is
 * the path of the zip.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ValteMex.SEUM.Common.Player;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValteMex.SEUM.Common.Helpers
{
    public static class ResultsHelper
    {
        #region Nonstatic members
        #endregion
        #region Static members
        public static string SequenceResultsFolderPath
        {
            get
            {
                // Computed on each access, so the path follows the machine's common application
                // data folder.
                string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                path = Path.Combine(path, "ValteMex/WTW/RecorderResults");
                return path;
            }
        }
        #endregion
        #region Public methods
        #region Save results
        public static string SaveResults(Guid clientID, EventArgs<RunResult> args, string htmlSource, int successfulPlaybacks, int failedPlaybacks, string emailInfo, string version)
        {
            if (args == null) throw new ArgumentNullException("args");
            if (htmlSource == null) throw new ArgumentNullException("htmlSource");
            if (version == null) throw new ArgumentNullException("version");

            // The results file goes directly into SequenceResultsFolderPath, so resultsFolder
            // below is that same folder.
            var resultsPath = GetNewResultsFile(args.Object.Recording.Name);
            
            var resultsFolder = Path.GetDirectoryName(resultsPath);
            if(!Directory.Exists(resultsFolder))
                Directory.CreateDirectory(resultsFolder);

            SequenceResultsWriter.SaveResults(resultsPath, clientID, args, successfulPlaybacks, failedPlaybacks, emailInfo, version);

            var mainFiles = new List<string>();
            mainFiles.Add(resultsPath);

            // Only a null htmlSource throws. An empty one just means no page source is saved, and
            // a successful run never stores it.
            if (!string.IsNullOrEmpty(htmlSource))
            {
                if (!args.Object.Successful)
                {
                    var sourcePath = Path.ChangeExtension(resultsPath, ".html");
                    File.WriteAllText(sourcePath, htmlSource, Encoding.UTF8);
                    mainFiles.Add(sourcePath);
                }
            }
            // Log files come from the results folder itself. They are added to the archive but not
            // deleted afterwards.
            var logFiles = Directory.GetFiles(SequenceResultsFolderPath, "*.log*").ToList();

            // A random name gives each archive its own file, separate from the name derived from
            // the recording.
            var zipFileName = Path.Combine(resultsFolder, Path.GetRandomFileName() + ".zip");
            ZipResults(SequenceResultsFolderPath, zipFileName, mainFiles.Concat(logFiles));

            // Only the XML and HTML are removed, and only after they have been written into the
            // archive.
            mainFiles.ForEach(File.Delete);

            return zipFileName;
        }

        private static string GetNewResultsFile(string recordingName)
        {
            string resultsPath = SequenceResultsFolderPath;
            
            // Builds a regex character class of every character not allowed in file names and
            // strips those characters. On Windows, for example, 'Login: step/1' becomes 'Login
            // step1'.
            string invalidChars = "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]";
            Regex containsABadCharacter = new Regex(invalidChars, RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.Singleline);
            recordingName = containsABadCharacter.Replace(recordingName, string.Empty);

            string fileName = recordingName + ".xml";
            string filePath = Path.Combine(resultsPath, fileName);
            int idx = 1;

            // Appends -1, -2 and so on until the name is free. For example, if Login.xml and
            // Login-1.xml exist, the result is Login-2.xml.
            while (File.Exists(filePath))
            {
                filePath = Path.Combine(resultsPath, recordingName + "-" + idx + ".xml");
                idx++;
            }

            return filePath;
        }
        #endregion
        #region File operations
        public static void ZipResults(string sourceDirectory, string outputFile, IEnumerable<string> files)
        {
            // Entry names are made relative to the parent of sourceDirectory, so they keep the
            // folder name as their first segment. For example, with source C:\Data\Results, the
            // file C:\Data\Results\a.xml is stored as Results\a.xml. Every file must lie under
            // that parent for Remove to work.
            string parentDirectory = Path.GetDirectoryName(sourceDirectory);
            int length = parentDirectory.Length + 1;

            using (var fileStream = File.Create(outputFile))
            {
                using (ZipOutputStream zipOutput = new ZipOutputStream(fileStream))
                {
                    // 9 is the highest compression level.
                    zipOutput.SetLevel(9);

                    foreach (var file in files)
                    {
                        ZipEntry zipEntry = new ZipEntry(file.Remove(0, length));

                        zipOutput.PutNextEntry(zipEntry);

                        // FileShare.ReadWrite allows reading files, such as logs, that another
                        // handle still holds open for writing.
                        using (FileStream inputFileStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            var buffer = new byte[inputFileStream.Length];
                            inputFileStream.Read(buffer, 0, buffer.Length);
                            zipOutput.Write(buffer, 0, buffer.Length);
                        }
                    }

                    zipOutput.Finish();
                    zipOutput.Flush();
                }
            }
        }
        #endregion
        #endregion
    }
}
