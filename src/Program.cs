/*
 * Starts the program by connecting a configuration client with the app settings values. It then
 * shares the client through AppSettings.webconfig and runs the Main window on this STA thread.
 */
using AgileConfig.Client;
using System;
using System.Configuration;
using System.Windows.Forms;

namespace LanriZo.Play.Win
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            var settings = ConfigurationManager.AppSettings;
            var client = new ConfigClient(settings["appId"], settings["secret"], settings["nodes"], settings["env"]);
            // Blocks until connected, so the client is assigned before the window is created.
            client.ConnectAsync().GetAwaiter().GetResult();
            AppSettings.webconfig = client;
            Application.EnableVisualStyles();
            Application.Run(new Main());
        }
    }
}
