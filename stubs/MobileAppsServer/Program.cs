// Stand-in for the Azure Mobile Apps backend: `dotnet run --project stubs/MobileAppsServer -- --urls http://127.0.0.1:PORT`.
namespace MobileAppsServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            BackendServer.Build(args).Run();
        }
    }
}
