// A stand-in for the Melraren Cloud server, for runs and tests (not the real control plane).
// Start: dotnet run --project stubs/MelrarenCloud -- --urls http://127.0.0.1:5080
namespace MelrarenCloud;

internal static class Program
{
    private static void Main(string[] args) => CloudServer.Create(args).Run();
}
