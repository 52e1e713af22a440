using System;

namespace UDOReport
{
    static class Program
    {
        /// <summary>
        /// Starts the add-on and keeps it alive for the client's events until the client closes.
        /// </summary>
        [STAThread]
        static void Main()
        {
            CreateReport oCreateReport = new CreateReport();
            System.Windows.Forms.Application.Run();
        }
    }
}
