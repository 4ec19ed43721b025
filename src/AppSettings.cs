/*
 * Holds the shared AgileConfig client that supplies every setting the app reads.
 */
using AgileConfig.Client;

namespace LanriZo.Play.Win
{
    public class AppSettings
    {
        public static ConfigClient webconfig { get;set; }
    }
}
