using System;

namespace MySqlDump5to8 {
    /// <summary>
    /// Converte UTF8 originale in mysql 5.6 prima di restore su Mariadb 10.0 o Mysql 5.6 (versioni vecchi che 
    /// NON riconoscono i charset utf8mb4 e utf8mb3
    /// </summary>
    internal class ConvertToUtf8 : ConvertMinimal56To8, ILineConvert {
        /// <summary>
        /// Converte una linea
        /// </summary>
        /// <param name="inLine">Linea cruda</param>
        /// <param name="outLine">Linea convertita (null sopprime la linea)</param>
        /// <param name="stat">stato elaborazione globale</param>
        /// <returns></returns>
        public new bool ConvertLine(string inLine, out string outLine, ConvStatus stat) {
            // Runs the base filter first, so dropped lines and the version failure pass through
            // unchanged.
            bool rett= base.ConvertLine(inLine, out outLine, stat);
            if(!rett) { return false; }

            if (outLine == null) { 
                return true; 
            }

            if (string.IsNullOrWhiteSpace(outLine)) { 
                return true; 
            }

            // INSERT data lines and other lines over 1000 characters are left unconverted.
            if (outLine.Length > 1000 || outLine.StartsWith("INSERT ")) {
                return true;
            }

            rett = ReplaceUtf(ref outLine);
            return rett;
        }

        /// <summary>
        /// Maps both utf8mb3 and utf8mb4 names to utf8; e.g. "utf8mb4_bin" becomes "utf8_bin".
        /// </summary>
        private bool ReplaceUtf(ref string outLine) {
            outLine = outLine.Replace("utf8mb3", "utf8");
            outLine = outLine.Replace("utf8mb4", "utf8");

            return true;
        }
    }
}
