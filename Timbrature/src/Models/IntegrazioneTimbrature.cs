/*
 * SQLite row model keyed by idOrarioAggiuntivo. It holds a contact id, a date, separate ore and
 * minuti counts, a classification id and idDitta.
 */
using System;
using SQLite;



namespace Timbrature.Models
{
    [Table("")]
    public class IntegrazioneTimbrature : GenericTable
    {

        #region Constructor

        /// <summary>
        /// CampoNumeratore gets the key property's name through nameof, so renaming
        /// idOrarioAggiuntivo updates it too.
        /// </summary>
        public IntegrazioneTimbrature()
        {

            CampoNumeratore = nameof(idOrarioAggiuntivo);


        }

        #endregion

        #region Props
        [PrimaryKey]
        public int idOrarioAggiuntivo { get; set; }
        public int idContatto { get; set; }
        public DateTime data { get; set; }
        /// <summary>
        /// Duration is split across two integers, e.g. ore 1 and minuti 30 for an hour and a half.
        /// </summary>
        public int ore { get; set; }
        public int minuti { get; set; }
        public int idClassificazioneOre { get; set; }

        public int idDitta { get; set; }

        // Nome della tabella da sincronizzare
        public static string NOME_TABELLA = "IntegrazioneTimbrature";


        #endregion
    }
}
