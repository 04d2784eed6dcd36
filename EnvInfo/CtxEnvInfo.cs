/*
 * Gathers diagnostic data from the local Windows machine into CSV files under one output folder,
 * and writes progress and errors to a timestamped text log. The constructor opens the log and
 * reads per-log day counts from an optional XML config. Collect then starts five threads that each
 * run one or two Collect* methods, waits for them up to a shared deadline, and closes the log.
 * Each Collect* method picks a subfolder and file name and calls a feature method. The feature
 * methods read registry keys, file listings or WMI results and turn each item into one CSV row
 * through ConvertToCsv. Finished CSVs and the final log are marked read-only, so every writer
 * clears that flag before reopening a file, and static locks guard the log writer and the shared
 * WMI objects that several threads use at once.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Management;
using System.Xml;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security;

namespace EnvInfo
{
    public partial class CtxEnvInfo
    {
        /// <summary>
        /// Overall time budget for Collect: one minute, measured from when all threads have started
        /// and shared across all of the Join calls.
        /// </summary>
        private static TimeSpan timeout = new TimeSpan(0,1,0);
        /// <summary>
        /// Per-enumeration timeout passed to WMI through EnumerationOptions: 58 seconds, just under
        /// the one-minute Collect deadline.
        /// </summary>
        private static TimeSpan timeoutWMI = new TimeSpan(0, 0, 58);

        /// <summary>
        /// These locks are static, so they serialize access across every instance of the class, not
        /// only within one object.
        /// </summary>
        private static object lock_log = new Object();  //used to sync log write
        private static object lock_mos = new Object();  //used to sync use of mos
        private static object lock_mc = new Object();   //used to sync use of mc


        /// <summary>
        /// Path of the XML config, stored only when the file exists. CollectRegistryHives passes it
        /// on, and a null value there makes the registry export use its built-in key table.
        /// </summary>
        private string configFile = null;
        /// <summary>
        /// Root output folder. It stays null only when the constructor returned early, and then
        /// Collect does nothing.
        /// </summary>
        private string dirPath = null;
        /// <summary>
        /// Shared run log, opened with AutoFlush. When it is null, every Trace method does nothing.
        /// </summary>
        private StreamWriter log = null;
        /// <summary>
        /// int.TryParse stores 0 when a config Days attribute is missing or not a number. The
        /// event-log methods turn a count of 0 into a start time of tomorrow's midnight.
        /// </summary>
        private int daysAppEvntLog = 1; // capture 1 day events by default
        private int daysSysEvntLog = 1; // capture 1 day events by default
        private int daysSecuEvntLog = 1; // capture 1 day events by default

        /// <summary>
        /// One searcher and one class object are reused by all threads. GetWMIObjectsInOneCsvFile
        /// holds lock_mos and its _v2 variant holds lock_mc while they set these up and start a
        /// query. Both objects are created in the constructor, inside the branch where a config
        /// path is given.
        /// </summary>
        private ManagementObjectSearcher mos;
        private ManagementClass mc;
        
/// <summary>
/// Hook for adjusting directory security; currently does nothing.
/// </summary>
/// <param name="dirName">directory name</param>
        public static void AddDirSecurity(string dirName)
        {
        }

/// <summary>
/// Mark the file as read-only.
/// </summary>
/// <param name="fileName">file name</param>
        public static void AddFileSecurity(string fileName)
        {

            // Reads the current attributes first, so ReadOnly is added with a bitwise OR and flags
            // such as Hidden or Archive are kept. The file must exist, otherwise GetAttributes
            // throws to the caller.
            FileAttributes attributes = File.GetAttributes(fileName);
            File.SetAttributes(fileName, attributes | FileAttributes.ReadOnly);
        }

//----------------------------------------------------
//              Constructor
//-----------------------------------------------------

/// <summary>
/// Default constructor
/// </summary>
/// <param name="dir">log directory</param>
/// <param name="config"> config file</param>
        public CtxEnvInfo(string dir, string config)
        {
            // Any failure while preparing the folder or the log ends the constructor early.
            // dirPath, the config settings and the WMI objects are then never set.
            try
            {
                //Log file
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                    AddDirSecurity(dir);
                }

                // The log name is fixed, so each run replaces the previous run's log in the same
                // folder.
                String logPath = Path.Combine(dir, "EnvInfo.log");
                if (File.Exists(logPath))
                {
                    FileInfo fi = new FileInfo(logPath);
                    // Collect leaves the log read-only at the end of a run. The flag is cleared
                    // here so the StreamWriter below can overwrite the file instead of failing
                    // with an access error.
                    fi.IsReadOnly = false;
                }

                // append false truncates the old log. AutoFlush pushes every entry to disk at
                // once, so entries survive even if worker threads are still running when the
                // process ends.
                log = new StreamWriter(logPath, false);
                log.AutoFlush = true;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return;
            }
            
            // A null dir has already failed above, because CreateDirectory throws on null, so dir
            // is set whenever this point is reached.
            if (dir != null)
            {
                dirPath = dir;
            }

            if (config != null)
            {
                if (File.Exists(config))
                {
                    // TraceLogLine writes from here on because the log was opened above.
                    TraceLogLine("Use Config");
                    configFile = config;
                    XmlTextReader xmlReader = null;
                    try
                    {
                        xmlReader = new XmlTextReader(configFile);

                        // Scans every element in document order and considers only those whose
                        // CommandType is WMI_EVENTLOG. Their Text picks which day count the Days
                        // attribute replaces, and a later matching element overwrites an earlier
                        // one. Example: Text="System Event Log" with Days="7" sets daysSysEvntLog
                        // to 7.
                        while (xmlReader.Read())
                        {
                            if ((xmlReader.NodeType == XmlNodeType.Element) && xmlReader.GetAttribute("CommandType") == "WMI_EVENTLOG")
                            {
                                switch (xmlReader.GetAttribute("Text"))
                                {
                                    case "Application Event Log":
                                        // If Days is absent or not numeric, TryParse still writes
                                        // 0 into the field, replacing the default of 1.
                                        int.TryParse(xmlReader.GetAttribute("Days"), out daysAppEvntLog);
                                        TraceLogLine("ApplicationEventLog Days = " + daysAppEvntLog.ToString());
                                        break;
                                    case "System Event Log":
                                        int.TryParse(xmlReader.GetAttribute("Days"), out daysSysEvntLog);
                                        TraceLogLine("SystemEventLog Days = " + daysSysEvntLog.ToString());
                                        break;
                                    case "Security Event Log":
                                        int.TryParse(xmlReader.GetAttribute("Days"), out daysSecuEvntLog);
                                        TraceLogLine("SecurityEventLog Days = " + daysSecuEvntLog.ToString());
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A parse error stops reading at that element. Day counts set by earlier
                        // elements keep their values.
                        TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                        TraceLogLine("dir: {0}, config: {1}", dir, config);
                    }
                    finally
                    {
                        // Closing in finally releases the config file handle whether parsing ended
                        // normally or by an exception.
                        if (xmlReader != null) xmlReader.Close();
                    }
                }
                else
                {    //use default
                    TraceLogLine("Use Default");
                    TraceLogLine("ApplicationEventLog Days = " + daysAppEvntLog.ToString());
                    TraceLogLine("SystemEventLog Days = " + daysSysEvntLog.ToString());
                    TraceLogLine("SecurityEventLog Days = " + daysSecuEvntLog.ToString());

                }

                // Created whether or not the config file existed. These are the shared objects
                // that the WMI helpers configure under lock.
                mos = new ManagementObjectSearcher();
                mc = new ManagementClass();

            }
            
        }
//-----------------------------------------------------------------------------
// Utility methods
//-----------------------------------------------------------------------------

/// <summary>
/// Convert string to csv format
/// </summary>
/// <param name="strTmp">input string</param>
/// <returns>converted csv string</returns>
        public string ConvertToCsv(string strTmp)
        {
            // Always true, so each special character found below marks the whole value for
            // quoting.
            bool bQuoted = true;  // a value that needs to be quoted

            // Null maps to an empty field rather than an exception, so callers can pass registry
            // or WMI values without checking them first.
            if (strTmp == null) return "";


            // A capacity of twice the input length covers the worst case, where every character is
            // a quote and gets doubled.
            StringBuilder sb = new StringBuilder(strTmp.Length * 2);
            try
            {
                bool found = false;

                for (int i = 0; i < strTmp.Length; i++)
                {
                    char c = strTmp[i];
                    // Commas and newlines are kept as they are. Quoting the whole field is what
                    // keeps them inside one CSV cell.
                    if (c == ',' || c == '\n')
                    {
                        found |= bQuoted;
                        sb.Append(c);
                    }
                    else if (c == '"')
                    {
                        found |= bQuoted;
                        // A quote is escaped by doubling it, the usual CSV rule. Example: input
                        // a"b,c ends as "a""b,c" once the surrounding quotes are added below.
                        sb.Append("\"\"");
                    }
                    else if (c == '\r')
                    {
                        // A carriage return also forces quoting, whether or not it is the last
                        // character.
                        if ((i + 1) == strTmp.Length)
                        {
                            found |= bQuoted;
                            sb.Append(c);
                        }
                        else
                        {
                            found |= bQuoted;
                            sb.Append(c);
                        }

                    }
                    else
                    {
                        sb.Append(c);
                    }

                }

                // Surrounding quotes are added once, after the scan. The result is either the
                // input unchanged (abc stays abc) or one quoted field.
                if (found)
                {
                    sb.Insert(0, '"');
                    sb.Append('"');
                }
            }
            catch (Exception ex)
            {
                // On any failure an empty field is returned, so the caller's row keeps its column
                // count.
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("strTmp: {0}", strTmp);
                return "";
            }

            return sb.ToString();

        }

/// <summary>
/// Open a remote registrykey
/// </summary>
/// <param name="strMachine">name of the machine</param>
/// <param name="strHive">hive key name</param>
/// <param name="strKeyName">the sub key name</param>
/// <returns>RegistryKey object</returns>
        public RegistryKey GetOpenKey(string strMachine, string strHive, string strKeyName)
        {
            // Opens a key on the named machine through the remote registry API. A hive name
            // outside the five listed gives null, and so does a subkey that does not exist.
            RegistryKey regKey = null;
            try
            {
                switch (strHive)
                {
                    case @"HKEY_CLASSES_ROOT":
                        // The base key returned by OpenRemoteBaseKey is not kept. Only the
                        // read-only subkey goes back to the caller, who must close it.
                        regKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.ClassesRoot, strMachine).OpenSubKey(strKeyName, false);
                        break;
                    case @"HKEY_LOCAL_MACHINE":
                        regKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, strMachine).OpenSubKey(strKeyName, false);
                        break;

                    case @"HKEY_CURRENT_USER":
                        regKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentUser, strMachine).OpenSubKey(strKeyName, false);
                        break;

                    case @"HKEY_USERS":
                        regKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.Users, strMachine).OpenSubKey(strKeyName, false);
                        break;

                    case @"HKEY_CURRENT_CONFIG":
                        regKey = RegistryKey.OpenRemoteBaseKey(RegistryHive.CurrentConfig, strMachine).OpenSubKey(strKeyName, false);
                        break;

                    default:
                        regKey = null;
                        break;

                }
            }
            catch (Exception ex)
            {
                // Connection or permission errors are logged together with the arguments and
                // turned into a null result.
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("strMachine: {0}, strHive: {1}, strKeyName:{2}", strMachine, strHive, strKeyName);
                regKey = null;
            }

            return regKey;
        }

/// <summary>
/// Write current registry to a file with the paramere
/// </summary>
/// <param name="regKey">The regisry to dump information from</param>
/// <param name="sw">file stream to be written</param>
        public void WriteRegistryToCsvFile(RegistryKey regKey, StreamWriter sw)
        {
            
            try
            {
                // Writes one CSV row per value of this key, in the order GetValueNames returns
                // them. Subkeys are handled by GetRegistry, not here.
                foreach (string valueName in regKey.GetValueNames())
                {

                    // The value kind decides how the raw value is rendered in the last column.
                    RegistryValueKind valueKind = regKey.GetValueKind(valueName);

                    StringBuilder sbValue = new StringBuilder();
                    string valueTemp = null;




                    switch (valueKind)
                    {
                        case RegistryValueKind.MultiString:
                            {
                                string[] strValues;
                                // A multi-string value is joined with commas and then passed
                                // through ConvertToCsv. For example, the entries a and b become
                                // the quoted field "a,b".
                                strValues = (string[])regKey.GetValue(valueName);

                                bool bFirst = true;
                                foreach (string strValue in strValues)
                                {
                                    sbValue.Append(bFirst ? strValue : "," + strValue);
                                    bFirst = false;
                                }
                                
                                valueTemp = ConvertToCsv(sbValue.ToString());

                            }
                            break;
                        case RegistryValueKind.Binary:
                            {
                                // Binary data becomes a run of two-digit uppercase hex bytes with
                                // no separators. For example, bytes 0x01 and 0xAB become "01AB",
                                // wrapped in quotes by hand.
                                foreach (Byte myByte in (byte[])regKey.GetValue(valueName))
                                    sbValue.AppendFormat("{0:X2}", myByte);
                                valueTemp = "\"" + sbValue.ToString() + "\"";
                            }
                            break;
                        case RegistryValueKind.DWord:
                            {
                                // DWORD values are written as eight hex digits, so 255 becomes
                                // "000000FF". The quotes keep spreadsheet tools from reading the
                                // digits as a number.
                                sbValue.AppendFormat("{0:X8}", regKey.GetValue(valueName));
                                valueTemp = "\"" + sbValue.ToString() + "\"";
                            }
                            break;
                        case RegistryValueKind.QWord:
                            {
                                // QWORD values use sixteen hex digits in the same way.
                                sbValue.AppendFormat("{0:X16}", regKey.GetValue(valueName));
                                valueTemp = "\"" + sbValue.ToString() + "\"";
                            }
                            break;
                        case RegistryValueKind.String:
                        case RegistryValueKind.ExpandString:
                            {
                                // GetValue returns expandable strings with environment variables
                                // already expanded, so the CSV holds the expanded text.
                                sbValue.AppendFormat("{0}", regKey.GetValue(valueName));
                                valueTemp = ConvertToCsv(sbValue.ToString());
                            }
                            break;
                        default:
                            {
                                // Any other kind, such as None or Unknown, is written as the
                                // literal word Other without reading the data.
                                sbValue.AppendFormat("{0}", "Other");
                                valueTemp = sbValue.ToString();
                            }
                            break;
                    }

                    // The first backslash in the full key name splits the hive from the path.
                    // Example: HKEY_LOCAL_MACHINE\Software\Foo gives hive HKEY_LOCAL_MACHINE and
                    // path Software\Foo.
                    int spos = regKey.Name.IndexOf(@"\", StringComparison.Ordinal);

                    if (valueTemp != null)
                    {
                        Encoding enSource, enTarget;
                        enSource = Encoding.Unicode;
                        enTarget = Encoding.ASCII;
                        Byte[] enSourceBytes;
                        Byte[] enTargetBytes;
                        Char[] targetChars;
                        string convertedStr;

                        // Converting from UTF-16 to ASCII replaces every character outside ASCII
                        // with a question mark in the output.
                        enSourceBytes = enSource.GetBytes(valueTemp);

                        enTargetBytes = Encoding.Convert(enSource, enTarget, enSourceBytes);
                        targetChars = new Char[enTarget.GetCharCount(enTargetBytes, 0, enTargetBytes.Length)];
                        enTarget.GetChars(enTargetBytes, 0, enTargetBytes.Length, targetChars, 0);
                        convertedStr = new string(targetChars);

                        // Columns are hive label, key path, value name, value kind and value,
                        // matching the header that GetRegistryDetailInOneCsvFile writes.
                        sw.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                    "{0},{1},{2},{3},{4}",
                                    GetKeyHiveString(regKey.Name.Substring(0, spos)), ConvertToCsv(regKey.Name.Substring(spos + 1)), ConvertToCsv(valueName), valueKind.ToString(), convertedStr));
                        }
                        else
                        {
                            sw.WriteLine(string.Format(System.Globalization.CultureInfo.CurrentCulture,
                                "{0},{1},{2},{3},{4}",
                                GetKeyHiveString(regKey.Name.Substring(0, spos)), ConvertToCsv(regKey.Name.Substring(spos + 1)), ConvertToCsv(valueName), valueKind.ToString(), ""));
                        }


                }

            }
            catch (Exception ex)
            {
                // An exception stops the rest of this key's values. Rows already written stay in
                // the file, and the caller still goes on to the subkeys.
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("regKey: {0}", regKey);
            }
        }

/// <summary>
/// Get the registry hive's string
/// </summary>
/// <param name="hivename">hive key string</param>
/// <returns>registry hive</returns>
        public string GetKeyHiveString(string hivename)
        {
            // Builds a label from HiveKey plus the RegistryHive member name, so HKEY_LOCAL_MACHINE
            // gives HiveKeyLocalMachine. Any other input, including HKEY_PERFORMANCE_DATA, gives
            // HiveKeyUnknow.
            string hiveKey = "HiveKeyUnknow";

            switch (hivename)
            {
                case @"HKEY_CLASSES_ROOT":
                    hiveKey = "HiveKey" + RegistryHive.ClassesRoot.ToString();
                    break;
                case @"HKEY_LOCAL_MACHINE":
                    hiveKey = "HiveKey" + RegistryHive.LocalMachine.ToString();
                    break;

                case @"HKEY_CURRENT_USER":
                    hiveKey = "HiveKey" + RegistryHive.CurrentUser.ToString();
                    break;

                case @"HKEY_USERS":
                    hiveKey = "HiveKey" + RegistryHive.Users.ToString();
                    break;

                case @"HKEY_CURRENT_CONFIG":
                    hiveKey = "HiveKey" + RegistryHive.CurrentConfig.ToString();
                    break;

                default:
                    hiveKey = "HiveKeyUnknow";
                    break;

            }
            return hiveKey;

        }

/// <summary>
/// Get the open regkey
/// </summary>
/// <param name="baseType">hive key string</param>
/// <param name="regNode">registry key sub key</param>
/// <returns>the opened registry key, or null if it does not exist</returns>
        private RegistryKey GetRegistryOpenKey(string baseType, string regNode)
        {
            // Opens a read-only subkey of a local hive, which the caller must close. A missing
            // subkey gives null.
            RegistryKey thisKey = null;
            switch (baseType)
            {
                case @"HKEY_CLASSES_ROOT":
                    thisKey = Registry.ClassesRoot.OpenSubKey(regNode, false);
                    break;
                case @"HKEY_LOCAL_MACHINE":
                    thisKey = Registry.LocalMachine.OpenSubKey(regNode, false);
                    break;

                case @"HKEY_CURRENT_USER":
                    thisKey = Registry.CurrentUser.OpenSubKey(regNode, false);
                    break;

                case @"HKEY_USERS":
                    thisKey = Registry.Users.OpenSubKey(regNode, false);
                    break;

                case @"HKEY_CURRENT_CONFIG":
                    thisKey = Registry.CurrentConfig.OpenSubKey(regNode, false);
                    break;

                case @"HKEY_PERFORMANCE_DATA":
                    thisKey = Registry.PerformanceData.OpenSubKey(regNode, false);
                    break;

                default:
                    thisKey = null;
                    // An unsupported hive name throws instead of returning null, so the caller's
                    // catch block logs the bad name.
                    throw (new System.ArgumentException("Unknown HKEY" + baseType));
            }

            return thisKey;
        }
//-----------------------------------------------------------------------------
// Logging methods
//-----------------------------------------------------------------------------

        private void TraceEx(Exception ex, String strFunc)
        {
            // The Trace methods swallow their own exceptions, so a logging failure never breaks
            // the collection step that called them.
            try
            {
                if (log != null)
                {
                    // lock_log keeps the prefix and message of one entry together when several
                    // worker threads log at the same time.
                    lock (lock_log)
                    {
                        // The timestamp uses local time with milliseconds.
                        log.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": " + strFunc + ": ");
                        log.WriteLine(strFunc +" Exception: " + ex.Message);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes formatted text with no timestamp and no line break, so one log line can be built
        /// in parts.
        /// </summary>
        private void TraceLog(String format, params object[] values)
        {
            try
            {
                if (log != null)
                {
                    lock (lock_log)
                    {
                        log.Write(format, values);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes a standard log line: local timestamp, then the composite-formatted message and a
        /// line break. The format follows string.Format rules, so literal braces in a message must
        /// be doubled.
        /// </summary>
        private void TraceLogLine(String format, params object[] values)
        {
            try
            {
                if (log != null)
                {
                    lock (lock_log)
                    {
                        log.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + ": ");
                        log.WriteLine(format, values);
                    }
                }
            }
            catch
            {
            }
        }




//------------------------------------------------------------------------
//  Feature methods - methods will export information to a csv file
//------------------------------------------------------------------------
/// <summary>
/// Get object instances from query and write to a csv file
/// </summary>
/// <param name="dirPath">directory name in which the csv file will be created</param>
/// <param name="csvFile">file name of the csv file</param>
/// <param name="strScope">scope for the WMI query</param>
/// <param name="strSearch">search conditions</param>
        private void GetWMIObjectsInOneCsvFile(string dirPath, string csvFile, string strScope, string strSearch)
        {
            // Runs a WQL query and writes each returned object as one CSV row. The column set
            // comes from the first object returned.
            TraceLogLine("GetWMIObjectsInOneCsvFile Enter: strScope:{0}, strSearch:{1} ", strScope, strSearch);

            ManagementObjectCollection moc = null;
            StreamWriter sw = null;
            try
            {
                // CreateDirectory does nothing when the folder already exists, so repeated runs
                // reuse it.
                Directory.CreateDirectory(dirPath);
                AddDirSecurity(dirPath);

                String wmiFile = Path.Combine(dirPath, csvFile);
                if (File.Exists(wmiFile))
                {
                    FileInfo fi = new FileInfo(wmiFile);
                    // Clears the read-only flag left by an earlier export so the file can be
                    // overwritten.
                    fi.IsReadOnly = false;
                }


                sw = new StreamWriter(wmiFile, false);
                bool bFirstTime = true;
                ManagementScope ms = new ManagementScope(strScope);
                // The enumeration is forward-only and returns immediately, so results stream in
                // while the loop below reads them instead of being buffered first. The timeout
                // bounds each wait for the next result.
                EnumerationOptions opt = new EnumerationOptions();
                opt.Rewindable = false;
                opt.ReturnImmediately = true;
                opt.Timeout = timeoutWMI;
                

                // The searcher is shared by threads, so setting Scope, Query and Options and
                // calling Get happen as one unit. The enumeration itself runs after the lock is
                // released.
                lock (lock_mos)
                {
                    mos.Scope = ms;
                    mos.Query = new WqlObjectQuery(strSearch);
                    mos.Options = opt;

                    TraceLogLine("Start Getting strScope: {0}, strSearch: {1}", strScope, strSearch);
                    moc = mos.Get();
                    TraceLogLine("End Getting strScope: {0}, strSearch: {1}", strScope, strSearch);
                }


                // Objects arrive from WMI while this loop runs, so slow queries and timeouts
                // surface here and are handled by the catch below.
                foreach (ManagementObject mo in moc)
                {
                    // The header is built only from the first object. Every row then writes system
                    // properties, properties and nine object fields in that same order, and an
                    // empty result leaves a file with no header and no rows.
                    if (bFirstTime)
                    {
                        bFirstTime = false;

                        // Each header name is quoted and followed by a comma, so the nine fixed
                        // names written next continue the same line.
                        foreach (PropertyData pd in mo.SystemProperties)
                        {
                            sw.Write("\"" + pd.Name + "\",");
                        }
                        foreach (PropertyData pd in mo.Properties)
                        {
                            sw.Write("\"" + pd.Name + "\",");
                        }
                        sw.WriteLine("\"Scope\",\"Path\",\"Options\",\"ClassPath\",\"Properties\",\"SystemProperties\",\"Qualifiers\",\"Site\",\"Container\"");
                    }

                    foreach (PropertyData pd in mo.SystemProperties)
                    {
                        // string.Concat turns a null property value into an empty string and any
                        // other value into its ToString text, which ConvertToCsv then escapes.
                        sw.Write(String.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                    "{0},", ConvertToCsv(string.Concat(pd.Value))
                                ));
                    }

                    foreach (PropertyData pd in mo.Properties)
                    {
                        sw.Write(String.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                    "{0},", ConvertToCsv(string.Concat(pd.Value))
                                ));
                    }



                    // The nine trailing columns hold the string forms of the object's own members,
                    // in the order of the fixed header names.
                    sw.WriteLine(String.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                                "{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                ConvertToCsv(string.Concat(mo.Scope)),
                                ConvertToCsv(string.Concat(mo.Path)),
                                ConvertToCsv(string.Concat(mo.Options)),
                                ConvertToCsv(string.Concat(mo.ClassPath)),
                                ConvertToCsv(string.Concat(mo.Properties)),
                                ConvertToCsv(string.Concat(mo.SystemProperties)),
                                ConvertToCsv(string.Concat(mo.Qualifiers)),
                                ConvertToCsv(string.Concat(mo.Site)),
                                ConvertToCsv(string.Concat(mo.Container))
                                ));
                }

                // The writer is closed before the file is marked read-only, and the flag is set
                // last. Only a completed export ends up locked.
                sw.Close();
                moc.Dispose();

                AddFileSecurity(Path.Combine(dirPath, csvFile));

            }
            catch (Exception ex)
            {
                // Cleanup has its own try, so an exception while closing the writer or disposing
                // the results is logged instead of escaping the method.
                try
                {
                    TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                    TraceLogLine("strScope: {0}, strSearch: {1}", strScope, strSearch);
                    if (sw != null) sw.Close();
                    if (moc != null) moc.Dispose();
                }
                catch (Exception ex2)
                {
                    TraceEx(ex2, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                    TraceLogLine("Exiting without closing csv, as it throws exception.");
                }
            }
            
            // The exit line is logged on both the success path and the failure path.
            TraceLogLine("GetWMIObjectsInOneCsvFile Exit: strScope:{0}, strSearch:{1} ", strScope, strSearch);

        }

        // version of GetWMIObjectsInOneCsvFile using ManagementClass
/// <summary>
/// Get object instances from query and write to a csv file
/// </summary>
/// <param name="dirPath">directory name in which the csv file will be created</param>
/// <param name="csvFile">file name of the csv file</param>
/// <param name="strScope">scope for the WMI query</param>
/// <param name="strSearch">search conditions</param>
        private void GetWMIObjectsInOneCsvFile_v2(string dirPath, string csvFile, string strScope, string strSearch)
        {
            // Produces the same export as GetWMIObjectsInOneCsvFile, but enumerates every instance
            // of one WMI class by name through the shared ManagementClass instead of running a WQL
            // query.
            TraceLogLine("GetWMIObjectsInOneCsvFile_v2 Enter: strScope:{0}, strSearch:{1} ", strScope, strSearch);

            ManagementObjectCollection moc = null;
            StreamWriter sw = null;
            try
            {
                Directory.CreateDirectory(dirPath);
                AddDirSecurity(dirPath);

                String wmiFile = Path.Combine(dirPath, csvFile);
                if (File.Exists(wmiFile))
                {
                    FileInfo fi = new FileInfo(wmiFile);
                    fi.IsReadOnly = false;
                }


                sw = new StreamWriter(wmiFile, false);
                bool bFirstTime = true;
                ManagementScope ms = new ManagementScope(strScope);
                EnumerationOptions opt = new EnumerationOptions();
                opt.Rewindable = false;
                opt.ReturnImmediately = true;
                opt.Timeout = timeoutWMI;


                // mc is shared between threads, so its Scope and Path are set and GetInstances is
                // called while holding lock_mc.
                lock (lock_mc)
                {
                    mc.Scope = ms;
                    // Here strSearch is a class name, such as win32_environment, not a query.
                    mc.Path = new ManagementPath(strSearch);


                    TraceLogLine("Start Getting strScope: {0}, strSearch: {1}", strScope, strSearch);
                    moc = mc.GetInstances(opt);
                    TraceLogLine("End Getting strScope: {0}, strSearch: {1}", strScope, strSearch);
                }


                // The row layout matches the query version: header from the first instance, then
                // system properties, properties and nine object fields per row.
                foreach (ManagementObject mo in moc)
                {
                    if (bFirstTime)
                    {
                        bFirstTime = false;

                        foreach (PropertyData pd in mo.SystemProperties)
                        {
                            sw.Write("\"" + pd.Name + "\",");
                        }
                        foreach (PropertyData pd in mo.Properties)
                        {
                            sw.Write("\"" + pd.Name + "\",");
                        }
                        sw.WriteLine("\"Scope\",\"Path\",\"Options\",\"ClassPath\",\"Properties\",\"SystemProperties\",\"Qualifiers\",\"Site\",\"Container\"");
                    }

                    foreach (PropertyData pd in mo.SystemProperties)
                    {
                        sw.Write(String.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                    "{0},", ConvertToCsv(string.Concat(pd.Value))
                                ));
                    }

                    foreach (PropertyData pd in mo.Properties)
                    {
                        sw.Write(String.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                    "{0},", ConvertToCsv(string.Concat(pd.Value))
                                ));
                    }



                    sw.WriteLine(String.Format(
                            System.Globalization.CultureInfo.InvariantCulture,
                                "{0},{1},{2},{3},{4},{5},{6},{7},{8}",
                                ConvertToCsv(string.Concat(mo.Scope)),
                                ConvertToCsv(string.Concat(mo.Path)),
                                ConvertToCsv(string.Concat(mo.Options)),
                                ConvertToCsv(string.Concat(mo.ClassPath)),
                                ConvertToCsv(string.Concat(mo.Properties)),
                                ConvertToCsv(string.Concat(mo.SystemProperties)),
                                ConvertToCsv(string.Concat(mo.Qualifiers)),
                                ConvertToCsv(string.Concat(mo.Site)),
                                ConvertToCsv(string.Concat(mo.Container))
                                ));
                }

                // The writer is closed before the file is marked read-only.
                sw.Close();
                moc.Dispose();

                AddFileSecurity(Path.Combine(dirPath, csvFile));

            }
            catch (Exception ex)
            {
                // Errors are logged with the scope and class name. The partial file is closed and
                // left writable.
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("strScope: {0}, strSearch: {1}", strScope, strSearch);
                if (sw != null) sw.Close();
                if (moc != null) moc.Dispose();
            }

            TraceLogLine("GetWMIObjectsInOneCsvFile_v2 Exit: strScope:{0}, strSearch:{1} ", strScope, strSearch);

        }


/// <summary>
/// Wrapper for collecting registry values
/// </summary>
/// <param name="thisKey">registry key</param>
/// <param name="bGetValue">flag for getting values or not</param>
/// <param name="bRecursive">flag for getting values recursively</param>
/// <param name="sw">output file</param>
// This method is used to recursively retrieve the key-values
// Set boolean "bGetValue" to true, if values to be retrieved along with key
// Set boolean "bRecursive" to true, if the subkey should be parsed recursively, i.e. getting the SubKey of subkeys
        private void GetRegistry(
            RegistryKey thisKey,
            bool bGetValue, bool bRecursive, StreamWriter sw)
        {
            

            // This key's values are written before descending, so rows come in pre-order: a key's
            // values, then each subkey's values in GetSubKeyNames order.
            try
            {
                if (bGetValue)
                {
                    WriteRegistryToCsvFile(thisKey, sw);
                }
            }
            catch (Exception errWriteToFile)
            {
                // A failure while writing this key's values is logged, and the walk still
                // continues into the subkeys.
                TraceLogLine("WriteRegistryToCsvFile:" + errWriteToFile.Message);
            }


            // Without bRecursive, only the starting key's values are exported.
            if (!bRecursive) return;
            
            // Depth-first walk. An exception from GetSubKeyNames itself is not caught here and
            // ends the walk at the caller's catch.
            foreach (string sbk in thisKey.GetSubKeyNames())
            {
                RegistryKey regKey = null;
                try
                {
                    // Subkeys are opened read-only. A key the account cannot read is logged and
                    // skipped instead of ending the walk.
                    regKey = thisKey.OpenSubKey(sbk);
                }
                catch (SecurityException se)
                {
                    TraceEx(se, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                    TraceLogLine("ThisKey: {0}, sbk: {1}", thisKey.ToString(), sbk);
                    if (regKey == null) TraceLogLine("The regKey is null");

                    continue;
                }
                catch (Exception ex)
                {
                    TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                    TraceLogLine("ThisKey: {0}, sbk: {1}", thisKey.ToString(), sbk);
                    continue;
                }

                // A null result, such as a subkey removed after it was listed, is skipped. Each
                // opened child is closed as soon as its subtree is done, so at most one handle per
                // depth level is open.
                if (regKey != null)
                {
                    GetRegistry(regKey, bGetValue, bRecursive, sw);
                    regKey.Close();
                }
            }
        }


        /// <summary>
        /// Searches recursively under up to three fixed install folders for files matching each
        /// pattern in filter. It writes one CSV with name, size, UTC modification time and
        /// directory.
        /// </summary>
        private void GetBin(string filter, string fileName)
        {
            TraceLogLine("GetBin Enter");

            StreamWriter sw = null;

            try
            {
                if (File.Exists(fileName))
                {
                    FileInfo fi = new FileInfo(fileName);
                    fi.IsReadOnly = false;
                }

                sw = new StreamWriter(fileName, false);

                // The candidate roots are the Program Files folder, the same path with " (x86)"
                // appended, and the local application data folder, each with the same product
                // subfolder. Roots that do not exist are skipped.
                string strObrotro1 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Obrotro");
                string strObrotro2 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + " (x86)", "Obrotro");
                string strObrotro3 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro");

                string[] targetFolderList = new string[] { strObrotro1, strObrotro2, strObrotro3 };
                // The filter is a bar-separated list. For example, "*.exe|*.dll" gives two
                // patterns, and each runs as its own search.
                string[] filterList = filter.Split('|');

                sw.WriteLine("\"Name\",\"Size (Bytes)\",\"Last Modified\",\"Directory\"");

                foreach (string targetFolder in targetFolderList)
                {

                    if (!Directory.Exists(targetFolder)) continue;

                    // Each pattern walks the whole tree again, so the run time grows with the
                    // number of patterns times the size of the tree.
                    foreach (string filterString in filterList)
                    {
                        TraceLogLine("{0}, Start GetFiles",targetFolder);
                        DirectoryInfo dirInfo =
                                new DirectoryInfo(targetFolder);
                        // AllDirectories descends into every subfolder. An access error anywhere
                        // raises an exception that ends the whole listing.
                        FileInfo[] fileInfos = dirInfo.GetFiles(filterString
                            , System.IO.SearchOption.AllDirectories);
                        TraceLogLine("{0}, End GetFiles", targetFolder);

                        foreach (FileInfo fileInfo in fileInfos)
                        {
                            // Size is in bytes, and the timestamp is UTC formatted with the
                            // invariant culture. The directory column is written inside literal
                            // quotes.
                            sw.WriteLine(string.Format(
                              System.Globalization.CultureInfo.InvariantCulture,
                                  "{0},{1},{2},\"{3}\"",
                                  ConvertToCsv(fileInfo.Name),
                                  fileInfo.Length,
                                  fileInfo.LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                                  fileInfo.Directory
                                  ));

                          
                        }
                        TraceLogLine("{0}, End For", targetFolder);
                    }
                }
                // Read-only is applied only after a complete listing. The catch path closes the
                // file and leaves it writable.
                sw.Close();
                AddFileSecurity(fileName);
            }
            catch (Exception ex)
            {
                if (sw != null) sw.Close();
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }


            TraceLogLine("GetBin Exit ");

        }

/// <summary>
/// get Obrotro PE dlls and exes
/// </summary>
/// <param name="dirPath">directory name for the output file</param>
/// <param name="csvFile">output file</param>
        public void GetObrotroBinariesInOneCsvFile(string dirPath, string csvFile)
        {
            // Creates the output folder and asks GetBin to list executables and DLLs into the file
            // at dirPath combined with csvFile.
            TraceLogLine("GetObrotroBinariesInOneCsvFile Enter ");

            try
            {
                Directory.CreateDirectory(dirPath);

                AddDirSecurity(dirPath);

                // The pattern list is fixed here to *.exe and *.dll.
                GetBin("*.exe|*.dll", Path.Combine(dirPath, csvFile));
            }
            catch (Exception ex)
            {
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }

            TraceLogLine("GetObrotroBinariesInOneCsvFile Exit");
        }

/// <summary>
/// Get registry values from a registry path
/// </summary>
/// <param name="regKey">full registry path including the hive</param>
/// <param name="bGetValue">flag for getting values or not</param>
/// <param name="bRecursive">flag for getting values recursively</param>
/// <param name="dirPath">directory for the output file</param>
/// <param name="csvFile">output file</param>
/// <param name="append">append to an existing output file</param>
        public void GetRegistryDetailInOneCsvFile(string regKey, bool bGetValue, bool bRecursive, string dirPath, string csvFile, bool append)
        {
            // Exports one registry key, given as HIVE\path, into a CSV, optionally with its values
            // and subkeys. It can also append to a file that an earlier call started.
            TraceLogLine("GetRegistryDetailInOneCsvFile Enter: " + regKey);
            
            StreamWriter sw=null; 

            try
            {
                Directory.CreateDirectory(dirPath);

                AddDirSecurity(dirPath);

                RegistryKey thisKey;

                // Splits at the first backslash:
                // HKEY_LOCAL_MACHINE\Software\Microsoft\Cryptography gives base HKEY_LOCAL_MACHINE
                // and node Software\Microsoft\Cryptography. A bare hive name with no backslash
                // returns at once, after only the folder has been created.
                int spos = regKey.IndexOf(@"\",0, StringComparison.Ordinal);
                if (spos == -1) return;

                string regBaseType = regKey.Substring(0, spos);
                string regNode = regKey.Substring(spos + 1);

                

                string dumpFileName = Path.Combine(dirPath, csvFile);
                                
                // A file left read-only by an earlier call must be made writable again. This
                // matters when append is true and a second key adds rows to the same file.
                if (File.Exists(dumpFileName))
                {
                    FileInfo fi = new FileInfo(dumpFileName);
                    fi.IsReadOnly = false;
                }
                sw = new StreamWriter(dumpFileName, append);

                // The header is written only when starting a new file, so appended keys continue
                // under the first header.
                if(!append)
                {
                    sw.WriteLine(String.Format(
                        System.Globalization.CultureInfo.InvariantCulture,
                            "\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"",
                            "RegistryPath", "Path", "Name", "Kind", "Value"));
                }

                // An unknown hive name throws here and the catch logs it. A missing key returns
                // null and leaves the file with only what it already held, a header when not
                // appending.
                thisKey = GetRegistryOpenKey(regBaseType, regNode);

                if (thisKey != null)
                {
                    GetRegistry(thisKey, bGetValue, bRecursive, sw);
                    // The opened root key is closed after the walk. Subkeys are closed inside
                    // GetRegistry.
                    thisKey.Close();
                }

                sw.Close();
                // The file is marked read-only only after writing completes.
                AddFileSecurity(Path.Combine(dirPath, csvFile));
            }
            catch (Exception ex)
            {
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                TraceLogLine("regKey:{0}, bGetValue:{1}, bRecursive{2}", regKey, bGetValue, bRecursive);
                if (sw != null) sw.Close();
            }

            TraceLogLine("GetRegistryDetailInOneCsvFile Exit ");
        }

/// <summary>
/// Get configured registry paths
/// </summary>
/// <param name="dirPath">directory to export config files</param>
/// <param name="configFile">configuration file</param>
        public void GetRegistryHivesInOneCsvFile(string dirPath, string configFile)
        {

            // Runs one registry export per configured key. The list comes from the XML config when
            // the file exists and from a built-in table otherwise.
            TraceLogLine("GetRegistryHivesInOneCsvFile Enter");
            XmlTextReader xmlReader = null;

            bool bUseDefault = true;
            // A null or missing path makes File.Exists return false, which selects the built-in
            // table.
            if (File.Exists(configFile))
            {
                bUseDefault = false;
            }
            String strName;
            String strText;
            String strKey;
            bool bRecurse;
            bool bGetvalue;

            if (!bUseDefault)
            {
                // get from configuration file
                try
                {
                    xmlReader = new XmlTextReader(configFile);

                    while (xmlReader.Read())
                    {
                        // Only elements with CommandType="API" describe registry exports. Other
                        // elements, such as the event-log entries, are ignored here.
                        if ((xmlReader.NodeType == XmlNodeType.Element) && xmlReader.GetAttribute("CommandType") == "API")
                        {
                            // Name becomes the subfolder under dirPath, and Text plus .csv becomes
                            // the file name. Both default to empty strings, so only a missing Key
                            // skips the element.
                            strName = xmlReader.GetAttribute("Name") == null ? "" : xmlReader.GetAttribute("Name").ToString();
                            strText = xmlReader.GetAttribute("Text") == null ? "" : xmlReader.GetAttribute("Text").ToString() + ".csv";
                            strKey = xmlReader.GetAttribute("Key") == null ? null : xmlReader.GetAttribute("Key").ToString();
                            // Recurse and GetValue count as set only when they are exactly "True".
                            // Any other spelling, including "true", means false.
                            bRecurse = (xmlReader.GetAttribute("Recurse") != null && xmlReader.GetAttribute("Recurse") == "True");
                            bGetvalue = (xmlReader.GetAttribute("GetValue") != null && xmlReader.GetAttribute("GetValue") == "True");

                            if (strName != null && strText != null && strKey != null)
                            {
                                // Each configured key starts a fresh file because append is false.
                                // Two elements with the same Name and Text therefore leave only
                                // the later key's rows.
                                GetRegistryDetailInOneCsvFile(strKey, bGetvalue, bRecurse, Path.Combine(dirPath, strName), strText, false);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // A malformed config stops processing at the failing element. Exports already
                    // made remain on disk.
                    TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                }
                finally
                {
                    if (xmlReader != null) xmlReader.Close();
                }

            }
            else
            { // use default

                TraceLogLine("Use Default");

                string[,] regNodes = null;
                // Each row holds the subfolder and file name, the full key path, and whether to
                // append to the file an earlier row with that name created. The second row shares
                // its name with the first and appends, so both keys end up in one CSV.
                regNodes = new string[,] {
                    {
                        "Obrotro",
                        @"HKEY_LOCAL_MACHINE\Software\Obrotro",
                        "FALSE"
                    },

                    {
                        "Obrotro",
                        @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Obrotro",
                        "TRUE"
                    },


                    {
                        "HKLM-Software-Microsoft-Cryptography",
                        @"HKEY_LOCAL_MACHINE\Software\Microsoft\Cryptography",
                        "FALSE"
                    },

                    {
                        "HKLM-Software-WinNTWindows",
                        @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\Windows",
                        "FALSE"
                    },

                    
                    {
                        "HKLM-Software-Winlogon",
                        @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows NT\CurrentVersion\Winlogon",
                        "FALSE"
                    },

                    {
                        "HKLM-Software-PoliciesExplorer",
                        @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                        "FALSE"
                    },


                    {
                        "HKLM-System-PrintEnvironment",
                        @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Environments",
                        "FALSE"
                    },

                    {
                        "HKLM-System-SessionManager",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager",
                        "FALSE"
                    },

                    {
                        "HKLM-System-Obrotro",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Obrotro",
                        "FALSE"
                    },

                    {
                        "EdgeSight",
                        @"HKEY_LOCAL_MACHINE\System\Monitoring\Server\EdgeSight\4.0",
                        "FALSE"
                    },

                    {
                        "Flash",
                        @"HKEY_LOCAL_MACHINE\Software\Classes\ShockwaveFlash.ShockwaveFlash\CurVer",
                        "FALSE"
                    },

                    {
                        "Internet Explorer",
                        @"HKEY_LOCAL_MACHINE\Software\Microsoft\Internet Explorer",
                        "FALSE"
                    },

                    {
                        "Explorer",
                        @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer",
                        "FALSE"
                    },

                    {
                        "BNNS Parameters",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\BNNS\Parameters",
                        "FALSE"
                    },

                    {
                        "BNIStack Parameters",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\BNIStack\Parameters",
                        "FALSE"
                    },

                    {
                        "LanmanServer Parameters",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\LanmanServer\Parameters",
                        "FALSE"
                    },

                    {
                        "LanmanWorkstation Parameters",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\LanmanWorkstation\Parameters",
                        "FALSE"
                    },

                    {
                        "mrxsmb Parameters",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\mrxsmb\Parameters",
                        "FALSE"
                    },



                    {
                        "CtxHttp",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Services\CtxHttp",
                        "FALSE"
                    },

                    {
                        "FileSystem",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\FileSystem",
                        "FALSE"
                    },

                    {
                        "Print Providers",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Print\Providers",
                        "FALSE"
                    },

                    {
                        "Session Manager Memory Management",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Session Manager\Memory Management",
                        "FALSE"
                    },

                    {
                        "Windows",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Windows",
                        "FALSE"
                    },

                    {
                        "HKLM-System-CurrentControlSet-Control-TS",
                        @"HKEY_LOCAL_MACHINE\System\CurrentControlSet\Control\Terminal Server",
                        "FALSE"
                    },
                };


                // Every built-in entry is exported with values and full recursion. The third
                // column only selects append, compared against the exact string TRUE.
                for (int i = 0; i < regNodes.GetLength(0); i++)
                {
                    GetRegistryDetailInOneCsvFile(regNodes[i, 1], true, true, Path.Combine(dirPath, regNodes[i, 0]), regNodes[i, 0] + ".csv", (regNodes[i, 2] == "TRUE") ? true : false);
                }
            }
            
            TraceLogLine("GetRegistryHivesInOneCsvFile Exit");

        }

/// <summary>
/// Get Installed Components from Control panel
/// </summary>
/// <param name="dirPath">directory to export config files</param>
/// <param name="csvFile">export file</param>
        public void GetObrotroInstalledComponentsInOneCsvFile(string dirPath, string csvFile)
        {

            // Writes the display name and version of each installed program whose Publisher
            // contains a fixed product name, read from the Uninstall registry key.
            TraceLogLine("GetObrotroInstalledComponentsInOneCsvFile Enter");
            StreamWriter sw = null;

            try
            {

                Directory.CreateDirectory(dirPath);
                AddDirSecurity(dirPath);

                RegistryKey thisKey;


                string dumpFileName = Path.Combine(dirPath, csvFile);


                if (File.Exists(dumpFileName))
                {
                    FileInfo fi = new FileInfo(dumpFileName);
                    fi.IsReadOnly = false;
                }
                sw = new StreamWriter(dumpFileName, false);

                // The header is written before any key is opened, so a machine with no matching
                // programs yields a header-only file.
                sw.WriteLine(String.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                        "\"{0}\",\"{1}\"",
                        "DisplayName", "DisplayVersion"));

                thisKey = GetRegistryOpenKey("HKEY_LOCAL_MACHINE", @"Software\Microsoft\Windows\CurrentVersion\Uninstall");

                if (thisKey != null)
                {

                    // Each subkey under Uninstall describes one installed program.
                    foreach (string subKeyName in thisKey.GetSubKeyNames())
                    {

                        RegistryKey Key = thisKey.OpenSubKey(subKeyName);

                        // String.Contains compares ordinally, so the publisher text must match the
                        // exact casing. A subkey without a Publisher value is skipped.
                        if (Key.GetValue("Publisher") != null && Key.GetValue("Publisher").ToString().Contains("Obrotro"))
                        {
                            // A missing DisplayName or DisplayVersion becomes an empty field
                            // through the default argument of GetValue.
                            sw.WriteLine(String.Format(
                                System.Globalization.CultureInfo.InvariantCulture,
                                    "{0},{1}",
                                    ConvertToCsv(Key.GetValue("DisplayName", "").ToString()),
                                    ConvertToCsv(Key.GetValue("DisplayVersion", "").ToString())));
                        }

                        Key.Close();
                    }


                    thisKey.Close();

                }


                // A pointer size of 8 means a 64-bit process. In that case the 32-bit program list
                // under Wow6432Node is read too, so both registry views appear in one file.
                if (IntPtr.Size == 8)
                {
                    thisKey = GetRegistryOpenKey("HKEY_LOCAL_MACHINE", @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall");
                    if (thisKey != null)
                    {

                        foreach (string subKeyName in thisKey.GetSubKeyNames())
                        {
                            RegistryKey Key = thisKey.OpenSubKey(subKeyName);


                            if (Key.GetValue("Publisher") != null && Key.GetValue("Publisher").ToString().Contains("Obrotro"))
                            {
                                sw.WriteLine(String.Format(
                                    System.Globalization.CultureInfo.InvariantCulture,
                                        "{0},{1}",
                                        ConvertToCsv(Key.GetValue("DisplayName", "").ToString()),
                                        ConvertToCsv(Key.GetValue("DisplayVersion", "").ToString())));
                            }

                            Key.Close();
                        }

                        thisKey.Close();
                    }
                }


                sw.Close();
                // The file is marked read-only only after both passes finish.
                AddFileSecurity(Path.Combine(dirPath, csvFile));

            }

            catch (Exception ex)
            {
                // Any exception ends the listing. Rows already written are kept, and the file is
                // closed but left writable.
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
                if (sw != null ) sw.Close() ;
            }
            TraceLogLine("GetObrotroInstalledComponentsInOneCsvFile Exit");
        }

// ----------------------------------------------
//     WMI Feature methods
// ----------------------------------------------        

/// <summary>
/// Get environment variable list
/// </summary>
/// <param name="dirPath">directory to export config files</param>
/// <param name="csvFile">export file</param>
        public void GetEnvVariablesInOneCsvFile(string dirPath, string csvFile)
        {
            // Dumps every Win32_Environment instance from root\cimv2 through the
            // ManagementClass-based helper, one row per environment variable entry.
            GetWMIObjectsInOneCsvFile_v2(dirPath, csvFile, "root\\cimv2", "win32_environment");
        }

/// <summary>
/// Getting microsoft hotfix list
/// </summary>
/// <param name="dirPath">directory to export config files</param>
/// <param name="csvFile">export file</param>
        public void GetMSFTHotfixInOneCsvFile(string dirPath, string csvFile)
        {
            // Dumps every Win32_QuickFixEngineering instance through the same helper, one row per
            // installed update.
            GetWMIObjectsInOneCsvFile_v2(dirPath, csvFile, @"root\cimv2", "win32_quickfixengineering");
        }


/// <summary>
/// Get specified # of days evntlog from from application log
/// </summary>
/// <param name="days">number of days to capture</param>
/// <param name="dirPath">directory to export config files</param>
/// <param name="csvFile">export file</param>
        public void GetAppEventLogInOneCsvFile(int days, string dirPath, string csvFile)
        {
            // The start time is local midnight days-1 days ago, converted to UTC. Example: days =
            // 3 gives midnight two days back, and days = 1 gives today's midnight.
            DateTime startdate;
            
            DateTime today = DateTime.Today;
            today = today.AddDays((double)(1-days));
            startdate = today.ToUniversalTime();
            
 

            // TimeGenerated is compared as a WMI datetime string: yyyyMMddHHmmss, six fractional
            // digits and a zero minute offset, which matches the UTC value built above. Example: a
            // start of 22:00:00 UTC produces a string ending in 220000.000000-000.
            GetWMIObjectsInOneCsvFile(dirPath, csvFile, "root\\cimv2",
                "Select *From Win32_NTLogEvent Where LogFile='Application' " +
                    " And TimeGenerated >='" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmss}.000000-000", startdate) + "'");
            
        }

/// <summary>
/// Get specified # of days evntlog from from system log
/// </summary>
/// <param name="days">number of days to capture</param>
/// <param name="dirPath">directory to export config files</param>
/// <param name="csvFile">export file</param>
        public void GetSystemEventLogInOneCsvFile(int days, string dirPath, string csvFile)
        {
            // Same window calculation as the application log method.
            DateTime startdate;
            
            DateTime today = DateTime.Today;
            today = today.AddDays((double)(1-days));
            startdate = today.ToUniversalTime();

            // Same query shape as the application log, limited to the System log.
            GetWMIObjectsInOneCsvFile(dirPath, csvFile, "root\\cimv2",
                "Select *From Win32_NTLogEvent Where LogFile='System' " +
                    " And TimeGenerated >='" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmss}.000000-000", startdate) + "'");
            
        }

/// <summary>
/// Get specified # of days evntlog from from security log
/// </summary>
/// <param name="days">number of days to capture</param>
/// <param name="dirPath">directory to export config files</param>
/// <param name="csvFile">export file</param>
        public void GetSecurityEventLogInOneCsvFile(int days, string dirPath, string csvFile)
        {
            DateTime startdate;
            
            DateTime today = DateTime.Today;
            today = today.AddDays((double)(1-days));
            startdate = today.ToUniversalTime();
            
            // Same query shape as the application log, limited to the Security log.
            GetWMIObjectsInOneCsvFile(dirPath, csvFile, "root\\cimv2",
                "Select *From Win32_NTLogEvent Where LogFile='Security' " +
                    " And TimeGenerated >='" + string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:yyyyMMddHHmmss}.000000-000", startdate) + "'");

        }


//------------------------------------------------
// Collect multiple information
//------------------------------------------------
/// <summary>
/// Collecting obrotro binaries inspection
/// </summary>
        public void CollectObrotroBinary() {
            // Each Collect method fixes a subfolder of dirPath and a CSV name, so the outputs of
            // one run are grouped by topic.
            GetObrotroBinariesInOneCsvFile(Path.Combine(dirPath, "Obrotro Binary"), "Obrotro Binary.csv");
        }
/// <summary>
/// Collecting obrotro installed programs
/// </summary>
        public void CollectObrotroInstalledComponents()
        {
            GetObrotroInstalledComponentsInOneCsvFile(Path.Combine(dirPath, "Obrotro Installed Components"), "Obrotro Installed Components.csv");
        }

/// <summary>
/// Collecting registry inspection
/// </summary>
        public void CollectRegistryHives()
        {
            // configFile is null when no existing config was given, which makes the registry
            // export use its built-in key table.
            GetRegistryHivesInOneCsvFile(Path.Combine(dirPath, "Registry"), configFile);

        }

/// <summary>
/// Collecting environment variables inspection
/// </summary>
        public void CollectEnvVariables()
        {
            GetEnvVariablesInOneCsvFile(Path.Combine(dirPath, "EnvVariables"), "EnvVariables.csv");
        }

/// <summary>
/// Collecting microsoft hotfix information
/// </summary>
        public void CollectMSFTHotfix()
        {
            GetMSFTHotfixInOneCsvFile(Path.Combine(dirPath, "Microsoft HotFix"), "Microsoft HotFix.csv");
        }
/// <summary>
/// CollectMSFTHotfix2
/// </summary>
        public void CollectMSFTHotfix2()
        {
            // Uses the same folder and file name as CollectMSFTHotfix, but calls
            // GetMSFTHotfixInOneCsvFile_WUAPI.
            GetMSFTHotfixInOneCsvFile_WUAPI(Path.Combine(dirPath, "Microsoft HotFix"), "Microsoft HotFix.csv");
        }
/// <summary>
/// Collecting application event log information
/// </summary>
        public void CollectAppEventLog()
        {
            // The day count comes from the constructor's config parsing and defaults to 1.
            GetAppEventLogInOneCsvFile(daysAppEvntLog, Path.Combine(dirPath, @"Event Logs\\Application Event Log"), "Application Event Log.csv");

        }

/// <summary>
/// Collecting system event log information
/// </summary>
        public void CollectSysEventLog()
        {
            GetSystemEventLogInOneCsvFile(daysSysEvntLog, Path.Combine(dirPath, @"Event Logs\\System Event Log"), "System Event Log.csv");
        }

/// <summary>
/// Collecting security event log information
/// </summary>
        public void CollectSecuEventLog()
        {
            GetSecurityEventLogInOneCsvFile(daysSecuEvntLog, Path.Combine(dirPath, @"Event Logs\\Security Event Log"), "Security Event Log.csv");
        }
        
        /// <summary>
        /// Thread bodies group the collectors. The threads that run WMI queries share the searcher
        /// and class objects under their locks, while the file and registry work runs
        /// independently.
        /// </summary>
        private void ThreadProc1()
        {
            TraceLogLine("Proc1 Enter");
            CollectObrotroBinary();
            TraceLogLine("Proc1 Exit");

        }
        /// <summary>
        /// Runs the environment variable export, which uses the shared ManagementClass, and then
        /// the System log query, which uses the shared searcher, one after the other.
        /// </summary>
        private void ThreadProc2()
        {
            TraceLogLine("Proc2 Enter");

            CollectEnvVariables();
            CollectSysEventLog();

            TraceLogLine("Proc2 Exit");

        }
        /// <summary>
        /// Runs the whole registry export, built-in or configured, on its own thread.
        /// </summary>
        private void ThreadProc3()
        {
            TraceLogLine("Proc3 Enter");
            CollectRegistryHives();
            TraceLogLine("Proc3 Exit");
        }

        /// <summary>
        /// Runs the installed-program listing and then the hotfix export in sequence on this
        /// thread.
        /// </summary>
        private void ThreadProc4()
        {
            TraceLogLine("Proc4 Enter");

            CollectObrotroInstalledComponents();
            CollectMSFTHotfix2();
            TraceLogLine("Proc4 Exit");
        }
        /// <summary>
        /// The Application log query competes with thread 2's System log query for lock_mos, so the
        /// setup and Get calls of the two queries never overlap.
        /// </summary>
        private void ThreadProc5()
        {
            TraceLogLine("Proc5 Enter");

            CollectAppEventLog();

            TraceLogLine("Proc5 Exit");
        }

/// <summary>
/// Collecting inspections
/// </summary>
        public void Collect()
        {
            try
            {
                // dirPath is null only when the constructor failed to open the log. log is then
                // null too, so the else branch writes nothing.
                if (dirPath != null)
                {
                    TraceLogLine("Collect Start");
                    Thread th1 = new Thread(new ThreadStart(ThreadProc1)) { Name = "Thread 1" };
                    Thread th2 = new Thread(new ThreadStart(ThreadProc2)) { Name = "Thread 2" };
                    Thread th3 = new Thread(new ThreadStart(ThreadProc3)) { Name = "Thread 3" };
                    Thread th4 = new Thread(new ThreadStart(ThreadProc4)) { Name = "Thread 4" };
                    Thread th5 = new Thread(new ThreadStart(ThreadProc5)) { Name = "Thread 5" };

                    Thread[] ths = new Thread[] { th1, th2, th3, th4, th5 };

                    foreach (Thread th in ths)
                    {
                        // All threads are started before any Join, so the five groups run in
                        // parallel.
                        th.Start();
                    }

                    // One deadline covers all threads, and each Join waits only for the time left.
                    // The total wait is therefore about one minute, not one per thread: if thread
                    // 1 takes 40 seconds, thread 2 gets at most the remaining 20.
                    DateTime limit = DateTime.Now + timeout;
                    foreach (Thread th in ths)
                    {
                        TimeSpan diff = limit - DateTime.Now;
                        // Past the deadline the wait is clamped to zero, which makes Join a
                        // non-blocking check of whether the thread has already finished.
                        if (diff.CompareTo(TimeSpan.Zero) < 0) diff = TimeSpan.Zero;
                        if (th.Join(diff))
                        {
                            TraceLogLine("{0} Done", th.Name);
                        }
                        else
                        {
                            // A timed-out thread is not stopped. It keeps running, and because it
                            // is a foreground thread it keeps the process alive until it ends.
                            TraceLogLine("{0} Timeout", th.Name);
                        }
                    }
                    TraceLogLine("Collect Done");

                    if (log != null)
                    {
                        // The path is read before closing because Close releases the writer's
                        // underlying stream.
                        String strPath = ((FileStream)log.BaseStream).Name;
                        lock (lock_log)
                        {
                            // Closing under lock_log prevents the close from interrupting a thread
                            // mid-write. Later log calls from threads still running then fail
                            // inside the Trace methods and are dropped.
                            log.Close();
                        }
                        // The log is locked read-only like the CSVs. The next constructor clears
                        // the flag before reusing the file.
                        AddFileSecurity(strPath);

                    }
                }
                else
                {
                    TraceLogLine("dirPath null");
                }
            }
            catch (Exception ex)
            {
                // Errors from creating or starting threads are logged here. An error raised after
                // the log is closed is dropped by TraceEx.
                TraceEx(ex, System.Reflection.MethodBase.GetCurrentMethod().ToString());
            }
        }









    }//class
}//namespace
