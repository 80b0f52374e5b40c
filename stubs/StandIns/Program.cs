// Stand-ins for the remote HTTP hosts the library talks to, in one program. Run by hand with
// dotnet run --project stubs/StandIns -- --urls http://127.0.0.1:5080 --Security:MasterToken=<token>
StandIns.StandInHost.Create(args).Run();
