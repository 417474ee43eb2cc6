// Stand-in for UWP's XAML (Windows.UI.Xaml.*): an element tree without drawing. Dependency properties
// with change callbacks; elements hold plain values; Parent is kept by the containers, and an element
// that already has a parent can't be added again. Storyboard.Begin sets each animation's end value.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace Windows.UI.Xaml
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs { }

    public sealed class DependencyPropertyChangedEventArgs
    {
        internal DependencyPropertyChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue; NewValue = newValue;
        }
        public object OldValue { get; }
        public object NewValue { get; }
    }

    public sealed class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback = null)
        {
            DefaultValue = defaultValue; PropertyChangedCallback = propertyChangedCallback;
        }
        public object DefaultValue { get; }
        public PropertyChangedCallback PropertyChangedCallback { get; }
    }

    public sealed class DependencyProperty
    {
        DependencyProperty(PropertyMetadata metadata) { Metadata = metadata; }
        internal PropertyMetadata Metadata { get; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            return new DependencyProperty(typeMetadata ?? new PropertyMetadata(null));
        }
    }

    public class DependencyObject
    {
        readonly Dictionary<DependencyProperty, object> _Values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            return _Values.TryGetValue(dp, out var value) ? value : dp.Metadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            var old = GetValue(dp);
            _Values[dp] = value;
            if (!Equals(old, value))
                dp.Metadata.PropertyChangedCallback?.Invoke(this, new DependencyPropertyChangedEventArgs(old, value));
        }
    }

    public enum Visibility { Visible, Collapsed }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public enum GridUnitType { Auto, Pixel, Star }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    public struct Thickness
    {
        public Thickness(double uniformLength) { Left = Top = Right = Bottom = uniformLength; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; }
    }

    public class UIElement : DependencyObject
    {
        internal DependencyObject ParentObject { get; private set; }

        public double Opacity { get; set; } = 1;
        public Visibility Visibility { get; set; }
        public bool IsHitTestVisible { get; set; } = true;
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }

        internal void SetParent(DependencyObject parent)
        {
            if (parent != null && ParentObject != null)
                throw new InvalidOperationException("Element is already the child of another element.");
            ParentObject = parent;
        }
    }

    public class FrameworkElement : UIElement
    {
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public string Name { get; set; }
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public DependencyObject Parent => ParentObject;
        public event RoutedEventHandler Loaded;

        internal void RaiseLoaded()
        {
            Application.PostToUI(() => Loaded?.Invoke(this, new RoutedEventArgs()));
        }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public sealed class UIElementCollection : IEnumerable<UIElement>
    {
        readonly List<UIElement> _Items = new List<UIElement>();
        readonly Panel _Owner;
        internal UIElementCollection(Panel owner) { _Owner = owner; }

        public bool Contains(UIElement element) => _Items.Contains(element);

        /// <summary>Raises the element's Loaded on the UI thread.</summary>
        public void Add(UIElement element)
        {
            element.SetParent(_Owner);
            // Loaded is raised on every Add, even when the panel is not in Window.Current's tree.
            // UWP raises Loaded only once the element joins the live visual tree.
            _Items.Add(element);
            (element as FrameworkElement)?.RaiseLoaded();
        }

        public bool Remove(UIElement element)
        {
            if (!_Items.Remove(element)) return false;
            element.SetParent(null);
            return true;
        }

        public void Clear()
        {
            foreach (var element in _Items) element.SetParent(null);
            _Items.Clear();
        }

        public IEnumerator<UIElement> GetEnumerator() => _Items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }
        public UIElementCollection Children { get; }
        public Brush Background { get; set; }
    }

    public class Canvas : Panel { }

    public class StackPanel : Panel { }

    public sealed class ColumnDefinition
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty ColumnProperty =
            DependencyProperty.Register("Column", typeof(int), typeof(Grid), new PropertyMetadata(0));

        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();

        public static void SetColumn(FrameworkElement element, int value) => element.SetValue(ColumnProperty, value);
    }

    public class Border : FrameworkElement
    {
        UIElement _Child;
        public UIElement Child
        {
            get => _Child;
            set { value?.SetParent(this); _Child?.SetParent(null); _Child = value; }
        }
    }

    public class Control : FrameworkElement
    {
        protected object DefaultStyleKey { get; set; }
    }

    public class UserControl : Control
    {
        UIElement _Content;
        public UIElement Content
        {
            get => _Content;
            set { value?.SetParent(this); _Content?.SetParent(null); _Content = value; }
        }
    }

    public class Button : Control
    {
        public event RoutedEventHandler Click;
        internal void RaiseClick() => Click?.Invoke(this, new RoutedEventArgs());
    }
}

