using System.Threading;
using Xunit;

namespace IXNEBEX.Lanzador.Tests {
    /// <summary>J9: el aviso del arranque consulta el catálogo a los treinta segundos y, sin nada que avisar, se cierra.</summary>
    public class AvisadorTests : Entorno {

        [Fact]
        public void SinNadaQueAvisarSeCierraEnElHiloDeLaVentana() {
            // Entorno put a WinForms context on this thread; this clears it so the Avisador starts
            // with none, as it would from Main.
            SynchronizationContext.SetSynchronizationContext(null);   // como en Main, antes del bucle de mensajes
            int? hilo = null;
            using (var avisador = new Avisador()) {
                avisador.ThreadExit += delegate { hilo = Thread.CurrentThread.ManagedThreadId; };
                // Allows 45 seconds, past the thirty-second catalogue check, and keeps pumping
                // messages so the exit can be raised on this thread.
                Esperar(() => hilo != null, 45);
            }
            Assert.Equal(Thread.CurrentThread.ManagedThreadId, hilo);
        }

        [Fact]
        public void LaVentanaAbiertaDesdeElAvisoLoCierraAlCerrarse() {
            bool cerrado = false;
            using (var avisador = new Avisador()) {
                avisador.ThreadExit += delegate { cerrado = true; };
                Llamar(avisador, "Abrir");
                // ExitThread alone must not end the thread while the window opened from the notice
                // is still up.
                avisador.ExitThread();   // el minuto del globo pasa con la ventana abierta
                Assert.False(cerrado);

                avisador.MainForm.Close();
                Esperar(() => cerrado);
            }
            Assert.True(cerrado);
        }
    }
}
