/*
 * Holds the state that ShowBanner and the banner event handlers share while a load is pending.
 */
using System.Threading;
using System.Net.Http;
using Windows.UI.Xaml;

using Calvevel.Diagnostics;


using AdDuplex.Universal.Win.WinRT.Models;

namespace Calvevel.Ad {
	internal partial class AdDuplexSDK {
		bool? _HasAd;
		SemaphoreSlim _WaitSemaphore;
		DispatcherTimer _SemaphoreDeadlineTimer;
	}
}
