// Stand-in for the device side of the Windows Runtime: network profiles read from the machine's
// interfaces (Windows.Networking.Connectivity), the shell's Launcher (prints what it would open), the
// advertising id (off) and a Geolocator with no location sensor.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel { None, LocalAccess, ConstrainedInternetAccess, InternetAccess }

    public sealed class NetworkAdapter
    {
        internal NetworkAdapter(Guid id) { NetworkAdapterId = id; }
        public Guid NetworkAdapterId { get; }
    }

    public sealed class ConnectionProfile
    {
        readonly NetworkInterface _Interface;

        internal ConnectionProfile(NetworkInterface networkInterface)
        {
            _Interface = networkInterface;
            var id = new byte[16];
            networkInterface.GetPhysicalAddress().GetAddressBytes().Take(16).ToArray().CopyTo(id, 0);
            NetworkAdapter = new NetworkAdapter(new Guid(id));
        }

        public NetworkAdapter NetworkAdapter { get; }
        public bool IsWlanConnectionProfile => _Interface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211;
        public bool IsWwanConnectionProfile => _Interface.NetworkInterfaceType == NetworkInterfaceType.Wwanpp || _Interface.NetworkInterfaceType == NetworkInterfaceType.Wwanpp2;

        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            return _Interface.GetIPProperties().GatewayAddresses.Count > 0 ? NetworkConnectivityLevel.InternetAccess : NetworkConnectivityLevel.LocalAccess;
        }
    }

    public static class NetworkInformation
    {
        /// <summary>One profile for each interface that is up and not loopback.</summary>
        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(i => i.OperationalStatus == OperationalStatus.Up && i.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(i => new ConnectionProfile(i)).ToList();
        }

        /// <summary>The first profile with a gateway; null when there is none.</summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            return GetConnectionProfiles().FirstOrDefault(p => p.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess);
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        /// <summary>Stands for the shell: writes what it would open to standard output.</summary>
        public static IAsyncOperation<bool> LaunchUriAsync(Uri uri)
        {
            Console.WriteLine("Launcher: " + uri);
            return Task.FromResult(true).AsAsyncOperation();
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class AdvertisingManager
    {
        /// <summary>The advertising id is off.</summary>
        public static string AdvertisingId => "";
    }
}

namespace Windows.Devices.Geolocation
{
    public enum PositionStatus { Ready, NotAvailable }

    public sealed class Geocoordinate { }

    public sealed class Geoposition
    {
        public Geocoordinate Coordinate { get; }
    }

    public sealed class Geolocator
    {
        public PositionStatus LocationStatus => PositionStatus.NotAvailable;

        /// <summary>Fails: there is no location sensor.</summary>
        public IAsyncOperation<Geoposition> GetGeopositionAsync()
        {
            return Task.FromException<Geoposition>(new InvalidOperationException("No location sensor.")).AsAsyncOperation();
        }
    }
}
