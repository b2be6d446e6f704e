/*
 * Optional branding data read from JSON: a logo, a text and a flag for the JetSending shortcut.
 */
using Newtonsoft.Json;
using System.ComponentModel;

namespace CyraZo.Data
{
    public class AdditionalInfo
    {
        /// <summary>
        /// Default instance in code: no branding, and the shortcut shown.
        /// </summary>
        internal AdditionalInfo() 
        {
            BrandLogo = null;
            BrandText = null;
            ShowJetSendingShortcut = true;
        }

        [JsonConstructor]
        public AdditionalInfo(string brandLogo, string brandText, bool showJetSendingShortcut)
        {
            this.BrandLogo = brandLogo;
            this.BrandText = brandText;
            this.ShowJetSendingShortcut = showJetSendingShortcut;
        }

        [JsonProperty("brand_logo")]
        public string BrandLogo { get; }

        [JsonProperty("brand_text")]
        public string BrandText { get; }

        /// <summary>
        /// When the JSON leaves out this key, IgnoreAndPopulate with DefaultValue fills in true
        /// instead of the bool default false.
        /// </summary>
        [DefaultValue(true), JsonProperty("show_jetsending_shortcut", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public bool ShowJetSendingShortcut { get; }
    }

}
