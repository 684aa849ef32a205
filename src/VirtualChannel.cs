using SerenityVirtualChannel.Plugin.WtsApi32;

namespace SerenityVirtualChannel.Plugin
{
    /// <summary>
    /// The start: the Remote Desktop client calls VirtualChannelEntry with its entry points. On
    /// Windows it must be an unmanaged export of the DLL, which this build does not produce.
    /// </summary>
    public static class VirtualChannel
    {
        // Kept referenced for as long as the plug-in is loaded.
        private static Client client;

        public static bool VirtualChannelEntry(ref ChannelEntryPoints entry)
        {
            client = new Client(entry);
            return client.VirtualChannelInit();
        }
    }
}
