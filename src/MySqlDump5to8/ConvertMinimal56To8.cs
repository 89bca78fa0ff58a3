/*
 * Filters a mysqldump text stream one line at a time, deciding for each line whether it is written
 * unchanged, replaced or dropped (a null output). All memory between calls lives in the ConvStatus
 * passed in. That state covers a version gate over the first lines, small Before/Inside/After
 * state machines for three skipped tables, for PARTITION clauses inside CREATE TABLE and for the
 * ALTER DATABASE prologue and epilogue, and finally prefix filters for character set and sql_mode
 * statements. The checks run in a fixed order, and the first one that drops or replaces a line
 * returns, so later filters never see it.
 */
using System;

namespace MySqlDump5to8 {
    /// <summary>
    /// Used directly and as the base of both character set converters, which call this ConvertLine
    /// first and only rewrite the lines it lets through.
    /// </summary>
    internal class ConvertMinimal56To8 : ILineConvert {
        /// <summary>
        /// Statement prefixes matched with StartsWith against every line that reaches the final
        /// filters; a match drops the line, so the spacing inside each prefix must match the dump
        /// text exactly.
        /// </summary>
        string[] cs_coll;

        public ConvertMinimal56To8() {
            // Elenco degli statement di backup sul cs in uso. Questi saranno eliminati
            cs_coll = new string[] 
            {   "/*!40101 SET @saved_cs_client",
                "/*!40101 SET character_set_client",
                "/*!50003 SET @saved_cs_client",
                "/*!50003 SET @saved_cs_results",
                "/*!50003 SET @saved_col_connection",
                "/*!50003 SET character_set_client",
                "/*!50003 SET character_set_results",
                "/*!50003 SET collation_connection",
                "/*!50003 SET @saved_sql_mode",
                "/*!50003 SET sql_mode              = "
            };
        }

