using System.Collections.ObjectModel;
using CyraZo.IO;
using CyraZo.ViewModels.Device;
using Newtonsoft.Json;

namespace CyraZo.ViewModels
{
    /// <summary>
    /// The stored settings, read through Configs. Indices are 1-based into Configs' arrays and
    /// switches; for the yes/no indices 1 is yes and 2 is no.
    /// </summary>
    public class SettingModel : NotifyBaseClass
    {
        /* general */
        public int InitialFunction { get; set; } = 1;
        public int StartupSize { get; set; } = 1;
        public int AllowDuplicateApp { get; set; } = 2;
        public bool AutoCheckUpdate { get; set; }
        public long LastCheckUpdateTime { get; set; }
        public string ChangeLogReadVersion { get; set; }
        public int ResolverConfig { get; set; } = 1;

        /* serial link: 9600 baud, 8 data bits, 1 stop bit, no parity, full speed */
        public int BaudRateIndex { get; set; } = 3;
        public int DataBitsIndex { get; set; } = 2;
        public int StopBitsIndex { get; set; } = 1;
        public int ParityIndex { get; set; } = 1;
        public int SendSpeedIndex { get; set; } = 1;
        public int WaitDC1Index { get; set; } = 2;
        public int SoftwareParityCheckIndex { get; set; } = 2;
        public int TransZeroPrefix { get; set; } = 2;
        public byte XonChar { get; set; } = 0x11;
        public byte XoffChar { get; set; } = 0x13;
        public int SmartBLEConnection { get; set; } = 1;

        /* code */
        public int CodeEncoding { get; set; } = 3;
        public int CodeStartMarkIndex { get; set; } = 2;
        public string CustomCodeStartWords { get; set; } = "";
        public int CodeEndMarkIndex { get; set; } = 2;
        public string CustomCodeEndWords { get; set; } = "";
        public int ProgramNumberLengthType { get; set; } = 1;
        public int ONumberNecessary { get; set; } = 1;
        public int CommentExtractType { get; set; } = 2;
        public int CheckCodeNumDupIndex { get; set; } = 1;
        public string Extension { get; set; } = "nc";
        public int UsingAutoSplitFile { get; set; } = 2;
        public int FileSaveNameType { get; set; } = 1;

        /* DNC */
        public int DNCSendMode { get; set; } = 1;
        public ushort DNCBlockDelay { get; set; }
        public int DNCDelayMode { get; set; } = 2;
        public ushort DNCStartDelayTime { get; set; }
        public int DNCKeepOriginTransMode { get; set; } = 2;

        /* EIA codes for characters the EIA table lacks; the defaults are free odd-parity codes,
           to be set to what the control expects */
        public bool EIA_Enable_Left_Brackets { get; set; }
        public byte EIA_Byte_Left_Brackets { get; set; } = 0x1C;
        public bool EIA_Enable_Right_Brackets { get; set; }
        public byte EIA_Byte_Right_Brackets { get; set; } = 0x2C;
        public bool EIA_Enable_Star { get; set; }
        public byte EIA_Byte_Star { get; set; } = 0x4C;
        public bool EIA_Enable_Equal { get; set; }
        public byte EIA_Byte_Equal { get; set; } = 0x0D;
        public bool EIA_Enable_Colon { get; set; }
        public byte EIA_Byte_Colon { get; set; } = 0x1F;
        public bool EIA_Enable_Dollar { get; set; }
        public byte EIA_Byte_Dollar { get; set; } = 0x2F;
        public bool EIA_Enable_Exclamation { get; set; }
        public byte EIA_Byte_Exclamation { get; set; } = 0x3D;

        /* lists */
        public bool EnableWordReplacement { get; set; }
        public ObservableCollection<ReplacementWordModel> WordReplacementList { get; set; } =
            new ObservableCollection<ReplacementWordModel>();
        public ObservableCollection<NetworkInfo> NetworkInfoList { get; set; } =
            new ObservableCollection<NetworkInfo>();

        /* workspaces: set from the settings window's code, so they notify */
        private string _cWork1, _cWork2, _cWork3, _cWork4, _cWork5;
        public string CWork1 { get => _cWork1; set => SetField(ref _cWork1, value); }
        public string CWork2 { get => _cWork2; set => SetField(ref _cWork2, value); }
        public string CWork3 { get => _cWork3; set => SetField(ref _cWork3, value); }
        public string CWork4 { get => _cWork4; set => SetField(ref _cWork4, value); }
        public string CWork5 { get => _cWork5; set => SetField(ref _cWork5, value); }

        private bool _isRegistered;

        /// <summary>
        /// The licence state the settings window shows; checked on each opening, never stored.
        /// </summary>
        [JsonIgnore]
        public bool IsRegistered
        {
            get => _isRegistered;
            set => SetField(ref _isRegistered, value);
        }

        /// <summary>
        /// Brings a model stored by another version up to what this one needs: an index outside
        /// the range Configs maps goes back to its default and a missing list is made. Saves and
        /// returns true when anything changed.
        /// </summary>
        public bool IntegrationSetting()
        {
            var defaults = new SettingModel();
            var changed = false;

            // The counts are the lengths of Configs' arrays, which throw outside them.
            int Fix(int index, int count, int fallback)
            {
                if (index >= 1 && index <= count) return index;
                changed = true;
                return fallback;
            }

            BaudRateIndex = Fix(BaudRateIndex, 7, defaults.BaudRateIndex);
            DataBitsIndex = Fix(DataBitsIndex, 2, defaults.DataBitsIndex);
            StopBitsIndex = Fix(StopBitsIndex, 2, defaults.StopBitsIndex);
            SendSpeedIndex = Fix(SendSpeedIndex, 3, defaults.SendSpeedIndex);
            ParityIndex = Fix(ParityIndex, 3, defaults.ParityIndex);

            if (WordReplacementList == null)
            {
                WordReplacementList = defaults.WordReplacementList;
                changed = true;
            }

            if (NetworkInfoList == null)
            {
                NetworkInfoList = defaults.NetworkInfoList;
                changed = true;
            }

            if (changed)
                ConfigIO.SaveConfig(this);
            return changed;
        }
    }
}
