/*
 * Checks the order in which Origen.Candidatas lists catalogue sources, and that Origen.Leer
 * rejects both a catalogue with a foreign signature and one with no signature, without recording
 * either source in origenes.txt.
 */
using System;
using System.IO;
using Xunit;

namespace IXNEBEX.Lanzador.Tests {
    /// <summary>J2: de dónde sale el catálogo y qué se hace con uno que no trae la firma de IXNEBEX.</summary>
    public class OrigenTests : Entorno {

        [Fact]
        public void LasCandidatasVanPorSuOrdenSinRepetir() {
            // Clearing the override makes Candidatas fall back to origenes.txt, followed by the
            // built-in default.
            Environment.SetEnvironmentVariable("IXNEBEX_CATALOGO", null);
            Directory.CreateDirectory(Instalador.Datos);
            File.WriteAllLines(Path.Combine(Instalador.Datos, "origenes.txt"), new[] { "https://espejo.example", "", "HTTPS://APPS.EXAMPLE/" });
            // Blank lines are skipped, a missing trailing slash is added, case is kept and the
            // default comes last.
            Assert.Equal(new[] { "https://espejo.example/", "HTTPS://APPS.EXAMPLE/", "https://raw.githubusercontent.com/ejemplo/apps/main/" },
                Origen.Candidatas());

            string junto = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalogo.txt");
            File.WriteAllText(junto, " https://junto.example \n");
            try {
                // A trimmed catalogo.txt beside the assembly replaces the whole list. The
                // environment variable beats both and is used as given, with no slash added.
                Assert.Equal(new[] { "https://junto.example/" }, Origen.Candidatas());
                Environment.SetEnvironmentVariable("IXNEBEX_CATALOGO", Carpeta);
                Assert.Equal(new[] { Carpeta }, Origen.Candidatas());
            } finally {
                File.Delete(junto);
            }
        }

        [Fact]
        public void UnCatalogoSinFirmaOConFirmaAjenaNoSeUsaNiSeRecuerda() {
            var ajena = Assert.Throws<InvalidOperationException>(() => Origen.Leer());
            Assert.Equal(CatalogoDePrueba + ": la firma del catálogo NO es de IXNEBEX, no se usa", ajena.Message);

            // Only catalogo.json is copied, so this source has no signature.
            File.Copy(Path.Combine(CatalogoDePrueba, "catalogo.json"), Path.Combine(Carpeta, "catalogo.json"));
            Environment.SetEnvironmentVariable("IXNEBEX_CATALOGO", Carpeta);
            var sinFirma = Assert.Throws<InvalidOperationException>(() => Origen.Leer());
            Assert.StartsWith(Carpeta + ": el catálogo no trae firma (", sinFirma.Message);

            Assert.False(File.Exists(Path.Combine(Instalador.Datos, "origenes.txt")));
        }
    }
}
