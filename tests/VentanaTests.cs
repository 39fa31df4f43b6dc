/*
 * Shows a VentanaLanzador in the test environment, where the test catalogue's signature is
 * rejected, and pumps messages until the status label reports that failure. The second test then
 * puts a catalogue into the private field by reflection and calls Pintar directly, to check the
 * list order, the status texts, the counters and the busy state.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace IXNEBEX.Lanzador.Tests {
    /// <summary>J1 y J3: la ventana arranca, lee el catálogo y pinta una tarjeta por app.</summary>
    public class VentanaTests : Entorno {

        [Fact]
        public void LaVentanaArrancaYDiceQueElCatalogoNoEsDeIxnebex() {
            using (var ventana = new VentanaLanzador()) {
                ventana.Show();
                Label estado = Campo<Label>(ventana, "_estado");
                // Esperar pumps the message loop until the status text reports the failure, or
                // until it times out.
                Esperar(() => estado.Text.StartsWith("No se pudo"));

                Assert.Equal("No se pudo leer el catálogo: " + CatalogoDePrueba + ": la firma del catálogo NO es de IXNEBEX, no se usa", estado.Text);
                Assert.Equal(new[] { "⟳", "LICENCIA", "ACTUALIZAR TODAS" },
                    new[] { "_recargar", "_licencia", "_todas" }.Select(b => Campo<Button>(ventana, b).Text));
                // When loading fails, no cards are painted.
                Assert.Empty(Campo<FlowLayoutPanel>(ventana, "_lista").Controls);
            }
        }

        [Fact]
        public void PintaLasInstaladasYDebajoLasQueFaltan() {
            Catalogo catalogo = Leer();
            PonerInstalada(catalogo.Apps[0], Viejo);

            using (var ventana = new VentanaLanzador()) {
                ventana.Show();
                Esperar(() => Campo<Label>(ventana, "_estado").Text.StartsWith("No se pudo"));
                // Setting the field skips the signature check; Pintar then rebuilds the list from
                // it.
                typeof(VentanaLanzador).GetField("_catalogo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ventana, catalogo);
                Llamar(ventana, "Pintar");

                var lista = Campo<FlowLayoutPanel>(ventana, "_lista").Controls.Cast<Control>().ToList();
                // Section headers are plain controls read by Text, while each card is read through
                // Controls[1], its name label.
                Assert.Equal(new[] { "INSTALADAS", "IXNEBEX Herramientas", "NO INSTALADAS", "IXNEBEX Informes" },
                    lista.Select(c => c is TarjetaApp ? c.Controls[1].Text : c.Text));
                Assert.Equal("DISPONIBLE 2.1.0 + Postprocesadores 2026.11 · INSTALADA 1.0.0", lista[1].Controls[3].Text);
                Assert.Equal("NO INSTALADA", lista[3].Controls[3].Text);
                // The count is 1 because only the installed app has something new.
                Assert.Equal("ACTUALIZAR TODAS (1)", Campo<Button>(ventana, "_todas").Text);
                Assert.Equal("LANZADOR 1.1.0 DISPONIBLE", Campo<Button>(ventana, "_propio").Text);

                var botones = lista.OfType<TarjetaApp>().SelectMany(t => t.Controls.OfType<Button>()).ToList();
                Assert.Equal(new[] { "ACTUALIZAR", "NOVEDADES", "INSTALAR", "NOVEDADES" }, botones.Select(b => b.Text));
                // Busy mode must reach every card: all buttons are disabled, then all are enabled
                // again.
                Llamar(ventana, "Ocupado", true, null);
                Assert.All(botones, b => Assert.False(b.Enabled));
                Llamar(ventana, "Ocupado", false, null);
                Assert.All(botones, b => Assert.True(b.Enabled));
            }
        }
    }
}
