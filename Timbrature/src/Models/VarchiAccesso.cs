/*
 * SQLite row model of an access point keyed by idVarco. It holds a name, a code, a MAC address,
 * GPS text, a one-character tipo, an integer raggio and a universale flag.
 */
using SQLite;

using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Timbrature.Models
{
    [Table("")]
    public class VarchiAccesso : GenericTable
    {

        #region Constructor

        public VarchiAccesso() {

            CampoNumeratore = nameof(idVarco);


        }

        #endregion

        #region Props

        [PrimaryKey]
        public int idVarco { get; set; }
        public string nome { get; set; }
        public string codice { get; set; }
        public string MACaddress { get; set; }
        public string GPS { get; set; } // Coordinate GPS del validatore
        [MaxLength(1)]
        public string tipo { get; set; }
        public int raggio { get; set; }
        public bool universale { get; set; }


        // Nome della tabella da sincronizzare
        public static string NOME_TABELLA = "VarchiAccesso";

        #region Ignore
        /// <summary>
        /// [Ignore] keeps imgName and raggioList out of the table, so they exist only on the object
        /// in memory and are empty after a load.
        /// </summary>
        [Ignore]
        public string imgName { get; set; }

        [Ignore]
        public string raggioList { get; set; }
        #endregion

        #endregion
    }
}
