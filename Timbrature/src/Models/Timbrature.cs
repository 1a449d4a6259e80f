/*
 * A stored stamp for one day holding up to four entry/exit pairs, where each slot has a time, a
 * gate id, a GPS string and an activity id, plus user, device, company and note fields. The
 * default constructor sets starting values for every slot, and the copy constructor rebuilds an
 * instance field by field from another. Both set CampoNumeratore to the key's name, and Notifiche
 * reads these records to decide which reminder is still due.
 */
using System;
using SQLite;

using Xamarin.Forms;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Timbrature.Models
{
    [Table("")]
    public class Timbrature : GenericTable
    {

        #region Constructor

        /// <summary>
        /// Defaults: empty GPS strings, -1 for gate and activity ids, and default(DateTime) for
        /// every time. Notifiche treats default(DateTime) as "not stamped", so keep that default.
        /// </summary>
        public Timbrature() {

            // nameof keeps this string equal to the key property's name if idTimbratura is
            // renamed.
            CampoNumeratore = nameof(idTimbratura);

            // GPS fields start as empty strings rather than null, so code reading a fresh record
            // gets an empty string.
            gpsIngresso1 = "";
            gpsIngresso2 = "";
            gpsIngresso3 = "";
            gpsIngresso4 = "";

            gpsUscita4 = "";
            gpsUscita3 = "";
            gpsUscita2 = "";
            gpsUscita1 = "";

            // -1 marks "no gate" and "no activity" for a slot.
            idVarcoIngresso1 = -1;
            idVarcoIngresso2 = -1;
            idVarcoIngresso3 = -1;
            idVarcoIngresso4 = -1;

            idVarcoUscita1 = -1;
            idVarcoUscita2 = -1;
            idVarcoUscita3 = -1;
            idVarcoUscita4 = -1;

            idAttivitaIngresso1 = -1;
            idAttivitaIngresso2 = -1;
            idAttivitaIngresso3 = -1;
            idAttivitaIngresso4 = -1;

            idAttivitaUscita1 = -1;
            idAttivitaUscita2 = -1;
            idAttivitaUscita3 = -1;
            idAttivitaUscita4 = -1;


            // DateTime auto-properties already start at default(DateTime); these lines make that
            // starting value explicit next to the other starting values.
            orarioIngresso1 = default(DateTime);
            orarioUscita1 = default(DateTime);

            orarioIngresso2 = default(DateTime);
            orarioUscita2 = default(DateTime);

            orarioIngresso3 = default(DateTime);
            orarioUscita3 = default(DateTime);

            orarioIngresso4 = default(DateTime);
            orarioUscita4 = default(DateTime);
           
        }

        /// <summary>
        /// Copies every stored field one at a time. A new column must be added here too or copies
        /// will lose it.
        /// </summary>
        public Timbrature(Timbrature timbratura)
        {
            // The copy sets CampoNumeratore itself, as this constructor does not chain to the
            // default one.
            CampoNumeratore = nameof(idTimbratura);

            // The key is copied too, so the new instance carries the same idTimbratura as its
            // source.
            idTimbratura = timbratura.idTimbratura;
            UserID = timbratura.UserID;
            idDispositivo = timbratura.idDispositivo;
            orarioIngresso1 = timbratura.orarioIngresso1;
            orarioUscita1 = timbratura.orarioUscita1;
            orarioIngresso2 = timbratura.orarioIngresso2;
            orarioUscita2 = timbratura.orarioUscita2;
            orarioIngresso3 = timbratura.orarioIngresso3;
            orarioUscita3 = timbratura.orarioUscita3;
            orarioIngresso4 = timbratura.orarioIngresso4;
            orarioUscita4 = timbratura.orarioUscita4;

            // DataInserimento, DataModifica and IdOperatore are not declared in this class, so
            // they are set on members it inherits.
            note = timbratura.note;
            idDitta = timbratura.idDitta;
            DataInserimento = timbratura.DataInserimento;
            DataModifica = timbratura.DataModifica;
            IdOperatore = timbratura.IdOperatore;
            // Gate, GPS and activity ids are copied for all four slots, keeping any -1 or
            // empty-string values from the source.
            idVarcoIngresso1 = timbratura.idVarcoIngresso1;
            idVarcoUscita1 = timbratura.idVarcoUscita1;
            idVarcoIngresso2 = timbratura.idVarcoIngresso2;
            idVarcoUscita2 = timbratura.idVarcoUscita2;
            idVarcoIngresso3 = timbratura.idVarcoIngresso3;
            idVarcoUscita3 = timbratura.idVarcoUscita3;
            idVarcoIngresso4 = timbratura.idVarcoIngresso4;
            idVarcoUscita4 = timbratura.idVarcoUscita4;
            gpsIngresso1 = timbratura.gpsIngresso1;
            gpsUscita1 = timbratura.gpsUscita1;
            gpsIngresso2 = timbratura.gpsIngresso2;
            gpsUscita2 = timbratura.gpsUscita2;
            gpsIngresso3 = timbratura.gpsIngresso3;
            gpsUscita3 = timbratura.gpsUscita3;
            gpsIngresso4 = timbratura.gpsIngresso4;
            gpsUscita4 = timbratura.gpsUscita4;
            idAttivitaIngresso1 = timbratura.idAttivitaIngresso1;
            idAttivitaIngresso2 = timbratura.idAttivitaIngresso2;
            idAttivitaIngresso3 = timbratura.idAttivitaIngresso3;
            idAttivitaIngresso4 = timbratura.idAttivitaIngresso4;
            idAttivitaUscita1 = timbratura.idAttivitaUscita1;
            idAttivitaUscita2 = timbratura.idAttivitaUscita2;
            idAttivitaUscita3 = timbratura.idAttivitaUscita3;
            idAttivitaUscita4 = timbratura.idAttivitaUscita4;
           
        }
        #endregion

        #region Props

        /// <summary>
        /// Marked as the SQLite primary key, so two records with the same idTimbratura refer to the
        /// same row.
        /// </summary>
        [PrimaryKey]
        public int idTimbratura { get; set; }
        public int UserID { get; set; }
        public string idDispositivo { get; set; }

        /// <summary>
        /// The four entry/exit pairs are filled in order. Notifiche reads pairs 1 and 2 and
        /// orarioUscita3.
        /// </summary>
        public DateTime orarioIngresso1 { get; set; }
        /// <summary>
        /// Stays at default(DateTime) until the first exit is stamped; Notifiche checks it together
        /// with orarioIngresso2 to decide whether the exit reminder is due.
        /// </summary>
        public DateTime orarioUscita1 { get; set; }

        public DateTime orarioIngresso2 { get; set; }
        /// <summary>
        /// orarioUscita2 at its default, with orarioUscita3 also unset, lets Notifiche schedule the
        /// second exit reminder.
        /// </summary>
        public DateTime orarioUscita2 { get; set; }

        public DateTime orarioIngresso3 { get; set; }
        public DateTime orarioUscita3 { get; set; }

        public DateTime orarioIngresso4 { get; set; }
        public DateTime orarioUscita4 { get; set; }

        public string note { get; set; }
        public int idDitta { get; set; }

        public int idVarcoIngresso1 { get; set; }
        public int idVarcoUscita1 { get; set; }

        public int idVarcoIngresso2 { get; set; }
        public int idVarcoUscita2 { get; set; }

        public int idVarcoIngresso3 { get; set; }
        public int idVarcoUscita3 { get; set; }

        public int idVarcoIngresso4 { get; set; }
        public int idVarcoUscita4 { get; set; }

        /// <summary>
        /// GPS values are plain strings; an empty string is the starting value for a slot with no
        /// position.
        /// </summary>
        public string gpsIngresso1 { get; set; }
        public string gpsIngresso2 { get; set; }
        public string gpsIngresso3 { get; set; }
        public string gpsIngresso4 { get; set; }

        public string gpsUscita1 { get; set; }
        public string gpsUscita2 { get; set; }
        public string gpsUscita3 { get; set; }
        public string gpsUscita4 { get; set; }

        /// <summary>
        /// Activity ids are paired by slot number, like gates and GPS, and start at -1.
        /// </summary>
        public int idAttivitaIngresso1 { get; set; }
        public int idAttivitaUscita1 { get; set; }

        public int idAttivitaIngresso2 { get; set; }
        public int idAttivitaUscita2 { get; set; }

        public int idAttivitaIngresso3 { get; set; }
        public int idAttivitaUscita3 { get; set; }

        public int idAttivitaIngresso4 { get; set; }
        public int idAttivitaUscita4 { get; set; }
      


        // Nome della tabella da sincronizzare
        public static string NOME_TABELLA = "Timbrature";


        #endregion
    }
}
