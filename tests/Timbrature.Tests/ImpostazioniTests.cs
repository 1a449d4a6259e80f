/*
 * Checks what a save on the settings page keeps and where it syncs. The first test gives an
 * unreachable primary URL and the scene's server as the alternative, and expects the save to
 * succeed through the alternative. The second test runs three refused saves in a row. Each one
 * raises an alert that must be answered with "answer OK" before the next command.
 */
using System.Linq;
using Xunit;

namespace Timbrature.Tests
{
    public class ImpostazioniTests
    {
        [Fact]
        public void SalvaConIlServerAlternativo()
        {
            using (var scena = new Scena())
            {
                scena.Cmd("launch");
                scena.Cmd("type editUrl http://127.0.0.1:1");
                scena.Cmd("type editUrl2 " + scena.Url);
                scena.Cmd("type UserId 7");
                // Tapping the label toggles the reminders checkbox, which is read back below as
                // Notifiche "True".
                scena.Cmd("tap label_checkbox");
                string uscita = scena.Cmd("tap SALVA");
                Assert.Contains("page: MainPage", uscita);

                // URLs, user, reminders and device are kept, and the sync reached the alternative
                // server, which now knows the device.
                Assert.Equal("http://127.0.0.1:1", scena.Impostazione("Url"));
                Assert.Equal(scena.Url, scena.Impostazione("Url2"));
                Assert.Equal("7", scena.Impostazione("UserId"));
                Assert.Equal("True", scena.Impostazione("Notifiche"));
                string dispositivo = scena.Impostazione("DeviceId");
                Assert.NotEmpty(dispositivo);
                // A server row pairing this device id with contact 7 shows the sync went through
                // Url2.
                Assert.Contains(scena.Tabella("Contatti_Dispositivi"), r => (string)r["idDispositivo"] == dispositivo && (int)r["idContatto"] == 7);
            }
        }

        [Fact]
        public void SalvaRifiutato()
        {
            using (var scena = new Scena())
            {
                scena.Cmd("launch");
                scena.Cmd("type editUrl " + scena.Url);
                // A non-numeric user id is refused before any network check.
                scena.Cmd("type UserId abc");
                Assert.Contains("\"Inserire ID utente valido\"", scena.Cmd("tap SALVA"));
                scena.Cmd("answer OK");

                scena.Cmd("type UserId 7");
                // The id is now valid, so the offline check is the one that fails.
                scena.Cmd("network off");
                Assert.Contains("\"Connessione internet assente\"", scena.Cmd("tap SALVA"));
                scena.Cmd("answer OK");

                scena.Cmd("network on");
                // No alternative URL was typed, so with only this unreachable one the save reports
                // that no server is reachable.
                scena.Cmd("type editUrl http://127.0.0.1:1");
                Assert.Contains("\"Server non raggiungibili\"", scena.Cmd("tap SALVA"));
                scena.Cmd("answer OK");

                // No user was saved and the settings page stays.
                Assert.Null(scena.Impostazione("UserId"));
                Assert.Contains("page: Impostazioni", scena.Cmd("screen"));
                // An empty device table shows that none of the three attempts reached the server.
                Assert.Empty(scena.Tabella("Contatti_Dispositivi"));
            }
        }
    }
}
