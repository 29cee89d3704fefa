// Stand-in for the Lanbelix Cloud server, which cannot be had here. It serves exactly the calls
// CloudClient makes: accounts with hashed passwords and bearer tokens, a record store with a cursor,
// blobs with a quota, and the 14-day trial announced at registration, after which sync is refused.
// Everything lives in memory for the life of the process.
//   dotnet run --project stubs/cloud -- --urls http://127.0.0.1:5080
// CLOUD_STUB_TRIAL_SECONDS sets the trial length (default 14 days).
CloudStub.Server.Build(args).Run();
