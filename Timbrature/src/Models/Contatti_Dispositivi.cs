/*
 * Record type that links an idContatto to a device, with a description and an abilitato flag.
 * Unlike the other ids here, idDispositivo is a string.
 */
using System;
using SQLite;

namespace Timbrature.Models
{

    [Table("")]
    public class Contatti_Dispositivi : GenericTable
    {
        public static string NOME_TABELLA = "Contatti_Dispositivi";

        [PrimaryKey]
        public int idAssociazione { get; set; }
        public int idContatto { get; set; }
        public string idDispositivo { get; set; }
        public string descrizione { get; set; }
        public Boolean abilitato { get; set; }

        public Contatti_Dispositivi() { CampoNumeratore = "idAssociazione"; }
    }

}
