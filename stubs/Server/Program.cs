// Stand-in for the NorvoRio server (accounts with e-mail and MFA, devices, sessions, relay, updates), in
// memory. The e-mail is a stand-in too: each sign-up code goes to the console.
await NorvoRio.Remote.Server.StubServer.Build(args, Console.Out).RunAsync();
