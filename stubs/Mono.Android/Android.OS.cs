// Stand-in for Mono.Android's Android.OS: Bundle (saved instance state; a host starting fresh passes none).
namespace Android.OS
{
    public class Bundle
    {
    }
}
