using System;

namespace SelteRio
{
    public class App : System.Windows.Application
    {
        [STAThread]
        public static void Main()
        {
            // The PDF report's Arial comes from the Windows font folder.
            PdfSharp.Fonts.GlobalFontSettings.UseWindowsFontsUnderWindows = true;
            new App().Run(new Window1());
        }
    }
}
