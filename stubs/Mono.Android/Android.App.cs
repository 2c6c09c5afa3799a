// Stand-in for Mono.Android's Android.App: activities (started by a host as Android would), the application context, alert dialogs.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;

namespace Android.App
{
    public class Activity : Context
    {
        public Window Window { get; } = new Window();

        // What Android does when it launches an activity: the app's files folder (Personal) exists, the activity is created and OnCreate called (no saved state).
        public static T Start<T>() where T : Activity, new()
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            T activity = new T();
            activity.OnCreate(null);
            return activity;
        }

        // What Android does when the activity finishes: OnDestroy.
        public void Finish()
        {
            OnDestroy();
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }

        protected virtual void OnDestroy() { }

        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
    }

    public class Application
    {
        public static Context Context { get; } = new Context();
    }

    public enum Result
    {
    }

    public class AlertDialog
    {
        // Every dialog shown, in order, for whoever drives the app.
        public static List<AlertDialog> Shown { get; } = new List<AlertDialog>();

        public string Title { get; private set; }
        public string Message { get; private set; }

        public void Show()
        {
            lock (Shown)
                Shown.Add(this);
        }

        public class Builder
        {
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context) { }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public AlertDialog Create()
            {
                return dialog;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }
}
