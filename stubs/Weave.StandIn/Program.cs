// Stand-in server (see StandInServer.cs): dotnet run --project stubs/Weave.StandIn -- --urls http://127.0.0.1:PORT
Weave.StandIn.StandInServer.Build(args).Run();
