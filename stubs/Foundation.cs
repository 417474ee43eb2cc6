// Stand-in for the Windows Runtime's async types (Windows.Foundation), with the System extensions
// that turn them into Tasks and back; Size, Point, Windows.UI.Color and Windows.UI.Core's enums.
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    /// <summary>
    /// Has no members, unlike the Windows Runtime interface with Status, Completed, GetResults and
    /// Cancel; only AsTask and await reach its task.
    /// </summary>
    public interface IAsyncAction { }

    public interface IAsyncOperation<TResult> { }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public struct Size
    {
        public Size(double width, double height) { Width = width; Height = height; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    internal sealed class AsyncInfo : IAsyncAction
    {
        internal AsyncInfo(Task task) { Task = task; }
        internal Task Task { get; }
    }

    internal sealed class AsyncInfo<T> : IAsyncOperation<T>
    {
        internal AsyncInfo(Task<T> task) { Task = task; }
        internal Task<T> Task { get; }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static IAsyncAction AsAsyncAction(this Task source) => new AsyncInfo(source);
        public static IAsyncOperation<T> AsAsyncOperation<T>(this Task<T> source) => new AsyncInfo<T>(source);
        /// <summary>
        /// The cast means only objects from AsAsyncAction or AsAsyncOperation convert; the
        /// System.Runtime.WindowsRuntime method takes any implementation.
        /// </summary>
        public static Task AsTask(this IAsyncAction source) => ((AsyncInfo)source).Task;
        public static Task<T> AsTask<T>(this IAsyncOperation<T> source) => ((AsyncInfo<T>)source).Task;
        public static TaskAwaiter GetAwaiter(this IAsyncAction source) => source.AsTask().GetAwaiter();
        public static TaskAwaiter<T> GetAwaiter<T>(this IAsyncOperation<T> source) => source.AsTask().GetAwaiter();
    }
}

namespace Windows.UI
{
    public struct Color
    {
        public byte A { get; set; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Normal = 0, High = 1 }

    public enum CoreWindowActivationState { CodeActivated, Deactivated }

    public delegate void DispatchedHandler();

    public sealed class WindowActivatedEventArgs
    {
        internal WindowActivatedEventArgs(CoreWindowActivationState state) { WindowActivationState = state; }
        public CoreWindowActivationState WindowActivationState { get; }
    }
}
