using System;
using System.IO;

namespace MySqlDump5to8 {
    /// <summary>
    /// Tipi di conversione supportata
    /// </summary>
    public enum ConversionType {
        /// <summary>
        /// non converte nulla 
        /// </summary>
        None = 0,

        /// <summary>
        /// Toglie le parti incompatibili il minimo indispensabile per far andare il restore su Mysql 8 (su schema vuoto)
        /// </summary>
        Minimal56To8Dump = 1,

        /// <summary>
        /// Toglie le parti incompatibili e converte i set di caratteri utf8mb3 in utf8mb4
        /// </summary>
        /// <remarks>
        /// Questo tipo è ancora in fase sperimentale (meglio utilizzare il tipo successive)
        /// </remarks>
        Standard56To8Dump = 2,

        /// <summary>
        /// Converte da utf8mb3 e utf8mb4 in utf8. Da utilizzare per eseguire il restore su mysql 5.6 e mariaDb 10.0
        /// </summary>
        ToUtf8 = 3,

        /// <summary>
        /// Converte in utf8mb4 utf8 e utf8mb3. Da utilizzare per eseguire il restore su mysql 8 e mariaDb 10.1+ 
        /// </summary>
        ToUtf8mb4 = 4
    }

    /// <summary>
    /// Sets outLine to null to drop a line; returns false to stop the conversion, after setting
    /// ConvStatus.ok and msg.
    /// </summary>
    internal interface ILineConvert {
        /// <summary>
        /// Converte una linea
        /// </summary>
        /// <param name="inLine">Linea cruda</param>
        /// <param name="outLine">Linea convertita (null sopprime la linea)</param>
        /// <param name="stat">stato elaborazione globale</param>
        /// <returns></returns>
        bool ConvertLine(string inLine, out string outLine, ConvStatus stat);
    }

    /// <summary>
    ///  Descrive lo stato di un modificatore di stati (ad es use database)
    /// </summary>
    internal enum ModifierStatus {
        /// <summary>
        /// Elemento prima della sua/suoe definizioni : riga vuota o inizio blocco
        /// </summary>
        Before,

        /// <summary>
        /// Elementino appena iniziato
        /// </summary>
        Inside,

        /// <summary>
        /// Elemento dopo la sua definzione
        /// </summary>
        After
    }

    /// <summary>
    /// tipo stato entro una query
    /// </summary>
    internal enum QueryType {
        None = 0,
        CreateTable = 1
    }

    /// <summary>
    /// Stato generale localle !
    /// </summary>
    internal class ConvStatus {
        /// <summary>
        /// true se l'operazione è andata bene. Se false si ferma
        /// </summary>
        public bool ok = true;

        /// <summary>
        /// se true il mySqlDump è stato verificato essere compatibile MySql5.6, MariaDb 10.0
        /// </summary>
        public bool versionOk;

        /// <summary>
        /// Se true la versione mySqlDump letta dal primo comandio SE compatibile mariaDb 10.0 o mysql 5.6
        /// </summary>
        public bool checkMySqlDumpVersion = true;

        /// <summary>
        /// Messaggio di errore !
        /// </summary>
        public string msg;

        /// <summary>
        /// Numero di riga parsata
        /// </summary>
        public int lineNumber;

        // Man mano che si elabora si ricorda parti del codice SQL !
        /// <summary>
        /// Lunghezza stringa riga elaborata
        /// </summary>
        public int lineNumberLastSentStrLen;
        /// <summary>
        /// Numero di riga ultima riga elaborata
        /// </summary>
        public int lineNumberLastSent;

        /// <summary>
        /// Stato di elaborazione tabella log net_updateEvents
        /// </summary>
        public ModifierStatus net_updateEvents = ModifierStatus.Before;

        /// <summary>
        /// Stato di elaborazione tabella log net_updateeventsqueue
        /// </summary>
        public ModifierStatus net_updateeventsqueue = ModifierStatus.Before;

        /// <summary>
        /// Stato di elaborazione tabella log avedsb
        /// </summary>
        public ModifierStatus avedsb = ModifierStatus.Before;

        /// <summary>
        /// Stato di elaborazione use database (prologo)
        /// </summary>
        public ModifierStatus alterDbPrologo = ModifierStatus.Before;

        /// <summary>
        /// Stato di elaborazione use database(epilogo)
        /// </summary>
        public ModifierStatus alterDbEpilogo = ModifierStatus.Before;

        /// <summary>
        /// Tipo di query corrente
        /// </summary>
        public QueryType queryType = QueryType.None;

        /// <summary>
        /// Nome tabella attuale
        /// </summary>
        public string tableName;

        /// <summary>
        /// Stato di definzione partitions sulla create table corrente
        /// </summary>
        public ModifierStatus partitions = ModifierStatus.Before;
    }

    /// <summary>
    /// The return value is not used by the loop.
    /// </summary>
    public delegate int ReportInfoStop(string msg);

    public delegate void WriteLog(string msg);

    /// <summary>
    /// Classe di conversione del codice Sql prodotto da mySqldump da alcune versioni di mysql
    /// a altre (db server), il tutto fatto in maniera sequena per potere lavorare su dump enormi
    /// senza andare in out of memory nel frattempo (la conversione è linea per linea)
    /// </summary>
    public class mySqlVersionsConverter {
        /// <summary>
        /// Converte un dump mySql/mariadb secondo il tipo desierato
        /// </summary>
        /// <param name="ct">Tipo di conversione</param>
        /// <param name="sr">Flusso sorgente</param>
        /// <param name="sw">Flusso destinazione</param>
        /// <param name="extCall">Chiamata di ritorno di avanzamento (per barra percentuale)</param>
        /// <param name="log">Gestore diagnostica</param>
        /// <param name="checkMySqlVersion">Se true controlla la versione mariaDb/mysql</param>
        /// <param name="msg">Messaggio errore (null se tutto è andato a buon fine)</param>
        /// <returns></returns>
        /// <remarks>
        /// Il check della versione avviene entro la riga numero 10; al primo errore di check la conversione si ferma.
        /// Il check si può disabilitare da parametri (sconsigliato).
        /// </remarks>
        public bool Convert(ConversionType ct, StreamReader sr, StreamWriter sw, ReportInfoStop extCall, WriteLog log,
                            bool checkMySqlVersion, out string msg) {
            msg = null;
            // Standard56To8Dump runs the same utf8mb4 conversion; None copies nothing and returns
            // true; unknown values return false with msg null.
            switch (ct) {
                case ConversionType.None:
                    return true;

                case ConversionType.Minimal56To8Dump:
                    return MainLoop.StreamConvert(new ConvertMinimal56To8(), sr, sw, extCall, log, checkMySqlVersion, out msg);

                case ConversionType.ToUtf8:
                    return MainLoop.StreamConvert(new ConvertToUtf8(), sr, sw, extCall, log, checkMySqlVersion, out msg);

                case ConversionType.ToUtf8mb4:
                case ConversionType.Standard56To8Dump:
                    return MainLoop.StreamConvert(new ConvertToUtf8mb4(), sr, sw, extCall, log, checkMySqlVersion, out msg);

                default:
                    return false;
            }
        }
    }
}
