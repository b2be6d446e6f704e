/*
 * Writes start and end markers to ReporterLogger around the application's lifetime and, during
 * startup, merges a culture-specific resource dictionary into the application resources.
 * LoadLanguage picks Locale\<current culture>.xaml and falls back to the zh-TW dictionary when
 * loading the first one throws.
 */
using System;
using System.Globalization;
using System.Windows;
using CyraZo.Reporter;
using Newtonsoft.Json;

namespace CyraZo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            ReporterLogger.Info("====== Program Start ======");
            
            base.OnStartup(e);
            LoadLanguage();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ReporterLogger.Info("====== Program End ======");
            // Exit is called after the final Info, so the end marker is written before the logger
            // is shut down.
            ReporterLogger.Exit();
            base.OnExit(e);
        }

        private void LoadLanguage()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            ResourceDictionary dict = null;
            try
            {
                dict = Application.LoadComponent(
                    (new Uri("Locale\\" + culture.Name + ".xaml ", UriKind.Relative))) as ResourceDictionary;
            }
            catch
            {
                dict =Application.LoadComponent(
                    (new Uri("Locale\\zh-TW.xaml ", UriKind.Relative))) as ResourceDictionary;
            }

            if (dict != null)
            {
                // Index 2 is the language slot: with exactly three dictionaries, the old one is
                // dropped and the new one lands back at index 2.
                if (this.Resources.MergedDictionaries.Count > 2)
                {
                    this.Resources.MergedDictionaries.RemoveAt(2);
                }
                
                this.Resources.MergedDictionaries.Add(dict);
            }
        }
    }
}
