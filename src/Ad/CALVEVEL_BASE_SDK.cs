/*
 * Base class for ad network wrappers: it stores the network's identity, two parameters and the
 * shared client, owns the canvas that banners are drawn on, and counts how many requests a network
 * may still make. Subclasses override the virtual banner, interstitial and video methods and raise
 * events through the protected on helpers.
 */
using System;
using System.Net.Http;
using Windows.UI.Core;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using System.Threading.Tasks;

namespace Calvevel.Ad {
	internal class CALVEVEL_BASE_SDK {

		public string Name { get; protected set; } = "Unknown";
		protected Ad_Client _AdClient;
		protected string _Param1;
		protected string _Param2;
		int _Max_Requests;
		public AdType Mode { get; private set; }
		public Canvas UI { get; private set; }
		public Advertiser ID { get; private set; }
		public int SlotID { get; set; }
		public int Max_Requests {
			get { return _Max_Requests; }
			// Setting the limit also refills RemainingRequests, so changing it restarts the count.
			set { _Max_Requests = RemainingRequests = value; }
		}
		public int RemainingRequests { get; private set; }


		/// <summary>
		/// A limit of zero means unlimited: it always returns true and never decrements. With a
		/// limit of 3, four calls return true, true, true, false as RemainingRequests goes 3, 2, 1,
		/// 0; the check is taken before decrementing, and a negative limit refuses every request.
		/// </summary>
		public bool ConsumeRequest () {
			bool requestSuccess = RemainingRequests > 0;
			if (Max_Requests != 0 && RemainingRequests > 0) {
				RemainingRequests--;
			}
			return Max_Requests == 0 || requestSuccess;
		}
		public void ResetRemainingRequests () {
			RemainingRequests = Max_Requests;
		}
		public CALVEVEL_BASE_SDK (Advertiser id, string name, Ad_Client adClient, string p1, string p2, AdType mode) {
			Mode = mode;
			Name = name;
			ID = id;
			_AdClient = adClient;
			_Param1 = p1;
			_Param2 = p2;
			// Each instance gets its own empty canvas, which subclasses fill with their controls.
			UI = new Canvas ();
		}

		public event EventHandler<string> PopupRequest; //Called when a popup is requested to load
		public event EventHandler<string> PopupLoaded;  //Called when a popup loads successfully
		public event EventHandler<string> PopupFailed;  //Called when a popup fails to load
		public event EventHandler<string> PopupStart;   //Called when a popup visibly appears on screen
		public event EventHandler<string> PopupEnd;     //Called when a popup is removed from the screen
		public event EventHandler<string> PopupClick;   //Called when an ad is clicked
		public event EventHandler<string> PopupCancel;  //Called when the popup is removed because an undesired event occurs - e.g. for a video the user chooses not to watch the video


		/// <summary>
		/// Unlike the popup events, these pass only the network name, with no sender.
		/// </summary>
		public event Action<string> RewardedVideoGranted;

		public event Action<string> BannerClicked;



		/// <summary>
		/// Each helper below raises its event with the given name or, when none is passed, this
		/// instance's Name, and does nothing when no handler is attached.
		/// </summary>
		protected void onBannerClicked (string name = null) {
			BannerClicked?.Invoke (name != null ? name : Name);
		}

		protected void onRewardedVideoGranted (string name = null) {
			RewardedVideoGranted?.Invoke (name != null ? name : Name);
		}
		protected void onPopupAdStart (string name = null) {
			PopupStart?.Invoke (this, name != null ? name : Name);
		}
		protected void onPopupAdEnd (string name = null) {
			PopupEnd?.Invoke (this, name != null ? name : Name);
		}
		protected void onPopupRequest (string name = null) {
			PopupRequest?.Invoke (this, name != null ? name : Name);
		}
		protected void onPopupLoad (string name = null) {
			PopupLoaded?.Invoke (this, name != null ? name : Name);
		}
		protected void onPopupFail (string name = null) {
			PopupFailed?.Invoke (this, name != null ? name : Name);
		}
		protected void onPopupClick (string name = null) {
			PopupClick?.Invoke (this, name != null ? name : Name);
		}
		protected void onPopupCancel (string name = null) {
			PopupCancel?.Invoke (this, name != null ? name : Name);
		}

		/// <summary>
		/// The defaults await Task.Yield so they complete asynchronously, then report false, so a
		/// subclass that does not override one always reports failure.
		/// </summary>
		public virtual async Task<bool> ShowBanner () {
			await Task.Yield ();
			return false;
		}
		public virtual void HideBanner () { }

		public virtual async Task<bool> IsInterstitialReady () {
			await Task.Yield ();
			return false;
		}
		public virtual async Task<bool> ShowInterstitial (Grid parentGrid) {
			await Task.Yield ();
			return false;
		}
		public virtual void HideInterstitial () { }

		public virtual async Task<bool> IsVideoReady () {
			await Task.Yield ();
			return false;
		}
		public virtual async Task<bool> ShowRewardedVideo (Grid parentGrid) {
			await Task.Yield ();
			return false;
		}
		public virtual void Dispose () { }
	}
}
