/*
 * Points the app's data folder at a folder under local application data, takes the version string
 * from the assembly, then runs the main window's message loop on an STA thread.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MibeTec.App.Win.Classes;

namespace MibeTec.App.Win
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            Globals.AppBasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MibeTec");
            Globals.AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            Application.EnableVisualStyles();
            Application.Run(new FrmMain());
        }
    }
}
