using System;
using System.IO;
using System.Runtime.CompilerServices;
using CyraZo.Data;
using CyraZo.IO;
using CyraZo.Reporter;
using CyraZo.ViewModels;
using Xunit;

// The tests share Configs' settings, the extra EIA codes and the log file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace System.Runtime.CompilerServices
{
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

namespace CyraZo.Tests
{
    internal static class TestEnvironment
    {
        /// <summary>
        /// This run's folder: settings and records go there, and so do the licence files, which
        /// Mono puts under the current directory.
        /// </summary>
        public static readonly string Folder =
            Path.Combine(Path.GetTempPath(), "CyraZo.Tests-" + Guid.NewGuid().ToString("N"));

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Folder);
            ConfigIO.Folder = Folder;
            Directory.SetCurrentDirectory(Folder);
            AppDomain.CurrentDomain.DomainUnload += (_, _) =>
            {
                ReporterLogger.Exit();
                Directory.SetCurrentDirectory(Path.GetTempPath());
                Directory.Delete(Folder, true);
            };
        }

        /// <summary>
        /// Stores the default settings as changed by set, as the settings window does, and reloads.
        /// </summary>
        public static void Settings(Action<SettingModel> set = null)
        {
            var model = new SettingModel();
            set?.Invoke(model);
            ConfigIO.SaveConfig(model);
            Configs.ReloadConfig();
        }

        public static FileInfo NcFile(string text)
        {
            var file = new FileInfo(Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".nc"));
            File.WriteAllText(file.FullName, text);
            return file;
        }
    }
}
