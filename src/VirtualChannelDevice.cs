/*
 * Holds per-device session flags and three System.Timers timers that drive retries for one virtual
 * channel device. The 5 s transaction-state timer and the 2 s discovery timer fire once per Start.
 * Their handlers raise events carrying SelectedDeviceAddress so that subscribers can retry and
 * restart them. The 7.5 s activity timer repeats until 30 s pass without activity. The handlers
 * measure time from the public *Started fields and lastActivityDate, which this class never sets.
 */
using System;
using System.Timers;
using DorlaDex.Common.Utilities;

namespace SerenityVirtualChannel.Plugin
{
    public class VirtualChannelDevice
    {
        private ILogger Logger;
        public ulong SelectedDeviceAddress { get; set; }
        public string SelectedDeviceName { get; set; }
        public bool IsAssisted { get; set; }
        public bool IsConnected { get; set; }
        public bool DeviceSession { get; set; }
        public bool RejoiningSession { get; set; }
        public int TransactionAckStatus { get; set; } = -1;

        public delegate void DeviceDisconnectHandler(ulong deviceAddress);
        public event DeviceDisconnectHandler DeviceDisconnect;

        public delegate void RetryDiscoveryHandler(ulong deviceAddress);
        public event RetryDiscoveryHandler RetryDiscovery;
        
        public delegate void RetryTransactionStateHandler(ulong deviceAddress);
        public event RetryTransactionStateHandler RetryTransactionState;

        public Timer getTransactionStateTimer;
        public DateTime getTransactionStateTimerStarted;

        /// <summary>
        /// Counts discovery timer firings. Nothing here resets it, so the count carries across
        /// restarts of the timer.
        /// </summary>
        public int discoveryEndpointTries = 0;
        public int maxDiscoveryEndpointTries = 6;
        public Timer getDiscoveryEndpointTimer;
        public DateTime getDiscoveryEndpointTimerStarted;

        public Timer activityCheckTimer;
        public DateTime lastActivityDate;

        public VirtualChannelDevice(ILogger logger)
        {
            Logger = logger;

            getTransactionStateTimer = new Timer(5000);
            getTransactionStateTimer.AutoReset = false;
            getTransactionStateTimer.Elapsed += GetTransactionStateTimer_Elapsed;

            getDiscoveryEndpointTimer = new Timer(2000);
            getDiscoveryEndpointTimer.AutoReset = false;
            getDiscoveryEndpointTimer.Elapsed += GetDiscoveryEndpointTimer_Elapsed;

            activityCheckTimer = new Timer(7500);
            activityCheckTimer.AutoReset = true;
            activityCheckTimer.Elapsed += ActivityCheckTimer_Elapsed;
        }

        /// <summary>
        /// Elapsed runs on a thread-pool thread, so RetryTransactionState subscribers are called
        /// off the thread that started the timer.
        /// </summary>
        private void GetTransactionStateTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Logs the actual delay since getTransactionStateTimerStarted, which can differ from
            // the 5000 ms interval.
            double milliseconds = (DateTime.Now - getTransactionStateTimerStarted).TotalMilliseconds;
            Logger.Info($"GetTransactionStateTimer_Elapsed: {milliseconds}ms");
            this.RetryTransactionState?.Invoke(this.SelectedDeviceAddress);
        }

        private void GetDiscoveryEndpointTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            double milliseconds = (DateTime.Now - getDiscoveryEndpointTimerStarted).TotalMilliseconds;
            Logger.Info($"GetDiscoveryEndpointTimer_Elapsed: {milliseconds}ms");
           
            // With the maximum at 6, firings one to six raise RetryDiscovery. The seventh firing
            // makes tries 7, stops the timer and raises DeviceDisconnect.
            discoveryEndpointTries++;
            if (discoveryEndpointTries > this.maxDiscoveryEndpointTries)
            {
                getDiscoveryEndpointTimer.Stop();
                this.DeviceDisconnect?.Invoke(this.SelectedDeviceAddress);
            } 
            else
            {
                this.RetryDiscovery?.Invoke(this.SelectedDeviceAddress);
            }
        }

        private void ActivityCheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            double seconds = (DateTime.Now - lastActivityDate).TotalSeconds;

            // The timer only stops; no event is raised, so nothing else is told about the
            // inactivity.
            if (seconds > 30)
            {              
                activityCheckTimer.Stop();
            }
        }

        /// <summary>
        /// Stops all three timers but neither disposes them nor detaches the handlers.
        /// </summary>
        public void Cleanup()
        {
            getTransactionStateTimer.Stop();
            getDiscoveryEndpointTimer.Stop();
            activityCheckTimer.Stop();
        }

    }
}
