/*
 * Settings stored through TestEnvironment.Settings are read back by a fresh Configs and mapped
 * from 1-based indices to real values. IntegrationSetting puts an out-of-range index back to its
 * default and saves the result.
 */
using System.Collections.Generic;
using System.Linq;
using CyraZo.Data;
using CyraZo.IO;
using CyraZo.Types;
using CyraZo.ViewModels;
using CyraZo.ViewModels.Device;
using Xunit;

namespace CyraZo.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SavedSettings_AreReadBackAndMappedByConfigs()
        {
            // Each index picks an entry from a Configs array. Baud index 7 is the last entry,
            // 115200; data bits 1 is 7, parity 3 maps to 2, and speed 3 maps to 50.
            TestEnvironment.Settings(m =>
            {
                m.BaudRateIndex = 7;
                m.DataBitsIndex = 1;
                m.StopBitsIndex = 2;
                m.ParityIndex = 3;
                m.SendSpeedIndex = 3;
                m.CodeEncoding = 2;
                m.CodeStartMarkIndex = 3;
                m.CustomCodeStartWords = "$";
                m.CodeEndMarkIndex = 1;
                m.DNCSendMode = 3;
                m.ResolverConfig = 2;
                m.EIA_Enable_Star = true;
                m.EIA_Byte_Star = 0x4F;
                m.WordReplacementList.Add(new ReplacementWordModel { IsChecked = true, OriginWord = "X", ReplacementWord = "U" });
                m.NetworkInfoList.Add(new NetworkInfo { IP = "127.0.0.1", Port = 9100 });
            });

            var c = new Configs();
            Assert.Equal(new object[] { 115200, (short) 7, (short) 2, (short) 2, 50, CodeEncoding.EIA, CodeStartEndMark.Custom, "$", CodeStartEndMark.None, DNCMode.Byte, ResolveType.Okuma },
                new object[] { c.BaudRate, c.DataBits, c.StopBits, c.Parity, c.SendSpeedRate, c.CodeEncoding, c.CodeStartMarkType, c.CodeStartCustomWords, c.CodeEndMarkType, c.DNCMode, c.ResolverType });
            // Only enabled extra EIA codes enter the map, so just '*' appears.
            Assert.Equal(new Dictionary<char, byte> { ['*'] = 0x4F }, c.EIAReplaceMap);
            Assert.Equal("X>U", c.WordReplacementList.Where(w => w.IsChecked).Select(w => w.OriginWord + ">" + w.ReplacementWord).Single());
            Assert.Equal("127.0.0.1:9100", c.NetworkInfos.Select(n => n.IP + ":" + n.Port).Single());
        }

        [Fact]
        public void IntegrationSetting_PutsAnIndexConfigsCannotMapBackAndStoresIt()
        {
            // Fix accepts baud indices 1 to 7, so 0 goes back to the default 3, which maps to
            // 9600.
            TestEnvironment.Settings(m => m.BaudRateIndex = 0);

            new Configs().IntegrationSetting();

            // A second Configs and ReadConfig see 3 only because IntegrationSetting saved the
            // repaired model.
            Assert.Equal(9600, new Configs().BaudRate);
            Assert.Equal(3, ConfigIO.ReadConfig().BaudRateIndex);
        }
    }
}
