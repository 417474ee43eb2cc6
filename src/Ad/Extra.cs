/*
 * Holds the extra settings block of a serialized response: a test flag, a refresh rate that
 * defaults to 30, a rotation flag, an optional string and a GDPR flag.
 */
using System.Runtime.Serialization;

namespace Calvevel.Ad
{
    internal class Extra
    {
        [DataMember]
        public bool test_mode { get; set; }

        [DataMember]
        public int refresh_rate { get; set; } = 30;

        [DataMember]
        public bool rotation { get; set; }

        [DataMember]
        public string optional { get; set; }

        [DataMember]
        public bool gdprApplies { get; set; }
    }
}
