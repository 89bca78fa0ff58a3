/*
 * Command-line entry point that writes either a schema creation script or a converted dump to
 * standard output, for piping into the mysql client. Main picks the mode in this order: -mkSchema:
 * first, then redirected standard input, then a -file: path, and otherwise it prints usage.
 * EseguiConversione maps the first argument to a conversion type and its result to an exit code.
 * WriteLog appends timestamped lines to a log file named after the executable, which InitLog sets
 * up before anything else runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MySqlDump5to8;
using System.Reflection;

namespace MySqlDump5to8Min {
    class Program {
        private static string logFileName;
        static int Main(string[] args) {
            int ret = 0;
            try {
                InitLog(args);

                // Example: "-file: dump.sql " gives "dump.sql" once the 6-character prefix is cut
                // and the rest trimmed; only the first matching argument counts.
                string fname = args.Where(i => i.StartsWith("-file:", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                if (fname != null) {
                    fname = fname.Substring(6).Trim();
                }

                // Cuts the 10-character "-mkSchema:" prefix in the same way.
                string schemaName = args.Where(i => i.StartsWith("-mkSchema:", StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
                if (schemaName != null) {
                    schemaName = schemaName.Substring(10).Trim();
                }
         
                // With -cv0 the conversion reports its line count on standard error.
                bool reportSize = args.Any(i => i.StartsWith("-cv0", StringComparison.CurrentCultureIgnoreCase));
                
                WriteLog("Console.IsInputRedirected=" + Console.IsInputRedirected);
                WriteLog("Console.IsOutputRedirected=" + Console.IsOutputRedirected);
                WriteLog("Console.IsErrorRedirected=" + Console.IsErrorRedirected);
                if (!String.IsNullOrEmpty(schemaName)) {
                    // Exit codes: 0 for success, 1 for an exception, 2 for usage, and 4, 5 or 7
                    // for a failed min, utf8mb4 or to8 conversion; 7 is also used when MkSchema
                    // returns false.
                    ret = (MkSchema(schemaName))?0:7;
                }
                else if (Console.IsInputRedirected) {
                    Console.InputEncoding = Encoding.UTF8;
                    StreamReader sr = new StreamReader(Console.OpenStandardInput());
                    StreamWriter sw = new StreamWriter(Console.OpenStandardOutput());
                    // args[0] is taken as the command whatever it holds; with no arguments, the
                    // empty string selects the utf8mb4 conversion.
                    ret = EseguiConversione((args.Length > 0)? args[0] : string.Empty, sr, sw, reportSize);
                    // Flushed explicitly so that buffered output reaches the pipe before the
                    // process exits.
                    sw.Flush();
                    WriteLog("Conversion completed");
                }
                else if (fname != null) {
                    StreamReader sr = new StreamReader(fname, Encoding.UTF8);
                    StreamWriter sw = new StreamWriter(Console.OpenStandardOutput());
                    ret = EseguiConversione((args.Length > 0) ? args[0] : string.Empty, sr, sw, reportSize);
                    sr.Close();
                    sw.Flush();
                    WriteLog("Conversion completed");
                }
                else {
                    List<string> msgs = new List<string>() {
                    "Sintassi conversione dump:",
                    "ToolConversioneDb.exe <cmd> -file:<file di dump sql generato con mysql 5.6> | mysql.exe <parametri>",
                    "Dove:",
                    "cmd := {to8, to8mb4, min}",
                    "  to8 : togli utf8mb3 e utf8mb4 metti utf8 (per restore su mySql 5.6 o MariaDb 10.0)",
                    "  tomb4 : togli utf8 e utf8mb3 metti utf8mb4 (per restore su mySql 8.0+ o MariaDb 10.8+)",
                    "  min : mantenuto x compatibilita'",
                    "Esempio:",
                    "ToolConversioneDb.exe tomb4 -file:schema_mySql56.sql | mysql.exe -uroot -p --comments nomeSchemaNuovo --port=3306",
                    "NOTA:Per il restore su MariaDb assicurarsi di lanciare mysql.exe di MariaDb !"
                    };
                    msgs.ForEach(i => Console.WriteLine(i));
                    msgs.ForEach(i => WriteLog(i));
                    ret = 2;
                }
            }
            catch (Exception err) {
                // Any exception ends with exit code 1; only the message goes to the console, while
                // the full trace goes to the log.
                Console.WriteLine(err.Message);
                WriteLog(err.ToString());
                ret = 1;
            }

            Environment.ExitCode = ret;
            return ret;
        }
        
        private static int EseguiConversione(string cmd, StreamReader sr, StreamWriter sw, bool reportSize) {
            string msg;
            int ret;
            ReportInfoStop extCall = reportSize ? ReportToConsole : null;
            var msqlc = new MySqlDump5to8.mySqlVersionsConverter();
            // Commands are compared case-insensitively: "min" and "to8" pick their own types, and
            // any other value, such as "tomb4", falls through to ToUtf8mb4. Every call passes
            // false for checkMySqlVersion, so the dump version gate is skipped.
            if (!string.IsNullOrWhiteSpace(cmd) && string.Compare(cmd, "min", true) == 0) {
                ret = (msqlc.Convert(MySqlDump5to8.ConversionType.Minimal56To8Dump, sr, sw, extCall, WriteLog, false, out msg)) ? 0 : 4;
            }
            else {
                if (!string.IsNullOrWhiteSpace(cmd) && string.Compare(cmd, "to8", true) == 0) {
                    ret = (msqlc.Convert(MySqlDump5to8.ConversionType.ToUtf8, sr, sw, extCall, WriteLog, false, out msg)) ? 0 : 7;
                }
                else {
                    ret = (msqlc.Convert(MySqlDump5to8.ConversionType.ToUtf8mb4, sr, sw, extCall, WriteLog, false, out msg)) ? 0 : 5;
                }
            }

            return ret;
        }

        /// <summary>
        /// Progress report for -cv0: standard error, since standard output carries the dump.
        /// </summary>
        private static int ReportToConsole(string msg) {
            Console.Error.Write(msg);
            return 0;
        }

        /// <summary>
        /// Writes the schema script to standard output, for the mysql client, and returns true.
        /// </summary>
        private static bool MkSchema(string nomeSchema) { 
            
            List<string> lstscript = new List<string>();

            // Each statement is printed on its own line in this order, so the database exists
            // before USE selects it.
            lstscript.Add($"SET NAMES `utf8mb4` COLLATE `utf8mb4_bin`;");
            lstscript.Add($"CREATE DATABASE IF NOT EXISTS `{nomeSchema}` DEFAULT CHARSET=utf8mb4 DEFAULT COLLATE utf8mb4_bin;");
            lstscript.Add($"USE `{nomeSchema}`;");
            lstscript.Add($"GRANT ALTER, ALTER ROUTINE, CREATE, CREATE ROUTINE, CREATE TABLESPACE, CREATE TEMPORARY TABLES, CREATE USER, CREATE VIEW, DELETE, DROP, EVENT, EXECUTE, FILE, INDEX, INSERT, LOCK TABLES, PROCESS, REFERENCES, RELOAD, REPLICATION CLIENT, REPLICATION SLAVE, SELECT, SHOW DATABASES, SHOW VIEW, SHUTDOWN, SUPER, TRIGGER, UPDATE ON *.* TO 'dbadmin8'@'%' WITH GRANT OPTION;");
            lstscript.Add($"FLUSH PRIVILEGES;");
            lstscript.Add($"SET innodb_lock_wait_timeout = 900;");
            lstscript.ForEach(i => Console.WriteLine(i));
        
        return true;
        }
        #region Per debug
        private static void InitLog(string[] args) {
            string exeName = Assembly.GetEntryAssembly()?.ManifestModule?.Name;

            logFileName = exeName;

            if (logFileName == null) {
                Console.WriteLine("Impossibile recuperare il nome di questo eseguibile. Niente file di LOG !");
                return;
            }

            // Cuts the extension, so "Tool.exe" becomes "Tool.log"; with no dot, or a dot only at
            // index 0, the whole name is kept, so "Tool" becomes "Tool.log".
            int pos = logFileName.LastIndexOf(".");
            if (pos <= 0) {
                pos = logFileName.Length;
            }

            logFileName = logFileName.Substring(0, pos) + ".log";
            // The previous run's log is copied to "Tool-1.log", overwriting an older copy, and
            // then deleted so that this run starts a fresh file.
            if (File.Exists(logFileName)) {
                // Copia su backup
                File.Copy(logFileName, logFileName.Substring(0, pos) + "-1.log", true);
                File.Delete(logFileName);
            }

            WriteLog(exeName + " " + String.Join(" ", args));
        }

        internal static void WriteLog(string msg) {
            // Logging is silently off when InitLog could not get the executable name, and empty
            // messages are skipped.
            if (logFileName == null) return;
            if (String.IsNullOrEmpty(msg)) return;
            StringBuilder sb = new StringBuilder();
            sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.Append(" ");
            // A message that already ends with a newline is not given a second one.
            if (msg.EndsWith(Environment.NewLine)) {
                sb.Append(msg);
            }
            else {
                sb.AppendLine(msg);
            }

            // The file is opened and closed on each call, so every line is on disk as soon as it
            // is logged.
            File.AppendAllText(logFileName, sb.ToString());
        }
        #endregion
    }
}
