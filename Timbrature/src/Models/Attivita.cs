/*
 * Record type keyed by idAttivita whose other fields, including both GPS values and the address
 * parts, are plain strings. Its constructor sets CampoNumeratore so GetNextIndex numbers
 * idAttivita.
 */
using SQLite;

namespace Timbrature.Models
{
    [Table("")]
    public class Attivita : GenericTable
    {
        public static string NOME_TABELLA = "Attivita";

        [PrimaryKey]
        public int idAttivita { get; set; }
        public string RagioneSociale { get; set; }
        public string GPS_Attivita { get; set; }
        public string GPS_SedeOperativa { get; set; }
        public string Indirizzo { get; set; }
        public string Localita { get; set; }
        public string Provincia { get; set; }
        public string Cap { get; set; }

        public Attivita() { CampoNumeratore = "idAttivita"; }
    }
}
