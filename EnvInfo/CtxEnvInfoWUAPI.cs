/*
 * Writes the Windows Update Agent's update history to a CSV file, one row per history entry with
 * its title, date, operation and result code. The agent is reached through late-bound COM via
 * dynamic, so its member names are resolved only at run time. The directory and file get security
 * set through AddDirSecurity and AddFileSecurity. Any exception is traced and swallowed, so the
 * caller gets no exception and may find a partial file or none.
 */
using System;
using System.IO;

namespace EnvInfo
{
    public partial class CtxEnvInfo
    {
/// <summary>
/// Getting microsoft hotfix list from the update history of the Windows Update Agent
/// </summary>
/// <param name="dirPath">directory to export config files</param>
/// <param name="csvFile">export file</param>
        public void GetMSFTHotfixInOneCsvFile_WUAPI(string dirPath, string csvFile)
        {
            TraceLogLine("GetMSFTHotfixInOneCsvFile_WUAPI Enter");
            // Declared outside the try so that the catch can close a writer opened before the
            // failure.
            StreamWriter sw = null;

            try
            {
                Directory.CreateDirectory(dirPath);
                AddDirSecurity(dirPath);

                string dumpFileName = Path.Combine(dirPath, csvFile);
                // A read-only file would make the StreamWriter constructor throw, so the flag is
                // cleared before the file is overwritten.
                if (File.Exists(dumpFileName))
                {
                    FileInfo fi = new FileInfo(dumpFileName);
                    fi.IsReadOnly = false;
                }
                // false means overwrite: any previous export is truncated, not appended to.
                sw = new StreamWriter(dumpFileName, false);

                sw.WriteLine("\"Title\",\"Date\",\"Operation\",\"ResultCode\"");

                dynamic session = Activator.CreateInstance(Type.GetTypeFromProgID("Microsoft.Update.Session", true));
                dynamic searcher = session.CreateUpdateSearcher();
                int count = searcher.GetTotalHistoryCount();
                // QueryHistory is called only when history exists; with zero entries the file
                // holds just the header row.
                if (count > 0)
                {
                    foreach (dynamic entry in searcher.QueryHistory(0, count))
                    {
                        DateTime date = entry.Date;
                        int operation = entry.Operation;
                        int resultCode = entry.ResultCode;
                        // The title is passed through ConvertToCsv, the date uses a fixed 24-hour
                        // year-month-day pattern with the invariant culture so output does not
                        // depend on locale, and operation and result code are written as raw
                        // integers.
                        sw.WriteLine(String.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                                "{0},{1},{2},{3}",
                                ConvertToCsv((string)entry.Title),
                                date.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                                operation, resultCode));
                    }
                }

                sw.Close();
                // Runs only when every row was written; on an exception the catch closes the
                // writer and this step is skipped.
                AddFileSecurity(dumpFileName);
            }
            catch (Exception ex)
            {
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                if (sw != null) sw.Close();
            }

            TraceLogLine("GetMSFTHotfixInOneCsvFile_WUAPI Exit");
        }
    }
}
