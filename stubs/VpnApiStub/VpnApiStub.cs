// Stand-in for two hosts that can't run here: the brand's VPN web API (sign-in, location list, public IP
// address and its place, read from data.json) and the local firewall service (it keeps what it was sent).
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

public static class VpnApiStub
{
    public static void Main(string[] args) => Start(args).WaitForShutdown();

    public static WebApplication Start(params string[] args)
    {
        var app = WebApplication.Create(args);
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
        var tokens = new ConcurrentDictionary<string, string>();
        var firewall = new JsonObject();

        app.MapPost("/auth", (JsonObject credentials) =>
        {
            var user = data["users"].AsArray().FirstOrDefault(u =>
                (string)u["name"] == (string)credentials["username"] && (string)u["password"] == (string)credentials["password"]);
            if (user == null)
            {
                return Results.Unauthorized();
            }

            var token = Guid.NewGuid().ToString("N");
            tokens[token] = (string)user["name"];
            return Results.Ok(new { vpnUsername = (string)user["vpnUsername"], vpnPassword = (string)user["vpnPassword"], accessToken = token, profilePhotoUri = (string)user["photo"] });
        });

        app.MapGet("/locations", (HttpRequest request) =>
            tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", "")) ? Results.Ok(data["locations"]) : Results.Unauthorized());

        app.MapGet("/ip", (HttpContext context) =>
        {
            var ip = context.Connection.RemoteIpAddress.MapToIPv4().ToString();
            var place = data["places"][ip];
            return place == null ? Results.NotFound() : Results.Ok(new { ip, location = place });
        });

        app.MapPost("/firewall", (HttpRequest request, JsonObject setting) =>
        {
            lock (firewall)
            {
                foreach (var (name, value) in setting)
                {
                    firewall[name] = value?.DeepClone();
                }
                firewall["sdk"] = request.Headers.UserAgent.ToString();
            }
        });

        app.MapGet("/firewall", () =>
        {
            lock (firewall)
            {
                return Results.Text(firewall.ToJsonString(), "application/json");
            }
        });

        app.Start();
        return app;
    }
}