        /// <summary>
        /// Converte una linea
        /// </summary>
        /// <param name="inLine">Linea cruda</param>
        /// <param name="outLine">Linea convertita (null sopprime la linea)</param>
        /// <param name="stat">stato elaborazione globale</param>
        /// <returns></returns>
        public bool ConvertLine(string inLine, out string outLine, ConvStatus stat) {
            if (stat.lineNumber >= 234) {
                // dopo la linea 234 salto il controllo di versione (per velocizzare)
                stat.versionOk = true; 
            }

            // When the caller turns the check off, the flag is set on the first call and every
            // line goes straight to conversion.
            if (!stat.versionOk && !stat.checkMySqlDumpVersion) {
                // se posso saltare il check...
                stat.versionOk = true; 
            }

            if (!stat.versionOk && stat.lineNumber < 10) {
                // fino alla linea 10 passo le righe senza modificarle            
                if ( inLine.StartsWith("-- Server version\t5.6."  ) ||
                     inLine.StartsWith("-- Server version\t10.0." ) && inLine.EndsWith("-MariaDB")) {
                    // la versione del mysqlDump la conosco solo dopo aver letto almeno 5 righe del file
                    stat.versionOk = true;
                }

                outLine = inLine;
                return true;
            }

            if (!stat.versionOk) {
                stat.msg = "not compatible MariaDb/mySql Version. Required: MariaDb 10.0 or mySql 5.6 DUMP";
                stat.ok = false;
                outLine = "-- " + stat.msg;
                return false;
            }

            // Per prima cosa parso la linea
            int pos;
            bool consumed = false;
            if (stat.queryType != QueryType.CreateTable) {
                if (inLine.StartsWith("CREATE TABLE `")) {
                    // Inizio create table
                    stat.queryType = QueryType.CreateTable;
                    stat.tableName = null;
                    // Example: "CREATE TABLE `orders` (" splits on backquotes into "CREATE TABLE
                    // ", "orders" and " (", so tableName becomes "orders".
                    var parts = inLine.Split('`');
                    if (parts != null && parts.Length >= 2) {
                        stat.tableName = parts[1];
                    }
                }
            }
            else { 
                // The character set restore comment written after each table definition ends the
                // statement; that line itself is still dropped later by the cs_coll prefixes.
                if (inLine.StartsWith(@"/*!40101 SET character_set_client = @saved_cs_client */;")) {
                    // Fine create table
                    stat.queryType = QueryType.None;
                    stat.tableName = null;
                }
            }

            // Each dropped table is skipped from its own "Table structure" comment to the next
            // comment header that is not its own (table, view, routines...) or to the closing
            // restore statements, so its data and triggers are removed too. The prefix match
            // also covers names that only start with the table name.
            switch (stat.net_updateEvents) {
                // Inside is entered on the table's own header line, so that header is dropped too.
                case ModifierStatus.Before:
                case ModifierStatus.After:
                    if (inLine.StartsWith(@"-- Table structure for table `net_updateevents")) {
                        stat.net_updateEvents = ModifierStatus.Inside;
                    }

                    break;

                case ModifierStatus.Inside:
                    if (!inLine.StartsWith(@"-- Table structure for table `net_updateevents")) {
                        // Read as (a comment line not about this table) or (a conditional comment
                        // restoring an @OLD_ variable); the line that ends the skip is not dropped
                        // here and goes on to the later filters.
                        if (inLine.StartsWith(@"-- ") && !inLine.Contains(@"table `net_updateevents") ||
                            inLine.StartsWith(@"/*!") && inLine.Contains(@"=@OLD_")) {
                            stat.net_updateEvents = ModifierStatus.After;
                        }
                    }
                    break;
            }
            // Every line, including CREATE TABLE and INSERT data, is dropped while the state is
            // Inside.
            if (stat.net_updateEvents == ModifierStatus.Inside) {
                outLine = null;
                return true;
            }

            // Same skip for the queue table, run only on lines the block above let through.
            switch (stat.net_updateeventsqueue) {
                case ModifierStatus.Before:
                case ModifierStatus.After:
                    if (inLine.StartsWith(@"-- Table structure for table `net_updateeventsqueue")) {
                        stat.net_updateeventsqueue = ModifierStatus.Inside;
                    }

                    break;

                case ModifierStatus.Inside:
                    if (!inLine.StartsWith(@"-- Table structure for table `net_updateeventsqueue")) {
                        if (inLine.StartsWith(@"-- ") && !inLine.Contains(@"table `net_updateeventsqueue") ||
                            inLine.StartsWith(@"/*!") && inLine.Contains(@"=@OLD_")) {
                            stat.net_updateeventsqueue = ModifierStatus.After;
                        }
                    }
                    break;
            }
            if (stat.net_updateeventsqueue == ModifierStatus.Inside) {
                outLine = null;
                return true;
            }

            // Tabella avedsb
            switch (stat.avedsb) {
                case ModifierStatus.Before:
                case ModifierStatus.After:
                    if (inLine.StartsWith(@"-- Table structure for table `avedsb")) {
                        stat.avedsb = ModifierStatus.Inside;
                    }

                    break;

                case ModifierStatus.Inside:
                    if (!inLine.StartsWith(@"-- Table structure for table `avedsb")) {
                        if (inLine.StartsWith(@"-- ") && !inLine.Contains(@"table `avedsb") ||
                            inLine.StartsWith(@"/*!") && inLine.Contains(@"=@OLD_")) {
                            stat.avedsb = ModifierStatus.After;
                        }
                    }
                    break;
            }
            if (stat.avedsb == ModifierStatus.Inside) {
                outLine = null;
                return true;
            }


            // altro  
            if (stat.queryType == QueryType.CreateTable) {
                // eccezioni alla creazione tabella ( le tolgo)
                switch (stat.partitions) {
                    // The first PARTITION BY line inside a CREATE TABLE is replaced by ";", ending
                    // the statement before the partition clause.
                    case ModifierStatus.Before:
                        if (inLine.StartsWith("/*!50500 PARTITION BY ")) {
                            stat.partitions = ModifierStatus.Inside;
                            outLine = ";"; // fornisco un risultato : chiudo stmt
                            return true;
                        }
                        break;

                    case ModifierStatus.Inside:
                        if (inLine.EndsWith(" ENGINE = InnoDB) */;")) {
                            // partition di innoDb in linea singola
                            stat.partitions = ModifierStatus.After;
                        }
                        consumed = true;
                        break;

                    case ModifierStatus.After:
                        // After the clause, the first empty line resets the partition state and
                        // ends the CREATE TABLE state; other lines pass on.
                        if (inLine.Length <= 0) {
                            stat.partitions = ModifierStatus.Before;
                            stat.queryType = QueryType.None;
                        }
                        break;
                }

                if (consumed) {
                    outLine = null;
                    return true;
                }
            }
            else { 
                // Outside a CREATE TABLE the partition state returns to Before, so each new table
                // starts clean.
                stat.partitions = ModifierStatus.Before;
            }

            // Inizio prologo Alter database
            switch (stat.alterDbPrologo) {
                case ModifierStatus.Before:
                    // An ALTER DATABASE line opens the prologue; it and every line after it are
                    // dropped until the prologue ends.
                    if (inLine.StartsWith("ALTER DATABASE `")) {
                        stat.alterDbPrologo = ModifierStatus.Inside;
                    }
                    break;

                case ModifierStatus.Inside:
                    // pos serves only as a found flag: 0 when the line sets sql_mode to a quoted
                    // literal, -1 otherwise.
                    if (inLine.StartsWith("/*!50003 SET sql_mode              = '")) {
                        pos = 0;
                    }
                    else {
                        pos = -1;
                    }

                    // The prologue ends either on that sql_mode line, which is dropped, or on an
                    // empty line, which is kept; in both cases the epilogue is re-armed to Before.
                    if (pos >= 0  || inLine.Length <= 0) {
                        stat.alterDbPrologo = ModifierStatus.After;
                        stat.alterDbEpilogo = ModifierStatus.Before;
                        if (pos >= 0) {
                            consumed = true; // devo trasformarla
                        }
                    }

                    break;
            }

            if (stat.alterDbPrologo == ModifierStatus.Inside ||
                stat.alterDbPrologo == ModifierStatus.After & consumed) {
                outLine = null;
                return true;
            }

            // Fine epilogo Alter database
            switch (stat.alterDbEpilogo) {
                case ModifierStatus.Before:
                    if (stat.alterDbPrologo == ModifierStatus.After) {
                        // Once the saved sql_mode is restored, every line up to and including the
                        // next ALTER DATABASE line is dropped.
                        if (inLine.StartsWith("/*!50003 SET sql_mode              = @saved_sql_mode")) {
                            stat.alterDbEpilogo = ModifierStatus.Inside;
                        }
                    }
                    break;

                case ModifierStatus.Inside:
                    if (inLine.StartsWith("ALTER DATABASE `")) {
                        stat.alterDbEpilogo = ModifierStatus.After;
                        // Closing on that ALTER DATABASE line drops it and sets the prologue back
                        // to Before, so a later ALTER DATABASE line can open a new prologue.
                        stat.alterDbPrologo = ModifierStatus.Before; // sono in un alter database successivo
                        consumed = true; // devo trasformarla;
                    }

                    break;
            }

            if (stat.alterDbEpilogo == ModifierStatus.Inside ||
                stat.alterDbEpilogo == ModifierStatus.After & consumed) {
                outLine = null;
                return true;
            }

            pos = -1;
            foreach (var prefix in cs_coll) {
                if (inLine.StartsWith(prefix)) {
                    pos = 0;
                    break;
                }
            }

            if (pos >= 0) {
                outLine = null;
                return true;
            }

            // Togliamo le righe con SQL_MODE
            if (inLine.IndexOf(" SQL_MODE=") > 0) {
                outLine = null;
                return true;
            }

            outLine = inLine;
            return true;
        }
    }
}
