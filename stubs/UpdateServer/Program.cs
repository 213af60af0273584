// Stand-in for this product's own update server, which cannot be had here: a small ASP.NET Core server on
// loopback serving the routes the update center (011 UpdateApiClient, UpdatePackageService) calls, from a
// folder of real release zips: GET api/update/check, GET api/update/version and the package download.
// fileSize and sha256 are computed from the zip itself; version, notes, date, minimum version and the
// mandatory flag come from releases.json beside the zips (a zip it does not name gets its version from
// its file name, e.g. TalriVel-1.5.0.zip). The folder is read on every request.
// Start: dotnet run --project stubs/UpdateServer -- --urls http://127.0.0.1:5180 --packages <folder>
using TalriVel.Stubs.UpdateServer;

var app = UpdateServerApp.Build(args);
app.Run();
