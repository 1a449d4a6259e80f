/*
 * SQLite row model pairing an access point idVarco with a contact idContatto.
 */
using SQLite;

using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Timbrature.Models
{
    [Table("")]
    public class VarchiAccesso_Contatti : GenericTable
    {

        #region Constructor

        public VarchiAccesso_Contatti() {

            CampoNumeratore = nameof(idVarco);


        }

        #endregion

        #region Props

        /// <summary>
        /// Only idVarco is the primary key, so the table holds at most one row, and thus one
        /// contact, per idVarco.
        /// </summary>
        [PrimaryKey]
        public int idVarco { get; set; }
        public int idContatto { get; set; }
     


        // Nome della tabella da sincronizzare
        public static string NOME_TABELLA = "VarchiAccesso_Contatti";


        #endregion
    }
}
