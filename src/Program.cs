using System;

namespace WindowsPEBooter
{
    public static class Program
    {
        /// <summary>
        /// Boots the ISO named by the first argument and, once TBWinPE has started, asks whether to
        /// restart. Returns 1 when the boot fails.
        /// </summary>
        [STAThread]
        public static int Main(string[] args)
        {
            var configManager = new ConfigurationManager();
            var bootManager = new BootManager(configManager);
            bootManager.StatusChanged += (sender, e) => Console.WriteLine(e.Status + ": " + e.Message);

            if (!bootManager.CheckTBWinPEInstallation())
            {
                var foundPath = bootManager.FindTBWinPEPath();
                if (foundPath != null)
                {
                    configManager.Config.TBWinPEPath = foundPath;
                }
            }

            if (!bootManager.ExecuteBoot(args.Length > 0 ? args[0] : null))
            {
                return 1;
            }

            bootManager.RestartSystem();
            return 0;
        }
    }
}
