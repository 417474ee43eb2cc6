// Stand-in for the UWP app model: one UI thread that Application.Start runs until
// Application.Current.Exit(), the app's one Window, CoreDispatcher and DispatcherTimer. Every event of
// the stand-ins is posted to that thread, so it runs after the call that caused it has returned.
// Events and timers end with their app; an await's continuation left at Exit runs when an app is
// started again, so what the library holds across an await is let go.
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Core;

namespace Windows.UI.Xaml
{
    public class Application
    {
        public static Application Current { get; private set; }

        static readonly object _Lock = new object();
        static readonly Queue<(Application Owner, Action Work)> _Queue = new Queue<(Application, Action)>();
        bool _Exited;
        Exception _Crash;

        /// <summary>
        /// Runs the callback on this thread as the app's UI thread and returns once Exit is called.
        /// An exception that reaches the UI thread ends the app, as in UWP, and is thrown from here.
        /// </summary>
        public static void Start(Action callback)
        {
            var app = new Application();
            var previous = SynchronizationContext.Current;
            Current = app;
            Window.Current = new Window(app);
            SynchronizationContext.SetSynchronizationContext(new UIContext());
            try
            {
                app.Post(callback);
                app.run();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                Window.Current = null;
                Current = null;
            }
            if (app._Crash != null) ExceptionDispatchInfo.Throw(app._Crash);
        }

        public void Exit()
        {
            lock (_Lock) { _Exited = true; Monitor.PulseAll(_Lock); }
        }

        internal bool Post(Action work)
        {
            lock (_Lock)
            {
                if (_Exited) return false;
                _Queue.Enqueue((this, work));
                Monitor.PulseAll(_Lock);
                return true;
            }
        }

        /// <summary>Posts to the running app's UI thread; false when no app runs.</summary>
        internal static bool PostToUI(Action work) => Current?.Post(work) ?? false;

        internal static void PostToUI(Action work, TimeSpan delay)
        {
            var app = Current;
            if (app != null) Task.Delay(delay).ContinueWith(_ => app.Post(work));
        }

        void run()
        {
            while (true)
            {
                (Application Owner, Action Work) item;
                lock (_Lock)
                {
                    while (!_Exited && _Queue.Count == 0) Monitor.Wait(_Lock);
                    if (_Exited) return;
                    item = _Queue.Dequeue();
                }
                if (item.Owner != null && item.Owner._Exited) continue;
                try { item.Work(); }
                catch (Exception e) { _Crash = e; Exit(); }
            }
        }

        /// <summary>Await continuations have no owner: they run on whichever app's UI thread runs next.</summary>
        sealed class UIContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                lock (_Lock)
                {
                    _Queue.Enqueue((null, () => d(state)));
                    Monitor.PulseAll(_Lock);
                }
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public delegate void WindowActivatedEventHandler(object sender, WindowActivatedEventArgs e);

    public sealed class Window
    {
        internal Window(Application app) { Dispatcher = new CoreDispatcher(app); }

        public static Window Current { get; internal set; }
        public UIElement Content { get; set; }
        public CoreDispatcher Dispatcher { get; }
        public event WindowActivatedEventHandler Activated;

        public void Activate()
        {
            Application.PostToUI(() => Activated?.Invoke(this, new WindowActivatedEventArgs(CoreWindowActivationState.CodeActivated)));
        }
    }

    public class DispatcherTimer
    {
        Timer _Timer;

        public TimeSpan Interval { get; set; }
        public event EventHandler<object> Tick;

        /// <summary>Ticks on the UI thread of the app that started the timer, until Stop or that app's exit.</summary>
        public void Start()
        {
            Stop();
            var app = Application.Current;
            if (app == null) return;
            Timer timer = null;
            timer = new Timer(_ =>
            {
                if (!app.Post(() => { if (_Timer == timer) Tick?.Invoke(this, null); })) timer.Dispose();
            });
            _Timer = timer;
            var period = TimeSpan.FromMilliseconds(Math.Max(1, Interval.TotalMilliseconds));
            timer.Change(period, period);
        }

        public void Stop()
        {
            _Timer?.Dispose();
            _Timer = null;
        }
    }
}

namespace Windows.UI.Core
{
    public sealed class CoreDispatcher
    {
        readonly Windows.UI.Xaml.Application _App;
        internal CoreDispatcher(Windows.UI.Xaml.Application app) { _App = app; }

        public IAsyncAction RunAsync(CoreDispatcherPriority priority, DispatchedHandler agileCallback)
        {
            var done = new TaskCompletionSource();
            if (!_App.Post(() => { agileCallback(); done.SetResult(); })) done.SetCanceled();
            return done.Task.AsAsyncAction();
        }
    }
}
