/*
 * SQLite row model keyed by idRimborso. It holds a category id, a contact id, a date, a double
 * importo, foto and note text, an attivato flag and idDitta.
 */
using System;
using SQLite;


namespace Timbrature.Models
{
    [Table("")]
    public class Rimborsi : GenericTable
    {

        #region Constructor

        /// <summary>
        /// CampoNumeratore gets the key property's name, idRimborso, through nameof, so a rename
        /// keeps them matched.
        /// </summary>
        public Rimborsi()
        {

            CampoNumeratore = nameof(idRimborso);


        }

        #endregion

        #region Props
        [PrimaryKey]
        public int idRimborso { get; set; }
        public int idCategorieRimborso { get; set; }
        public int idContatto { get; set; }
        public DateTime data { get; set; }
        public double importo { get; set; }
        public string foto { get; set; }
        public string note { get; set; }
        public bool attivato { get; set; }

        public int idDitta { get; set; }

        // Nome della tabella da sincronizzare
        public static string NOME_TABELLA = "Rimborsi";


        #endregion
    }
}
