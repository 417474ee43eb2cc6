/*
 * Checks how Ad_Client sets GdprConsent from the consent page for an EU config and leaves it empty
 * outside the EU. It also checks that the accepted string reaches both the web interstitial's page
 * address and the page's script.
 */
using System;
using Calvevel.Diagnostics;
using Xunit;

namespace Calvevel.Tests
{
    public class ConsentTests
    {
        [Fact]
        public void GdprConsentIsTheConsentPageStringChosenByAcceptanceInTheEuAndEmptyOutside()
        {
            Host.Run(async () =>
            {
                var (eu, _, _) = await Host.Init("eu");
                eu.GdprConsentAccepted = true;
                // Only the switch to accepted needs polling, because the denied value is read
                // right after the flag changes, with no wait.
                await Host.Until(() => eu.GdprConsent == "STANDIN-CONSENT-ACCEPTED");
                eu.GdprConsentAccepted = false;
                Assert.Equal("STANDIN-CONSENT-DENIED", eu.GdprConsent);

                var (outside, _, _) = await Host.Init("interstitial");
                Assert.Equal("", outside.GdprConsent);
            });
        }

        [Fact]
        public void AWebPopupPageAskingForConsentGetsItAndItsAddressCarriesIt()
        {
            Host.Run(async () =>
            {
                var (client, _, _) = await Host.Init("eu");
                client.GdprConsentAccepted = true;
                await Host.Until(() => client.GdprConsent == "STANDIN-CONSENT-ACCEPTED");
                Assert.True(await client.ShowInterstitial());
                await Host.Until(() => Logger.GetAllLog().Contains("WebViewPopup ScriptNotify [log_consent: isEU=true consent=STANDIN-CONSENT-ACCEPTED]"));
                // In the EU, gdprApplies becomes 1 and true, and gdpr_consent carries the accepted
                // string.
                Assert.Contains(Host.Server.Requests, r => r.Path == "/calvevel/interstitial.html?gdprApplies=1&gdprApplies_bool=true&gdpr_consent=STANDIN-CONSENT-ACCEPTED");
            });
        }
    }
}
