/*
 * Record type keyed by idCategorieRimborso with a description and a default double amount. Its
 * constructor sets CampoNumeratore for GetNextIndex.
 */
using SQLite;

namespace Timbrature.Models
{
    [Table("")]
    public class CategorieRimborso : GenericTable
    {
        public static string NOME_TABELLA = "CategorieRimborso";

        [PrimaryKey]
        public int idCategorieRimborso { get; set; }
        public string descrizione { get; set; }
        public double importoDefault { get; set; }

        /// <summary>
        /// Kept out of the SQLite table by [Ignore]. GenericTable.ToWsData also leaves it out,
        /// because Rimborsi is not one of the types it converts.
        /// </summary>
        [Ignore]
        public Rimborsi rimborso { get; set; }

        public CategorieRimborso() { CampoNumeratore = "idCategorieRimborso"; }
    }
}
