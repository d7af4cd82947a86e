using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
    /// <summary>Opens the help and account pages of the service by link id.</summary>
    public class LinkBuilder
    {
        public const int LINK_DALVONIA2_UNSPECIFIED = -1;
        private static readonly LinkBuilder _instance = new LinkBuilder();

        public static LinkBuilder GetInstance()
        {
            return _instance;
        }

        public string GetLink(int linkId, string param = "")
        {
            Settings settings = Settings.GetInstance();
            return string.Format("{0}?LinkID={1}&Source={2}&p={3}", settings._Configurations.OnlineServiceURL, linkId,
                Uri.EscapeDataString(settings._Configurations.LinkSourceID ?? string.Empty), Uri.EscapeDataString(param ?? string.Empty));
        }

        public void GoLinkId(int linkId, string param = "")
        {
            try
            {
                Process.Start(GetLink(linkId, param));
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogToFile("Failed to open link " + linkId + ": " + ex.Message);
            }
        }
    }

    /// <summary>The screen resolution of a control, to size images for it.</summary>
    public class DpiChecker
    {
        public int dpiHorizontalResolution;
        public int dpiVerticalResolution;

        public static DpiChecker Instance(Control control)
        {
            using (Graphics g = control.CreateGraphics())
            {
                return new DpiChecker { dpiHorizontalResolution = (int)g.DpiX, dpiVerticalResolution = (int)g.DpiY };
            }
        }
    }

    /// <summary>Cloud status bits of a machine: a machine whose status holds these is kept in cold storage.</summary>
    public enum MachineCloudStatus
    {
        ShortageFlags = (int)MachineInfo.MachineStatus.ColdVault,
    }
}
