/*
 * Shape of the JSON that the consent page notifies to GPDRHelper.
 */
namespace Calvevel.Ad
{
    class InitResponse
    {
        public string user_agent { get; set; }
        public string CONSENT_ACCEPTED_STRING { get; set; }
        public string CONSENT_DENIED_STRING { get; set; }
    }
}
