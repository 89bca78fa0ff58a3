/*
 * End-to-end and library tests for a MySQL dump converter. Most tests start the built executable
 * as a child process and feed it the dump56.sql fixture on standard input or through a
 * pseudo-terminal. They then check its exit code, stdout, stderr and log files. The remaining
 * tests call mySqlVersionsConverter.Convert directly on in-memory streams. The fixture text is
 * loaded once into a static field and shared by every test, while each process run gets its own
 * working directory unless a test passes one in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MySqlDump5to8;
using Xunit;

namespace MySqlDump5to8.Tests {
    public class ConversionTests {
        /// <summary>
        /// Both the executable and the fixture are expected beside the test assembly; Dump is read
        /// in the static initializer, so a missing fixture fails the type initializer and therefore
        /// every test in the class.
        /// </summary>
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "ToolConversioneDb");
        static readonly string DumpPath = Path.Combine(AppContext.BaseDirectory, "dump56.sql");
        static readonly string Dump = File.ReadAllText(DumpPath);

        // Avvia il programma come processo figlio, con il dump sullo standard input.
        static (int code, string stdout, string stderr) Run(string args, string stdin, string dir = null) {
            // A fresh temporary working directory per call keeps the log files the program writes
            // there separate between runs, unless a test passes a shared directory on purpose.
            var psi = new ProcessStartInfo(Exe, args) {
                WorkingDirectory = dir ?? Directory.CreateTempSubdirectory().FullName,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using var p = Process.Start(psi);
            // Stderr is drained asynchronously while stdin is written and stdout is read
            // synchronously, so a child that fills the stderr pipe cannot block the exchange.
            var err = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(stdin);
            // Closing stdin signals end of input; the child reads until end of stream, so
            // ReadToEnd below would otherwise never return.
            p.StandardInput.Close();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output, err.Result);
        }

        // Avvia il programma con un terminale sullo standard input (util-linux script).
        static (int code, List<string> lines) RunInTerminal(string args, string dir) {
            // util-linux script gives the program a real terminal on stdin, so the terminal-only
            // paths (usage text, -file) can be reached; -q silences script's own messages, -e
            // returns the child's exit code, -c runs the command and /dev/null discards the
            // typescript.
            var psi = new ProcessStartInfo("script") {
                WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true
            };
            // The executable path and args are joined into one command string for -c, which script
            // runs through a shell.
            foreach (var a in new[] { "-qec", Exe + " " + args, "/dev/null" }) {
                psi.ArgumentList.Add(a);
            }
            using var p = Process.Start(psi);
            p.StandardInput.Close();
            // Terminal output can carry control sequences; the pattern strips CSI forms such as
            // ESC[?2004h and the two-byte keypad modes ESC= and ESC> before lines are compared.
            string output = Regex.Replace(p.StandardOutput.ReadToEnd(), @"\x1b(\[[?0-9;]*[a-zA-Z]|[=>])", "");
            p.WaitForExit();
            // The terminal turns each newline into CRLF, so carriage returns are removed before
            // splitting.
            return (p.ExitCode, Lines(output.Replace("\r", "")));
        }

        /// <summary>
        /// Empty entries are dropped, so blank lines and the trailing newline do not count:
        /// "a\n\nb\n" gives ["a","b"].
        /// </summary>
        static List<string> Lines(string text) => text.Split('\n').Where(l => l.Length > 0).ToList();

        /// <summary>
        /// The writer is flushed but not disposed, so outStream stays open for ToArray; without the
        /// Flush the buffered text would be missing from the result.
        /// </summary>
        static string Convert(ConversionType ct, string input, bool check, out bool ok, out string msg, ReportInfoStop progress = null) {
            var outStream = new MemoryStream();
            var sw = new StreamWriter(outStream);
            using var sr = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(input)));
            ok = new mySqlVersionsConverter().Convert(ct, sr, sw, progress, null, check, out msg);
            sw.Flush();
            return Encoding.UTF8.GetString(outStream.ToArray());
        }

        [Fact]
        public void Min_FromStdin_DropsIncompatiblePartsAndKeepsTheRest() {
            // The whole stdout is compared line by line, including the empty string after the
            // final newline; the avedsb table seen in the log test is absent here, while utf8mb4
            // and utf8mb3 column types are left as they were.
            var (code, output, _) = Run("min", Dump);
            var expected = new[] {
                "-- MySQL dump 10.13  Distrib 5.6.51, for Linux (x86_64)", "--",
                "-- Host: localhost    Database: shop",
                "-- ------------------------------------------------------", "-- Server version\t5.6.51", "",
                "/*!40101 SET @OLD_CHARACTER_SET_CLIENT=@@CHARACTER_SET_CLIENT */;", "/*!40101 SET NAMES utf8 */;", "",
                "--", "-- Table structure for table `orders`", "--", "",
                "DROP TABLE IF EXISTS `orders`;", "CREATE TABLE `orders` (", "  `id` int(11) NOT NULL,",
                "  `note` varchar(20) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin DEFAULT NULL,",
                "  `code` varchar(5) CHARACTER SET utf8mb3 DEFAULT NULL,", "  PRIMARY KEY (`id`)",
                ") ENGINE=InnoDB DEFAULT CHARSET=utf8", ";", "INSERT INTO `orders` VALUES (1,'a','b');",
                "DELIMITER ;;",
                "/*!50003 CREATE*/ /*!50017 DEFINER=`root`@`localhost`*/ /*!50003 TRIGGER `orders_bi` BEFORE INSERT ON `orders` FOR EACH ROW SET NEW.id = NEW.id */;;",
                "DELIMITER ;", "", "--", "-- Dumping routines for database 'shop'", "--",
                "DELIMITER ;;", "CREATE DEFINER=`root`@`localhost` PROCEDURE `p1`()", "BEGIN",
                "SELECT 1;", "END ;;", "DELIMITER ;",
                "/*!40101 SET CHARACTER_SET_CLIENT=@OLD_CHARACTER_SET_CLIENT */;", "", "-- Dump completed", ""
            };
            Assert.Equal(0, code);
            Assert.Equal(expected, output.Split('\n'));

            // Una tabella eliminata seguita solo dai ripristini finali non li toglie.
            string tail = Dump.Remove(Dump.IndexOf("--\n-- Dumping routines")) + "/*!40103 SET TIME_ZONE=@OLD_TIME_ZONE */;\n";
            Assert.EndsWith("DELIMITER ;\n\n--\n/*!40103 SET TIME_ZONE=@OLD_TIME_ZONE */;\n", Run("min", tail).stdout);
        }

        [Fact]
        public void To8_MbNamesBecomeUtf8_LongLinePassesUnchanged() {
            // A line over 1000 characters that ends in utf8mb4 must come out unchanged as the last
            // line, while no other line may keep a utf8mb name.
            string longLine = "-- " + new string('x', 1000) + " utf8mb4";
            var (code, output, _) = Run("to8", Dump + longLine + "\n");
            var lines = Lines(output);
            Assert.Equal(0, code);
            Assert.Contains("  `note` varchar(20) CHARACTER SET utf8 COLLATE utf8_bin DEFAULT NULL,", lines);
            Assert.Contains("  `code` varchar(5) CHARACTER SET utf8 DEFAULT NULL,", lines);
            Assert.Equal(longLine, lines.Last());
            Assert.DoesNotContain("utf8mb", string.Join("\n", lines.SkipLast(1)));
        }

        [Theory]
        [InlineData("tomb4")]
        [InlineData("other")]
        public void ToMb4_Utf8AndUtf8mb3BecomeUtf8mb4(string cmd) {
            var (code, output, _) = Run(cmd, Dump);
            var lines = Lines(output);
            Assert.Equal(0, code);
            Assert.Contains("  `note` varchar(20) CHARACTER SET utf8mb4 COLLATE utf8mb4_bin DEFAULT NULL,", lines);
            Assert.Contains("  `code` varchar(5) CHARACTER SET utf8mb4 DEFAULT NULL,", lines);
            Assert.Contains(") ENGINE=InnoDB DEFAULT CHARSET=utf8mb4", lines);
            // Guards against appending the suffix twice to names that are already utf8mb4.
            Assert.DoesNotContain("utf8mb4mb4", output);
            Assert.DoesNotContain("utf8mb3", output);
        }

        [Fact]
        public void Cv0_ReportsLineCountOnStderr_SameDump() {
            // With -cv0, stderr must hold only a number and stdout must match a plain tomb4 run,
            // so the option only adds reporting.
            var (code, output, stderr) = Run("tomb4 -cv0", Dump);
            Assert.Equal(0, code);
            Assert.Matches(@"^\d+$", stderr);
            Assert.Equal(Run("tomb4", Dump).stdout, output);
        }

        [Fact]
        public void FileOption_ConvertsLikeStdin_MissingFileExits1() {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // -file is exercised under a terminal; its lines must equal those of the same
            // conversion fed through stdin.
            var fromFile = RunInTerminal("tomb4 -file:" + DumpPath, dir);
            Assert.Equal(0, fromFile.code);
            Assert.Equal(Lines(Run("tomb4", Dump).stdout), fromFile.lines);

            // A missing input file must give exit code 1 and a single message line.
            var missing = RunInTerminal("tomb4 -file:" + Path.Combine(dir, "nope.sql"), dir);
            Assert.Equal(1, missing.code);
            Assert.Equal(new[] { $"Could not find file '{Path.Combine(dir, "nope.sql")}'." }, missing.lines);
        }

        [Fact]
        public void NoArguments_OnTerminal_PrintsUsageExit2() {
            // With no arguments on a terminal the program prints 10 non-empty usage lines and
            // exits with 2.
            var (code, lines) = RunInTerminal("", Directory.CreateTempSubdirectory().FullName);
            Assert.Equal(2, code);
            Assert.Equal("Sintassi conversione dump:", lines[0]);
            Assert.Equal(10, lines.Count);
        }

        [Fact]
        public void MkSchema_WritesSchemaScriptOnStdout() {
            // Stdin is empty here; only the first three lines and the sixth of the six non-empty
            // lines are checked.
            var (code, output, _) = Run("-mkSchema:shop", "");
            var lines = Lines(output);
            Assert.Equal(0, code);
            Assert.Equal(6, lines.Count);
            Assert.Equal("SET NAMES `utf8mb4` COLLATE `utf8mb4_bin`;", lines[0]);
            Assert.Equal("CREATE DATABASE IF NOT EXISTS `shop` DEFAULT CHARSET=utf8mb4 DEFAULT COLLATE utf8mb4_bin;", lines[1]);
            Assert.Equal("USE `shop`;", lines[2]);
            Assert.Equal("SET innodb_lock_wait_timeout = 900;", lines[5]);
        }

        [Fact]
        public void Log_HoldsCommandLineAndTableHeaders_PreviousKept() {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // Both runs share one directory: the second run's log is expected in
            // ToolConversioneDb.log and the first one's in ToolConversioneDb-1.log.
            Run("min", Dump, dir);
            Run("to8", Dump, dir);
            string log = File.ReadAllText(Path.Combine(dir, "ToolConversioneDb.log"));
            Assert.Contains(" ToolConversioneDb.dll to8\n", log);
            Assert.Contains(" Table structure for table `avedsb`\n", log);
            Assert.Contains(" Table structure for table `orders`\n", log);
            Assert.Contains(" ToolConversioneDb.dll min\n", File.ReadAllText(Path.Combine(dir, "ToolConversioneDb-1.log")));
        }

        [Theory]
        [InlineData("5.6.51", true)]
        [InlineData("10.0.38-MariaDB", true)]
        [InlineData("5.7.44", false)]
        public void VersionCheck_AcceptsOnly56AndMariaDb100(string version, bool accepted) {
            // Only the server version in the dump header changes, so acceptance depends on it
            // alone.
            string input = Dump.Replace("-- Server version\t5.6.51", "-- Server version\t" + version);
            string output = Convert(ConversionType.Minimal56To8Dump, input, true, out bool ok, out string msg);
            Assert.Equal(accepted, ok);
            if (!accepted) {
                Assert.Equal("not compatible MariaDb/mySql Version. Required: MariaDb 10.0 or mySql 5.6 DUMP", msg);
                // On rejection the output must be exactly the first nine input lines, each ending
                // in a newline; SkipLast drops the empty string left by that final newline.
                Assert.Equal(input.Split('\n').Take(9), output.Split('\n').SkipLast(1));
            }
        }

        [Fact]
        public void Library_ProgressNoneAndStandard() {
            var counts = new List<string>();
            // The callback collects each progress message and returns 0; the first message must be
            // a number.
            Convert(ConversionType.ToUtf8mb4, Dump, false, out bool ok, out _, m => { counts.Add(m); return 0; });
            Assert.True(ok);
            Assert.Matches(@"^\d+$", counts[0]);

            // ConversionType.None must write nothing yet still report success.
            Assert.Equal("", Convert(ConversionType.None, Dump, false, out ok, out _));
            Assert.True(ok);

            // For this fixture the standard 5.6-to-8 conversion must give the same text as
            // ToUtf8mb4.
            Assert.Equal(Convert(ConversionType.ToUtf8mb4, Dump, false, out _, out _),
                         Convert(ConversionType.Standard56To8Dump, Dump, false, out _, out _));
        }
    }
}
