// STAND-IN for the Delta backend (see DeltaServerHost.cs).
// dotnet run --project stubs/DeltaServer -- --urls http://127.0.0.1:5080 --admin EMAIL
DeltaServer.DeltaServerHost.Build(args).Run();
