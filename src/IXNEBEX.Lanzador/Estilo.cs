/*
 * Holds the launcher's shared dark colour palette and fonts as static fields and builds flat
 * buttons from them. Plano picks light or dark colours from one flag, so every button it makes
 * shares font, height and hand cursor.
 */
using System.Drawing;
using System.Windows.Forms;

namespace IXNEBEX.Lanzador
{
   internal static class Estilo
   {
      internal static readonly Color Fondo = Color.FromArgb(14, 15, 18);      // #0E0F12
      internal static readonly Color Tarjeta = Color.FromArgb(21, 23, 27);     // #15171B
      internal static readonly Color Borde = Color.FromArgb(40, 43, 50);       // #282B32
      internal static readonly Color Texto = Color.FromArgb(232, 234, 238);    // #E8EAEE
      internal static readonly Color Gris = Color.FromArgb(128, 134, 144);     // #808690
      internal static readonly Color Acento = Color.FromArgb(64, 140, 255);    // #408CFF
      internal static readonly Color Aviso = Color.FromArgb(232, 190, 80);     // #E8BE50
      internal static readonly Color Bien = Color.FromArgb(90, 200, 120);      // #5AC878
      internal static readonly Color Mal = Color.FromArgb(240, 110, 90);       // #F06E5A

      internal static readonly Color BotonClaro = Color.FromArgb(214, 216, 220);

      internal static readonly Font Mono = new Font("Consolas", 8.0F, FontStyle.Bold);
      internal static readonly Font Normal = new Font("Segoe UI", 9.0F);
      internal static readonly Font Nombre = new Font("Segoe UI Semibold", 14.0F);
      internal static readonly Font Boton = new Font("Consolas", 8.5F, FontStyle.Bold);

      /// <summary>
      /// With claro true the button gets black text on BotonClaro; with false it gets Texto on
      /// Fondo. Only the height is fixed, so the caller sets the width or docking.
      /// </summary>
      internal static Button Plano(string texto, bool claro)
      {
         Button boton = new Button
         {
            Text = texto,
            FlatStyle = FlatStyle.Flat,
            Font = Boton,
            BackColor = claro ? BotonClaro : Fondo,
            ForeColor = claro ? Color.Black : Texto,
            Cursor = Cursors.Hand,
            Height = 32
         };
         // On light buttons the border matches the background and does not show; dark buttons get
         // the visible Borde outline.
         boton.FlatAppearance.BorderColor = claro ? BotonClaro : Borde;

         return boton;
      }
   }
}
