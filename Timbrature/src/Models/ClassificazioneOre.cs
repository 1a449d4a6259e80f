/*
 * Record type keyed by idClassificazioneOre with name, description, idDitta and two Boolean flags.
 * ClassificazioneOreView attaches an IntegrazioneTimbrature to it in memory.
 */
using System;
using SQLite;

namespace Timbrature.Models
{
    [Table("")]
    public class ClassificazioneOre : GenericTable
    {
        public static string NOME_TABELLA = "ClassificazioneOre";

        [PrimaryKey]
        public int idClassificazioneOre { get; set; }
        public string nome { get; set; }
        public string descrizione { get; set; }
        public int idDitta { get; set; }
        public Boolean orarioDefault { get; set; }
        public Boolean orarioStraordinario { get; set; }

        /// <summary>
        /// Set by ClassificazioneOreView when the user enters hours or minutes. [Ignore] keeps it
        /// out of the table, and ToWsData skips it by type.
        /// </summary>
        [Ignore]
        public IntegrazioneTimbrature integrazione { get; set; }

        /// <summary>
        /// [Ignore] only affects SQLite: ToWsData filters by type, not by attribute, so this
        /// Boolean is still copied into WsData rows.
        /// </summary>
        [Ignore]
        public Boolean AbilitatoAllaGestionePresenze {get;set;}

        public ClassificazioneOre() { CampoNumeratore = "idClassificazioneOre"; }
    }
}
