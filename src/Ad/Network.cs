/*
 * Data contracts for an optimizer response: two lists of network entries, each with an id, a
 * priority, a location flag, two parameters and a request count, plus an Extra settings block.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calvevel.Ad
{
    internal class NetworkData
    {
        [DataMember]
        public int id { get; set; }

        [DataMember]
        public int priority { get; set; }

        [DataMember]
        public bool location { get; set; } = true;

        [DataMember]
        public string param1 { get; set; }

        [DataMember]
        public string param2 { get; set; }

        [DataMember]
        public int request_count { get; set; }

        /// <summary>
        /// Returns 1 when a's priority is equal or higher and -1 otherwise, so sorting with it puts
        /// lower priorities first; for example, 5 against 3 gives 1.
        /// </summary>
        public static int Compare(NetworkData a, NetworkData b)
        {
            if (a.priority >= b.priority)
                return 1;

            return -1;
        }
    }

    internal class OptimizerResponse
    {

        [DataMember(Name = "inetworks")]
        public List<NetworkData> inetworks = new List<NetworkData>();

        [DataMember(Name = "networks")]
        public List<NetworkData> networks = new List<NetworkData>();

        [DataMember(Name = "extra")]
        public Extra extra = new Extra();
    }
}
