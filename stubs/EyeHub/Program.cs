// Runs the hub stand-in until Enter is pressed: `dotnet run --project stubs/EyeHub [restPort grpcPort]`.
// Point the loader's HubConnection setting (Uri and GrpcPort) at the addresses it prints.
using System;
using EyeHub;

using var hub = new HubStandIn(args.Length > 0 ? int.Parse(args[0]) : 0, args.Length > 1 ? int.Parse(args[1]) : 0);
hub.Start();
Console.WriteLine($"Hub stand-in: REST {hub.Uri}, gRPC 127.0.0.1:{hub.GrpcPort}");
Console.ReadLine();
