using System;

namespace InteractiveSurfaceDetectionSoftware
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

            // Instance builds the controller and its sensor. Start then blocks in the WinForms
            // loop until the view closes.
            InteractiveSurfaceController.Instance.Start();
        }
    }
}
