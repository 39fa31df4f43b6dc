/*
 * Each test works on its own catalogue from Leer and points IXNEBEX_CATALOGO at a "servidor"
 * folder inside the per-test folder. It publishes zips there with Publicar, which also writes each
 * zip's SHA-256 into the catalogue entry. Instalador then takes packages from that folder, or from
 * a local HTTP listener serving the same files, and writes under the per-test Extensiones. The
 * tests cover a first install, the no-op repeat, an update that backs up the replaced file, a hash
 * mismatch, a wrong version after copying, a locked file, counting pending apps, and the
 * launcher's own update and cleanup.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace IXNEBEX.Lanzador.Tests {
    /// <summary>J4, J5 y J6, tras la firma: el catálogo de prueba con sus paquetes hechos aquí, en una
    /// carpeta de origen o servidos por HTTP en 127.0.0.1.</summary>
    public class InstaladorTests : Entorno {

        readonly string _servidor;
        /// <summary>
        /// Leer deserialises a fresh catalogue for every test instance, so changing Version or
        /// Sha256 on _app cannot leak into other tests.
        /// </summary>
        readonly Catalogo _catalogo = Leer();
        readonly AppPublicada _app;

        public InstaladorTests() {
            _servidor = Path.Combine(Carpeta, "servidor");
            // This overrides the value the base constructor set, so packages are looked up in this
            // test's own folder.
            Environment.SetEnvironmentVariable("IXNEBEX_CATALOGO", _servidor);
            _app = _catalogo.Apps[0];
        }

        string EnExtensiones { get { return Path.Combine(Instalador.Extensiones, _app.Carpeta, _app.Archivo); } }

        void PublicarApp(string version, string archivo) {
            _app.Version = version;
            Publicar(_servidor, _app, _app.Archivo, File.ReadAllBytes(archivo));
        }

        void PublicarComplemento() {
            Complemento post = _app.Complementos[0];
            // The complement zip holds a single file named by Marca (post.json here), containing a
            // JSON object that maps Clave to the complement's Version.
            Publicar(_servidor, post, post.Marca, Encoding.UTF8.GetBytes("{ \"" + post.Clave + "\": \"" + post.Version + "\" }"));
        }

        [Fact]
        public void InstalaLaAppConSuComplementoYLaActualizaGuardandoLoSustituido() {
            PublicarApp("1.0.0", Viejo);
            PublicarComplemento();
            Assert.Equal("IXNEBEX Herramientas 1.0.0 + Postprocesadores 2026.11 instalado.", Instalador.Instalar(_app, _ => { }));
            // Extensiones resolves beneath the per-test folder, so installs never leave it.
            Assert.StartsWith(Path.Combine(Carpeta, "Hexagon", "ESPRIT EDGE", "Data", "Extensions", "IXNEBEX.Herramientas"), Path.GetFullPath(EnExtensiones));
            Assert.Equal(new[] { "IXNEBEX.Herramientas.dll", "post.json" },
                Directory.GetFiles(Path.GetDirectoryName(EnExtensiones)).Select(Path.GetFileName).OrderBy(n => n));
            // A second call with nothing new returns the up-to-date message instead of
            // reinstalling.
            Assert.Equal("IXNEBEX Herramientas ya estaba al día.", Instalador.Instalar(_app, _ => { }));

            // La actualización, por HTTP.
            PublicarApp("2.0.0", Nuevo);
            // Binding to port 0 lets the OS choose a free port. The listener is stopped straight
            // away so that HttpListener can take that same port.
            var escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            using (var http = new HttpListener()) {
                http.Prefixes.Add("http://127.0.0.1:" + puerto + "/");
                http.Start();
                // This handles a single request: the URL path, minus its leading slash, is read as
                // a file under _servidor and sent back as the body.
                Task.Run(() => {
                    HttpListenerContext c = http.GetContext();
                    byte[] datos = File.ReadAllBytes(Path.Combine(_servidor, c.Request.Url.AbsolutePath.Substring(1)));
                    c.Response.OutputStream.Write(datos, 0, datos.Length);
                    c.Response.Close();
                });
                Environment.SetEnvironmentVariable("IXNEBEX_CATALOGO", "http://127.0.0.1:" + puerto);
                Assert.Equal("IXNEBEX Herramientas 2.0.0 instalado.", Instalador.Instalar(_app, _ => { }));
            }
            // Single requires exactly one backup of the DLL anywhere under Datos/copias, and the
            // next line checks that it holds the old bytes.
            string guardado = Directory.GetFiles(Path.Combine(Instalador.Datos, "copias"), _app.Archivo, SearchOption.AllDirectories).Single();
            Assert.Equal(File.ReadAllBytes(Viejo), File.ReadAllBytes(guardado));
            Assert.Equal(File.ReadAllBytes(Nuevo), File.ReadAllBytes(EnExtensiones));
        }

        [Fact]
        public void UnPaqueteQueNoEsElPublicadoNoSeInstala() {
            PublicarApp("1.0.0", Viejo);
            // This replaces the hash Publicar just stored, so the downloaded zip no longer matches
            // its catalogue entry.
            _app.Sha256 = new string('0', 64);
            var e = Assert.Throws<InvalidOperationException>(() => Instalador.Instalar(_app, _ => { }));
            Assert.Equal("IXNEBEX Herramientas 1.0.0: el paquete descargado no es el publicado (la huella no coincide). No se instala.", e.Message);
            // Extensiones does not even exist afterwards, so the hash check runs before anything
            // is copied.
            Assert.False(Directory.Exists(Instalador.Extensiones));
        }

        [Fact]
        public void SiTrasCopiarLaVersionNoEsLaPublicadaLoDice() {
            PublicarApp("3.0.0", Viejo);
            var e = Assert.Throws<InvalidOperationException>(() => Instalador.Instalar(_app, _ => { }));
            Assert.Equal("Tras copiar, la versión instalada es 1.0.0.0 y no 3.0.0.", e.Message);
            Assert.True(File.Exists(EnExtensiones));
        }

        [Fact]
        public void NoPisaUnArchivoAbierto() {
            PonerInstalada(_app, Viejo);
            PublicarApp("2.0.0", Nuevo);
            // FileShare.Read allows no write or delete sharing, so replacing the DLL fails while
            // this handle is open. The old bytes must survive.
            using (File.Open(EnExtensiones, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                var e = Assert.Throws<InvalidOperationException>(() => Instalador.Instalar(_app, _ => { }));
                Assert.Equal("IXNEBEX.Herramientas.dll está abierto por otro programa (¿ESPRIT?). Ciérrelo y vuelva a probar.", e.Message);
            }
            Assert.Equal(File.ReadAllBytes(Viejo), File.ReadAllBytes(EnExtensiones));
        }

        [Fact]
        public void ActualizarTodasCuentaLasInstaladasConAlgoNuevo() {
            AppPublicada informes = _catalogo.Apps[1];
            PonerInstalada(_app, Nuevo);
            _app.Version = "2.0.0";
            Assert.True(Instalador.HayNueva(_app));          // le falta el complemento
            Assert.False(Instalador.HayNueva(informes));     // no instalada
            Assert.Equal(1, Instalador.Pendientes(_catalogo));

            PonerInstalada(informes, Viejo);                 // 1.0.0 frente a la 1.4.2 publicada
            Assert.True(Instalador.HayNueva(informes));
            Assert.Equal(2, Instalador.Pendientes(_catalogo));
        }

        [Fact]
        public void ElLanzadorSoloSeSustituyeConElPaquetePublicadoYLimpiarBorraLoViejo() {
            Publicar(_servidor, _catalogo.Lanzador, "IXNEBEX.Lanzador.exe", File.ReadAllBytes(Viejo));
            // This replaces the launcher's stored hash, so the download is rejected. The absence
            // of any *.old file then shows that nothing was swapped.
            _catalogo.Lanzador.Sha256 = new string('0', 64);
            var e = Assert.Throws<InvalidOperationException>(() => Instalador.ActualizarLanzador(_catalogo.Lanzador, _ => { }));
            Assert.Equal("El lanzador descargado no es el publicado. No se instala.", e.Message);
            Assert.Empty(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.old"));

            string viejo = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "IXNEBEX.Lanzador.exe.old");
            // An empty .old file beside the test assembly is enough for Limpiar to delete it.
            File.WriteAllText(viejo, "");
            Instalador.Limpiar();
            Assert.False(File.Exists(viejo));
        }
    }
}
