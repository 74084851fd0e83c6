// Stand-in for the IXVEVO Support Framework's HPSFApp: the OS, region and language of this machine.
using System;
using System.Globalization;
using Microsoft.Win32;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public static class HPSFApp
    {
        public static Version OSVersion
        {
            get { return Environment.OSVersion.Version; }
        }

        public static string HPSFCountry
        {
            get { return RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        }

        public static string MappedLanguageCode
        {
            get { return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName; }
        }

        public static string GetManufacturer()
        {
            return CommonUtil.ReadValue(Registry.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer");
        }
    }
}
