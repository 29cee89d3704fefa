// Part of the Lanbelix Cloud stand-in (see Program.cs).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace CloudStub;

public static class Server
{
    public const long QuotaBytes = 50L * 1024 * 1024;

    sealed class Account
    {
        public int Id;
        public string Email = "", Uuid = Guid.NewGuid().ToString();
        public byte[] Salt = [], Hash = [];
        public DateTimeOffset Created = DateTimeOffset.UtcNow;
        public long Seq;
        public Dictionary<(string Kind, string Id), (long Seq, JsonObject Record)> Records = new();
        public Dictionary<string, byte[]> Blobs = new();
        public long Used => Records.Values.Sum(r => (long)r.Record.ToJsonString().Length) + Blobs.Values.Sum(b => (long)b.Length);
    }

    static byte[] HashOf(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    public static WebApplication Build(string[] args, TimeSpan? trial = null)
    {
        var trialLength = trial ?? (Environment.GetEnvironmentVariable("CLOUD_STUB_TRIAL_SECONDS") is { Length: > 0 } s
            ? TimeSpan.FromSeconds(double.Parse(s)) : TimeSpan.FromDays(14));
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var gate = new object();
        var accounts = new List<Account>();
        var tokens = new Dictionary<string, Account>();

        Account? Caller(HttpRequest req)
        {
            string auth = req.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") && tokens.TryGetValue(auth[7..], out var a) ? a : null;
        }
        bool Expired(Account a) => DateTimeOffset.UtcNow > a.Created + trialLength;
        object Session(Account a)
        {
            string token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            tokens[token] = a;
            return new { token, user_id = a.Id };
        }

        app.MapGet("/api/health", () => Results.Json(new { ok = true }));

        app.MapPost("/api/auth/register", (JsonObject body) =>
        {
            string email = body["email"]?.ToString().Trim().ToLowerInvariant() ?? "", password = body["password"]?.ToString() ?? "";
            lock (gate)
            {
                if (!email.Contains('@') || password.Length < 8) return Error(400, "email and a password of 8 or more characters required");
                if (accounts.Any(a => a.Email == email)) return Error(409, "account exists");
                var account = new Account { Id = accounts.Count + 1, Email = email, Salt = RandomNumberGenerator.GetBytes(16) };
                account.Hash = HashOf(password, account.Salt);
                accounts.Add(account);
                return Results.Json(Session(account));
            }
        });

        app.MapPost("/api/auth/login", (JsonObject body) =>
        {
            string email = body["email"]?.ToString().Trim().ToLowerInvariant() ?? "", password = body["password"]?.ToString() ?? "";
            lock (gate)
            {
                var account = accounts.FirstOrDefault(a => a.Email == email);
                if (account == null || !CryptographicOperations.FixedTimeEquals(account.Hash, HashOf(password, account.Salt)))
                    return Error(401, "invalid credentials");
                return Results.Json(Session(account));
            }
        });

        app.MapPost("/api/auth/logout", (HttpRequest req) =>
        {
            lock (gate) tokens.Remove(req.Headers.Authorization.ToString().Replace("Bearer ", ""));
            return Results.Json(new { ok = true });
        });

        app.MapGet("/api/account", (HttpRequest req) =>
        {
            lock (gate)
            {
                if (Caller(req) is not { } a) return Error(401, "unauthorized");
                return Results.Json(new
                {
                    email = a.Email, used = a.Used, limit = QuotaBytes, tier = "trial", active = !Expired(a),
                    expires = (a.Created + trialLength).ToUnixTimeMilliseconds() / 1000.0, account_uuid = a.Uuid,
                });
            }
        });

        app.MapPost("/api/account/delete", (HttpRequest req) =>
        {
            lock (gate)
            {
                if (Caller(req) is not { } a) return Error(401, "unauthorized");
                accounts.Remove(a);
                foreach (var t in tokens.Where(t => t.Value == a).Select(t => t.Key).ToList()) tokens.Remove(t);
                return Results.Json(new { ok = true });
            }
        });

        app.MapPost("/api/sync", (HttpRequest req, JsonObject body) =>
        {
            lock (gate)
            {
                if (Caller(req) is not { } a) return Error(401, "unauthorized");
                if (Expired(a)) return Error(402, "trial expired");
                long since = body["since"]?.GetValue<long>() ?? 0;
                var results = new JsonArray();
                foreach (var node in body["records"] as JsonArray ?? [])
                {
                    if (node is not JsonObject rec || rec["kind"]?.ToString() is not { } kind || rec["id"]?.ToString() is not { } id) continue;
                    double updated = rec["updated"]?.GetValue<double>() ?? 0;
                    // The newer version wins; a stale write gets the stored one back.
                    if (a.Records.TryGetValue((kind, id), out var have) && have.Record["updated"]!.GetValue<double>() > updated)
                    {
                        results.Add(have.Record.DeepClone());
                        continue;
                    }
                    if (a.Used + rec.ToJsonString().Length > QuotaBytes) return Error(413, "quota exceeded");
                    a.Records[(kind, id)] = (++a.Seq, (JsonObject)rec.DeepClone());
                    results.Add(rec.DeepClone());
                }
                var changed = new JsonArray(a.Records.Values.Where(r => r.Seq > since).OrderBy(r => r.Seq)
                    .Select(r => r.Record.DeepClone()).ToArray());
                return Results.Json(new JsonObject { ["cursor"] = a.Seq, ["records"] = changed, ["results"] = results });
            }
        });

        app.MapPut("/api/blob/{id}", async (HttpRequest req, string id) =>
        {
            using var buffer = new MemoryStream();
            await req.Body.CopyToAsync(buffer);
            lock (gate)
            {
                if (Caller(req) is not { } a) return Error(401, "unauthorized");
                if (a.Used - a.Blobs.GetValueOrDefault(id, []).Length + buffer.Length > QuotaBytes) return Error(413, "quota exceeded");
                a.Blobs[id] = buffer.ToArray();
                return Results.Json(new { used = a.Used, limit = QuotaBytes });
            }
        });

        app.MapGet("/api/blob/{id}", (HttpRequest req, string id) =>
        {
            lock (gate)
            {
                if (Caller(req) is not { } a) return Error(401, "unauthorized");
                return a.Blobs.TryGetValue(id, out var data) ? Results.Bytes(data, "application/octet-stream") : Error(404, "not found");
            }
        });

        app.MapDelete("/api/blob/{id}", (HttpRequest req, string id) =>
        {
            lock (gate)
            {
                if (Caller(req) is not { } a) return Error(401, "unauthorized");
                return a.Blobs.Remove(id) ? Results.NoContent() : Error(404, "not found");
            }
        });
        return app;
    }
}
