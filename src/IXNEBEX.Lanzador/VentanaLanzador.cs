/*
 * Reads a published app catalog off the UI thread and draws one card per app, split into installed
 * and not-installed sections. It then runs installs, bulk updates or a self-update through
 * Instalador, reporting on a bottom status label. A load starts when the window is first shown and
 * again from the reload button. Every action checks a shared busy flag, which is set and cleared
 * only through Ocupado, so only one operation runs at a time. After each action the cards are
 * rebuilt from the cached _catalogo. Progress text from worker threads is posted back to the UI
 * thread before it touches any control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IXNEBEX.Licencias;

namespace IXNEBEX.Lanzador {
    /// <summary>Ventana del lanzador: lista las apps publicadas, muestra su estado y las instala o actualiza.</summary>
    internal sealed class VentanaLanzador : Form {

        readonly FlowLayoutPanel _lista;
        readonly Label _estado;
        readonly Button _todas, _licencia, _recargar, _propio;
        /// <summary>
        /// Stays null until a load succeeds; ActualizarTodas, ActualizarLanzador and AbrirLicencia
        /// test it before use. A failed reload keeps the previous catalog.
        /// </summary>
        Catalogo _catalogo;
        /// <summary>
        /// Busy flag; every action returns at once while it is true.
        /// </summary>
        bool _ocupado;

        internal VentanaLanzador() {
            Text = "IXNEBEX Lanzador  v" + Instalador.Propia;
            BackColor = Estilo.Fondo;
            ForeColor = Estilo.Texto;
            Font = Estilo.Normal;
            ClientSize = new Size(1040, 680);
            MinimumSize = new Size(420, 400);
            StartPosition = FormStartPosition.CenterScreen;
            // If reading the executable's icon throws, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (Exception) { /* sin icono propio */ }

            // Cabecera con la marca IXNEBEX.
            var cabecera = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Estilo.Fondo };
            // The header brand is drawn by hand on every paint; the large font is created and
            // disposed inside each paint.
            cabecera.Paint += (s, e) => {
                e.Graphics.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
                using (var f = new Font("Segoe UI Black", 17f))
                    TextRenderer.DrawText(e.Graphics, "IXNEBEX", f, new Point(16, 13), Estilo.Texto);
                TextRenderer.DrawText(e.Graphics, "E S P R I T   A P P   S U I T E",
                    Estilo.Mono, new Point(84, 23), Estilo.Gris);
            };

            _recargar = Estilo.Plano("⟳", false);
            _recargar.Width = 36;
            _recargar.Font = new Font("Segoe UI", 11f);
            _recargar.Click += (s, e) => Cargar();

            _licencia = Estilo.Plano("LICENCIA", false);
            _licencia.Width = 110;
            _licencia.Click += (s, e) => AbrirLicencia();

            _todas = Estilo.Plano("ACTUALIZAR TODAS", true);
            _todas.Width = 190;
            _todas.Click += (s, e) => ActualizarTodas();

            // Starts empty and hidden; Pintar sets its text and shows it only when a newer
            // launcher is published.
            _propio = Estilo.Plano("", false);
            _propio.Width = 230;
            _propio.ForeColor = Estilo.Acento;
            _propio.FlatAppearance.BorderColor = Estilo.Acento;
            _propio.Visible = false;
            _propio.Click += (s, e) => ActualizarLanzador();

            var botones = new FlowLayoutPanel {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                Padding = new Padding(0, 13, 12, 0),
                BackColor = Estilo.Fondo
            };
            // With RightToLeft flow the first control sits at the right edge, so reload is
            // rightmost and the launcher button is leftmost.
            botones.Controls.AddRange(new Control[] { _recargar, _licencia, _todas, _propio });
            cabecera.Controls.Add(botones);
            cabecera.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Estilo.Borde });

            _estado = new Label {
                Dock = DockStyle.Bottom,
                Height = 28,
                Padding = new Padding(14, 6, 0, 0),
                ForeColor = Estilo.Gris,
                Font = Estilo.Mono,
                BackColor = Color.FromArgb(10, 11, 13)
            };

            _lista = new FlowLayoutPanel {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(12, 10, 12, 10),
                BackColor = Estilo.Fondo
            };
            _lista.Resize += (s, e) => AjustarRotulos();

            // Docked controls are laid out in reverse order of adding, so the header takes the
            // top, the status label the bottom, and the fill list gets what remains.
            Controls.Add(_lista);
            Controls.Add(_estado);
            Controls.Add(cabecera);
            // Loading waits for Shown, so the window is visible before the busy cursor and the
            // status text appear.
            Shown += (s, e) => Cargar();
        }

        // ------------------------------------------------------------------
        //  Catálogo y pintado
        // ------------------------------------------------------------------

        async void Cargar() {
            if (_ocupado) return;
            Ocupado(true, "Buscando actualizaciones…");
            try {
                // The catalog is read on the thread pool, and the await resumes on the UI thread,
                // so Pintar may touch controls.
                _catalogo = await Task.Run(() => Origen.Leer());
                Pintar();
                int pendientes = Instalador.Pendientes(_catalogo);
                Estado(pendientes == 0
                        ? "Todo al día · catálogo del " + _catalogo.Publicado
                        : pendientes + " actualización(es) disponible(s) · catálogo del " + _catalogo.Publicado,
                    pendientes == 0 ? Estilo.Bien : Estilo.Aviso);
            } catch (Exception ex) {
                Estado("No se pudo leer el catálogo: " + Describir(ex), Estilo.Mal);
            } finally {
                // Runs whether the read succeeded or failed, so the window never stays stuck busy.
                Ocupado(false, null);
            }
        }

        /// <summary>Dibuja las tarjetas: primero las instaladas y, debajo, lo que aún no se tiene.</summary>
        void Pintar() {
            // Layout is suspended while the cards are replaced, so the panel lays out once instead
            // of once per card.
            _lista.SuspendLayout();
            _lista.Controls.Clear();

            // A null app array counts as empty; sorting by name keeps both sections alphabetical.
            List<AppPublicada> apps = (_catalogo.Apps ?? new AppPublicada[0]).OrderBy(a => a.Nombre).ToList();
            List<AppPublicada> instaladas = apps.Where(a => Instalador.Instalada(a) != null).ToList();
            List<AppPublicada> pendientes = apps.Where(a => Instalador.Instalada(a) == null).ToList();

            // A section heading is added only when its section has at least one card.
            if (instaladas.Count > 0) {
                Rotulo("INSTALADAS");
                foreach (AppPublicada app in instaladas) _lista.Controls.Add(new TarjetaApp(app, this));
            }
            if (pendientes.Count > 0) {
                Rotulo("NO INSTALADAS");
                foreach (AppPublicada app in pendientes) _lista.Controls.Add(new TarjetaApp(app, this));
            }

            _lista.ResumeLayout();
            // Headings are resized after layout resumes, so they match the current list width.
            AjustarRotulos();

            int c = Instalador.Pendientes(_catalogo);
            _todas.Text = "ACTUALIZAR TODAS (" + c + ")";
            // Activar keeps the button clickable even when it looks dimmed; ActualizarTodas itself
            // returns when nothing is pending.
            Activar(_todas, c > 0);

            Paquete propio = _catalogo.Lanzador;
            // The launcher button appears only when the catalog carries a launcher package whose
            // normalized version is greater than Instalador.Propia.
            _propio.Visible = propio != null && Instalador.Normal(Instalador.Leer(propio.Version)) > Instalador.Propia;
            if (_propio.Visible) _propio.Text = "LANZADOR " + propio.Version + " DISPONIBLE";
        }

        /// <summary>Rótulo de sección (INSTALADAS / NO INSTALADAS) que abre una fila para sí solo.</summary>
        void Rotulo(string texto) {
            var rotulo = new Label {
                Text = texto, Font = Estilo.Mono, ForeColor = Estilo.Gris,
                Height = 30, Padding = new Padding(2, 12, 0, 0), Tag = "rotulo"
            };
            _lista.Controls.Add(rotulo);
            // A flow break sends the next control to a new row, so each heading sits alone above
            // its cards.
            _lista.SetFlowBreak(rotulo, true);
        }

        /// <summary>Ancho de los rótulos a lo ancho de la lista.</summary>
        void AjustarRotulos() {
            foreach (Control c in _lista.Controls) {
                // The Tag marks headings apart from cards. A 1016-pixel client width gives 976,
                // and the width never drops below 100.
                if (c.Tag as string == "rotulo") c.Width = Math.Max(100, _lista.ClientSize.Width - 40);
            }
        }

        // ------------------------------------------------------------------
        //  Acciones (las llaman las tarjetas y los botones)
        // ------------------------------------------------------------------

        internal async void Instalar(AppPublicada app) {
            if (_ocupado) return;
            // The check runs before the busy state is set, so a refusal leaves the window idle.
            if (Instalador.EspritAbierto()) { Estado("Cierre ESPRIT antes de instalar: tiene los archivos bloqueados.", Estilo.Mal); return; }
            Ocupado(true, null);
            try {
                // The installer returns a status text, and Avance receives its progress from the
                // worker thread.
                string estado = await Task.Run(() => Instalador.Instalar(app, Avance));
                Estado(estado + Aviso(app), Estilo.Bien);
            } catch (Exception ex) {
                Estado(app.Nombre + ": " + Describir(ex), Estilo.Mal);
            } finally {
                Ocupado(false, null);
                // The repaint runs even on error, so the cards reflect the real install state
                // after the busy flag is cleared.
                Pintar();
            }
        }

        async void ActualizarTodas() {
            if (_ocupado || _catalogo == null || Instalador.Pendientes(_catalogo) == 0) return;
            if (Instalador.EspritAbierto()) { Estado("Cierre ESPRIT antes de actualizar: tiene los archivos bloqueados.", Estilo.Mal); return; }

            Ocupado(true, null);
            List<string> errores = new List<string>();
            int hechas = 0;
            // ToList fixes the set of apps with a newer version before any install changes it.
            // Installs run one after another, and a failure is recorded while the loop continues.
            foreach (AppPublicada app in _catalogo.Apps.Where(Instalador.HayNueva).ToList()) {
                try { await Task.Run(() => Instalador.Instalar(app, Avance)); hechas++; }
                catch (Exception ex) { errores.Add(app.Nombre + ": " + Describir(ex)); }
            }
            Ocupado(false, null);
            Pintar();

            // For example, 3 done and 1 failed reads "3 actualizada(s), 1 con error · Name:
            // message" in the error color.
            if (errores.Count == 0)
                Estado(hechas + " app(s) actualizada(s).", Estilo.Bien);
            else
                Estado(hechas + " actualizada(s), " + errores.Count + " con error · " + string.Join(" · ", errores), Estilo.Mal);
        }

        async void ActualizarLanzador() {
            if (_ocupado || _catalogo == null || _catalogo.Lanzador == null) return;
            Ocupado(true, null);
            try {
                Paquete propio = _catalogo.Lanzador;
                await Task.Run(() => Instalador.ActualizarLanzador(propio, Avance));
                // On success the window closes with the busy flag still set; only the failure path
                // clears it.
                Close();
            } catch (Exception ex) {
                Estado("No se pudo actualizar el lanzador: " + Describir(ex), Estilo.Mal);
                Ocupado(false, null);
            }
        }

        void AbrirLicencia() {
            // The licence dialog is modal; the repaint afterwards lets cards and messages reflect
            // any licence change, once a catalog exists.
            using (var v = new VentanaLicencia(null, null, null)) v.ShowDialog(this);
            if (_catalogo != null) Pintar();
        }

        internal void Novedades(AppPublicada app) {
            // Blank or whitespace-only notes are replaced by a fixed message.
            MessageBox.Show(this, string.IsNullOrWhiteSpace(app.Novedades) ? "Sin notas para esta versión." : app.Novedades,
                app.Nombre + " " + app.Version, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ------------------------------------------------------------------
        //  Apoyo
        // ------------------------------------------------------------------

        static string Aviso(AppPublicada app) {
            // The second result of Permite is discarded; the returned text is appended to the
            // install message.
            return Licencia.Permite(app.Id, out _) ? " Ya puede abrir ESPRIT." : " Este equipo aún no tiene licencia para ella: pulse LICENCIA.";
        }

        /// <summary>Lo que cuenta el instalador, sin salir de su hilo.</summary>
        void Avance(string texto) { BeginInvoke(new Action(() => Estado(texto, Estilo.Gris))); }

        void Ocupado(bool ocupado, string texto) {
            _ocupado = ocupado;
            UseWaitCursor = ocupado;
            _recargar.Enabled = !ocupado;
            // The update-all button looks active only when the window is idle and at least one
            // update is pending.
            Activar(_todas, !ocupado && Instalador.Pendientes(_catalogo) > 0);
            // Cards are locked while busy, so their buttons cannot start a second operation.
            foreach (TarjetaApp tarjeta in _lista.Controls.OfType<TarjetaApp>()) tarjeta.Bloquear(ocupado);
            if (texto != null) Estado(texto, Estilo.Gris);
        }

        static void Activar(Button boton, bool activo) {
            // Inactive is only a look made of colors and cursor; the click handlers themselves
            // guard against useless actions.
            boton.Enabled = true;   // se ve apagado pero sigue pudiéndose pulsar
            boton.Cursor = activo ? Cursors.Hand : Cursors.Default;
            boton.FlatAppearance.MouseOverBackColor = activo ? Color.White : Estilo.Fondo;
            boton.FlatAppearance.MouseDownBackColor = activo ? Color.White : Estilo.Fondo;
            boton.BackColor = activo ? Estilo.BotonClaro : Estilo.Fondo;
            boton.ForeColor = activo ? Color.Black : Estilo.Gris;
            boton.FlatAppearance.BorderColor = activo ? Estilo.BotonClaro : Estilo.Borde;
        }

        void Estado(string texto, Color color) { _estado.Text = texto; _estado.ForeColor = color; }

        static string Describir(Exception ex) {
            while (ex.InnerException != null && (ex is AggregateException || ex is System.Reflection.TargetInvocationException)) ex = ex.InnerException;
            return ex.Message;
        }
    }
}
