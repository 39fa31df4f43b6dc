using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace IXNEBEX.Lanzador
{
   /// <summary>
   /// Instala un paquete encima del ESPRIT ya instalado copiando archivos. No toca el
   /// registro.
   ///
   /// Solo copia los archivos del paquete. Lo que se sustituye se guarda antes con la
   /// fecha, así que deshacerlo es volver a copiar esa carpeta encima.
   /// </summary>
   internal static class Instalador
   {
      internal static string Extensiones
      {
         get
         {
            return Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
               "Hexagon", "ESPRIT EDGE", "Data", "Extensions");
         }
      }

      internal static string Datos
      {
         get
         {
            return Path.Combine(
               Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
               "IXNEBEX", "Lanzador");
         }
      }

      // ══════════════════════════════════════════════════ detectar ESPRIT ══

      internal static bool EspritAbierto()
      {
         // The cheap lookup by name goes first. The full process scan below only runs when it
         // finds nothing.
         if (Process.GetProcessesByName("ESPRITEDGE").Length > 0) return true;

         // ESPRIT a veces no se presenta con su nombre: puede llevar «~» por en medio.
         // Hay que comprobar quién es de verdad, por la ruta.
         foreach (Process proceso in Process.GetProcesses())
         {
            try
            {
               // Only processes with '~' in the name or starting with ESPRIT are inspected.
               // Reading MainModule can throw for processes that can't be opened; those are caught
               // below.
               if (proceso.ProcessName.IndexOf('~') < 0
                  && !proceso.ProcessName.StartsWith("ESPRIT", StringComparison.OrdinalIgnoreCase))
               {
                  continue;
               }

               // A short name such as one containing "~1" is expanded before the file name is
               // compared.
               string ruta = RutaLarga(proceso.MainModule.FileName);
               if (string.Equals(Path.GetFileName(ruta), "ESPRITEDGE.exe", StringComparison.OrdinalIgnoreCase))
               {
                  return true;
               }
            }
            catch (Exception)
            {
               // No se pudo mirar el proceso: no hay por qué pararnos por él.
            }
            finally
            {
               // Every Process returned by GetProcesses is disposed, whether or not it matched.
               proceso.Dispose();
            }
         }

         return false;
      }

      [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
      private static extern uint GetLongPathName(string corta, StringBuilder larga, uint tamano);

      /// <summary>
      /// Pasa una ruta abreviada (con «~») a la larga. Si no se consigue, se devuelve tal cual.
      /// </summary>
      private static string RutaLarga(string ruta)
      {
         StringBuilder larga = new StringBuilder(1024);

         // A nonzero result is taken as success. On 0 the path is returned unchanged.
         if (GetLongPathName(ruta, larga, (uint)larga.Capacity) > 0)
         {
            return larga.ToString();
         }

         return ruta;
      }

      /// <summary>Primer archivo del paquete que está abierto en el destino; null si ninguno.</summary>
      private static string Bloqueado(string origen, string destino)
      {
         foreach (string archivo in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
         {
            // The leading separator is trimmed so Path.Combine doesn't treat the relative part as
            // rooted and discard destino.
            string enDestino = Path.Combine(destino, archivo.Substring(origen.Length).TrimStart(Path.DirectorySeparatorChar));
            // Files the package adds don't exist yet, so they can't be locked.
            if (!File.Exists(enDestino))
            {
               continue;
            }

            try
            {
               // FileShare.None makes the open fail with IOException while any other process holds
               // the file. The handle is closed straight away.
               using (File.Open(enDestino, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
               { }
            }
            catch (IOException)
            {
               return Path.GetFileName(enDestino);
            }
         }

         return null;
      }

      // ══════════════════════════════════════════════════ versiones ══

      internal static Version Instalada(AppPublicada app)
      {
         string archivo = Path.Combine(Extensiones, app.Carpeta, app.Archivo);
         if (!File.Exists(archivo))
         {
            // null means the main file is missing, i.e. not installed. 0.0 means the file is
            // present but its version can't be read.
            return null;
         }

         FileVersionInfo info = FileVersionInfo.GetVersionInfo(archivo);
         Version v;
         // A null or non-numeric FileVersion gives 0.0, so any published version counts as newer.
         return Version.TryParse(info.FileVersion ?? string.Empty, out v) ? v : new Version(0, 0);
      }

      internal static Version Leer(string texto)
      {
         Version v;
         return Version.TryParse(texto ?? string.Empty, out v) ? v : new Version(0, 0);
      }

      /// <summary>¿Hay algo publicado que esta máquina no tenga todavía?</summary>
      internal static bool HayNueva(AppPublicada app)
      {
         Version instalada = Instalada(app);

         // An app that isn't installed never reports anything new, so it counts neither in
         // Pendientes nor in the startup notice.
         return instalada != null
            && (AppPendiente(app, instalada) || ComplementosPendientes(app).Count > 0);
      }

      /// <summary>¿Hay que reinstalar la aplicación propia? Solo si falta o si la publicada
      /// es más nueva que la instalada.</summary>
      private static bool AppPendiente(AppPublicada app, Version instalada)
      {
         return instalada == null || Normal(Leer(app.Version)) > Normal(instalada);
      }

      // ══════════════════════════════════════════════════ complementos ══

      /// <summary>
      /// La versión de un complemento, leída de su archivo marca (la clave entre comillas
      /// seguida de su valor). Null si no está o no se puede leer.
      /// </summary>
      internal static string VersionComplemento(AppPublicada app, Complemento complemento)
      {
         try
         {
            string marca = Path.Combine(Extensiones, app.Carpeta, complemento.Marca);
            if (!File.Exists(marca))
            {
               return null;
            }

            Match encontrado = Regex.Match(
               File.ReadAllText(marca),
               "\"" + Regex.Escape(complemento.Clave) + "\"\\s*:\\s*\"([^\"]+)\"");

            return encontrado.Success ? encontrado.Groups[1].Value : null;
         }
         catch (Exception)
         {
            return null;
         }
      }

      /// <summary>Los complementos cuya versión instalada no es la publicada.</summary>
      internal static List<Complemento> ComplementosPendientes(AppPublicada app)
      {
         List<Complemento> pendientes = new List<Complemento>();
         if (app.Complementos == null)
         {
            return pendientes;
         }

         foreach (Complemento complemento in app.Complementos)
         {
            // This is a plain string comparison, not version ordering. Any difference makes the
            // add-on pending, including a published version older than the installed one.
            if (!string.Equals(VersionComplemento(app, complemento), complemento.Version, StringComparison.OrdinalIgnoreCase))
            {
               pendientes.Add(complemento);
            }
         }

         return pendientes;
      }

      // ══════════════════════════════════════════════════ calificar ══

      /// <summary>Mayor, menor y build, sin la revisión y con los que falten a cero.</summary>
      internal static Version Normal(Version v)
      {
         return new Version(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0));
      }

      // ══════════════════════════════════════════════════ instalar ══

      /// <summary>
      /// Pone lo que falte: la aplicación si la publicada es más nueva y cada complemento
      /// suyo cuya versión no sea la publicada. Cada uno en su carpeta de copias, así que
      /// cada uno se deshace por separado. Avisa de cuál es, por si falla uno y no el otro.
      /// </summary>
      internal static string Instalar(AppPublicada app, Action<string> progreso)
      {
         // ESPRIT is checked before anything is downloaded.
         if (EspritAbierto())
         {
            throw new InvalidOperationException("Cierre ESPRIT antes de instalar: tiene los archivos bloqueados.");
         }

         string carpeta = Path.Combine(Extensiones, app.Carpeta);
         List<string> puesto = new List<string>();
         // Read before copying, because it names the backup folder, e.g. "<id>\nada" when nothing
         // was installed.
         Version antes = Instalada(app);

         if (AppPendiente(app, antes))
         {
            Colocar(app, app.Nombre + " " + app.Version, carpeta,
               app.Id + "\\" + (antes == null ? "nada" : antes.ToString()), progreso);

            Version quedo = Instalada(app);
            // The main file's version is re-read and must equal the published one once normalized.
            // Files already copied stay in place; their previous versions remain in the backup
            // folder.
            if (quedo == null || Normal(quedo) != Normal(Leer(app.Version)))
            {
               throw new InvalidOperationException(
                  "Tras copiar, la versión instalada es " + (quedo == null ? "ninguna" : quedo.ToString())
                  + " y no " + app.Version + ".");
            }

            puesto.Add(app.Nombre + " " + app.Version);
         }

         // Pending add-ons are worked out after the app copy, so an add-on the app package already
         // updated is not copied again.
         foreach (Complemento complemento in ComplementosPendientes(app))
         {
            string previa = VersionComplemento(app, complemento);
            Colocar(complemento, complemento.Nombre + " " + complemento.Version, carpeta,
               app.Id + "-" + complemento.Id + "\\" + (previa ?? "nada"), progreso);

            string quedo = VersionComplemento(app, complemento);
            if (!string.Equals(quedo, complemento.Version, StringComparison.OrdinalIgnoreCase))
            {
               throw new InvalidOperationException(
                  "Tras copiar, " + complemento.Nombre + " dice ser " + (quedo ?? "ninguno")
                  + " y no " + complemento.Version + ".");
            }

            puesto.Add(complemento.Nombre + " " + complemento.Version);
         }

         return puesto.Count == 0
            ? app.Nombre + " ya estaba al día."
            : string.Join(" + ", puesto) + " instalado.";
      }

      /// <summary>
      /// Descarga, comprueba el SHA-256, descomprime y copia encima. El mismo camino para
      /// la aplicación y para cada complemento: lo único que cambia entre ambos es dónde
      /// se guardan las copias, o sea, por separado.
      /// </summary>
      private static void Colocar(Paquete paquete, string rotulo, string destino, string copiaId, Action<string> progreso)
      {
         progreso("Descargando " + rotulo + "…");
         byte[] datos = Origen.Descargar(paquete.Ruta);

         // The hash is checked on the downloaded bytes before anything is written to disk.
         if (!string.Equals(Origen.Sha256(datos), paquete.Sha256, StringComparison.OrdinalIgnoreCase))
         {
            // Una huella mala se atrapa aquí: es el único sitio por el que puede entrar
            // otro paquete distinto del que se publicó.
            throw new InvalidOperationException(rotulo + ": el paquete descargado no es el publicado (la huella no coincide). No se instala.");
         }

         // Each call gets its own temporary folder, so leftovers from earlier runs can't collide
         // with this extraction.
         string espacio = Path.Combine(Path.GetTempPath(), "IXNEBEX Lanzador", Guid.NewGuid().ToString("N"));
         Directory.CreateDirectory(espacio);

         try
         {
            string zip = Path.Combine(espacio, "paquete.zip");
            File.WriteAllBytes(zip, datos);
            // Dropping the reference lets the buffer be collected during extraction.
            datos = null;

            string desempaquetado = Path.Combine(espacio, "archivos");
            progreso("Descomprimiendo " + rotulo + "…");
            ZipFile.ExtractToDirectory(zip, desempaquetado);

            // Lo abierto no se pisa a medias: se valora entero antes de empezar a copiar.
            string abierto = Bloqueado(desempaquetado, destino);
            if (abierto != null)
            {
               throw new InvalidOperationException(abierto + " está abierto por otro programa (¿ESPRIT?). Ciérrelo y vuelva a probar.");
            }

            // The backup folder is stamped to the second and kept after success. It is the copy
            // used to undo.
            string copia = Path.Combine(Datos, "copias", copiaId + "_" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            progreso("Instalando " + rotulo + "…");
            Copiar(desempaquetado, destino, copia);
         }
         finally
         {
            try
            {
               Directory.Delete(espacio, true);
            }
            catch (Exception)
            {
               // Una carpeta temporal que no se va no estropea la instalación.
            }
         }
      }

      /// <summary>
      /// Copia encima guardando antes en <paramref name="copia"/> lo que se sustituye. Si algo
      /// falla a medias, se devuelve lo guardado y se borra lo nuevo antes de dejar pasar el error.
      /// </summary>
      private static void Copiar(string origen, string destino, string copia)
      {
         List<string> nuevos = new List<string>();
         List<string> guardados = new List<string>();

         try
         {
            foreach (string archivo in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
            {
               string relativa = archivo.Substring(origen.Length).TrimStart(Path.DirectorySeparatorChar);
               string enDestino = Path.Combine(destino, relativa);
               // Creates the subfolders the package brings.
               Directory.CreateDirectory(Path.GetDirectoryName(enDestino));

               if (File.Exists(enDestino))
               {
                  string guardado = Path.Combine(copia, relativa);
                  Directory.CreateDirectory(Path.GetDirectoryName(guardado));
                  // The current file is backed up before it is overwritten. If this backup copy
                  // fails, that destination file is still untouched.
                  File.Copy(enDestino, guardado, true);
                  guardados.Add(relativa);
               }
               else
               {
                  // New files are tracked by full path so they can be deleted on rollback.
                  // Replaced files are tracked by relative path so they can be restored from the
                  // backup.
                  nuevos.Add(enDestino);
               }

               File.Copy(archivo, enDestino, true);
            }
         }
         catch (Exception)
         {
            // Restore and delete errors are swallowed so the rollback carries on. The bare throw
            // then rethrows the original exception with its stack.
            foreach (string relativa in guardados)
            {
               try
               {
                  File.Copy(Path.Combine(copia, relativa), Path.Combine(destino, relativa), true);
               }
               catch (Exception)
               {
               }
            }

            foreach (string nuevo in nuevos)
            {
               try
               {
                  File.Delete(nuevo);
               }
               catch (Exception)
               {
               }
            }

            throw;
         }
      }

      // ══════════════════════════════════════════════════ el lanzador ══

      /// <summary>La versión de este lanzador, normalizada.</summary>
      internal static Version Propia
      {
         get
         {
            // Normalized the same way as catalog versions, so the two can be compared directly.
            return Normal(typeof(Instalador).Assembly.GetName().Version);
         }
      }

      /// <summary>
      /// Sustituye el propio ejecutable y se relanza.
      ///
      /// Un .exe en ejecución no se puede sobrescribir, pero sí renombrar: el viejo pasa a
      /// «.old», el nuevo queda en su sitio y lo que sobra lo borra <see cref="Limpiar"/>
      /// en el arranque siguiente.
      /// </summary>
      internal static void ActualizarLanzador(Paquete paquete, Action<string> progreso)
      {
         progreso("Descargando el lanzador " + paquete.Version + "…");
         byte[] datos = Origen.Descargar(paquete.Ruta);

         if (!string.Equals(Origen.Sha256(datos), paquete.Sha256, StringComparison.OrdinalIgnoreCase))
         {
            // Una huella mala se atrapa aquí: de lo que se va a relanzar no puede entrar
            // otro paquete distinto del que se publicó.
            throw new InvalidOperationException("El lanzador descargado no es el publicado. No se instala.");
         }

         string ejecutable = Application.ExecutablePath;
         string carpeta = Path.GetDirectoryName(ejecutable);

         string espacio = Path.Combine(Path.GetTempPath(), "IXNEBEX Lanzador", "propio-" + Guid.NewGuid().ToString("N"));
         Directory.CreateDirectory(espacio);

         string zip = Path.Combine(espacio, "lanzador.zip");
         File.WriteAllBytes(zip, datos);

         string desempaquetado = Path.Combine(espacio, "archivos");
         ZipFile.ExtractToDirectory(zip, desempaquetado);

         // Only files at the top level of the package are placed; subfolders are not copied.
         foreach (string origen in Directory.GetFiles(desempaquetado))
         {
            string destino = Path.Combine(carpeta, Path.GetFileName(origen));

            if (File.Exists(destino))
            {
               string viejo = destino + ".old";
               if (File.Exists(viejo))
               {
                  // File.Move throws if the target exists, so a previous .old is removed first.
                  File.Delete(viejo);
               }

               File.Move(destino, viejo);
            }

            // No overwrite is needed: the existing file was just moved to .old.
            File.Copy(origen, destino);
         }

         // El nuevo releva al viejo: espera a que este suelte el turno.
         Process.Start(ejecutable, "--esperar");
      }

      /// <summary>
      /// Borra lo que quedó de una autoactualización. No se puede borrar nada mientras esté
      /// en marcha, así que se hace en el arranque siguiente. En silencio:
      /// si algo sigue bloqueado se probará otra vez.
      /// </summary>
      internal static void Limpiar()
      {
         try
         {
            string carpeta = AppDomain.CurrentDomain.BaseDirectory;
            // Only .old files in the launcher's own folder are removed, not in subfolders.
            foreach (string archivo in Directory.GetFiles(carpeta, "*.old"))
            {
               try
               {
                  File.Delete(archivo);
               }
               catch (Exception)
               {
                  // Sigue abierto: la próxima vez.
               }
            }
         }
         catch (Exception)
         {
         }
      }

      /// <summary>Cuántas cosas de esas tocarían si se pulsara «Instalar» ahora mismo.</summary>
      internal static int Pendientes(Catalogo catalogo)
      {
         // Counts apps, not packages: an app with a newer version and pending add-ons counts once.
         return catalogo == null || catalogo.Apps == null
            ? 0 : catalogo.Apps.Count(HayNueva);
      }
   }
}
