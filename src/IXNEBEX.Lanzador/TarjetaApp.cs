/*
 * Builds one fixed-size card for a published app and works out what it shows from Instalador: the
 * installed version, whether anything newer is pending, and the complements still to install. From
 * those values it chooses the status text and its colour, the label of the install button and
 * whether that button appears. Both buttons hand the app back to the owning VentanaLanzador.
 * Bloquear can be called at any time afterwards to switch the two buttons on or off together.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IXNEBEX.Lanzador {
    /// <summary>Tarjeta de una app en la lista: franja de su color, nombre, descripción, estado y botones.</summary>
    internal sealed class TarjetaApp : Panel {

        /// <summary>
        /// These are kept as fields only so Bloquear can reach them after construction; the labels
        /// are never changed again.
        /// </summary>
        readonly Button _instalar, _novedades;

        internal TarjetaApp(AppPublicada app, VentanaLanzador ventana) {
            Size = new Size(490, 150);
            Margin = new Padding(6);
            BackColor = Estilo.Tarjeta;

            Color color;
            // A blank Color falls back to the accent colour. A value that FromHtml cannot parse
            // throws, and the catch falls back too, so a bad colour in the catalogue never stops
            // the card from being built.
            try { color = string.IsNullOrWhiteSpace(app.Color) ? Estilo.Acento : ColorTranslator.FromHtml(app.Color); }
            catch (Exception) { color = Estilo.Acento; }

            // A null installed version means "not installed", and that case is tested before
            // nueva. Example: installed 1.0.0, published 2.1.0 with one pending complement gives
            // "DISPONIBLE 2.1.0 + <complement> <version> · INSTALADA 1.0.0".
            Version instalada = Instalador.Instalada(app);
            bool nueva = Instalador.HayNueva(app);
            string estado = instalada == null ? "NO INSTALADA"
                : nueva ? "DISPONIBLE " + string.Join(" + ", new[] { app.Version }.Concat(
                        Instalador.ComplementosPendientes(app).Select(c => c.Nombre + " " + c.Version)))
                    + " · INSTALADA " + Instalador.Normal(instalada)
                : "AL DÍA · " + Instalador.Normal(instalada);

            _instalar = Estilo.Plano(instalada == null ? "INSTALAR" : "ACTUALIZAR", true);
            _instalar.Width = 130;
            _instalar.Location = new Point(20, 106);
            // An installed app with nothing new hides this button, so the card offers only
            // NOVEDADES.
            _instalar.Visible = instalada == null || nueva;
            _instalar.Click += (s, e) => ventana.Instalar(app);

            _novedades = Estilo.Plano("NOVEDADES", false);
            _novedades.Width = 110;
            // When the install button is hidden, NOVEDADES moves to x = 20 so no gap is left where
            // the hidden button would be.
            _novedades.Location = new Point(_instalar.Visible ? 158 : 20, 106);
            _novedades.Click += (s, e) => ventana.Novedades(app);

            // The order of this list is relied on: tests read Controls[1] as the name label and
            // Controls[3] as the status label.
            Controls.AddRange(new Control[] {
                new Panel { Dock = DockStyle.Left, Width = 5, BackColor = color },
                new Label { Text = app.Nombre, Font = Estilo.Nombre, ForeColor = Estilo.Texto, Location = new Point(20, 10), AutoSize = true },
                new Label { Text = app.Descripcion, ForeColor = Estilo.Gris, Location = new Point(20, 42), Size = new Size(455, 36) },
                new Label { Text = estado, Font = Estilo.Mono, Location = new Point(20, 82), Size = new Size(455, 18),
                    ForeColor = instalada == null ? Estilo.Gris : nueva ? Estilo.Aviso : Estilo.Bien },
                _instalar, _novedades
            });
        }

        /// <summary>Mientras la ventana está ocupada, los botones no responden.</summary>
        internal void Bloquear(bool bloqueada) {
            _instalar.Enabled = !bloqueada;
            _novedades.Enabled = !bloqueada;
        }
    }
}
