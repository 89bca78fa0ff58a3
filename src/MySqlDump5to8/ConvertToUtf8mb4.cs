using System;

namespace MySqlDump5to8 {
    /// <summary>
    /// Converte utf8 in utf8mb4 e utf8mb3 in utf8mb4
    /// </summary>
    internal class ConvertToUtf8mb4 : ConvertMinimal56To8, ILineConvert {
        /// <summary>
        /// Converte una linea
        /// </summary>
        /// <param name="inLine">Linea cruda</param>
        /// <param name="outLine">Linea convertita (null sopprime la linea)</param>
        /// <param name="stat">stato elaborazione globale</param>
        /// <returns></returns>
        public new bool ConvertLine(string inLine, out string outLine, ConvStatus stat) {
            bool rett = base.ConvertLine(inLine, out outLine, stat);
            if (!rett) { return false; }

            if (outLine == null) {
                return true;
            }

            if (string.IsNullOrWhiteSpace(outLine)) {
                return true;
            }

            // INSERT data rows and other long lines are written as they are.
            if (outLine.Length > 1000 || outLine.StartsWith("INSERT ")) {
                return true;
            }

            // The result is ignored; the line is passed on whatever it returns.
            ReplaceUtf(ref outLine);
            return true;
        }

        /// <summary>
        /// The two mb names are first moved to a placeholder so the plain "utf8" step does not turn
        /// "utf8mb4" into "utf8mb4mb4"; e.g. "utf8mb3" becomes "utf0mb4" then "utf8mb4", and
        /// "utf8_bin" becomes "utf8mb4_bin". Any existing "utf0mb4" text also ends up as "utf8mb4".
        /// </summary>
        private bool ReplaceUtf(ref string outLine) {
            if (outLine == null) {
                return false;
            }
            outLine = outLine.Replace("utf8mb3", "utf0mb4");
            outLine = outLine.Replace("utf8mb4","utf0mb4");
            outLine = outLine.Replace("utf8", "utf8mb4");
            outLine = outLine.Replace("utf0mb4", "utf8mb4");

            return true;
        }
    }
}
