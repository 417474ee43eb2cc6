/*
 * Declares enumerations for an ad's format and for the network serving it, each with Unknown as
 * zero so a default value reads as Unknown.
 */
using System.Net.Http;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Newtonsoft.Json;

namespace Calvevel.Ad
{
    public enum AdType
    {
        Unknown = 0,              
        /// <summary>
        /// Unlisted values count on from Unknown, so Banner is 1 and OfferWall is 4.
        /// </summary>
        Banner,
        Interstitial,        
        RedardedVideo,
        OfferWall        
    };

    public enum Advertiser
    {          
        Unknown = 0,        
        /// <summary>
        /// Each code is explicit, so reordering members keeps their values.
        /// </summary>
        AdMob = 101,
        MMedia = 102,
        Smaato = 104,
        CALVEVEL = 107,        
        Microsoft = 108,
        MobFox = 126,
        LeadBolt = 200,
        AdDuplex = 202,
        InneractiveAd = 207,        
        CALVEVELExt = 458,        
        DesktopAD = 467,
        AdCash = 485,
        AdDeals = 486,
        AdGate = 500,
        IronSourceRewarded = 504,
        AdDuplexWin10 = 506,
        Lifestreet = 515,
        MicrosoftRewarded = 516,
        LifestreetRewarded = 517,
        AdDealsRewarded = 518,
        Vungle = 521,        
        VungleRewarded = 523,
        IronSource = 10000
    }
}
