/*
 * The constructor writes a known MachineGuid into the registry; under Mono this lands in the
 * per-run registry folder that Entorno sets. The tests then check four things: VentanaLicencia
 * shows the machine code derived from that value, Licencia rejects each kind of bad code with its
 * own reason, Licencia never writes its file for a rejected code, and DatosLicencia decides which
 * apps a licence covers and how it summarises it.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using IXNEBEX.Licencias;
using Microsoft.Win32;
using Xunit;

namespace IXNEBEX.Lanzador.Tests {
    /// <summary>J8: el código del equipo, la activación y la licencia guardada.</summary>
    public class LicenciaTests : Entorno {

        const string Identificador = "6f1c2a7e-3b9d-4e21-9a55-0c8d7e4f2b13";
        /// <summary>
        /// This is the machine code the tests expect Licencia to derive from Identificador.
        /// </summary>
        const string Equipo = "TWTX-NYJW-A7BR-2P2X";

        public LicenciaTests() {
            // This runs before every test, and CreateSubKey also opens an existing key, so each
            // test starts with this value even after SinMachineGuidNoHayCodigoDeEquipo deletes it.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography")) k.SetValue("MachineGuid", Identificador);
        }

        [Fact]
        public void LaVentanaMuestraElCodigoDelEquipoYRechazaLoPegado() {
            using (var ventana = new VentanaLicencia(null, null, null)) {
                ventana.Show();
                Label estado = Campo<Label>(ventana, "_estado");
                // The machine code must appear in a read-only TextBox, so it can be copied but not
                // edited.
                Assert.Contains(ventana.Controls.OfType<TextBox>(), t => t.ReadOnly && t.Text == Equipo);
                Assert.Equal("Este equipo no tiene licencia IXNEBEX.", estado.Text);

                Button activar = ventana.Controls.OfType<Button>().Single(b => b.Text == "Activar");
                // Clicking with the code box still empty only asks for a code; nothing is
                // validated.
                activar.PerformClick();
                Assert.Equal("Pegue primero el código de activación.", estado.Text);
                // A code that is well formed for this machine gets past the format checks and
                // fails only at the signature, so Activada stays false.
                Campo<TextBox>(ventana, "_codigo").Text = Firmado("t=lic|e=" + Equipo + "|n=Taller|a=*");
                activar.PerformClick();
                Assert.Equal("El código no es válido (la firma no corresponde).", estado.Text);
                Assert.False(ventana.Activada);
            }
        }

        [Fact]
        public void SinMachineGuidNoHayCodigoDeEquipo() {
            // Without the value, CodigoEquipo throws instead of returning a code.
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Cryptography")) k.DeleteValue("MachineGuid");
            var e = Assert.Throws<InvalidOperationException>(() => Licencia.CodigoEquipo());
            Assert.Equal("Windows no expone el identificador del equipo.", e.Message);
        }

        /// <summary>
        /// Each row stops at a different check: unknown prefix, incomplete code, damaged code,
        /// signature. The last row needs a well-formed code, which is built at run time.
        /// </summary>
        [Theory]
        [InlineData("ABCD-1234", "No es un código de licencia IXNEBEX.")]
        [InlineData("IXNEBEX1.dD1saWM", "El código está incompleto: cópielo entero.")]
        [InlineData("IXNEBEX1.d.D1saWM", "El código está dañado: cópielo entero.")]
        [InlineData(null, "El código no es válido (la firma no corresponde).")]
        public void CadaCodigoRechazadoDiceSuMotivoYNoSeGuarda(string codigo, string esperado) {
            codigo = codigo ?? Firmado("t=lic|e=" + Equipo + "|n=Taller|a=*");
            string motivo;
            // Validar and Guardar must reject with the same reason, and Guardar must not create
            // Licencia.Archivo.
            Assert.Null(Licencia.Validar(codigo, out motivo));
            Assert.Equal(esperado, motivo);
            Assert.Null(Licencia.Guardar(codigo, out motivo));
            Assert.Equal(esperado, motivo);
            Assert.False(File.Exists(Licencia.Archivo));
        }

        [Fact]
        public void SinArchivoNoHayLicenciaNiAppPermitida() {
            string motivo;
            // With no licence file, Actual returns null and Permite refuses every app with the
            // same message.
            Assert.Null(Licencia.Actual(out motivo));
            Assert.Equal("Este equipo no tiene licencia IXNEBEX.", motivo);
            Assert.False(Licencia.Permite("herramientas", out motivo));
            Assert.Equal("Este equipo no tiene licencia IXNEBEX.", motivo);
        }

        [Fact]
        public void LosDatosDeLaLicenciaDicenQuePermitenYLoResumen() {
            // "*" allows any app, and a missing expiry shows as "sin caducidad" in the summary.
            var todas = new DatosLicencia { Nombre = "Taller", Apps = new[] { "*" } };
            Assert.True(todas.Permite("informes"));
            Assert.Equal("Taller · todas las apps · sin caducidad", todas.Resumen());

            var una = new DatosLicencia { Nombre = "Taller", Apps = new[] { "herramientas" }, Caduca = new DateTime(2027, 3, 31) };
            // App names match regardless of case, and a licence with no Apps allows nothing.
            Assert.True(una.Permite("HERRAMIENTAS"));
            Assert.False(una.Permite("informes"));
            Assert.Equal("Taller · herramientas · hasta el 31/03/2027", una.Resumen());
            Assert.False(new DatosLicencia().Permite("informes"));
        }

        /// <summary>Un código bien formado para este equipo, con una firma que no es de IXNEBEX.</summary>
        static string Firmado(string datos) { return Licencia.Componer(datos, new byte[64]); }
    }
}
