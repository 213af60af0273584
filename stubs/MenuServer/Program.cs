// Stand-in for the menu assistant's own cloud server, which cannot be had here: a small in-memory ASP.NET Core
// server on loopback with the HTTP routes and the SignalR hub that the client (008 MenuApiClient,
// EntityRealtimeClient) calls. Nothing is persisted; it exists to run and test cloud mode on one machine.
// Start: dotnet run --project stubs/MenuServer -- --urls http://127.0.0.1:5170
using TalriVel.Stubs.MenuServer;

var app = MenuServerApp.Build(args);
app.Run();
