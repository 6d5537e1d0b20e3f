/*
 * Holds three strings: an AppName, an InstallerUrl and SilentArgs.
 */
namespace KKMCommon.Messages
{
    public class UpdateInfo
    {
        public string AppName { get; set; }
        public string InstallerUrl { get; set; }
        public string SilentArgs { get; set; }
    }
}
