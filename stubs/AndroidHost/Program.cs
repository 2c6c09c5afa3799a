// The host: does Android's part and no more - starts JALTERO.Droid.MainActivity as Android would, prints the first page shown (the stand-in renderer's screen), exits.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xamarin.Forms;

static class Program
{
    static int Main()
    {
        JALTERO.Droid.MainActivity activity = Android.App.Activity.Start<JALTERO.Droid.MainActivity>();
        Stopwatch clock = Stopwatch.StartNew();
        while (Application.Current?.MainPage?.IsShown != true)
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(20))
            {
                Console.Error.WriteLine("No page was shown within 20 s.");
                return 1;
            }
            Thread.Sleep(100);
        }
        Print(Application.Current.MainPage, "");
        activity.Finish();
        return 0;
    }

    // One line per visible view: type, x:Name, text (a page's title); only the pages on screen.
    static void Print(Element element, string indent)
    {
        Type type = element.GetType();
        string text = (type.GetProperty("Text") ?? type.GetProperty("Title"))?.GetValue(element) as string;
        Console.WriteLine(indent + type.Name + (element.StyleId != null ? " #" + element.StyleId : "") + (text != null ? " \"" + text + "\"" : ""));
        foreach (Element child in element.LogicalChildren.ToList())
            if (child is Page page ? page.IsShown : !(child is VisualElement view) || view.IsVisible)
                Print(child, indent + "  ");
    }
}
