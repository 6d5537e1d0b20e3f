/*
 * Compares version data in a KkmInfo against given minimums. CheckVersion uses System.Version, so
 * parts compare as numbers ("3.10" is above "3.9"), both versions must meet their minimums, and a
 * malformed string makes Version.Parse throw. CheckVersionDate is true when the software date is
 * on or after the minimum.
 */
using KKMCommon.Messages;
using System;

namespace KKMLib.KKM
{
    public class VersionHelper
    {
        public bool CheckVersion(KkmInfo kkmInfo, string firmwareVersion, string configurationVersion)
        {
            return Version.Parse(kkmInfo.FirmwareVersion) >= Version.Parse(firmwareVersion)
                    && Version.Parse(kkmInfo.ConfigurationVersion) >= Version.Parse(configurationVersion);
        }

        public bool CheckVersionDate(KkmInfo kkmInfo, DateTime minDate)
        {
            return kkmInfo.ShtihMSoftwareDate >= minDate;
        }
    }
}
