/*
 * Platform hook for reading the current culture and applying the app's locale.
 */
using System.Globalization;

namespace JALTERO
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale();
    }
}
