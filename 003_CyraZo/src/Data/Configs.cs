/*
 * Wraps one process-wide SettingModel, loaded through ConfigIO when the type is first used. It
 * exposes the model's stored numeric codes as typed values: flags where 1 means on, enum choices
 * mapped by switch, and serial settings looked up in fixed tables. Instance getters read the
 * static model on every access, so after ReloadConfig or IntegrationSetting every Configs instance
 * sees the new values. Only the ChangeLogReadVersion setter and SubmitLastCheckUpdateTime write
 * back, and each saves the whole model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CyraZo.IO;
using CyraZo.Types;
using CyraZo.ViewModels;
using CyraZo.ViewModels.Device;

namespace CyraZo.Data
{
    public class Configs
    {
        /// <summary>
        /// Shared by all instances. The setter is private, so only the reload paths replace it.
        /// </summary>
        public static SettingModel SettingModel { get; private set; }

        static Configs()
        {
            SettingModel = ConfigIO.ReadConfig();
        }

        public static void ReloadConfig()
        {
            SettingModel = ConfigIO.ReadConfig();
        }

        public void IntegrationSetting()
        {
            // Re-reads the model from disk only when SettingModel.IntegrationSetting() returns
            // true.
            if (SettingModel.IntegrationSetting()) SettingModel = ConfigIO.ReadConfig();
        }

        /// <summary>
        /// Shorthand for the static model, read on each access rather than cached.
        /// </summary>
        private SettingModel s => SettingModel;


        /// <summary>
        /// These flags are true only for the stored value 1; 0 and any other value read as false.
        /// </summary>
        public bool AllowDuplicateApp => s.AllowDuplicateApp == 1;

        public bool AdvanceCommentExtract => s.CommentExtractType == 1;
        public bool TransZeroPrefix => s.TransZeroPrefix == 1;

        public int KeepDncFileMode => s.DNCKeepOriginTransMode;

        public string ChangeLogReadVersion
        {
            get => SettingModel.ChangeLogReadVersion;
            set
            {
                SettingModel.ChangeLogReadVersion = value;
                ConfigIO.SaveConfig(SettingModel);
            }
        }

        /// <summary>
        /// Codes 1 to 4 pick a function; any other code falls back to Send.
        /// </summary>
        public TransFunctions TransFunctions =>
            s.InitialFunction switch
            {
                1 => TransFunctions.Send,
                2 => TransFunctions.Receive,
                3 => TransFunctions.DNC,
                4 => TransFunctions.RawTrans,
                _ => TransFunctions.Send
            };

        public WindowState StartWindowState
        {
            get
            {
                // Only code 2 maximizes the window; 1 and any other value start it in the normal
                // state.
                if (s.StartupSize == 1)
                    return WindowState.Normal;
                else if (s.StartupSize == 2)
                    return WindowState.Maximized;
                else
                    return WindowState.Normal;
            }
        }

        public string Extension => s.Extension;

        public bool AutoCheckUpdate => s.AutoCheckUpdate;

        private int[] BaudRateArray = new int[] { 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        /// <summary>
        /// Indexes are 1-based: BaudRateIndex 3 reads element 2, which is 9600. An index of 0, or
        /// one above the table length, throws IndexOutOfRangeException. The tables below work the
        /// same way.
        /// </summary>
        public int BaudRate => BaudRateArray[s.BaudRateIndex - 1];

        private short[] DataBitsArray = new short[] { 7, 8 };
        public short DataBits => DataBitsArray[s.DataBitsIndex - 1];

        private short[] StopBitsArray = new short[] { 1, 2 };
        public short StopBits => StopBitsArray[s.StopBitsIndex - 1];

        /// <summary>
        /// Index 1 to 3 picks 100, 70 or 50, the rate DeviceIOHandler uses to pace sends outside
        /// DNC mode.
        /// </summary>
        private int[] SendingSpeedRateArray = new int[] { 100, 70, 50 };
        public int SendSpeedRate => SendingSpeedRateArray[s.SendSpeedIndex - 1];
        private short[] ParityArray = new short[] { 0, 1, 2 };
        public short Parity => ParityArray[s.ParityIndex - 1];
        public bool WaitSignalAtFirst => s.WaitDC1Index == 1;
        public bool CheckNumberDuplicate => s.CheckCodeNumDupIndex == 1;
        public byte XONChar => s.XonChar;
        public byte XOFFChar => s.XoffChar;

        public long LastCheckUpdateTime => s.LastCheckUpdateTime;
        /// <summary>
        /// ToList builds a new list on each read, so adding or removing items does not change the
        /// settings.
        /// </summary>
        public List<NetworkInfo> NetworkInfos => s.NetworkInfoList.ToList();
        public int UsingAutoSplitFile => s.UsingAutoSplitFile;
        public int ProgramNumberLengthType => s.ProgramNumberLengthType;
        public int FileSaveNameType => s.FileSaveNameType;
        public bool SoftwareParityCheck => s.SoftwareParityCheckIndex == 1;

        /// <summary>
        /// Unknown codes fall back to ASCII.
        /// </summary>
        public CodeEncoding CodeEncoding =>
            s.CodeEncoding switch
            {
                1 => CodeEncoding.ISO,
                2 => CodeEncoding.EIA,
                3 => CodeEncoding.ASCII,
                _ => CodeEncoding.ASCII
            };

        public ONumberNecessary ONumberNecessary
        {
            get
            {
                return s.ONumberNecessary switch
                {
                    1 => ONumberNecessary.Auto,
                    2 => ONumberNecessary.Necessary,
                    _ => ONumberNecessary.Auto
                };
            }
        }

        /// <summary>
        /// Builds a new dictionary on each read, holding only the enabled characters, each mapped
        /// to its configured byte. With none enabled the dictionary is empty. The keys are
        /// distinct, so Add cannot collide.
        /// </summary>
        public Dictionary<char, byte> EIAReplaceMap
        {
            get
            {
                var dic = new Dictionary<char, byte>();
                if (s.EIA_Enable_Left_Brackets)
                    dic.Add('[', s.EIA_Byte_Left_Brackets);
                if (s.EIA_Enable_Right_Brackets)
                    dic.Add(']', s.EIA_Byte_Right_Brackets);
                if (s.EIA_Enable_Star)
                    dic.Add('*', s.EIA_Byte_Star);
                if (s.EIA_Enable_Equal)
                    dic.Add('=', s.EIA_Byte_Equal);
                if (s.EIA_Enable_Colon)
                    dic.Add(':', s.EIA_Byte_Colon);
                if (s.EIA_Enable_Dollar)
                    dic.Add('$', s.EIA_Byte_Dollar);
                if (s.EIA_Enable_Exclamation)
                    dic.Add('!', s.EIA_Byte_Exclamation);
                return dic;
            }
        }

        public bool EnableWordReplacement => s.EnableWordReplacement;
        public List<ReplacementWordModel> WordReplacementList => s.WordReplacementList.ToList();

        /// <summary>
        /// Saves right away, like the ChangeLogReadVersion setter.
        /// </summary>
        public void SubmitLastCheckUpdateTime(long value)
        {
            SettingModel.LastCheckUpdateTime = value;
            ConfigIO.SaveConfig(SettingModel);
        }

        /// <summary>
        /// Code 1 means None, but unknown codes fall back to Percent, not None.
        /// </summary>
        public CodeStartEndMark CodeStartMarkType
        {
            get
            {
                return s.CodeStartMarkIndex switch
                {
                    1 => CodeStartEndMark.None,
                    2 => CodeStartEndMark.Percent,
                    3 => CodeStartEndMark.Custom,
                    _ => CodeStartEndMark.Percent
                };
            }
        }

        /// <summary>
        /// A null custom text becomes an empty string, so callers never receive null.
        /// </summary>
        public string CodeStartCustomWords => s.CustomCodeStartWords ?? string.Empty;

        public CodeStartEndMark CodeEndMarkType
        {
            get
            {
                return s.CodeEndMarkIndex switch
                {
                    1 => CodeStartEndMark.None,
                    2 => CodeStartEndMark.Percent,
                    3 => CodeStartEndMark.Custom,
                    _ => CodeStartEndMark.Percent
                };
            }
        }

        public string CodeEndCustomWords => s.CustomCodeEndWords ?? string.Empty;


        public DNCMode DNCMode
        {
            get { 
                // Unknown codes fall back to Default, which has no pause between items in
                // DeviceIOHandler.
                return s.DNCSendMode switch
                {
                    1 => DNCMode.Default,
                    2 => DNCMode.Line,
                    3 => DNCMode.Byte,
                    _ => DNCMode.Default
                };
            }
        }

        public ushort DNCBlockDelay => s.DNCBlockDelay;
        public SmartBLEConnection SmartBLEConnection
        {
            get
            {
                // Unknown codes fall back to Enable.
                return s.SmartBLEConnection switch
                {
                    1 => SmartBLEConnection.Enable,
                    2 => SmartBLEConnection.Disable,
                    _ => SmartBLEConnection.Enable
                };
            }
        }

        public ushort DNCStartDelayTime => s.DNCStartDelayTime;

        /// <summary>
        /// Unknown codes fall back to Delay, which makes DeviceIOHandler wait before the first DNC
        /// block.
        /// </summary>
        public DncStartDelayMode DncStartDelayMode =>
            s.DNCDelayMode switch
            {
                1 => DncStartDelayMode.Delay,
                2 => DncStartDelayMode.NoDelay,
                _ => DncStartDelayMode.Delay
            };

        /// <summary>
        /// Unknown codes fall back to General.
        /// </summary>
        public ResolveType ResolverType =>
            s.ResolverConfig switch
            {
                1 => ResolveType.General,
                2 => ResolveType.Okuma,
                _ => ResolveType.General
            };
    }
}
