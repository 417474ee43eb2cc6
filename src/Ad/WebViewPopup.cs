/*
 * Hosts an ad page in a WebView inside a popup and tracks it through the State values, reporting
 * back through events. Load adds GDPR query parameters to the address, navigates and moves the
 * state from Empty to Loading. The first completed navigation after that raises LoadPageSuccess or
 * LoadPageFailed, and Show animates the popup in. Messages from the page are answered with consent
 * data, dropped, or passed on through ScriptNotify. CurrentState, _CurUrl and m_AdClient are
 * shared by these paths, and Dispose makes the navigation and script handlers ignore later events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Navigation;
using Windows.System;
using Windows.Web.Http;

using Calvevel.Diagnostics;

namespace Calvevel.Ad
{

	sealed partial class WebViewPopup : UserControl, INotifyPropertyChanged
	{
		/// <summary>
		/// Set only when Load gets as far as starting navigation; while it is null, processCommand
		/// handles no command, so every message reaches ScriptNotify.
		/// </summary>
		Ad_Client m_AdClient;
		/// <summary>
		/// Address reported by the latest navigation event and opened by the open-external button;
		/// null after an event without a usable address.
		/// </summary>
		string _CurUrl;

		#region INotifyPropertyChanged implementation

		public event PropertyChangedEventHandler PropertyChanged;

		void OnPropertyChanged(string propertyName)
		{
			var handler = PropertyChanged;
			if (handler != null)
				handler(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion INotifyPropertyChanged implementation

		#region SkipButton property

		public Button SkipButton
		{
			get { return (Button) GetValue(SkipButtonProperty); }
			set { SetValue(SkipButtonProperty, value); }
		}

		public static readonly DependencyProperty SkipButtonProperty =
			DependencyProperty.Register("SkipButton", typeof(Button), typeof(WebViewPopup), new PropertyMetadata(null, OnSkipButtonChanged));

		static void OnSkipButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WebViewPopup) d).OnSkipButtonChanged((Button) e.NewValue, (Button) e.OldValue);
		}

		/// <summary>
		/// The Click hookup follows the button: the old one is unhooked only if it is still in the
		/// title row, and the new one goes into column 2 of _Title.
		/// </summary>
		void OnSkipButtonChanged(Button newValue, Button oldValue)
		{
			if (oldValue != null && _Title.Children.Contains(oldValue))
			{
				oldValue.Click -= _CloseBtn_Click;
				_Title.Children.Remove(oldValue);
			}
			if (newValue != null)
			{
				newValue.Click += _CloseBtn_Click;
				Grid.SetColumn(newValue, 2);
				_Title.Children.Add(newValue);
			}
		}

		#endregion SkipButton property

		#region HasTitle property

		public bool HasTitle
		{
			get { return (bool) GetValue(HasTitleProperty); }
			set { SetValue(HasTitleProperty, value); }
		}

		public static readonly DependencyProperty HasTitleProperty =
			DependencyProperty.Register("HasTitle", typeof(bool), typeof(WebViewPopup), new PropertyMetadata(true, OnHasTitleChanged));

		static void OnHasTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WebViewPopup) d).OnHasTitleChanged((bool) e.NewValue);
		}

		void OnHasTitleChanged(bool value)
		{
			_Title.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
		}

		#endregion HasTitle property

		#region WebViewSize property

		public Size WebViewSize
		{
			get { return (Size) GetValue(WebViewSizeProperty); }
			set { SetValue(WebViewSizeProperty, value); }
		}

		public static readonly DependencyProperty WebViewSizeProperty =
			DependencyProperty.Register("WebViewSize", typeof(Size), typeof(WebViewPopup), new PropertyMetadata(new Size(640, 480), OnWebViewSizeChanged));

		static void OnWebViewSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((WebViewPopup) d).OnWebViewSizeChanged((Size) e.NewValue);
		}

		/// <summary>
		/// Only the panel's width follows the view; its height is left to layout.
		/// </summary>
		void OnWebViewSizeChanged(Size value)
		{
			_Panel.Width = value.Width;
			_View.Width = value.Width;
			_View.Height = value.Height;
		}

		#endregion WebViewSize property

		public WebViewPopup()
		{
			InitializeComponent();
		}

		public event Action LoadPageSuccess;
		public event Action LoadPageFailed;
		public event Action<string> ScriptNotify;
		public event Action ClosedButtonClick;

		#region State property

		public enum State
		{
			Empty,
			Loading,
			Loaded,
			Dislayed,
			Disposed
		}

		public State CurrentState { get; private set; }

		#endregion State property

		public void Load(string url, Ad_Client client)
		{
			// Load works only once per popup; later calls in any other state are ignored.
			if (CurrentState != State.Empty)
				return;

			try
			{
				// Convert.ToInt16 turns the flag into 1 or 0. For example, with no '?' in url,
				// IsEU false and consent "c", the suffix is
				// "?gdprApplies=0&gdprApplies_bool=false&gdpr_consent=c".
				Uri uri = new Uri(string.Format("{0}{1}gdprApplies={2}&gdprApplies_bool={3}&gdpr_consent={4}",
					url,
					(url.Contains('?') ? "&" : "?"),
					Convert.ToInt16(client.IsEU),
					client.IsEU.ToString().ToLower(),
					client.GdprConsent));
				Logger.Log("WebViewPopup: LoadUrl invoked: url = " + uri);
				HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
				requestMessage.Headers.Add("User-Agent", UserAgentHelper.UserAgent);
				_View.NavigateWithHttpRequestMessage(requestMessage);
				// Reached only if the Uri was built and navigation started; after an exception the
				// state stays Empty, so Load can be called again.
				CurrentState = State.Loading;
				_CurUrl = url;
				m_AdClient = client;
			}
			catch (Exception e)
			{
				Logger.LogError("WebViewPopup: LoadUrl", e);
			}
		}

		/// <summary>
		/// Leaves the parent panel, lets the skip button go (which unhooks it from the title row) and
		/// stops the view; the popup is not used again.
		/// </summary>
		public void Dispose()
		{
			// Set first so that handlers still firing during teardown see Disposed and do nothing.
			CurrentState = State.Disposed;
			(Parent as Panel)?.Children.Remove(this);
			SkipButton = null;
			_View.Stop();
		}

		public void Show()
		{
			// Showing while still Loading is allowed; the page finishes loading behind the
			// animation.
			if (CurrentState != State.Loaded && CurrentState != State.Loading)
			{
				Logger.Log("Try to show popup when page is not loaded or loading: "
					+ CurrentState.ToString());
				return;
			}

			CurrentState = State.Dislayed;
			UIHelper.RunPopupShowAnimation(_Root,
				_Border,
				null);
		}


		#region Events handlers

		private void _View_NavigationStarting(WebView sender, WebViewNavigationStartingEventArgs args)
		{
			if (args.Uri != null && CurrentState != State.Disposed)
			{
				Logger.Log("WebViewPopup: _view_NavigationStarting: url = " + args.Uri.AbsoluteUri);
				_CurUrl = args.Uri.AbsoluteUri;
				if (CurrentState == State.Dislayed)
				{
					// Once the popup is displayed, every later navigation enlarges the view to
					// 1024 by 768 through WebViewSize.
					WebViewSize = new Size(1024, 768);
				}
			}
			else
			{
				_CurUrl = null;
			}
		}

		private void _View_NavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
		{
			if (args.Uri != null && CurrentState != State.Disposed)
			{
				Logger.Log("WebViewPopup: _View_NavigationCompleted: args.IsSuccess = " + args.IsSuccess.ToString()
					+ ";  url = " + args.Uri.AbsoluteUri);
				_CurUrl = args.Uri.AbsoluteUri;
				// The earlier state is kept so the success or failure event fires only for the
				// navigation that left Loading, and later navigations raise neither.
				var prev = CurrentState;
				if (CurrentState != State.Dislayed)
				{
					// A popup shown while loading stays Dislayed rather than going back to Loaded.
					CurrentState = State.Loaded;
				}
				_Root.IsHitTestVisible = true;

				if (prev == State.Loading)
				{
					if (args.IsSuccess)
					{
						if (LoadPageSuccess != null)
							LoadPageSuccess();
					}
					else
					{
						if (LoadPageFailed != null)
							LoadPageFailed();
					}
				}
			}
			else
			{
				_CurUrl = null;
			}
		}

		private void _View_ScriptNotify(object sender, NotifyEventArgs e)
		{
			Logger.Log("WebViewPopup ScriptNotify [" + e.Value +"]");

			// Messages are logged even after Dispose, but not handled.
			if (CurrentState == State.Disposed)
				return;

			var processed = processCommand(e.Value);
			if (processed)
			{
				return;
			}

			if (ScriptNotify != null)
				ScriptNotify(e.Value);
		}

		/// <summary>
		/// As async void it can't be awaited; failures are only logged.
		/// </summary>
		public async void InvokeScriptAsync(string scriptName, IEnumerable<string> arguments = null)
		{
			try
			{
				await _View?.InvokeScriptAsync(scriptName, arguments);
			}
			catch (Exception e)
			{
				Logger.LogError("WebViewPopup: InvokeScriptAsync", e);
			}
		}

		private bool processCommand(string command)
		{
			if (m_AdClient == null)
			{
				return false;
			}

			// Messages starting with "log_" are consumed so they never reach ScriptNotify.
			if (command.StartsWith("log_"))
			{
				return true;
			}

			switch (command)
			{
				case "getVendorConsents":
				case "getConsentData":
					// Both consent queries get the same reply: the EU flag as lowercase text and
					// the consent string, passed to the page's queue function.
					InvokeScriptAsync("ZIMAD_processQueue", new List<string> { m_AdClient.IsEU.ToString().ToLower(), m_AdClient.GdprConsent });
					return true;
				case "ping":
				case "getPublisherConsents":
				case "getVendorList":
					// These commands count as handled without any reply.
					break;
				default:
					// Any other command returns false and goes on to ScriptNotify subscribers.
					return false;
			}

			return true;
		}

		private async void _OpenExternalBtn_Click(object sender, RoutedEventArgs e)
		{
			// No address is open before a load or after a navigation without one.
			if (_CurUrl != null)
				await Launcher.LaunchUriAsync(new Uri(_CurUrl));
		}


		/// <summary>
		/// Also raised by the skip button, which OnSkipButtonChanged hooks to this handler.
		/// </summary>
		private void _CloseBtn_Click(object sender, RoutedEventArgs e)
		{
			if (ClosedButtonClick != null)
				ClosedButtonClick();
		}


		#endregion Events handlers
	}
}
