/*
 * Popup that shows one day's punch record and lets the user set hour classifications and
 * reimbursements for that day. The constructor fills in the date and the in/out pairs, then starts
 * caricaDati without awaiting it. That method loads every ClassificazioneOre and
 * CategorieRimborso, attaches the day's stored row to each, and adds one bound view per item. The
 * set letti remembers which attached rows came from the database. Salva_Clicked inserts every
 * other non-null row with the day's date and a new id, updates the rest, then closes the popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Services;
using Timbrature.Models;
using Timbrature.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Timbrature
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DistribuzioneOre : Rg.Plugins.Popup.Pages.PopupPage
    {
        /// <summary>
        /// Midnight of the record's day; both the load queries and the data of every new row use
        /// it.
        /// </summary>
        private DateTime giorno;
        private List<ClassificazioneOre> classificazioni = new List<ClassificazioneOre>();
        private List<CategorieRimborso> categorie = new List<CategorieRimborso>();
        /// <summary>
        /// The rows read from the database: Save updates these and inserts the others.
        /// </summary>
        private HashSet<GenericTable> letti = new HashSet<GenericTable>();

        public DistribuzioneOre(Models.Timbrature record)
        {
            InitializeComponent();
            // The day is the one of slot 1, as in the query that found the record.
            giorno = (record.orarioIngresso1 != default(DateTime) ? record.orarioIngresso1 : record.orarioUscita1).Date;
            data.Text = giorno.ToString("dd/MM/yyyy");
            // Pairs with both times unset give null from coppia and are dropped, so a record with
            // only slots 1 and 3 filled shows two lines.
            orari.Text = string.Join("\n", new[]
            {
                coppia(record.orarioIngresso1, record.orarioUscita1),
                coppia(record.orarioIngresso2, record.orarioUscita2),
                coppia(record.orarioIngresso3, record.orarioUscita3),
                coppia(record.orarioIngresso4, record.orarioUscita4)
            }.Where(s => s != null));
            // Not awaited, so the popup appears while rows load. Until then classificazioni and
            // categorie are still empty lists, and a save in that gap writes nothing.
            caricaDati();
        }

        /// <summary>
        /// One pair as MainPage prints it, e.g. "08:30 - 17:00" or "08:30 - "; null when both are unset.
        /// </summary>
        private static string coppia(DateTime ingresso, DateTime uscita)
        {
            if (ingresso == default(DateTime) && uscita == default(DateTime))
                return null;
            return (ingresso == default(DateTime) ? "" : ingresso.ToString("HH:mm")) + " - " +
                (uscita == default(DateTime) ? "" : uscita.ToString("HH:mm"));
        }

        private async void caricaDati()
        {
            long inizio = giorno.Ticks;
            // Example: for a day at midnight, fine is one tick before the next midnight, so the
            // data >= inizio and data <= fine filters take every tick of that day; the data column
            // is compared as ticks.
            long fine = giorno.AddDays(1).AddTicks(-1).Ticks;
            List<ProfiloUtenze> listaProfilo = await App.Database.GetRecords<ProfiloUtenze>("select * from ProfiloUtenze");
            // With no profile row, management is off; only the first row is read.
            bool gestione = listaProfilo.Count > 0 && listaProfilo[0].AbilitatoAllaGestionePresenze;

            classificazioni = await App.Database.GetRecords<ClassificazioneOre>("select * from ClassificazioneOre");
            List<IntegrazioneTimbrature> integrazioni = await App.Database.GetRecords<IntegrazioneTimbrature>(
                "select * from IntegrazioneTimbrature where idContatto = ? and data >= ? and data <= ?", Settings.UserId, inizio, fine);
            foreach (ClassificazioneOre c in classificazioni)
            {
                // integrazione is set before the binding context, as the view reads it there.
                c.AbilitatoAllaGestionePresenze = gestione;
                // If the day holds several rows for one classification, only the first is
                // attached, and only that one can be saved.
                c.integrazione = integrazioni.FirstOrDefault(i => i.idClassificazioneOre == c.idClassificazioneOre);
                if (c.integrazione != null)
                    letti.Add(c.integrazione);
                listaOre.Children.Add(new ClassificazioneOreView { StyleId = "ore_" + c.idClassificazioneOre, BindingContext = c });
            }
            // The hours views are built even when hidden, so any row attached to them is still
            // written on save.
            titoloOre.IsVisible = listaOre.IsVisible = gestione;

            categorie = await App.Database.GetRecords<CategorieRimborso>("select * from CategorieRimborso");
            List<Rimborsi> rimborsi = await App.Database.GetRecords<Rimborsi>(
                "select * from Rimborsi where idContatto = ? and data >= ? and data <= ?", Settings.UserId, inizio, fine);
            foreach (CategorieRimborso c in categorie)
            {
                c.rimborso = rimborsi.FirstOrDefault(r => r.idCategorieRimborso == c.idCategorieRimborso);
                if (c.rimborso != null)
                    letti.Add(c.rimborso);
                listaRimborsi.Children.Add(new CategoriaRimborsoView { StyleId = "rimborso_" + c.idCategorieRimborso, BindingContext = c });
            }
        }

        private async void Salva_Clicked(object sender, EventArgs e)
        {
            // Entries whose row is still null are skipped, so nothing is written for them.
            foreach (ClassificazioneOre c in classificazioni.Where(c => c.integrazione != null))
            {
                if (!letti.Contains(c.integrazione))
                {
                    // The views take their ids before any insert, so rows created together would
                    // share one; a new id is taken here, right before each insert.
                    c.integrazione.data = giorno;
                    c.integrazione.idOrarioAggiuntivo = await c.integrazione.GetNextIndex(IntegrazioneTimbrature.NOME_TABELLA);
                }
                await scrivi(c.integrazione);
            }
            foreach (CategorieRimborso c in categorie.Where(c => c.rimborso != null))
            {
                if (!letti.Contains(c.rimborso))
                {
                    c.rimborso.data = giorno;
                    c.rimborso.idRimborso = await c.rimborso.GetNextIndex(Rimborsi.NOME_TABELLA);
                }
                await scrivi(c.rimborso);
            }
            await PopupNavigation.Instance.PopAsync();
        }

        private async Task scrivi(GenericTable riga)
        {
            // Membership in letti decides between insert and update; rows inserted by
            // Salva_Clicked are not added to it.
            if (!letti.Contains(riga))
                await App.Database.InsertRecord(riga);
            else
                await App.Database.UpdateRecord(riga);
        }

        private async void Chiudi_Clicked(object sender, EventArgs e)
        {
            await PopupNavigation.Instance.PopAsync();
        }
    }
}
