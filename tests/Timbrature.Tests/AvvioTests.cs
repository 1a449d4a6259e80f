using Xunit;

namespace Timbrature.Tests
{
    public class AvvioTests
    {
        [Fact]
        public void PrimoAvvioPoiCalendario()
        {
            using (var scena = new Scena())
            {
                // No user yet: the settings page, with the manifest's version.
                Assert.Contains("page: Impostazioni", scena.Cmd("launch"));
                string schermo = scena.Cmd("screen");
                foreach (string campo in new[] { "Entry editUrl", "Entry editUrl2", "Entry UserId", "CheckBox checkbox", "Button salva: SALVA", "Label VersionID: TalvoTro - 1.0" })
                    Assert.Contains(campo, schermo);

                // Once a user is saved, a new start shows the calendar.
                scena.Configura();
                scena.Cmd("boot");
                Assert.Contains("page: MainPage", scena.Cmd("launch"));
                Assert.Contains("SfSchedule schedule", scena.Cmd("screen"));
            }
        }
    }
}
