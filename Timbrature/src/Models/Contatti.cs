/*
 * Record type keyed by idContatto. It holds name, username, password, company id and flag columns;
 * oreTotali is kept as a string, not a number.
 */
using System;
using SQLite;

namespace Timbrature.Models
{
    [Table("")]
    public class Contatti : GenericTable
    {
        public static string NOME_TABELLA = "Contatti";

        [PrimaryKey]
        public int idContatto { get; set; }
        public int idTipoUtenza { get; set; }
        /// <summary>
        /// MaxLength gives the size sqlite-net declares for the column; the text fields without it
        /// get no declared limit.
        /// </summary>
        [MaxLength(500)]
        public string Nome { get; set; }
        [MaxLength(100)]
        public string Cognome { get; set; }
        public Boolean Administrator { get; set; }
        [MaxLength(100)]
        public string Username { get; set; }
        public string Password { get; set; }
        public int idDitta { get; set; }
        public Boolean orarioFlessibile { get; set; }
        public String oreTotali { get; set; }
        public Boolean Attivo { get; set; }
        public int RaggioVarchiAccessoAttivita { get; set; }

        public Contatti() { CampoNumeratore = "idContatto"; }
    }
}