namespace Windows.UI.Xaml.Controls.Primitives
{
    public sealed class Popup : FrameworkElement
    {
        UIElement _Child;
        public UIElement Child
        {
            get => _Child;
            set { value?.SetParent(this); _Child?.SetParent(null); _Child = value; }
        }
        public bool IsOpen { get; set; }
    }
}

namespace Windows.UI.Xaml.Automation.Peers
{
    /// <summary>The way a host or a test presses a button: Invoke raises its Click on the UI thread.</summary>
    public class ButtonAutomationPeer
    {
        readonly Button _Owner;
        public ButtonAutomationPeer(Button owner) { _Owner = owner; }
        public void Invoke() => Application.PostToUI(_Owner.RaiseClick);
    }
}

namespace Windows.UI.Xaml.Media
{
    public class Brush : DependencyObject { }

    public sealed class SolidColorBrush : Brush
    {
        public SolidColorBrush(Color color) { Color = color; }
        public Color Color { get; set; }
    }

    public class Transform : DependencyObject { }

    public sealed class ScaleTransform : Transform
    {
        public double ScaleX { get; set; } = 1;
        public double ScaleY { get; set; } = 1;
    }

    public sealed class CompositeTransform : Transform
    {
        public double Rotation { get; set; }
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
    }
}

namespace Windows.UI.Xaml.Media.Animation
{
    public enum EasingMode { EaseOut }

    public class EasingFunctionBase : DependencyObject
    {
        public EasingMode EasingMode { get; set; }
    }

    public sealed class BackEase : EasingFunctionBase { }

    public struct KeyTime
    {
        public TimeSpan TimeSpan { get; private set; }
        public static KeyTime FromTimeSpan(TimeSpan timeSpan) => new KeyTime { TimeSpan = timeSpan };
    }

    public sealed class EasingDoubleKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public double Value { get; set; }
        public EasingFunctionBase EasingFunction { get; set; }
    }

    public abstract class Timeline : DependencyObject
    {
        internal DependencyObject Target;
        internal string TargetProperty;
        internal abstract double EndValue { get; }
        public Duration Duration { get; set; }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        /// <summary>
        /// A null To throws here. UWP animates toward the property's base value when To is not set.
        /// </summary>
        internal override double EndValue => To.Value;
    }

    public sealed class DoubleAnimationUsingKeyFrames : Timeline
    {
        public List<EasingDoubleKeyFrame> KeyFrames { get; } = new List<EasingDoubleKeyFrame>();
        /// <summary>
        /// With no key frames, Last throws here, while UWP animates nothing.
        /// </summary>
        internal override double EndValue => KeyFrames.Last().Value;
    }

    public sealed class Storyboard
    {
        public List<Timeline> Children { get; } = new List<Timeline>();
        public event EventHandler<object> Completed;

        public static void SetTarget(Timeline timeline, DependencyObject target) => timeline.Target = target;
        public static void SetTargetProperty(Timeline timeline, string path) => timeline.TargetProperty = path;

        /// <summary>Gives each target property its end value at once, then raises Completed on the UI thread.</summary>
        public void Begin()
        {
            foreach (var animation in Children)
            {
                // "(UIElement.Opacity)" names the property Opacity; "ScaleX" names itself.
                var name = animation.TargetProperty.Trim('(', ')').Split('.').Last();
                // Only the last segment of the path is used, and it is set on the target itself.
                // For example, "(UIElement.RenderTransform).(CompositeTransform.TranslateX)" looks
                // for TranslateX on the element, where UWP follows the path into its
                // RenderTransform. A name the target lacks gives a null property and throws.
                animation.Target.GetType().GetProperty(name).SetValue(animation.Target, animation.EndValue);
            }
            // Completed is posted at once, with no regard to Duration, key times or easing. UWP
            // raises it once the longest timeline has run its course.
            Application.PostToUI(() => Completed?.Invoke(this, null));
        }
    }
}
