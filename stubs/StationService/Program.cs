// A plain, in-memory stand-in for the remote-operation service that DorviVel Station Bridge talks to.
// It signs accounts in, hands the bridge its commands and audio/live signalling, lets a run play the
// remote operator and a listener, and publishes a release manifest; it serves HTTPS on loopback only.
namespace StationService;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        StationServiceApp app;
        try
        {
            app = await StationServiceApp.StartAsync(args);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException)
        {
            Console.Error.WriteLine($"station service: {ex.Message}");
            return 2;
        }

        await using (app)
        {
            Console.WriteLine($"API:         {app.ApiUrl}");
            Console.WriteLine($"Update:      {app.BaseUrl}/api/station-bridge-update.php");
            Console.WriteLine($"Certificate: {app.CertificatePath ?? "(not written; pass --cert-out)"}");
            foreach (var account in app.Accounts)
            {
                Console.WriteLine($"Account:     {account}");
            }
            // Scripts wait for this line before using the service.
            Console.WriteLine($"Station service ready at {app.BaseUrl}");
            await app.WaitForShutdownAsync();
        }
        return 0;
    }
}
