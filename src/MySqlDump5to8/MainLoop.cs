/*
 * Drives one ILineConvert over a whole dump. It reads lines one at a time, passes each one along
 * with a shared ConvStatus, and writes the non-null results. It stops at the end of input or when
 * the converter returns false. Progress goes to an optional callback, and dump section headers go
 * to an optional log.
 */
using System;
using System.IO;
using System.Threading;

namespace MySqlDump5to8 {
    internal static class MainLoop {
        public static bool StreamConvert(ILineConvert lconv, StreamReader sr, StreamWriter sw, ReportInfoStop extCall, WriteLog log,
                                        bool checkMySqlVersion, out string msg) {

            msg = null;
            if (lconv == null) {
                return false;
            }

            if (sr == null) {
                return false;
            }

            if (sw == null) {
                return false;
            }
            string line;

            // The first line is read before the loop, so the status's lineNumber of 1 matches it.
            line = sr.ReadLine();
            
            var stat = new ConvStatus() { 
                lineNumber = 1,
                checkMySqlDumpVersion= checkMySqlVersion
            };

            // default lies far in the past, so the first progress report goes out after the first
            // line, and after that at most once every 3 seconds.
            DateTime NextReport = default;
            while (line != null && stat.ok) {
                WriteToLog(line, log);
                string outline;
                if (!lconv.ConvertLine(line, out outline, stat)) {
                    break;
                }
                if (outline != null) {
                    sw.WriteLine(outline);
                }

                line = sr.ReadLine();
                stat.lineNumber++;
                // Cedo il controllo agli altri thread
                Thread.Sleep(0);

                var timeNow = DateTime.Now;
                if (extCall != null && timeNow > NextReport) {
                    string delLastMsg = String.Empty;
                    // Backspaces erase the previously printed number: after "999", the next report
                    // is three backspaces followed by "1234".
                    if (stat.lineNumberLastSentStrLen > 0) {
                        delLastMsg = String.Empty.PadRight(stat.lineNumberLastSentStrLen, '\b');
                    }

                    var numLineSt = stat.lineNumber.ToString();
                    extCall(delLastMsg + numLineSt);
                    stat.lineNumberLastSent = stat.lineNumber;
                    stat.lineNumberLastSentStrLen = numLineSt.Length;
                    NextReport = timeNow.AddSeconds(3);
                    GC.Collect();
                }
            }

            if (!stat.ok) {
                // Conversion error
                msg = stat.msg;
                if (log != null) {
                    log(msg);
                }
            }

            return stat.ok;
        }

        /// <summary>
        /// A static sliding window of the last three lines fed to WriteToLog, kept across calls and
        /// across StreamConvert runs.
        /// </summary>
        private static string line1;
        private static string line2;
        private static string line3;

        private static bool WriteToLog(string currLine, WriteLog log) {
            if (log == null) {
                return false;
            }

            line1 = line2;
            line2 = line3;
            line3 = currLine;

            if (line1 == null || line2 == null || line3 == null) {
                return false;
            }

            // Example: the lines "--", "-- Dumping data for table `t`" and "--" log "Dumping data
            // for table `t`".
            if (line1 == "--" && line3 == "--"  && line2.StartsWith("-- ")) {
                log(line2.Substring(3));
                return true;
            }
            
            return false;
        }
    }
}
