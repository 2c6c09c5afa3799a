// Stand-in for Xamarin.Forms: pages, the application, alerts (kept pending until the driver answers them).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Page : VisualElement
    {
        // The notional screen a shown page fills.
        public const double ScreenWidth = 360, ScreenHeight = 640;

        string title;
        bool isBusy;

        public Page()
        {
            Navigation = new NavigationProxy(this);
        }

        public string Title { get => title; set => SetField(ref title, value); }
        public bool IsBusy { get => isBusy; set => SetField(ref isBusy, value); }
        public IList<ToolbarItem> ToolbarItems { get; } = new ObservableCollection<ToolbarItem>();
        public INavigation Navigation { get; }

        // True while the page is on screen (between Appearing and Disappearing).
        public bool IsShown { get; private set; }

        public event EventHandler Appearing;

        protected virtual void OnAppearing()
        {
        }

        protected virtual void OnDisappearing()
        {
        }

        /// <summary>
        /// No dialog appears in this stub: the task completes only once Alert.Answer or Alert.Press
        /// is called for the pending alert.
        /// </summary>
        public Task DisplayAlert(string title, string message, string cancel)
        {
            return Alert.Show(this, title, message, null, cancel);
        }

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            return Alert.Show(this, title, message, accept, cancel);
        }

        // The child page shown with this one (a navigation page's top page, a tabbed page's current page).
        internal virtual Page ShownChild => null;

        internal void SendAppearing()
        {
            if (IsShown)
                return;
            IsShown = true;
            OnAppearing();
            Appearing?.Invoke(this, EventArgs.Empty);
            Allocate(ScreenWidth, ScreenHeight);
            ShownChild?.SendAppearing();
        }

        /// <summary>
        /// This stub raises no Disappearing event, while Xamarin.Forms raises one after
        /// OnDisappearing.
        /// </summary>
        internal void SendDisappearing()
        {
            if (!IsShown)
                return;
            ShownChild?.SendDisappearing();
            IsShown = false;
            OnDisappearing();
        }
    }

    [ContentProperty("Content")]
    public class ContentPage : Page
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

    public interface INavigation
    {
        IReadOnlyList<Page> NavigationStack { get; }
        Task PushAsync(Page page);
        Task PushAsync(Page page, bool animated);
        Task<Page> PopAsync();
        Task<Page> PopAsync(bool animated);
        void RemovePage(Page page);
    }

    // A page's Navigation: goes through the navigation page that holds the page.
    class NavigationProxy : INavigation
    {
        readonly Page page;

        public NavigationProxy(Page page)
        {
            this.page = page;
        }

        NavigationPage NavigationPage
        {
            get
            {
                for (Element e = page; e != null; e = e.Parent)
                    if (e is NavigationPage navigationPage)
                        return navigationPage;
                return null;
            }
        }

        public IReadOnlyList<Page> NavigationStack => NavigationPage?.NavigationStack ?? new Page[0];

        public Task PushAsync(Page page) => PushAsync(page, true);

        public Task PushAsync(Page page, bool animated)
        {
            NavigationPage navigationPage = NavigationPage;
            if (navigationPage == null)
                throw new InvalidOperationException("PushAsync is not supported globally on Android, please use a NavigationPage.");
            return navigationPage.PushAsync(page);
        }

        public Task<Page> PopAsync() => PopAsync(true);

        /// <summary>
        /// Without a navigation page this stub yields a null page, whereas Xamarin.Forms on Android
        /// throws InvalidOperationException as PushAsync does; both methods ignore the animated
        /// flag.
        /// </summary>
        public Task<Page> PopAsync(bool animated) => NavigationPage?.PopAsync() ?? Task.FromResult<Page>(null);

        public void RemovePage(Page page) => NavigationPage?.RemovePage(page);
    }

    public class NavigationPage : Page
    {
        readonly List<Page> stack = new List<Page>();

        public NavigationPage(Page root)
        {
            PushAsync(root);
        }

        public IReadOnlyList<Page> NavigationStack
        {
            get { lock (stack) return stack.ToArray(); }
        }

        public Page CurrentPage
        {
            get { lock (stack) return stack.LastOrDefault(); }
        }

        internal override Page ShownChild => CurrentPage;

        public override IEnumerable<Element> LogicalChildren => NavigationStack;

        public Task PushAsync(Page page)
        {
            Page old = CurrentPage;
            if (IsShown)
                old?.SendDisappearing();
            page.Parent = this;
            lock (stack)
                stack.Add(page);
            OnPropertyChanged(nameof(CurrentPage));
            if (IsShown)
                page.SendAppearing();
            return Task.CompletedTask;
        }

        // No-op at the root.
        public Task<Page> PopAsync()
        {
            Page page;
            lock (stack)
            {
                if (stack.Count <= 1)
                    return Task.FromResult<Page>(null);
                page = stack[stack.Count - 1];
            }
            if (IsShown)
                page.SendDisappearing();
            lock (stack)
                stack.Remove(page);
            page.Parent = null;
            OnPropertyChanged(nameof(CurrentPage));
            if (IsShown)
                CurrentPage.SendAppearing();
            return Task.FromResult(page);
        }

        /// <summary>
        /// In this stub, removing the root while it is current does nothing and a page not in the
        /// stack is skipped; Xamarin.Forms throws InvalidOperationException and ArgumentException
        /// for these cases.
        /// </summary>
        internal void RemovePage(Page page)
        {
            if (page == CurrentPage)
            {
                PopAsync();
                return;
            }
            bool removed;
            lock (stack)
                removed = stack.Remove(page);
            if (removed)
                page.Parent = null;
        }
    }

    public class TabbedPage : Page
    {
        readonly ElementCollection<Page> children = new ElementCollection<Page>();
        Page currentPage;

        public TabbedPage()
        {
            children.Owner = this;
        }

        public IList<Page> Children => children;

        // The first child until another tab is chosen; setting it switches tabs.
        public Page CurrentPage
        {
            get => currentPage ?? children.FirstOrDefault();
            set
            {
                Page old = CurrentPage;
                if (old == value)
                    return;
                if (IsShown)
                    old?.SendDisappearing();
                currentPage = value;
                OnPropertyChanged();
                if (IsShown)
                    value?.SendAppearing();
            }
        }

        internal override Page ShownChild => CurrentPage;

        public override IEnumerable<Element> LogicalChildren => children;
    }

    public class Application : Element
    {
        Page mainPage;
        bool loaded;

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; set; }

        public Page MainPage
        {
            get => mainPage;
            // This stub accepts null, whereas Xamarin.Forms throws ArgumentNullException for a
            // null main page.
            set
            {
                Page old = mainPage;
                if (old == value)
                    return;
                if (loaded)
                    old?.SendDisappearing();
                if (old != null)
                    old.Parent = null;
                mainPage = value;
                if (value != null)
                    value.Parent = this;
                OnPropertyChanged();
                if (loaded)
                    value?.SendAppearing();
            }
        }

        public override IEnumerable<Element> LogicalChildren => mainPage == null ? Enumerable.Empty<Element>() : new Element[] { mainPage };

        // The platform has loaded the application: its main page is shown.
        internal void Load()
        {
            Current = this;
            loaded = true;
            MainPage?.SendAppearing();
        }
    }

    // An alert a page displays; it stays pending until whoever drives the app answers it.
    public sealed class Alert
    {
        static readonly List<Alert> pending = new List<Alert>();
        readonly TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();

        Alert(Page page, string title, string message, string accept, string cancel)
        {
            Page = page;
            Title = title;
            Message = message;
            Accept = accept;
            Cancel = cancel;
        }

        public Page Page { get; }
        public string Title { get; }
        public string Message { get; }
        public string Accept { get; }   // null for a one-button alert
        public string Cancel { get; }

        // The alerts not answered yet, oldest first.
        public static IReadOnlyList<Alert> Pending
        {
            get { lock (pending) return pending.ToArray(); }
        }

        // The oldest pending alert, waiting up to timeout for one to be displayed; null if none came.
        public static Alert WaitForPending(TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            lock (pending)
            {
                while (pending.Count == 0)
                {
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(pending, left))
                        return pending.FirstOrDefault();
                }
                return pending[0];
            }
        }

        // Presses a button: true = the accept button, false = the cancel button. The page's task gets the answer.
        public void Answer(bool accept)
        {
            lock (pending)
                if (!pending.Remove(this))
                    return;
            answer.SetResult(accept);
        }

        // Presses the button with this text.
        public void Press(string button)
        {
            Answer(button == Accept);
        }

        internal static Task<bool> Show(Page page, string title, string message, string accept, string cancel)
        {
            Alert alert = new Alert(page, title, message, accept, cancel);
            lock (pending)
            {
                pending.Add(alert);
                Monitor.PulseAll(pending);
            }
            return alert.answer.Task;
        }
    }
}
