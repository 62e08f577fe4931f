// Stand-in for Plugin.Connectivity (Xam.Plugin.Connectivity): CrossConnectivity.Current reports the device's network state.
// Host hook: the platform (device host, "network off|on") calls CrossConnectivity.SetConnected(bool);
// on a change it raises ConnectivityChanged. The device starts connected.
using System;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity.Abstractions
{
    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public interface IConnectivity
    {
        bool IsConnected { get; }
        event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
    }
}

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        static readonly DeviceConnectivity device = new DeviceConnectivity();
        public static IConnectivity Current => device;

        /// <summary>Set by the platform; raises ConnectivityChanged when the state changes.</summary>
        public static void SetConnected(bool connected)
        {
            if (device.IsConnected == connected) return;
            device.IsConnected = connected;
            device.Raise();
        }

        class DeviceConnectivity : IConnectivity
        {
            public bool IsConnected { get; set; } = true;
            public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
            public void Raise() => ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = IsConnected });
        }
    }
}
