using System.Windows.Forms;
using SerenityVirtualChannel.Plugin.WtsApi32;

namespace SerenityVirtualChannel.Plugin
{
    /// <summary>
    /// Hidden form that lives for the channel's session. A close that is not real only hides it;
    /// a real close closes the open channel through the entry points.
    /// </summary>
    public class frmMain : Form
    {
        private readonly ChannelEntryPoints entryPoints;
        private readonly int openChannel;

        public bool RealClosing { get; set; } = false;

        public frmMain(ChannelEntryPoints entry, int openChannel)
        {
            entryPoints = entry;
            this.openChannel = openChannel;
            ShowInTaskbar = false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (!RealClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            entryPoints.VirtualChannelClose(openChannel);
            base.OnFormClosing(e);
        }
    }
}
