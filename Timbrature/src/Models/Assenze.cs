/*
 * Record type keyed by idAssenza with two DateTime values, assenzaDa and assenzaA; the constructor
 * names idAssenza for GenericTable.GetNextIndex.
 */
using System;
using SQLite;

namespace Timbrature.Models
{

    [Table("")]
    public class Assenze : GenericTable
    {
        public static string NOME_TABELLA = "Assenze";

        [PrimaryKey]
        public int idAssenza { get; set; }

        public DateTime assenzaDa { get; set; }
        public DateTime assenzaA { get; set; } 

        public Assenze() { CampoNumeratore = "idAssenza";}
    }

}
