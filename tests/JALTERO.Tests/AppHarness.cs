using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JALTERO.Droid;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JALTERO.Tests
{
    // Starts the app the way the host does: a fresh Personal folder, a device file, MainActivity.
    public sealed class AppHarness : IDisposable
    {
        public readonly string Home;
        public string Personal => Path.Combine(Home, "Documents");
        public MainActivity Activity;

        // home: the folder of an earlier start, to start again on its Personal folder
        public AppHarness(string devicesJson = null, string backendUrl = null, Action<string> preparePersonal = null, string home = null)
        {
            Home = home ?? Path.Combine(Path.GetTempPath(), "jaltero-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", Home);
            string deviceFile = Path.Combine(Home, "devices.json");
            File.WriteAllText(deviceFile, devicesJson ?? File.ReadAllText(SampleDevicesPath));
            Environment.SetEnvironmentVariable("JALTERO_BLE_DEVICES", deviceFile);
            Environment.SetEnvironmentVariable("JALTERO_BACKEND_URL", backendUrl ?? "http://127.0.0.1:9");
            preparePersonal?.Invoke(Personal);
            foreach (Alert alert in Alert.Pending)
                alert.Answer(false);
            Activity = Android.App.Activity.Start<MainActivity>();
            WaitFor(() => Application.Current?.MainPage?.IsShown == true && App.PanelItemManager != null);
        }

        public static string SampleDevicesPath
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "stubs", "AndroidHost", "devices.json")))
                    dir = Path.GetDirectoryName(dir);
                return Path.Combine(dir, "stubs", "AndroidHost", "devices.json");
            }
        }

        public TabbedPage Tabs => (TabbedPage)Application.Current.MainPage;

        // The page on top of the given tab (0 Dashboard, 1 Tips, 2 Account).
        public Page Top(int tab = 0) => ((NavigationPage)Tabs.Children[tab]).CurrentPage;

        public T WaitForPage<T>(int tab = 0) where T : Page => WaitFor(() => Top(tab) as T);

        public static T WaitFor<T>(Func<T> probe, int seconds = 15)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                T value = default(T);
                try { value = probe(); } catch (Exception) when (DateTime.UtcNow < deadline) { }
                if (value != null && !value.Equals(false) && !value.Equals(default(T)))
                    return value;
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("Condition not met in " + seconds + " s");
                Thread.Sleep(50);
            }
        }

        public static Alert NextAlert()
        {
            Alert alert = Alert.WaitForPending(TimeSpan.FromSeconds(15));
            Assert.NotNull(alert);
            return alert;
        }

        public static IEnumerable<T> Descendants<T>(Element root) where T : Element
        {
            foreach (Element child in root.LogicalChildren.ToList())
            {
                if (child is T found)
                    yield return found;
                foreach (T inner in Descendants<T>(child))
                    yield return inner;
            }
        }

        public static T Named<T>(Element root, string name) where T : Element =>
            Descendants<T>(root).First(e => e.StyleId == name);

        public static ToolbarItem Toolbar(Page page, string text) => page.ToolbarItems.First(t => t.Text == text);

        public void Dispose()
        {
            Activity.Finish();
            foreach (Alert alert in Alert.Pending)
                alert.Answer(false);
            Application.Current = null;
            // the app's delayed work (e.g. the add page's scan stop 250 ms after it disappears) ends before the next start
            Thread.Sleep(1000);
        }
    }
}
