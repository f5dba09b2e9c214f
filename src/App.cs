using System;

namespace SelteRio
{
    public class App : System.Windows.Application
    {
        [STAThread]
        public static void Main()
        {
            new App().Run(new Window1());
        }
    }
}
