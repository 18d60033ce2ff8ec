namespace WindowsPEBooter
{
    /// <summary>
    /// Loads the settings from the program's settings file (WindowsPEBooter.exe.config) when it is
    /// created. A missing key gives an empty path or false.
    /// </summary>
    public class ConfigurationManager
    {
        public ConfigurationManager()
        {
            var appSettings = System.Configuration.ConfigurationManager.AppSettings;
            bool.TryParse(appSettings["DeleteAfterBoot"], out bool deleteAfterBoot);

            Config = new BootConfig
            {
                TBWinPEPath = appSettings["TBWinPEPath"] ?? "",
                DeleteAfterBoot = deleteAfterBoot
            };
        }

        public BootConfig Config { get; }
    }

    public class BootConfig
    {
        public string TBWinPEPath { get; set; }
        public bool DeleteAfterBoot { get; set; }
    }
}
