/*
 * Checks offline licence codes and catalog signatures against an embedded ECDSA public key,
 * derives this machine's code, and provides the dialog for entering a licence. A code is
 * "IXNEBEX1." plus a base64url payload, a dot and a base64url signature. Validar strips
 * whitespace, splits the code, verifies the signature over the purpose-prefixed payload, parses
 * the "key=value|…" payload with Leer, then checks machine and expiry. Actual re-validates the
 * saved file on every call, Permite adds the per-app check, Guardar writes a code only once
 * Validar accepts it, and VentanaLicencia.Exigir opens the dialog only when Permite refuses.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace IXNEBEX.Licencias
{
    /// <summary>Lo que pone dentro un código de licencia. Normalízalo igual en el generador y aquí,
    /// que si no la firma, que cubre los bytes, no cuadra.</summary>
    internal sealed class DatosLicencia
    {
        /// <summary>
        /// Machine code in the grouped form CodigoEquipo returns; Validar compares it ignoring
        /// case.
        /// </summary>
        public string Equipo;
        public string Nombre;
        /// <summary>
        /// Compared ignoring case; a "*" entry grants every app.
        /// </summary>
        public string[] Apps;
        /// <summary>
        /// Null means no expiry; the expiry day itself is still accepted by Validar.
        /// </summary>
        public DateTime? Caduca;
        /// <summary>
        /// Stays at the default DateTime when "f" is missing or unparseable.
        /// </summary>
        public DateTime Emitida;

        public bool Permite(string app)
        {
            // No app list means nothing is allowed.
            if (Apps == null) return false;
            return Apps.Any(a => a == "*" || string.Equals(a, app, StringComparison.OrdinalIgnoreCase));
        }

        public string Resumen()
        {
            // A "*" anywhere in the list is summarized as all apps, even if other names are listed
            // too.
            string apps = Apps != null && Apps.Contains("*") ? "todas las apps" : string.Join(", ", Apps ?? new string[0]);
            string cad = Caduca.HasValue ? "hasta el " + Caduca.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) : "sin caducidad";
            return Nombre + " · " + apps + " · " + cad;
        }
    }

    /// <summary>Licencias offline firmadas con la clave privada (solo IXNEBEX la tiene). Aquí vive también
    /// la comprobación de equipo y de caducidad.</summary>
    internal static class Licencia
    {
        internal const string ClavePublica =
            "RUNTMSAAAADj2V/pGscDQ9ds+8L0I+kdggL2QyDRQiZOCqpQ/LHu+DE0X8yIuZNgYmes5uXq35uHFJE0W3tGS5lDCMx5puNb";
        /// <summary>
        /// Domain-separation prefixes: Mensaje puts one of these and a newline before the signed
        /// bytes, so a signature made for a licence never verifies as a catalog signature and vice
        /// versa.
        /// </summary>
        internal const string PropositoLicencia = "IXNEBEX-LICENCIA";
        internal const string PropositoCatalogo = "IXNEBEX-CATALOGO";
        const string Prefijo = "IXNEBEX1.";
        const string Alfabeto = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        /// <summary>
        /// A shared documents folder, so the saved licence applies to every user of the machine.
        /// </summary>
        internal static string Carpeta
        { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "IXNEBEX", "Licencia"); } }
        internal static string Archivo { get { return Path.Combine(Carpeta, "licencia.dpglic"); } }

        // CÓDIGO DE EQUIPO: 16 letras/cifras legibles, derivadas del MachineGuid de Windows con SHA-256.
        internal static string CodigoEquipo()
        {
            string guid = MachineGuid();
            byte[] hash;
            using (SHA256 sha = SHA256.Create())
                hash = sha.ComputeHash(Encoding.UTF8.GetBytes("IXNEBEX-EQUIPO|" + guid.Trim().ToLowerInvariant()));

            // 80 bits del hash -> 16 caracteres de 5 bits, leídos de izquierda a derecha.
            StringBuilder sb = new StringBuilder();
            // Bit buffer: each hash byte adds 8 bits, and whenever 5 or more are waiting the top 5
            // become one symbol. Ten bytes give exactly 80 bits, 16 symbols, none left over.
            // Example: if the first byte is 0xFF, bits drops to 3, (0xFF >> 3) & 31 is 31, the
            // symbol is 'Z' and 3 bits wait. Older bits shift off the top of the int, which
            // doesn't matter because at most 12 low bits are ever read.
            int buffer = 0, bits = 0;
            for (int i = 0; i < 10; i++)
            {
                buffer = (buffer << 8) | hash[i];
                bits += 8;
                while (bits >= 5)
                {
                    bits -= 5;
                    sb.Append(Alfabeto[(buffer >> bits) & 31]);
                }
            }
            string raw = sb.ToString();
            // Grouped as four blocks of four separated by hyphens, 19 characters in all.
            return raw.Substring(0, 4) + "-" + raw.Substring(4, 4) + "-" + raw.Substring(8, 4) + "-" + raw.Substring(12, 4);
        }

        private static string MachineGuid()
        {
            // The 64-bit registry view makes a 32-bit process read the same key a 64-bit one
            // would.
            using (RegistryKey vista = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey k = vista.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                object v = k == null ? null : k.GetValue("MachineGuid");
                // This throws; the dialog shows "?" for it, and Actual turns it into a reason.
                if (v == null) throw new InvalidOperationException("Windows no expone el identificador del equipo.");
                return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        internal static bool VerificarFirma(string proposito, byte[] datos, byte[] firma)
        {
            // Null data or an empty signature is rejected before any key work.
            if (datos == null || firma == null || firma.Length == 0) return false;
            try
            {
                // Any failure, such as a bad key blob or a malformed signature, becomes false in
                // the catch, so callers only ever see accept or reject.
                byte[] blob = Convert.FromBase64String(ClavePublica);
                using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(key))
                    return ecdsa.VerifyData(Mensaje(proposito, datos), firma, HashAlgorithmName.SHA256);
            }
            catch (Exception) { return false; }
        }

        internal static byte[] Mensaje(string proposito, byte[] datos)
        {
            // Purpose, newline, then the data unchanged; for example the catalog purpose (16
            // characters) plus newline is 17 bytes, so 3 data bytes give a 20-byte message.
            byte[] cabecera = Encoding.UTF8.GetBytes(proposito + "\n");
            byte[] m = new byte[cabecera.Length + datos.Length];
            Buffer.BlockCopy(cabecera, 0, m, 0, cabecera.Length);
            Buffer.BlockCopy(datos, 0, m, cabecera.Length, datos.Length);
            return m;
        }

        /// <summary>
        /// Builds the code layout that Validar takes apart; the signature has to be made over
        /// Mensaje with the licence purpose and these same payload bytes.
        /// </summary>
        internal static string Componer(string datos, byte[] firma)
        { return Prefijo + Base64Url(Encoding.UTF8.GetBytes(datos)) + "." + Base64Url(firma); }

        /// <summary>Valida un código pegado: firma + equipo + caducidad. Devuelve los datos o un motivo.</summary>
        internal static DatosLicencia Validar(string codigo, out string motivo)
        {
            motivo = null;
            // Whitespace anywhere is removed, so a code pasted across several lines still parses.
            codigo = new string((codigo ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
            if (!codigo.StartsWith(Prefijo, StringComparison.Ordinal)) { motivo = "No es un código de licencia IXNEBEX."; return null; }
            // The base64url alphabet has no dot, so a whole code always splits into exactly two
            // parts.
            string[] p = codigo.Substring(Prefijo.Length).Split('.');
            if (p.Length != 2) { motivo = "El código está incompleto: cópielo entero."; return null; }

            byte[] datos, firma;
            // A character outside base64url, or a length that padding can't repair, lands here.
            try { datos = DesdeBase64Url(p[0]); firma = DesdeBase64Url(p[1]); }
            catch (Exception) { motivo = "El código está dañado: cópielo entero."; return null; }

            if (!VerificarFirma(PropositoLicencia, datos, firma))
            { motivo = "El código no es válido (la firma no corresponde)."; return null; }

            DatosLicencia d = Leer(Encoding.UTF8.GetString(datos));
            if (d == null) { motivo = "El código no se entiende."; return null; }
            // Compared with the code computed now; CodigoEquipo may throw here, which Actual and
            // the dialog's Activar each catch.
            if (!string.Equals(d.Equipo, CodigoEquipo(), StringComparison.OrdinalIgnoreCase))
            { motivo = "Esta licencia es de otro equipo (" + d.Equipo + ")."; return null; }
            // Whole days are compared, so the code stays valid through its expiry day and is
            // rejected from the next day on.
            if (d.Caduca.HasValue && DateTime.Today > d.Caduca.Value.Date)
            { motivo = "La licencia caducó el " + d.Caduca.Value.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "."; return null; }
            return d;
        }

        private static DatosLicencia Leer(string linea)
        {
            Dictionary<string, string> c = new Dictionary<string, string>(StringComparer.Ordinal);
            // Pairs without "=" or with an empty key are skipped, a repeated key keeps its last
            // value, and values may themselves contain "=".
            foreach (string par in linea.Split('|'))
            {
                int i = par.IndexOf('=');
                if (i > 0) c[par.Substring(0, i)] = par.Substring(i + 1);
            }
            // The payload must declare its type as "lic", otherwise nothing else is read.
            string t; if (!c.TryGetValue("t", out t) || t != "lic") return null;
            DatosLicencia d = new DatosLicencia();
            c.TryGetValue("e", out d.Equipo);
            c.TryGetValue("n", out d.Nombre);
            string a;
            // Comma list with empty entries dropped and names trimmed; no "a" key gives an empty
            // list, which permits no app.
            d.Apps = c.TryGetValue("a", out a) ? a.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray() : new string[0];
            DateTime f;
            // A missing or unparseable "c" leaves Caduca null, which Validar treats as no expiry.
            if (c.TryGetValue("c", out a) && DateTime.TryParseExact(a, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out f)) d.Caduca = f;
            if (c.TryGetValue("f", out a) && DateTime.TryParseExact(a, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out f)) d.Emitida = f;
            // A payload without a machine code is treated as unreadable.
            return string.IsNullOrEmpty(d.Equipo) ? null : d;
        }

        /// <summary>La licencia guardada y aún válida, o el porqué de que no.</summary>
        internal static DatosLicencia Actual(out string motivo)
        {
            motivo = null;
            try
            {
                if (!File.Exists(Archivo)) { motivo = "Este equipo no tiene licencia IXNEBEX."; return null; }
                // Read as ASCII, matching how Guardar writes it; the stored code goes through the
                // full validation again, so an expired or foreign licence yields a reason here.
                return Validar(File.ReadAllText(Archivo, Encoding.ASCII), out motivo);
            }
            catch (Exception e) { motivo = "No se pudo leer la licencia: " + e.Message; return null; }
        }

        /// <summary>¿Se puede abrir esta app (carpeta) en este equipo?</summary>
        internal static bool Permite(string app, out string motivo)
        {
            DatosLicencia d = Actual(out motivo);
            if (d == null) return false;
            // Replaces Actual's null reason with the app-specific one.
            if (!d.Permite(app)) { motivo = "La licencia de este equipo no incluye esta app."; return false; }
            return true;
        }

        /// <summary>Guarda un código ya validado. Devuelve sus datos o el motivo del rechazo.</summary>
        internal static DatosLicencia Guardar(string codigo, out string motivo)
        {
            DatosLicencia d = Validar(codigo, out motivo);
            if (d == null) return null;
            Directory.CreateDirectory(Carpeta);
            // El código tal como vino, sin espacios.
            string guardar = new string((codigo ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray());
            // Overwrites any previously saved licence.
            File.WriteAllText(Archivo, guardar, Encoding.ASCII);
            return d;
        }

        internal static string Base64Url(byte[] datos)
        { return Convert.ToBase64String(datos).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        internal static byte[] DesdeBase64Url(string texto)
        {
            string b = texto.Replace('-', '+').Replace('_', '/');
            // Restores padding: a length of 2 mod 4 gets "==", 3 gets "=". For example "QQ"
            // becomes "QQ==". A length of 1 mod 4 is left alone and makes FromBase64String throw.
            switch (b.Length % 4) { case 2: b += "=="; break; case 3: b += "="; break; }
            return Convert.FromBase64String(b);
        }
    }

    /// <summary>Ventana para activar una app sin licencia: el equipo muestra su código (lo único que
    /// IXNEBEX necesita) y se pega aquí el que IXNEBEX devuelve. Reutilizable, sin estado global.</summary>
    internal sealed class VentanaLicencia : Form
    {
        static readonly Color Fondo = Color.FromArgb(18, 20, 24), Panel2 = Color.FromArgb(28, 31, 37);
        static readonly Color Texto = Color.FromArgb(230, 232, 236), Gris = Color.FromArgb(140, 146, 156);
        static readonly Color Acento = Color.FromArgb(64, 140, 255), Bien = Color.FromArgb(90, 200, 120), Mal = Color.FromArgb(240, 110, 90);

        private readonly string _app;
        private readonly Label _estado;
        private readonly TextBox _codigo;
        /// <summary>
        /// Set only by Activar, once the code is saved and covers this app.
        /// </summary>
        public bool Activada { get; private set; }

        /// <summary>Devuelve true si el equipo ya tiene esta app abierta o la acaba de activar.</summary>
        internal static bool Exigir(string app, string nombreApp, IWin32Window owner)
        {
            string motivo;
            // With a valid licence for the app, no dialog is shown.
            if (Licencia.Permite(app, out motivo)) return true;
            using (VentanaLicencia v = new VentanaLicencia(app, nombreApp, motivo))
            {
                // Modal; Activada is read after the user closes the window.
                v.ShowDialog(owner);
                return v.Activada;
            }
        }

        internal VentanaLicencia(string app, string nombreApp, string motivo)
        {
            _app = app;
            Text = "Licencia IXNEBEX" + (string.IsNullOrEmpty(nombreApp) ? string.Empty : " · " + nombreApp);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Fondo; ForeColor = Texto; Font = new Font("Segoe UI", 9.5f);
            ClientSize = new Size(560, 430);

            Label titulo = Etiqueta("LICENCIA IXNEBEX", 16, 14, new Font("Segoe UI Semibold", 15), Texto);
            Label guia = Etiqueta("1.  Mande a Luis el código de este equipo.\n2.  Pegue abajo el código de activación que le devuelva y pulse Activar.", 18, 52, Font, Gris);
            guia.Size = new Size(520, 40);

            Label tEquipo = Etiqueta("CÓDIGO DE ESTE EQUIPO", 18, 104, new Font("Segoe UI", 8f, FontStyle.Bold), Gris);
            TextBox equipo = new TextBox { Location = new Point(18, 124), Size = new Size(360, 34), ReadOnly = true,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Panel2, ForeColor = Texto,
                Font = new Font("Consolas", 16, FontStyle.Bold), TextAlign = HorizontalAlignment.Center };
            // If the machine code can't be read, the field shows "?" and the error replaces the
            // incoming reason in the status line.
            try { equipo.Text = Licencia.CodigoEquipo(); }
            catch (Exception e) { equipo.Text = "?"; motivo = e.Message; }
            Button copiar = Boton("Copiar", 390, 124, 150, false);
            // Clipboard errors are ignored and the button keeps its label.
            copiar.Click += (s, e) => { try { Clipboard.SetText(equipo.Text); copiar.Text = "Copiado ✓"; } catch (Exception) { } };

            Label tCodigo = Etiqueta("CÓDIGO DE ACTIVACIÓN", 18, 176, new Font("Segoe UI", 8f, FontStyle.Bold), Gris);
            _codigo = new TextBox { Location = new Point(18, 196), Size = new Size(522, 96), Multiline = true, ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle, BackColor = Panel2, ForeColor = Texto, Font = new Font("Consolas", 9f) };

            _estado = Etiqueta(string.Empty, 18, 302, Font, Gris);
            _estado.Size = new Size(522, 44);

            Button activar = Boton("Activar", 18, 360, 170, true);
            activar.Click += (s, e) => Activar(_codigo.Text);
            Button importar = Boton("Importar archivo…", 196, 360, 170, false);
            importar.Click += (s, e) => Importar();
            Button cerrar = Boton("Cerrar", 374, 360, 166, false);
            cerrar.Click += (s, e) => Close();
            // Makes Escape close the dialog.
            CancelButton = cerrar;

            Controls.AddRange(new Control[] { titulo, guia, tEquipo, equipo, copiar, tCodigo, _codigo, _estado, activar, importar, cerrar });
            ActiveControl = _codigo;

            // Lo actual, si caducó o no es de este equipo, se ve ANTES de pegar nada.
            string actual;
            // If a saved licence is valid, its summary shows in green when it covers this app and
            // red otherwise; with no valid licence the caller's reason is preferred over Actual's.
            DatosLicencia d = Licencia.Actual(out actual);
            if (d != null) Pintar("Licencia actual: " + d.Resumen() + (string.IsNullOrEmpty(motivo) ? string.Empty : "\n" + motivo), d.Permite(_app) ? Bien : Mal);
            else Pintar(motivo ?? actual, Mal);
        }

        private void Activar(string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) { Pintar("Pegue primero el código de activación.", Mal); return; }
            string motivo;
            DatosLicencia d;
            // Guardar can throw from creating the folder, writing the file or reading the machine
            // code; all of these end up as a red message.
            try { d = Licencia.Guardar(codigo, out motivo); }
            catch (Exception e) { d = null; motivo = "No se pudo guardar: " + e.Message; }
            if (d == null) { Pintar(motivo, Mal); return; }
            // An empty app name skips the app check; a licence for other apps is still saved but
            // does not set Activada.
            if (!string.IsNullOrEmpty(_app) && !d.Permite(_app))
            { Pintar("Activada, pero no incluye esta app: " + d.Resumen(), Mal); return; }
            Activada = true;
            Pintar("Activada ✓  " + d.Resumen(), Bien);
        }

        private void Importar()
        {
            using (OpenFileDialog dlg = new OpenFileDialog { Title = "Archivo de licencia IXNEBEX", Filter = "Licencia IXNEBEX (*.dpglic;*.txt)|*.dpglic;*.txt|Todos (*.*)|*.*" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // The raw file text is passed on because Validar strips whitespace itself; the
                // trimmed copy is only for display.
                string datos = File.ReadAllText(dlg.FileName);
                _codigo.Text = datos.Trim();
                Activar(datos);
            }
        }

        private void Pintar(string texto, Color color) { _estado.Text = texto; _estado.ForeColor = color; }

        private static Label Etiqueta(string texto, int x, int y, Font fuente, Color color)
        { return new Label { Text = texto, Location = new Point(x, y), AutoSize = true, Font = fuente, ForeColor = color, BackColor = Color.Transparent }; }

        /// <summary>
        /// The main button is filled with the accent colour; the others use the panel colour with a
        /// grey border.
        /// </summary>
        private static Button Boton(string texto, int x, int y, int ancho, bool principal)
        {
            Button b = new Button { Text = texto, Location = new Point(x, y), Size = new Size(ancho, 36), FlatStyle = FlatStyle.Flat,
                BackColor = principal ? Acento : Panel2, ForeColor = principal ? Color.White : Texto, Cursor = Cursors.Hand };
            b.FlatAppearance.BorderColor = principal ? Acento : Color.FromArgb(60, 64, 72);
            return b;
        }
    }
}
