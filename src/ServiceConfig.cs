/*
 * Reads three endpoint settings from one HKEY_LOCAL_MACHINE registry key when constructed. It
 * fills a ping endpoint of its own and two endpoint properties inherited from the base config.
 */
using Microsoft.Win32;
using System.Text;
using DorlaDex.Common.TransferService.Core.Models;
using DorlaDex.Common.Utilities;
using TransferService.Core.Interfaces;


namespace SerenityVirtualChannel.Plugin
{
    public class ServiceConfig : DorlaDex.Common.TransferService.Core.Models.ServiceConfig, IServiceConfig
    {
        public bool ConfigReady { get; set; }
        public string PingEndpoint { get; set; }
        public string UpdateEndpoint { get; set; }

        public ServiceConfig()
        {
            PopulateConfig();
        }

        public void PopulateConfig()
        {
            // PingEndpoint comes from the registry value named TerminalServiceInfo, not from a
            // value named after the property.
            PingEndpoint = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\DorlaDex Systems\\Serenity Virtual Channel", "TerminalServiceInfo");
            this.TerminalServiceEndpoint = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\DorlaDex Systems\\Serenity Virtual Channel", "TerminalServiceEndpoint");
            this.TerminalActivateServiceEndpoint = RegistryHelper.GetString(Registry.LocalMachine, "SOFTWARE\\DorlaDex Systems\\Serenity Virtual Channel", "ActivateServiceEndpoint");
            // Set once the three reads return, whatever they returned, so it shows only that
            // PopulateConfig ran.
            ConfigReady = true;

            return;
        }
    }
}
