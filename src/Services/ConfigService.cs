/*
 * Loads and saves the app settings as indented JSON in config.json, a path resolved against the
 * current directory. A missing file is replaced by a default configuration, which is written to
 * disk before it is returned.
 */
using System.IO;
using System.Text.Json;

namespace SatellaviewPlusX5.Services
{
    public class ConfigService
    {
        public const string ConfigFilePath = "./config.json";

        public AppConfig LoadConfig()
        {
            if (!File.Exists(ConfigFilePath))
            {
                App.ShowErrorPopup("Config file not found, creating a default configuration.\nThis will download to a folder in the Satellaview+ executable location titled \"SatelliteData\" until updated." +
                    "Please update your configurations by clicking on the icon in the bottom-left corner.",
                        "Error");
                // Create default config if not found
                var defaultConfig = CreateDefaultConfig();
                // Written at once so the next start reads the file instead of showing the popup
                // again.
                SaveConfig(defaultConfig);
                return defaultConfig;
            }

            var json = File.ReadAllText(ConfigFilePath);
            // Unreadable JSON throws JsonException to the caller. Properties missing from the file
            // keep whatever values AppConfig itself gives them.
            return JsonSerializer.Deserialize<AppConfig>(json);
        }

        public void SaveConfig(AppConfig config)
        {
            var json = JsonSerializer.Serialize(config, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Replaces the whole file on each save.
            File.WriteAllText(ConfigFilePath, json);
        }

        private AppConfig CreateDefaultConfig() 
        {
            App.LogUpdate("Default config.json file created, please update the emulator path and emulator of choice in the configuration window.");
            return new AppConfig
            {
                DownloadLocation = "./SatelliteData", //Defaults to the SatelliteData Folder in the Satellaview+ Executable Location
                Emulator = "BSNES+", //emulator names are hardcoded here
                StartMinimized = false,
                ExitOnClose = false
            };
        }
    }
}
