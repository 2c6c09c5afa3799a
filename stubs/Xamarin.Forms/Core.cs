// Stand-in for Xamarin.Forms: the object model base (bindable objects, elements, views), value types, Device, DependencyService, Command.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class BindableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    public class Element : BindableObject
    {
        internal Dictionary<string, object> NameScope;

        public Element Parent { get; set; }

        // The x:Name the element was given in XAML.
        public string StyleId { get; set; }

        public VisualElement ParentView
        {
            get
            {
                Element parent = Parent;
                while (parent != null && !(parent is VisualElement))
                    parent = parent.Parent;
                return (VisualElement)parent;
            }
        }

        // The elements this one holds (content, children, pages), for whoever walks the tree.
        public virtual IEnumerable<Element> LogicalChildren => Enumerable.Empty<Element>();
    }

    public class VisualElement : Element
    {
        bool isVisible = true;
        bool isEnabled = true;
        Color backgroundColor = Color.Default;
        double widthRequest = -1;
        double heightRequest = -1;
        bool allocated;
        double width = -1;
        double height = -1;

        public bool IsVisible { get => isVisible; set => SetField(ref isVisible, value); }
        public bool IsEnabled { get => isEnabled; set => SetField(ref isEnabled, value); }
        public Color BackgroundColor { get => backgroundColor; set => SetField(ref backgroundColor, value); }
        public double WidthRequest { get => widthRequest; set => SetField(ref widthRequest, value); }
        public double HeightRequest { get => heightRequest; set => SetField(ref heightRequest, value); }

        // No layout pass: a shown page has the notional screen size, any other element its size request.
        public double Width => allocated ? width : widthRequest;
        public double Height => allocated ? height : heightRequest;

        public event EventHandler SizeChanged;

        protected virtual void OnSizeAllocated(double width, double height)
        {
        }

        internal void Allocate(double newWidth, double newHeight)
        {
            if (allocated && width == newWidth && height == newHeight)
                return;
            allocated = true;
            width = newWidth;
            height = newHeight;
            OnSizeAllocated(newWidth, newHeight);
            SizeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public class View : VisualElement
    {
        LayoutOptions horizontalOptions = LayoutOptions.Fill;
        LayoutOptions verticalOptions = LayoutOptions.Fill;
        internal int Row, Column;

        public LayoutOptions HorizontalOptions { get => horizontalOptions; set => SetField(ref horizontalOptions, value); }
        public LayoutOptions VerticalOptions { get => verticalOptions; set => SetField(ref verticalOptions, value); }
        public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();

        // A single tap with a finger: fires every single-tap recognizer on this view.
        public void SendTap()
        {
            foreach (TapGestureRecognizer recognizer in GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                if (recognizer.NumberOfTapsRequired == 1)
                    recognizer.SendTapped(this);
        }
    }

    // Children of a layout or a tabbed page: keeps each item's Parent.
    class ElementCollection<T> : Collection<T> where T : Element
    {
        internal Element Owner;

        protected override void InsertItem(int index, T item)
        {
            item.Parent = Owner;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            this[index].Parent = null;
            item.Parent = Owner;
            base.SetItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
                item.Parent = null;
            base.ClearItems();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            for (Element e = element; e != null; e = e.Parent)
                if (e.NameScope != null)
                    return e.NameScope.TryGetValue(name, out object found) ? (T)found : default(T);
            return default(T);
        }
    }

    public struct Color
    {
        public Color(double r, double g, double b, double a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public static Color Default => new Color(-1, -1, -1, -1);
        public static Color Black => FromRgb(0, 0, 0);
        public static Color Blue => FromRgb(0, 0, 255);
        public static Color Orange => FromRgb(255, 165, 0);

        public static Color FromRgb(int r, int g, int b)
        {
            return FromRgba(r, g, b, 255);
        }

        public static Color FromRgba(int r, int g, int b, int a)
        {
            return new Color(r / 255.0, g / 255.0, b / 255.0, a / 255.0);
        }

        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public override bool Equals(object obj) => obj is Color c && c.R == R && c.G == G && c.B == B && c.A == A;
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "[Color: A={0}, R={1}, G={2}, B={3}]", A, R, G, B);
    }

    public enum LayoutAlignment
    {
        Start,
        Center,
        End,
        Fill
    }

    public struct LayoutOptions
    {
        public LayoutOptions(LayoutAlignment alignment, bool expands)
        {
            Alignment = alignment;
            Expands = expands;
        }

        public LayoutAlignment Alignment { get; }
        public bool Expands { get; }

        public static LayoutOptions Start => new LayoutOptions(LayoutAlignment.Start, false);
        public static LayoutOptions Center => new LayoutOptions(LayoutAlignment.Center, false);
        public static LayoutOptions End => new LayoutOptions(LayoutAlignment.End, false);
        public static LayoutOptions Fill => new LayoutOptions(LayoutAlignment.Fill, false);
        public static LayoutOptions CenterAndExpand => new LayoutOptions(LayoutAlignment.Center, true);
        public static LayoutOptions FillAndExpand => new LayoutOptions(LayoutAlignment.Fill, true);
    }

    public struct Thickness
    {
        public Thickness(double uniformSize) : this(uniformSize, uniformSize, uniformSize, uniformSize)
        {
        }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public double Left { get; }
        public double Top { get; }
        public double Right { get; }
        public double Bottom { get; }
    }

    public enum TargetPlatform
    {
        Other,
        iOS,
        Android
    }

    public static class Device
    {
        static readonly object mainThread = new object();

        public static TargetPlatform OS { get; internal set; }

        // There is one "main thread": actions run at once, one at a time.
        public static void BeginInvokeOnMainThread(Action action)
        {
            // Xamarin.Forms queues the action on the UI thread and returns at once; here it has
            // already run on the calling thread when this returns.
            lock (mainThread)
                action();
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        public Type Implementor { get; }
    }

    public static class DependencyService
    {
        static readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();

        // The first [assembly: Dependency(typeof(X))] class of a loaded assembly that implements T; one instance per class.
        public static T Get<T>() where T : class
        {
            lock (instances)
            {
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    foreach (DependencyAttribute dependency in assembly.GetCustomAttributes<DependencyAttribute>())
                        if (typeof(T).IsAssignableFrom(dependency.Implementor))
                        {
                            if (!instances.TryGetValue(dependency.Implementor, out object instance))
                                instances[dependency.Implementor] = instance = Activator.CreateInstance(dependency.Implementor, true);
                            return (T)instance;
                        }
            }
            return null;
        }
    }

    public class Command : ICommand
    {
        readonly Action<object> execute;

        /// <summary>
        /// Xamarin.Forms throws ArgumentNullException for a null action here; this stub accepts it
        /// and fails only when Execute is called.
        /// </summary>
        public Command(Action execute) : this(parameter => execute())
        {
        }

        public Command(Action<object> execute)
        {
            this.execute = execute;
        }

        /// <summary>
        /// CanExecute is always true and this event never fires, unlike Xamarin.Forms' Command,
        /// which takes a canExecute function and raises the event from ChangeCanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => execute(parameter);
    }
}
