/*
 * Code-behind for a view bound to a ClassificazioneOre, where the user edits the hours and minutes
 * of its IntegrazioneTimbrature. OnBindingContextChanged copies an existing integrazione into the
 * n_ore and n_min entries. saveOre and saveMin write typed values back into it; if none exists
 * yet, they create one through creaIntegrazione, passing the other value as 0.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Timbrature.Models;

namespace Timbrature.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ClassificazioneOreView : ContentView
    {
        /// <summary>
        /// Starts as an empty placeholder so the handlers can read current.integrazione before any
        /// binding. The bound object replaces it.
        /// </summary>
        ClassificazioneOre current = new ClassificazioneOre();

        public ClassificazioneOreView()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();

            // A binding context of another type leaves current unchanged. When integrazione is
            // null the entries are not cleared and keep their earlier text.
            if (BindingContext != null && BindingContext is ClassificazioneOre)
            {
                current = (ClassificazioneOre)BindingContext;
                if (current.integrazione != null)
                {
                    n_ore.Text = current.integrazione.ore.ToString();
                    n_min.Text = current.integrazione.minuti.ToString();
                }
            }
        }

        private void saveMin(object sender, EventArgs e)
        {
            try
            {
                // Convert.ToInt16 turns "45" into 45. Empty or non-numeric text throws
                // FormatException, and "40000" throws OverflowException.
                int n_m = Convert.ToInt16(n_min.Text);
                if (current.integrazione != null)
                {
                    current.integrazione.minuti = n_m;
                }
                else
                {
                    creaIntegrazione(0,n_m);
                }
            }
            catch (Exception)
            {
                // On bad input an existing integrazione gets 0 minutes. If there is none, none is
                // created.
                if (current.integrazione != null)
                {
                    current.integrazione.minuti = 0;
                }
                
            }
        }

        private void saveOre(object sender, EventArgs e)
        {
            try
            {
                // Same parsing as saveMin: text outside the Int16 range or not a number goes to
                // the catch.
                int n_o = Convert.ToInt16(n_ore.Text);
                if (current.integrazione != null)
                {
                    current.integrazione.ore = n_o;
                }
                else
                {
                    creaIntegrazione(n_o, 0);
                }
            }
            catch (Exception)
            {
                if (current.integrazione != null)
                {
                    current.integrazione.ore = 0;
                }
                    
            }
        }

        /// <summary>
        /// async void, so the handlers do not wait for it. integrazione is assigned before the
        /// await, so a handler running during GetNextIndex writes to the new object. The
        /// assignments after the await then set ore and minuti to the values passed here. The key
        /// follows GetNextIndex, and data is today's date at midnight.
        /// </summary>
        private async void creaIntegrazione(int ore, int min)
        {
            current.integrazione = new IntegrazioneTimbrature();
            current.integrazione.idOrarioAggiuntivo = await current.integrazione.GetNextIndex(IntegrazioneTimbrature.NOME_TABELLA);
            current.integrazione.ore = ore;
            current.integrazione.minuti = min;
            current.integrazione.idClassificazioneOre = current.idClassificazioneOre;
            current.integrazione.idContatto = Settings.UserId;
            current.integrazione.idDitta = Settings.IdDitta;
            current.integrazione.data = DateTime.Today;
        }
    }
}
