/*
 * Turns the Android default locale into a .NET CultureInfo by swapping underscores for hyphens, so
 * en_US becomes en-US. SetLocale applies that culture to both the formatting and UI culture of the
 * calling thread only.
 */
using Java.Util;
using JALTERO.DataAccess;
using System;
[assembly: Xamarin.Forms.Dependency(typeof(JALTERO.Droid.Localize))]

namespace JALTERO.Droid
{
    public class Localize : ILocalize
    {
        public System.Globalization.CultureInfo GetCurrentCultureInfo()
        {

            var androidLocale = Locale.Default;
            var netLanguage = androidLocale.ToString().Replace("_", "-"); 

            return new System.Globalization.CultureInfo(netLanguage);
        }

        public void SetLocale()
        {
            var androidLocale = Locale.Default;
            var netLanguage = androidLocale.ToString().Replace("_", "-");

            System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(netLanguage);
            System.Threading.Thread.CurrentThread.CurrentCulture = ci;
            System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
        }
    }
}
