/*
 * SQLite row model for one weekday of a timetable, keyed by idOrarioRiga and tied to
 * idOrarioTestata. It holds up to two entry/exit time pairs as text.
 */
using SQLite;


namespace Timbrature.Models
{
    [Table("")]
    public class OrariRighe : GenericTable
    {

        #region Constructor

        public OrariRighe()
        {

            CampoNumeratore = nameof(idOrarioRiga);


        }

        #endregion

        #region Props
        /// <summary>
        /// Notifiche looks a row up with idOrarioRiga equal to the weekday number, from Monday 1 to
        /// Sunday 7.
        /// </summary>
        [PrimaryKey]
        public int idOrarioRiga { get; set; }

        public int idOrarioTestata { get; set; }

        public string giorno { get; set; }
        /// <summary>
        /// Notifiche reads only rows with attivo set.
        /// </summary>
        public bool attivo { get; set; }

        /// <summary>
        /// Times are text in hours.minutes form, e.g. "8.30", split on '.'. A null or empty value
        /// marks the slot as unused.
        /// </summary>
        public string oraIngresso1 { get; set; }
        public string oraUscita1 { get; set; }
        public string oraIngresso2 { get; set; }
        public string oraUscita2 { get; set; }


        // Nome della tabella da sincronizzare
        public static string NOME_TABELLA = "OrariRighe";


        #endregion
    }
}
