using System;
using System.Collections.Generic;
using Windows.Networking.Connectivity;

namespace Calvevel.Ad
{
	/// <summary>
	/// Class to retrieve device id without the permission required.
	/// Currently only the id of the network adapter is retrieved.
	/// </summary>
	public sealed class DeviceIDHelper
	{
		/// <summary>
		/// This api is used to retrieve  device id. Currently only the network adapter id is retrieved without any permission
		/// </summary>
		/// <returns>Return the unique ID of the network adapter, or a new random id on failure</returns>
		public static string GetDeviceID()
		{
			// Any exception gives a fresh random GUID, so the id differs from one failing call to
			// the next. A null from the lookup is passed through unchanged.
			try
			{
				return getDeviceID();
			}
			catch (Exception)
			{
                return Guid.NewGuid().ToString();
			}
		}

		private static string getDeviceID()
		{
			return getNetworkAdapterId();
		}

		/// <summary>
		/// Returns the first adapter that is neither WLAN nor WWAN straight away. Otherwise it
		/// prefers the Wi-Fi adapter over the mobile one and returns null if it finds neither.
		/// </summary>
		private static string getNetworkAdapterId()
		{
			IReadOnlyList<ConnectionProfile> connections = NetworkInformation.GetConnectionProfiles();

            string strWifi = null, strWWAN = null;
			foreach (var connectionProfile in connections)
			{
				if (connectionProfile != null &&
					connectionProfile.NetworkAdapter != null)
				{
					// This is the adapter's GUID as a string, not a hardware address.
					var id = connectionProfile.NetworkAdapter.NetworkAdapterId.ToString();
                    if (connectionProfile.IsWlanConnectionProfile)
                        strWifi = id;
                    else
                    if (connectionProfile.IsWwanConnectionProfile)
                        strWWAN = id;
                    else
                        return id;
				}
			}

            if (!string.IsNullOrWhiteSpace(strWifi))
                return strWifi;
            return strWWAN;
		}
	}
}
