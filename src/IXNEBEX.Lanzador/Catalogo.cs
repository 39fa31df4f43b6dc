/*
 * Finds, downloads and checks the signed remote catalog that lists the launcher package and the
 * published apps with their add-ons. Origen.Candidatas builds an ordered list of roots from the
 * IXNEBEX_CATALOGO variable, a catalogo.txt beside the executable, the remembered origenes.txt and
 * the built-in defaults. Leer tries each root through LeerDe, which fetches catalogo.json and
 * catalogo.json.sig, checks the signature with Licencia.VerificarFirma under the catalog purpose,
 * and only then deserializes. The first root that passes becomes the active base that Descargar
 * uses afterwards, and Recordar writes that root plus the catalog's published https origins back
 * to origenes.txt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using IXNEBEX.Licencias;

namespace IXNEBEX.Lanzador
{
    /// <summary>Catálogo remoto firmado (catalogo.json + .sig). Va en JSON UTF-8. Su firma se comprueba
    /// contra la clave pública de IXNEBEX.Licencias.Licencia.ClavePublica, la misma que valida las licencias.</summary>
    [DataContract]
    internal sealed class Catalogo
    {
        [DataMember(Name = "publicado")]   public string Publicado;
        [DataMember(Name = "lanzador")]    public Paquete Lanzador;
        /// <summary>
        /// Each app carries the version, relative path and hash fields it inherits from Paquete,
        /// plus its own add-on list.
        /// </summary>
        [DataMember(Name = "apps")]        public AppPublicada[] Apps;
        /// <summary>Direcciones del catálogo que se recuerdan para la próxima vez.</summary>
        [DataMember(Name = "origenes")]    public string[] Origenes;
    }

    /// <summary>
    /// Fields shared by the launcher entry, each app and each add-on; the derived types add their
    /// members on top, and the serializer reads all of them from the same JSON object.
    /// </summary>
    [DataContract]
    internal class Paquete
    {
        [DataMember(Name = "version")]  public string Version;
        [DataMember(Name = "paquete")]  public string Ruta;
        [DataMember(Name = "sha256")]   public string Sha256;
        [DataMember(Name = "novedades")] public string Novedades;
        [DataMember(Name = "fecha")]    public string Fecha;
    }

    [DataContract]
    internal sealed class AppPublicada : Paquete
    {
        [DataMember(Name = "id")]      public string Id;
        [DataMember(Name = "nombre")]  public string Nombre;
        [DataMember(Name = "descripcion")] public string Descripcion;
        [DataMember(Name = "carpeta")] public string Carpeta;
        [DataMember(Name = "archivo")] public string Archivo;
        [DataMember(Name = "color")]   public string Color;
        [DataMember(Name = "complementos")] public Complemento[] Complementos;
    }

    [DataContract]
    internal sealed class Complemento : Paquete
    {
        [DataMember(Name = "id")]     public string Id;
        [DataMember(Name = "nombre")] public string Nombre;
        [DataMember(Name = "marca")]  public string Marca;
        [DataMember(Name = "clave")]  public string Clave;
    }

    /// <summary>De dónde viene el catálogo, por este orden:
    /// 1) Variable de entorno IXNEBEX_CATALOGO  ·  2) catalogo.txt al lado del .exe  ·  3) las direcciones
    /// recordadas en origenes.txt  ·  4) las de fábrica.</summary>
    internal static class Origen
    {
        /// <summary>
        /// Root that last served a correctly signed catalog; it stays null until Leer succeeds, and
        /// from then on Base stops recomputing candidates.
        /// </summary>
        private static string _activa;

        private static readonly string[] DeFabrica = new string[] { "https://apps.example/", "https://raw.githubusercontent.com/ejemplo/apps/main/" };

        /// <summary>
        /// Lives in the installer's data folder, which Recordar creates before writing.
        /// </summary>
        private static string Guardadas { get { return Path.Combine(Instalador.Datos, "origenes.txt"); } }

        internal static string Base
        {
            // Before any successful Leer this falls back to the first candidate, re-reading the
            // variable and files on every access and without checking that root's signature.
            get { return _activa ?? Candidatas()[0]; }
        }

        /// <summary>Dónde mirar, por ese orden; gana la primera que sirve un catálogo con firma buena.</summary>
        internal static List<string> Candidatas()
        {
            List<string> lista = new List<string>();
            string env = Environment.GetEnvironmentVariable("IXNEBEX_CATALOGO");
            string junto = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogo.txt");
            // catalogo.txt counts only when the variable is empty or whitespace; its text is
            // trimmed, so a trailing newline does no harm.
            if (string.IsNullOrWhiteSpace(env) && File.Exists(junto)) env = File.ReadAllText(junto).Trim();

            // A manually fixed origin is the only candidate, so remembered and built-in roots are
            // never tried and a bad override makes Leer fail outright.
            if (!string.IsNullOrWhiteSpace(env))                { lista.Add(Normalizar(env)); return lista; }

            // A missing or unreadable origenes.txt is skipped. Remembered roots come before the
            // built-in ones.
            try { if (File.Exists(Guardadas)) foreach (string l in File.ReadAllLines(Guardadas)) Anadir(lista, l); }
            catch (Exception) { /* siguiente */ }

            // Built-in roots already present in origenes.txt are not added twice.
            foreach (string s in DeFabrica) Anadir(lista, s);
            return lista;
        }

        private static void Anadir(List<string> lista, string valor)
        {
            if (string.IsNullOrWhiteSpace(valor)) return;

            string direccion = Normalizar(valor.Trim());
            // Duplicates are detected after normalization and ignoring case, so two spellings
            // differing only in letter case or a final slash count as one root.
            if (!lista.Contains(direccion, StringComparer.OrdinalIgnoreCase)) lista.Add(direccion);
        }

        private static string Normalizar(string valor)
        {
            // Only http roots get a trailing slash, because DescargarDe joins them to the relative
            // path by plain concatenation; folder roots are joined with Path.Combine instead.
            if (valor.StartsWith("http", StringComparison.OrdinalIgnoreCase) && !valor.EndsWith("/")) valor += "/";
            return valor;
        }

        /// <summary>
        /// Uses the active root, so Leer should have succeeded first.
        /// </summary>
        internal static byte[] Descargar(string relativo)                 { return DescargarDe(Base, relativo); }

        private static byte[] DescargarDe(string raiz, string relativo)
        {
            // Anything not starting with http is read as a local or network folder.
            if (raiz.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                // Adds TLS 1.2 to the process-wide protocol set instead of replacing the protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (WebClient wc = new WebClient())
                {
                    wc.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    wc.Headers[HttpRequestHeader.UserAgent] = "IXNEBEX-Lanzador";
                    // Backslashes become slashes for the URL, and the tick-count query makes every
                    // request URL distinct so caches along the way don't hand back an old catalog
                    // or signature.
                    return wc.DownloadData(raiz + relativo.Replace('\\', '/') + "?t=" + DateTime.UtcNow.Ticks);
                }
            }
            // The opposite conversion for folder roots: slashes turn into the local separator.
            return File.ReadAllBytes(Path.Combine(raiz, relativo.Replace('/', Path.DirectorySeparatorChar)));
        }

        /// <summary>Lee el catálogo firmado de la primera dirección que responda con firma buena;
        /// esa queda como activa.</summary>
        internal static Catalogo Leer()
        {
            List<string> fallos = new List<string>();
            foreach (string raiz in Candidatas())
            {
                try
                {
                    Catalogo c = LeerDe(raiz);
                    // The root becomes active only after LeerDe has verified the signature, so an
                    // altered or unsigned catalog never becomes the base for later downloads.
                    _activa = raiz;
                    // Recordar swallows its own errors, so a failure to remember doesn't discard a
                    // good catalog.
                    Recordar(c, raiz);
                    return c;
                }
                catch (Exception e) { fallos.Add(Corta(raiz) + ": " + e.Message); }
            }
            // With one candidate the message is that root's error alone; with several, each "host:
            // reason" is joined after a summary.
            throw new InvalidOperationException(fallos.Count == 1 ? fallos[0]
                : "ninguna dirección responde · " + string.Join(" · ", fallos));
        }

        private static Catalogo LeerDe(string raiz)
        {
            byte[] datos = DescargarDe(raiz, "catalogo.json");

            byte[] firma;
            // The signature file is base64 text; a download error and bad base64 are both reported
            // as a missing signature.
            try { firma = Convert.FromBase64String(Encoding.ASCII.GetString(DescargarDe(raiz, "catalogo.json.sig")).Trim()); }
            catch (Exception e) { throw new InvalidOperationException("el catálogo no trae firma (" + e.Message + ")"); }
            // The check covers the exact downloaded bytes prefixed with the catalog purpose, and
            // JSON is parsed only after it passes.
            if (!Licencia.VerificarFirma(Licencia.PropositoCatalogo, datos, firma))
                throw new InvalidOperationException("la firma del catálogo NO es de IXNEBEX, no se usa");

            using (MemoryStream ms = new MemoryStream(datos))
                return (Catalogo)new DataContractJsonSerializer(typeof(Catalogo)).ReadObject(ms);
        }

        /// <summary>Recuerda la dirección usada y las que el catálogo publica, para la próxima vez.</summary>
        private static void Recordar(Catalogo catalogo, string usada)
        {
            try
            {
                // Con el origen fijado a mano no se guarda nada.
                if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("IXNEBEX_CATALOGO"))
                    || File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogo.txt"))) return;
                // A catalog without origenes leaves origenes.txt as it was instead of emptying it.
                if (catalogo.Origenes == null || catalogo.Origenes.Length == 0) return;

                List<string> lista = new List<string>();
                // The root that worked goes first so it is tried first next time; from the catalog
                // only https entries are kept.
                Anadir(lista, usada);
                foreach (string o in catalogo.Origenes)
                    if (o != null && o.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) Anadir(lista, o);
                Directory.CreateDirectory(Instalador.Datos);
                File.WriteAllLines(Guardadas, lista);
            }
            catch (Exception) { /* sin datos: bastará el de fábrica */ }
        }

        private static string Corta(string raiz)
        {
            Uri u;
            // For http roots only the host goes into error messages; folder paths and unparsable
            // values are shown whole.
            if (!Uri.TryCreate(raiz, UriKind.Absolute, out u) || !u.Scheme.StartsWith("http")) return raiz;
            return u.Host;
        }

        internal static string Sha256(byte[] datos)
        {
            // Uppercase hex without separators, 64 characters for a SHA-256 digest.
            using (SHA256 s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(datos)).Replace("-", string.Empty);
        }
    }
}
