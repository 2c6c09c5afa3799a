// Resource ids of Resources/ as aapt assigns them (R.java from: aapt package -m -J gen -M Properties/AndroidManifest.xml
// -S res -I framework-res.apk, with Resources/layout/Toolbar.axml as res/layout/toolbar.xml); names keep the files' case.
namespace JALTERO.Droid
{
    public partial class Resource
    {
        public partial class Layout
        {
            public const int Toolbar = 0x7f020000;
        }
    }
}
