// Stand-in for DorlaDex's shared utilities library (DorlaDex.Common.Utilities), which cannot be had:
// only the members the plug-in calls. ServiceHelper stands in for the Windows service manager, which
// Mono lacks.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace DorlaDex.Common.Utilities
{
    public interface ILogger
    {
        void Configure(string path);
        void Debug(string message);
        void Info(string message);
        void Info(Exception ex);
        void Error(string message);
        void Error(Exception ex);
    }

    public static class Constants
    {
        public const string SerenityCompanionServiceName = "SerenityCompanion";
        public const string SerenityCompanionBaseUri = "http://localhost:47321/";
        public const int HttpClientTimeoutSeconds = 3;
    }

    public static class RegistryHelper
    {
        /// <summary>The value as text, or null when the key or the value is absent.</summary>
        public static string GetString(RegistryKey root, string subKey, string valueName)
        {
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key?.GetValue(valueName)?.ToString();
            }
        }
    }

    /// <summary>
    /// A service counts as "Running" while the process whose id stands in
    /// &lt;temp dir&gt;/&lt;service name&gt;.pid is alive, else "Stopped".
    /// </summary>
    public static class ServiceHelper
    {
        public static string PidFilePath(string serviceName)
        {
            return Path.Combine(Path.GetTempPath(), serviceName + ".pid");
        }

        public static string GetServiceStatus(string serviceName)
        {
            string pidFile = PidFilePath(serviceName);
            if (!File.Exists(pidFile))
            {
                return "Stopped";
            }
            try
            {
                return Process.GetProcessById(int.Parse(File.ReadAllText(pidFile).Trim())).HasExited ? "Stopped" : "Running";
            }
            catch (Exception)
            {
                return "Stopped";
            }
        }
    }

    public class HttpUtils
    {
        private readonly ILogger logger;
        private readonly HttpClient httpClient = new HttpClient();

        public HttpUtils(ILogger logger)
        {
            this.logger = logger;
        }

        public void SetTimeout(int seconds)
        {
            httpClient.Timeout = TimeSpan.FromSeconds(seconds);
        }

        public void SetApiEndpoint(string baseUri)
        {
            httpClient.BaseAddress = new Uri(baseUri);
        }

        /// <summary>GET of a JSON body; throws when the call fails or answers an error status.</summary>
        public async Task<T> HttpGet<T>(string path)
        {
            logger.Debug($"HttpGet {httpClient.BaseAddress}{path}");
            using (HttpResponseMessage response = await httpClient.GetAsync(path))
            {
                response.EnsureSuccessStatusCode();
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
