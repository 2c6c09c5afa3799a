// Stand-in for Mono.Android's Java.Util: the device locale, taken from the process culture.
using System.Globalization;

namespace Java.Util
{
    public class Locale
    {
        readonly string name;

        Locale(string name)
        {
            this.name = name;
        }

        public static Locale Default
        {
            get { return new Locale(CultureInfo.CurrentCulture.Name.Replace('-', '_')); }
        }

        // Like Java: "en_US".
        public override string ToString()
        {
            return name;
        }
    }
}
