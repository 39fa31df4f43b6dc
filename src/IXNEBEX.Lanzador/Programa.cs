using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IXNEBEX.Lanzador
{
   internal static class Programa
   {
      [STAThread]
      private static void Main(string[] args)
      {
         Application.EnableVisualStyles();
         Application.SetCompatibleTextRenderingDefault(false);

         bool comprobar = args.Any(a => a == "--comprobar");
         bool esperar = args.Any(a => a == "--esperar");

         // The Local\ prefix limits the mutex to the current user session, so it allows one
         // launcher per session.
         using (Mutex mutex = new Mutex(false, @"Local\IXNEBEX.Lanzador"))
         {
            bool libre;
            try
            {
               // --esperar: espera a que el proceso que se autoactualiza acabe de entregar
               // el turno, para relevarlo en lugar de irse.
               libre = mutex.WaitOne(esperar ? 20000 : 0);
            }
            catch (AbandonedMutexException)
            {
               // The previous owner ended without releasing the mutex. The wait still grants
               // ownership.
               libre = true;
            }

            if (!libre)
            {
               return;
            }

            // Runs only while holding the mutex, after the process that renamed the files has let
            // go.
            Instalador.Limpiar();

            try
            {
               if (comprobar)
               {
                  Application.Run(new Avisador());
               }
               else
               {
                  Application.Run(new VentanaLanzador());
               }
            }
            finally
            {
               // Released in finally on the same thread that acquired it, as Mutex requires.
               mutex.ReleaseMutex();
            }
         }
      }
   }

   /// <summary>
   /// El aviso del arranque: sin ventana, en el área de notificación.
   ///
   /// Consulta el servicio y, si hay algo nuevo, lo avisa ahí. Pincharlo abre la ventana
   /// de siempre.
   /// </summary>
   internal sealed class Avisador : ApplicationContext
   {
      private readonly NotifyIcon _icono;

      internal Avisador()
      {
         // Hidden until there is something to announce.
         _icono = new NotifyIcon { Text = "IXNEBEX Lanzador", Visible = false };

         try
         {
            _icono.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
         }
         catch (Exception)
         {
            _icono.Icon = SystemIcons.Application;
         }

         _icono.BalloonTipClicked += delegate { Abrir(); };
         _icono.Click += delegate { Abrir(); };

         // Aún no corre el bucle de mensajes: sin este contexto, la comprobación seguiría en otro hilo.
         SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
         // Comprobar is async void, so every exception must be caught inside it or it would reach
         // the message loop.
         Comprobar();
      }

      private async void Comprobar()
      {
         // Treinta segundos de espera antes de llamar al servicio.
         await Task.Delay(30000);

         try
         {
            // The network read runs off the UI thread. The rest resumes on the UI thread through
            // the context set above.
            Catalogo catalogo = await Task.Run(() => Origen.Leer());

            string[] nuevas = (catalogo.Apps ?? new AppPublicada[0])
               .Where(Instalador.HayNueva)
               .Select(a => a.Nombre + " " + a.Version)
               .ToArray();

            bool propia = catalogo.Lanzador != null
               && Instalador.Normal(Instalador.Leer(catalogo.Lanzador.Version)) > Instalador.Propia;

            if (nuevas.Length == 0 && !propia)
            {
               // Nothing new: the process ends without ever showing the icon.
               ExitThread();
               return;
            }

            _icono.Visible = true;
            _icono.ShowBalloonTip(
               20000,
               nuevas.Length == 0 ? "IXNEBEX Lanzador nuevo" : "Hay " + nuevas.Length + " actualización(es) IXNEBEX",
               nuevas.Length == 0 ? "Pulse para actualizar el lanzador." : string.Join(", ", nuevas),
               ToolTipIcon.Info);

            // El globo no avisa de cuándo deja de verse: pasado un minuto se apaga el aviso.
            await Task.Delay(60000);
            // If the window was opened meanwhile, ExitThreadCore ignores this call.
            ExitThread();
         }
         catch (Exception)
         {
            ExitThread();
         }
      }

      private void Abrir()
      {
         _icono.Visible = false;

         VentanaLanzador ventana = new VentanaLanzador();
         // Al cerrarse aún se ve: deja de ser la ventana que retiene el aviso.
         ventana.FormClosed += delegate { MainForm = null; ExitThread(); };
         MainForm = ventana;
         ventana.Show();
      }

      protected override void ExitThreadCore()
      {
         // Closing the window sets MainForm to null first, so the ExitThread that follows does
         // close.
         if (MainForm != null && MainForm.Visible)
         {
            // Mientras la ventana siga abierta, no se cierra nada.
            return;
         }

         _icono.Visible = false;
         // Disposing the icon removes it from the notification area instead of leaving it behind.
         _icono.Dispose();

         base.ExitThreadCore();
      }
   }
}
