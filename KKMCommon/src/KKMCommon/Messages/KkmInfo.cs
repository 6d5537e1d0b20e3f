/*
 * Version details of a cash register device: firmware and configuration strings, an unsigned FFD
 * number, and vendor-specific software versions with a date.
 */
using System;

namespace KKMCommon.Messages
{
    public class KkmInfo
    {
        public string FirmwareVersion { get; set; }
        public string ConfigurationVersion { get; set; }
        public uint FfdVersion { get; set; }
        public string AtolVersion { get; set; }
        public string ShtihMSoftwareVersion { get; set; }
        public DateTime ShtihMSoftwareDate { get; set; }
    }
}
