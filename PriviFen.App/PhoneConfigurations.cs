using System;
using PriviFen.Inputs;
using Windows.Storage;

#if NETFX_CORE
using Debug = System.Diagnostics.Debug;
#else
using System.Diagnostics;
#endif

namespace PriviFen.App
{
    public class PhoneConfigurations
    {
        public PhoneConfigurations()
        {
            this.IsSettingsVideoAspectRatioEnabled = true;
        }

        public bool IsSettingsVideoAspectRatioEnabled { get; set; }

        public string SettingsPivotTitle { get; set; }

        public DateTime InstalledDate
        {
            get
            {
                var setting = Windows.Storage.ApplicationData.Current.LocalSettings.Values;
                if (setting.ContainsKey(kConfigPhoneLicenseInstalledDate))
                {
                    string dateValue = setting[kConfigPhoneLicenseInstalledDate] as string;
                    DateTime date;
                    if (DateTime.TryParseExact(dateValue, "MM-dd-yyyy", null, System.Globalization.DateTimeStyles.AssumeLocal, out date))
                    {
                        return date;
                    }
                }

                setting[kConfigPhoneLicenseInstalledDate] = DateTime.Now.ToString("MM-dd-yyyy"); 
                return DateTime.Now;
            }
        }

        public bool IsTrialLicenseExpired
        {
            get
            {
                try
                {
                    var trialTimeSpan = DateTime.Now - this.InstalledDate;
                    if (trialTimeSpan.TotalDays > 1)
                        return true;
                    return false;
                }
                catch
                {
                    return true; 
                }
            }
        }

        private const string kConfigPhoneLicenseInstalledDate = "config.phone.license.installeddate";
    }
}
