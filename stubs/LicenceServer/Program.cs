// Stand-in for the PelneNix licence server: `dotnet run --project stubs/LicenceServer -- <port>`.
using PelneNix.LicenceServer;

var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
using var server = new RefusingLicenceServer(port);
Console.WriteLine($"Licence server stand-in refusing every activation at {server.Address} (Ctrl+C to stop).");
await Task.Delay(Timeout.Infinite);
