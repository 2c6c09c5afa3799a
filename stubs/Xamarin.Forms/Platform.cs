// Stand-in for Xamarin.Forms on Android: Forms.Init and the activity that loads the application (shows its main page).
namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.Content.Context activity, global::Android.OS.Bundle bundle)
        {
            Context = activity;
            Device.OS = TargetPlatform.Android;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            application.Load();
        }
    }
}
