// Starts the stand-in calendar server: [--port N] [--data FILE]; prints the settings to export.
var port = 5080;
var dataFile = Path.Combine(AppContext.BaseDirectory, "calendar-data.json");
for (var i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--data") dataFile = args[i + 1];
}

using var server = new CalendarServer.CalendarServer(dataFile, port);
foreach (var (name, value) in server.Settings) Console.WriteLine($"export {name}={value}");
Console.WriteLine("Serving; press Ctrl+C to stop.");
Thread.Sleep(Timeout.Infinite);
