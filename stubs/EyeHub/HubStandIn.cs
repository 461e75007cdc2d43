// Stand-in for the hub server: its REST API (sign-in, which always refuses, and share and crash
// report storage kept in memory) and its gRPC services (channel relay, licensing refusal), on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Grpc.Core;
using LorraLia.Loader.Api;
using LorraLia.Loader.Shared.Api;
using Newtonsoft.Json;

namespace EyeHub;

public sealed class HubStandIn : IDisposable
{
    private readonly ConcurrentDictionary<string, string> shares = new();
    private readonly ConcurrentDictionary<string, string> reports = new();
    private readonly HttpListener listener = new();
    private readonly Server server;
    private int refusedSignIns;

    public HubStandIn(int restPort = 0, int grpcPort = 0)
    {
        RestPort = restPort == 0 ? FreePort() : restPort;
        listener.Prefixes.Add($"http://127.0.0.1:{RestPort}/");
        server = new Server
        {
            Services = { LorraLiaService.BindService(Relay), LoaderGrpcContract.BindService(new LicensingRefusal()) },
            Ports = { new ServerPort("127.0.0.1", grpcPort, ServerCredentials.Insecure) }
        };
    }

    public int RestPort { get; }

    public ChannelRelay Relay { get; } = new();

    public int GrpcPort { get; private set; }

    public string Uri => $"http://127.0.0.1:{RestPort}";

    public int RefusedSignIns => refusedSignIns;

    public IReadOnlyDictionary<string, string> Reports => reports;

    public void Start()
    {
        server.Start();
        foreach (var port in server.Ports)
        {
            GrpcPort = port.BoundPort;
        }
        listener.Start();
        Task.Run(Listen);
    }

    public void Dispose()
    {
        listener.Close();
        server.ShutdownAsync().Wait();
    }

    private async Task Listen()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            using var response = context.Response;
            // Each answer closes its connection, so a client never sends on one this listener let go.
            response.KeepAlive = false;
            var request = context.Request;
            var path = request.Url!.AbsolutePath.TrimEnd('/');
            // The body is read whole before any answer.
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            if (request.HttpMethod == "POST" && path == "/api/auth/login")
            {
                System.Threading.Interlocked.Increment(ref refusedSignIns);
                response.StatusCode = (int) HttpStatusCode.Unauthorized;
            }
            else if (request.HttpMethod == "POST" && path == "/api/shares")
            {
                var share = JsonConvert.DeserializeObject<CreateShareRequest>(body);
                var id = Guid.NewGuid().ToString("N");
                shares[id] = share?.Content;
                await Reply(response, new ShareRecord { Id = id });
            }
            else if (request.HttpMethod == "POST" && path == "/api/reports")
            {
                var id = Guid.NewGuid().ToString("N");
                reports[id] = body;
                await Reply(response, new ReportUploadResponse { Data = new ReportRecord { Id = id } });
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/api/shares/") && shares.TryGetValue(path["/api/shares/".Length..], out var content))
            {
                await Reply(response, new ShareRecord { Id = path["/api/shares/".Length..], Content = content });
            }
            else
            {
                response.StatusCode = (int) HttpStatusCode.NotFound;
            }
        }
    }

    private static async Task Reply(HttpListenerResponse response, object value)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        response.ContentType = "application/json";
        await response.OutputStream.WriteAsync(bytes);
    }

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint) probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
