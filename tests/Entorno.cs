using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IXNEBEX.Lanzador.Tests {
    /// <summary>Cada prueba en su carpeta: bajo Mono es la de documentos públicos (la licencia y las
    /// Extensions de ESPRIT), y lleva también los datos del lanzador. El registro de Mono, uno para todas.</summary>
    public abstract class Entorno : IDisposable {

        /// <summary>
        /// One root per test run; every test folder and the shared Mono registry live under it.
        /// </summary>
        static readonly string Raiz = Path.Combine(Path.GetTempPath(), "ixnebex-pruebas-" + Guid.NewGuid().ToString("N"));
        internal static readonly string CatalogoDePrueba = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogo");
        internal static readonly string Viejo = typeof(Instalador).Assembly.Location;   // versión 1.0.0.0
        internal static readonly string Nuevo = typeof(Entorno).Assembly.Location;      // versión 2.0.0.0

        protected readonly string Carpeta = Path.Combine(Raiz, Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Set in the static constructor, so it is in place before the first test builds an
        /// instance and all tests share one registry.
        /// </summary>
        static Entorno() { Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Raiz, "registro")); }

        protected Entorno() {
            Directory.CreateDirectory(Carpeta);
            // Under Mono the current directory stands for the public documents folder, so
            // Extensions and the licence end up inside this test's folder.
            Directory.SetCurrentDirectory(Carpeta);
            // Launcher data also goes under the test folder, so no test sees data left by another.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Carpeta, "datos"));
            // Default source is the shared test catalogue; subclasses may point it elsewhere.
            Environment.SetEnvironmentVariable("IXNEBEX_CATALOGO", CatalogoDePrueba);
            // Gives this thread a WinForms context so work posted back by the windows runs here
            // while Esperar pumps messages.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        }

        public void Dispose() {
            // Leave the folder before deleting it, since the folder in use as the current
            // directory may not be removable.
            Directory.SetCurrentDirectory(Path.GetTempPath());
            Directory.Delete(Carpeta, true);
        }

        /// <summary>El catálogo de prueba tal como lo lee Origen tras comprobar la firma.</summary>
        internal static Catalogo Leer() {
            using (FileStream f = File.OpenRead(Path.Combine(CatalogoDePrueba, "catalogo.json")))
                return (Catalogo)new DataContractJsonSerializer(typeof(Catalogo)).ReadObject(f);
        }

        /// <summary>Deja en la carpeta de origen el paquete con un archivo, y su huella en el catálogo.</summary>
        internal static void Publicar(string origen, Paquete paquete, string nombre, byte[] contenido) {
            string zip = Path.Combine(origen, paquete.Ruta);
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            // ZipArchiveMode.Create opens with CreateNew and would throw if a zip from an earlier
            // publish were still there.
            File.Delete(zip);
            using (ZipArchive z = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (Stream s = z.CreateEntry(nombre).Open()) s.Write(contenido, 0, contenido.Length);
            // Hashed after the archive is disposed, so the hash covers the finished zip file.
            paquete.Sha256 = Origen.Sha256(File.ReadAllBytes(zip));
        }

        /// <summary>Pone a mano en Extensions el archivo de una app, como si ya estuviera instalada.</summary>
        internal static void PonerInstalada(AppPublicada app, string archivo) {
            string destino = Path.Combine(Instalador.Extensiones, app.Carpeta, app.Archivo);
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            File.Copy(archivo, destino, true);
        }

        /// <summary>Atiende la ventana hasta que se cumpla la condición (o pasen los segundos dados).</summary>
        internal static void Esperar(Func<bool> hecho, int segundos = 20) {
            DateTime fin = DateTime.Now.AddSeconds(segundos);
            // On timeout this returns without failing; the caller must check the condition itself.
            while (!hecho() && DateTime.Now < fin) { Application.DoEvents(); Thread.Sleep(20); }
        }

        internal static T Campo<T>(object objeto, string nombre) {
            // Private instance fields only; a wrong name makes GetField return null and this
            // throws NullReferenceException.
            return (T)objeto.GetType().GetField(nombre, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objeto);
        }

        internal static void Llamar(object objeto, string metodo, params object[] argumentos) {
            objeto.GetType().GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(objeto, argumentos);
        }
    }
}
