// Stand-in for Xamarin.Forms: layouts (stack, grid, content view, frame, scroll view); no layout pass.
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Forms
{
    /// <summary>
    /// This stub has no layout pass: Padding and children are only stored and nothing is measured
    /// or arranged, unlike Xamarin.Forms.
    /// </summary>
    public abstract class Layout : View
    {
        Thickness padding;

        public Thickness Padding { get => padding; set => SetField(ref padding, value); }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        readonly ElementCollection<T> children;

        protected Layout() : this(new ElementCollection<T>())
        {
        }

        internal Layout(ElementCollection<T> children)
        {
            this.children = children;
            children.Owner = this;
        }

        public IList<T> Children => children;

        public override IEnumerable<Element> LogicalChildren => children;
    }

    public enum StackOrientation
    {
        Vertical,
        Horizontal
    }

    public class StackLayout : Layout<View>
    {
        StackOrientation orientation;
        double spacing = 6;

        public StackOrientation Orientation { get => orientation; set => SetField(ref orientation, value); }
        public double Spacing { get => spacing; set => SetField(ref spacing, value); }
    }

    /// <summary>
    /// Only Star and Auto exist in this stub; Xamarin.Forms also has Absolute.
    /// </summary>
    public enum GridUnitType
    {
        Star,
        Auto
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type)
        {
            Value = value;
            GridUnitType = type;
        }

        public double Value { get; }
        public GridUnitType GridUnitType { get; }

        public static GridLength Auto => new GridLength(1, GridUnitType.Auto);
        public static GridLength Star => new GridLength(1, GridUnitType.Star);
    }

    public class RowDefinition
    {
        public GridLength Height { get; set; } = GridLength.Star;
    }

    public class RowDefinitionCollection : List<RowDefinition>
    {
    }

    public class Grid : Layout<View>
    {
        public interface IGridList<T> : IList<T> where T : View
        {
            void Add(View view, int left, int top);
            void AddHorizontal(IEnumerable<View> views);
        }

        class GridList : ElementCollection<View>, IGridList<View>
        {
            public void Add(View view, int left, int top)
            {
                SetColumn(view, left);
                SetRow(view, top);
                Add(view);
            }

            // Each view in the next free column of the first row.
            public void AddHorizontal(IEnumerable<View> views)
            {
                foreach (View view in views)
                    Add(view, this.Any() ? this.Max(v => v.Column) + 1 : 0, 0);
            }
        }


        public Grid() : base(new GridList())
        {
        }

        public new IGridList<View> Children => (IGridList<View>)base.Children;
        public RowDefinitionCollection RowDefinitions { get; set; } = new RowDefinitionCollection();

        /// <summary>
        /// A bindable object that is not a View throws InvalidCastException in this stub;
        /// Xamarin.Forms stores the row as an attached property on any bindable object.
        /// </summary>
        public static void SetRow(BindableObject bindable, int value) => ((View)bindable).Row = value;
        public static void SetColumn(BindableObject bindable, int value) => ((View)bindable).Column = value;
    }

    [ContentProperty("Content")]
    public class ContentView : Layout
    {
        View content;

        public View Content
        {
            get => content;
            set
            {
                if (content != null)
                    content.Parent = null;
                if (value != null)
                    value.Parent = this;
                SetField(ref content, value);
            }
        }

        public override IEnumerable<Element> LogicalChildren => content == null ? Enumerable.Empty<Element>() : new Element[] { content };
    }

    public class Frame : ContentView
    {
    }

    public class ScrollView : ContentView
    {
    }
}
