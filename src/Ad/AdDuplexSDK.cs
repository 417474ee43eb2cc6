/*
 * Shows an AdDuplex banner on the inherited canvas and turns the control's load events into one
 * awaitable yes-or-no result. ShowBanner builds a new control, then waits on a semaphore until
 * AdLoaded, NoAd, AdLoadingError or a 15-second timer calls releaseSemaphore, which records the
 * result and wakes the waiter. Failed loads and HideBanner both detach the handlers and take the
 * control off the canvas.
 */
using System;
using System.Threading;
using System.Net.Http;
using Windows.UI.Xaml;
using System.Threading.Tasks;

using Calvevel.Diagnostics;

using AdDuplex.Universal.Win.WinRT;
using AdDuplex.Universal.Controls.Win.XAML;
using AdDuplex.Universal.Win.WinRT.Models;
using Windows.Storage;

namespace Calvevel.Ad {
	internal partial class AdDuplexSDK : CALVEVEL_BASE_SDK {
		AdControl _Banner;

		/// <summary>
		/// Starts with no ad; the timer is created once and reused, and each tick counts as a
		/// failed load.
		/// </summary>
		public AdDuplexSDK (Ad_Client adClient, string p1, string p2, AdType type) : base (Advertiser.AdDuplexWin10, "AdDuplex", adClient, p1, p2, type) {
			_HasAd = false;
			_SemaphoreDeadlineTimer = new DispatcherTimer ();
			_SemaphoreDeadlineTimer.Interval = TimeSpan.FromSeconds (15);
			_SemaphoreDeadlineTimer.Tick += (sender, e) => releaseSemaphore (false);
		}
		public async override Task<bool> ShowBanner () {
			createBanner ();
			_WaitSemaphore = new SemaphoreSlim (0, 1);
			_SemaphoreDeadlineTimer.Start ();
			// The semaphore starts at zero, so this waits until releaseSemaphore runs; _HasAd is
			// null until then, which the return maps to false.
			await _WaitSemaphore.WaitAsync ();
			return _HasAd != null ? (bool)_HasAd : false;
		}
		public override void Dispose () {
			destroyBanner ();
		}
		public override void HideBanner () {
			destroyBanner ();
		}
		/// <summary>
		/// Removes any earlier control first so only one banner sits on the canvas.
		/// </summary>
		void createBanner () {
			destroyBanner ();
			_Banner = new AdControl () {
				AppKey = _Param1,
				AdUnitId = _Param2,
				IsTest = _AdClient.TestMode,
				Width = _AdClient.Width,
				Height = _AdClient.Height
			};
			_Banner.RefreshInterval = _AdClient.RefreshRate;
			_Banner.Loaded += _Banner_Loaded;
			_Banner.AdLoaded += _Banner_AdLoaded;
			_Banner.AdLoadingError += _Banner_AdLoadingError;
			_Banner.AdClick += _Banner_AdClick;
			_Banner.NoAd += _Banner_NoAd;
			UI.Children.Add (_Banner);
			_HasAd = null;
		}
		void destroyBanner () {
			if (_Banner == null) {
				return;
			}
			_Banner.Loaded -= _Banner_Loaded;
			_Banner.AdLoaded -= _Banner_AdLoaded;
			_Banner.AdLoadingError -= _Banner_AdLoadingError;
			_Banner.AdClick -= _Banner_AdClick;
			_Banner.NoAd -= _Banner_NoAd;
			UI.Children.Remove (_Banner);
			_Banner = null;
		}


		/// <summary>
		/// Stopping the timer first keeps a late tick from reporting failure after a success; the
		/// count check keeps a second release from going past the maximum of one, which would
		/// throw.
		/// </summary>
		void releaseSemaphore (bool hasAd) {
			_SemaphoreDeadlineTimer.Stop ();
			if (!hasAd) {
				destroyBanner ();
			}
			_HasAd = hasAd;
			if (_WaitSemaphore.CurrentCount == 0) {
				_WaitSemaphore.Release ();
			}
		}

		void _Banner_AdClick (object sender, AdClickEventArgs e) {
			onBannerClicked ();
			Logger.Log ("AdDuplex: _Banner_AdClick");
		}

		void _Banner_NoAd (object sender, NoAdEventArgs e) {
			Logger.Log ("AdDuplex: _Banner_NoAd");
			releaseSemaphore (false);
		}

		void _Banner_AdLoadingError (object sender, AdLoadingErrorEventArgs e) {
			Logger.Log ("AdDuplex: _Banner_AdLoadingError " + e.Error);
			releaseSemaphore (false);
		}

		void _Banner_AdLoaded (object sender, AdLoadedEventArgs e) {
			Logger.Log ("AdDuplex: _Banner_AdLoaded");
			releaseSemaphore (true);
		}

		void _Banner_Loaded (object sender, RoutedEventArgs e) {
			Logger.Log ("AdDuplex: Attached ad to parent");
		}

		void _SemaphoreDeadlineTimer_Tick (object sender, object e) {
			releaseSemaphore (false);
		}
	}
}
