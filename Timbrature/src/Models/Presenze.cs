/*
 * A stored attendance row with entry and exit times, a latitude/longitude position and a gate id,
 * plus members used only for display. The constructor points CampoNumeratore at the key, and
 * BtnAction derives an action name from Entrata and the device clock.
 */
using System;
using SQLite;

using Xamarin.Forms;

namespace Timbrature.Models
{
    [Table("")]
    public class Presenze : GenericTable
    {

        #region Constructor

        public Presenze() {

            // nameof ties this string to the key property's name.
            CampoNumeratore = nameof(IdPresenza);
  
        }

        #endregion

        #region Props

        [PrimaryKey]
        public int IdPresenza { get; set; }
        public DateTime Entrata { get; set; }
        public DateTime Uscita { get; set; }
        public double Latitudine { get; set; }
        public double Longitudine { get; set; }
        public int idVarco { get; set; }


        // Nome della tabella da sincronizzare
        public static string NOME_TABELLA = "Presenze";

        /// <summary>
        /// The [Ignore] members are for display only and are not stored in the table.
        /// </summary>
        [Ignore]
        public Color Color { get; set; }

        [Ignore]
        public string PrintOrari { get; set; }

        [Ignore]
        public string BtnAction
        {
            get
            {
                // Only today's entries return "OpenOrarioPopup".
                if(Entrata.Day == DateTime.Now.Day )
                {
                    // The day number alone is not enough: an entry on the same day of another
                    // month fails here and falls through to the empty string.
                    if(Entrata.Month == DateTime.Now.Month && Entrata.Year == DateTime.Now.Year)
                    {
                        return "OpenOrarioPopup";
                    }
                }

               return "";
                
            }
        }

        #endregion
    }
}
