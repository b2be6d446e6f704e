using System;
using System.IO;
using System.Text;
using CyraZo.Data;
using CyraZo.ViewModels;
using Newtonsoft.Json;

namespace CyraZo.IO
{
    /// <summary>
    /// The settings and the licence's additional info, each a JSON file in Folder.
    /// </summary>
    public static class ConfigIO
    {
        /// <summary>
        /// Where the program keeps its files: the user's local application data unless set.
        /// </summary>
        public static string Folder { get; set; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyraZo");

        private static string ConfigFile => Path.Combine(Folder, "config.json");
        private static string AdditionalInfoFile => Path.Combine(Folder, "additional_info.json");

        /// <summary>
        /// Defaults when there is no file yet; a file that cannot be read or parsed throws.
        /// </summary>
        public static SettingModel ReadConfig()
        {
            if (!File.Exists(ConfigFile))
                return new SettingModel();
            return JsonConvert.DeserializeObject<SettingModel>(File.ReadAllText(ConfigFile, Encoding.UTF8))
                   ?? throw new InvalidDataException(ConfigFile);
        }

        public static void SaveConfig(SettingModel model)
        {
            Write(ConfigFile, model);
        }

        public static void SaveConfig(AdditionalInfo info)
        {
            Write(AdditionalInfoFile, info);
        }

        public static void RemoveAdditionalInfo()
        {
            if (File.Exists(AdditionalInfoFile))
                File.Delete(AdditionalInfoFile);
        }

        private static void Write(string file, object value)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(file, JsonConvert.SerializeObject(value, Formatting.Indented), Encoding.UTF8);
        }
    }
}
