/*
 * Reads the device position once and keeps its coordinate for later reads through CurrentLocation,
 * which stays null until InitAsync has succeeded.
 */
using System;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;

namespace Calvevel.Ad
{
    class GpsLocationProvider
    {
        private static bool _Inited;
        private static Geocoordinate _coordinate = null;

        static async public Task InitAsync()
        {
            if (_Inited)
                return;
            // The flag is set before the await, so a second call during or after the first returns
            // immediately, and a failed attempt is never retried.
            _Inited = true;

            try
            {
                var myGeolocator = new Geolocator();

                var position = await myGeolocator.GetGeopositionAsync();
                _coordinate = position.Coordinate;
                Diagnostics.Logger.Log("GpsLocationProvider Position:"+position.Coordinate+"; status = "+myGeolocator.LocationStatus);
            }
            catch (Exception ex)
            {
                Diagnostics.Logger.Log("GpsLocationProvider Position can NOT be obtained: "+ex.Message);
            }
        }

        public static Geocoordinate CurrentLocation
        {
            get
            {
                return _coordinate;
            }
        }
    }
}
