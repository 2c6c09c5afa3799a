// Stand-in for Xamarin.Forms: the controls (label, button, picker, slider, entry, switch, ...), gestures and toolbar items, with the ways to drive them.
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Xamarin.Forms
{
    public class Label : View
    {
        string text;
        FormattedString formattedText;
        double fontSize = -1;

        public string Text { get => text; set => SetField(ref text, value); }
        public FormattedString FormattedText { get => formattedText; set => SetField(ref formattedText, value); }
        public double FontSize { get => fontSize; set => SetField(ref fontSize, value); }
    }

    [ContentProperty("Spans")]
    public class FormattedString : BindableObject
    {
        public IList<Span> Spans { get; } = new List<Span>();
    }

    public class Span : BindableObject
    {
        string text;

        public string Text { get => text; set => SetField(ref text, value); }
    }

    public class Button : View
    {
        string text;

        public string Text { get => text; set => SetField(ref text, value); }

        public event EventHandler Clicked;

        // A press with a finger.
        public void SendClicked()
        {
            // Unlike Xamarin.Forms, which raises Clicked at once, this stub queues it through
            // Device.BeginInvokeOnMainThread.
            Device.BeginInvokeOnMainThread(() =>
            {
                Clicked?.Invoke(this, EventArgs.Empty);
            });
        }
    }

    public class InputView : View
    {
        string text;

        public string Text { get => text; set => SetField(ref text, value); }
    }

    public class Entry : InputView
    {
    }

    public class Editor : InputView
    {
    }

    public class Picker : View
    {
        int selectedIndex = -1;

        public IList<string> Items { get; } = new List<string>();

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                // This stub only raises values below -1 to -1; Xamarin.Forms also caps the index
                // at Items.Count - 1.
                if (SetField(ref selectedIndex, Math.Max(-1, value)))
                {
                    SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }


        public event EventHandler SelectedIndexChanged;
    }

    public class Slider : View
    {
        double minimum;
        double maximum = 1;
        double value;

        /// <summary>
        /// This stub does not reject a minimum above the maximum, whereas Xamarin.Forms throws
        /// ArgumentException.
        /// </summary>
        public double Minimum { get => minimum; set { SetField(ref minimum, value); Value = Value; } }
        public double Maximum { get => maximum; set { SetField(ref maximum, value); Value = Value; } }

        public double Value
        {
            get => value;
            set
            {
                double old = this.value;
                if (SetField(ref this.value, Math.Min(maximum, Math.Max(minimum, value))))
                    ValueChanged?.Invoke(this, new ValueChangedEventArgs(old, this.value));
            }
        }

        public event EventHandler<ValueChangedEventArgs> ValueChanged;
    }

    public class ValueChangedEventArgs : EventArgs
    {
        public ValueChangedEventArgs(double oldValue, double newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public double OldValue { get; }
        public double NewValue { get; }
    }

    public class Switch : View
    {
        bool isToggled;

        public bool IsToggled { get => isToggled; set => SetField(ref isToggled, value); }
    }

    public class ActivityIndicator : View
    {
        bool isRunning;

        public bool IsRunning { get => isRunning; set => SetField(ref isRunning, value); }
    }

    public class Image : View
    {
    }

    public class BoxView : View
    {
        Color color = Color.Default;

        public Color Color { get => color; set => SetField(ref color, value); }
    }

    public interface IGestureRecognizer
    {
    }

    public class TapGestureRecognizer : Element, IGestureRecognizer
    {
        public int NumberOfTapsRequired { get; set; } = 1;

        public event EventHandler Tapped;

        // A tap on the view that holds this recognizer (sender = that view).
        public void SendTapped(View sender)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Tapped?.Invoke(sender, EventArgs.Empty);
            });
        }
    }

    public enum ToolbarItemOrder
    {
        Default,
        Primary
    }

    public class ToolbarItem : Element
    {
        string text;

        public ToolbarItem()
        {
        }

        /// <summary>
        /// This stub ignores the icon argument; Xamarin.Forms keeps it as the item's icon.
        /// </summary>
        public ToolbarItem(string name, string icon, Action activated, ToolbarItemOrder order = ToolbarItemOrder.Default, int priority = 0)
        {
            Text = name;
            Command = new Command(activated);
            Order = order;
            Priority = priority;
        }

        public string Text { get => text; set => SetField(ref text, value); }
        public ToolbarItemOrder Order { get; set; }
        public int Priority { get; set; }
        public ICommand Command { get; set; }

        // A press on the item in the toolbar.
        public void Activate()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                Command?.Execute(null);
            });
        }
    }
}
