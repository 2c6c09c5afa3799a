// Stand-in for Mono.Android's Android.Accounts: an account (name and type).
namespace Android.Accounts
{
    public class Account
    {
        public Account(string name, string type)
        {
        }
    }
}
