// Stand-in for the Teltalin attendance API and file host, for local runs and the tests.
// Run: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080 [--UpdateDir <folder>]
Teltalin.ApiServer.ApiServerApp.Create(args).Run();
