/*
 * SQLite row model of a profile type keyed by idTipoUtenza, carrying two boolean flags:
 * AbilitatoSalvataggioPuntiAccesso and AbilitatoAllaGestionePresenze.
 */
using SQLite;

using Xamarin.Forms;

namespace Timbrature.Models
{
    [Table("")]
    public class ProfiloUtenze : GenericTable
    {

        #region Constructor

        public ProfiloUtenze() {

            // CampoNumeratore gets the key property's name through nameof, so it follows a rename.
            CampoNumeratore = nameof(idTipoUtenza);
  
        }

        #endregion

        #region Props

        [PrimaryKey]
        public int idTipoUtenza { get; set; }
        public bool AbilitatoSalvataggioPuntiAccesso { get; set; }
        public bool AbilitatoAllaGestionePresenze { get; set; }


        // Nome della tabella da sincronizzare
        public static string NOME_TABELLA = "ProfiloUtenze";


        #endregion
    }
}
