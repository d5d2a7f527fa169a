// Stand-in for the online service the program talks to: sign-in, registration, billing, sync and
// LAN grants, with the paths and records the program uses. It is not the real service. It keeps
// companies, devices and tokens in memory and each company's data in a Core store of its own, and
// checks passwords through that store. Billing always answers unpaid: a company gets no trial,
// sign-in answers subscription_inactive and a purchase never completes; only a test's own call
// with the test key (--test-key or STUB_TEST_KEY) marks a company paid. It listens where --urls
// says; tests/run.sh starts it on loopback.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bravivia.Application;
using Bravivia.Contracts;
using Bravivia.Contracts.Api;
using Bravivia.Core;
using Bravivia.Infrastructure;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => { o.SerializerOptions.PropertyNameCaseInsensitive = true; foreach (var c in CloudEnrollment.Json.Converters) o.SerializerOptions.Converters.Add(c); });
var app = builder.Build();
var data = app.Configuration["data"] is { Length: > 0 } folder ? folder : Path.Combine(Path.GetTempPath(), "online-service-" + Guid.NewGuid().ToString("N"));
Directory.CreateDirectory(data);
var service = new Service(data, app.Configuration["test-key"] ?? Environment.GetEnvironmentVariable("STUB_TEST_KEY"));

app.MapGet("/", () => Results.Ok(new { service = "online service stand-in" }));
app.MapGet(ApiRoutes.Plan, () => Service.Plan);
app.MapPost(ApiRoutes.Registrations, (CompanyRegistration request) => service.Run(() => service.Register(request)));
app.MapPost(ApiRoutes.SignIn, (SignInRequest request) => service.Run(() => service.SignIn(request, billing: false)));
app.MapPost(ApiRoutes.BillingSignIn, (SignInRequest request) => service.Run(() => service.SignIn(request, billing: true)));
app.MapPost(ApiRoutes.Refresh, (RefreshRequest request) => service.Run(() => service.Refresh(request.RefreshToken)));
app.MapGet(ApiRoutes.Subscription, (HttpRequest http) => service.Authorized(http, false, token => Results.Json(service.Subscription(token.Company), CloudEnrollment.Json)));
app.MapPost(ApiRoutes.Purchases, (HttpRequest http, PurchaseRequest request) => service.Authorized(http, false, token => service.Purchase(token, request, http.Scheme + "://" + http.Host)));
app.MapGet("checkout/{id}", (string id) => Results.Content("<html><body><p>Payment is not available in this stand-in. The purchase " + System.Net.WebUtility.HtmlEncode(id) + " stays pending.</p></body></html>", "text/html"));
app.MapGet(ApiRoutes.Workspace, () => Results.Content("<html><body><p>The online workspace is not part of this stand-in.</p></body></html>", "text/html"));
app.MapPost("test/companies/{code}/paid", (HttpRequest http, string code) => service.MarkPaid(http, code));
app.MapGet(ApiRoutes.SyncSeed, (HttpRequest http) => service.Authorized(http, true, service.Seed));
app.MapGet(ApiRoutes.SyncIdentities, (HttpRequest http) => service.Authorized(http, true, service.Identities));
app.MapPost(ApiRoutes.SyncUpload, (HttpRequest http, SyncUploadRequest request) => service.Authorized(http, true, token => service.Upload(token, request)));
app.MapGet(ApiRoutes.SyncDownload, (HttpRequest http, long after, int limit) => service.Authorized(http, true, token => service.Download(token, after, limit)));
app.MapPost(ApiRoutes.LanPublishDatabase, (HttpRequest http, LanPublishRequest request) => service.Authorized(http, true, token => service.Publish(token, request)));
app.MapPost(ApiRoutes.LanConnectDatabase, (HttpRequest http, LanConnectRequest request) => service.Authorized(http, true, token => service.Grant(token, request, provision: true)));
app.MapPost(ApiRoutes.LanRenewTerminal, (HttpRequest http, LanConnectRequest request) => service.Authorized(http, true, token => service.Grant(token, request, provision: false)));
app.Run();

sealed record Device(string DeviceId, int Namespace);
sealed record Token(Company Company, Session User, Device? Device, bool Full, DateTimeOffset Expires);
sealed record LanHost(LanDatabaseAccess Access, string HostDeviceId, int HostNamespace);

/// <summary>A registered company; Gate serializes every use of its stores.</summary>
sealed class Company(string tenantId, string code, string name, string currency, string storePath, string operationId, DateTimeOffset registered)
{
    public string TenantId { get; } = tenantId; public string Code { get; } = code; public string Name { get; } = name; public string Currency { get; } = currency;
    public string StorePath { get; } = storePath; public string OperationId { get; } = operationId; public DateTimeOffset Registered { get; } = registered;
    public string DatabaseId { get; set; } = "";
    public DateTimeOffset? PaidUntil { get; set; }
    public bool Paid => PaidUntil > DateTimeOffset.UtcNow;
    public object Gate { get; } = new();
    public Dictionary<string, Device> Devices { get; } = new();
    public int NextNamespace { get; set; } = 2;
    /// <summary>The stores of signed-in users, each signed in with the password the user gave.</summary>
    public Dictionary<long, Store> Sessions { get; } = new();
    public LanHost? Host { get; set; }
    public Dictionary<string, PendingPurchase> Purchases { get; } = new();
    public PendingPurchase? LastPurchase { get; set; }
}

sealed class ServiceRefusal(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status; public string Code { get; } = code;
}

sealed class Service(string data, string? testKey)
{
    public static readonly CloudPlan Plan = new(0, 12_000, "USD", "whish", true);
    static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15), OfflineLease = TimeSpan.FromDays(7), GrantLifetime = TimeSpan.FromHours(12);
    readonly ConcurrentDictionary<string, Company> _companies = new(StringComparer.OrdinalIgnoreCase);
    readonly ConcurrentDictionary<string, Token> _access = new(), _refresh = new();
    readonly ECDsa _signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    readonly string _keyId = Guid.NewGuid().ToString("N");

    static ServiceRefusal Refuse(int status, string code, string message) => new(status, code, message);

    public IResult Run(Func<IResult> action)
    {
        try { return action(); }
        catch (ServiceRefusal refusal) { return Results.Json(new ServiceError(refusal.Code, refusal.Message), CloudEnrollment.Json, statusCode: refusal.Status); }
        catch (BusinessException error) { return Results.Json(new ServiceError("invalid_request", error.Message), CloudEnrollment.Json, statusCode: 400); }
    }

    public IResult Authorized(HttpRequest http, bool full, Func<Token, IResult> action) => Run(() =>
    {
        var header = http.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal) || !_access.TryGetValue(header[7..], out var token) || token.Expires <= DateTimeOffset.UtcNow)
            throw Refuse(401, "invalid_token", "Sign in online again.");
        if (full && !token.Full) throw Refuse(403, "billing_session", "This session only manages the subscription.");
        if (full && !token.Company.Paid) throw Refuse(403, "subscription_inactive", "The company's trial or subscription is not active.");
        lock (token.Company.Gate) return action(token);
    });

    public IResult Register(CompanyRegistration request)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(request.Code ?? "", "^[A-Za-z0-9][A-Za-z0-9_-]{2,79}$")) throw Refuse(400, "invalid_code", "Company code must contain 3–80 letters, numbers, hyphens or underscores.");
        lock (_companies)
        {
            var known = _companies.Values.FirstOrDefault(c => c.OperationId == request.OperationId);
            if (known is not null) return Results.Json(new CompanyRegistrationResult(known.TenantId, known.Code, known.Registered, Plan), CloudEnrollment.Json);
            if (_companies.ContainsKey(request.Code!)) throw Refuse(409, "company_code_taken", "This company code is already registered.");
            var company = new Company(Guid.NewGuid().ToString("N"), request.Code!, request.Name, request.Currency, Path.Combine(data, Guid.NewGuid().ToString("N") + ".db"), request.OperationId, DateTimeOffset.UtcNow);
            using (var store = Store.Create(company.StorePath, request.Name, request.Currency, request.Username, request.Password)) company.DatabaseId = store.DatabaseId;
            _companies[company.Code] = company;
            // No trial: the trial ends when the company is registered.
            return Results.Json(new CompanyRegistrationResult(company.TenantId, company.Code, company.Registered, Plan), CloudEnrollment.Json);
        }
    }

    /// <summary>The password is checked by the company's own store; the store stays signed in for sync.</summary>
    public IResult SignIn(SignInRequest request, bool billing)
    {
        if (!_companies.TryGetValue(request.TenantCode.Trim(), out var company)) throw Refuse(401, "invalid_credentials", "The company code, username or password is incorrect.");
        lock (company.Gate)
        {
            var store = Store.Open(company.StorePath);
            try { store.Login(request.Username, request.Password); }
            catch (BusinessException) { store.Dispose(); throw Refuse(401, "invalid_credentials", "The company code, username or password is incorrect."); }
            if (!billing && !company.Paid) { store.Dispose(); throw Refuse(403, "subscription_inactive", "The company's trial or subscription is not active. Purchase or renew it to continue."); }
            store.SetSyncServerContext(company.TenantId);
            BusinessCommands.PrepareSyncReplay(store);
            if (company.Sessions.Remove(store.User!.Id, out var previous)) previous.Dispose();
            company.Sessions[store.User.Id] = store;
            Device? device = null;
            if (!billing)
            {
                var installation = request.InstallationId is { Length: > 0 } id ? id : Guid.NewGuid().ToString("N");
                if (!company.Devices.TryGetValue(installation, out device)) company.Devices[installation] = device = new(Guid.NewGuid().ToString("N"), company.NextNamespace++);
            }
            return Results.Json(Issue(company, store.User, device, !billing), CloudEnrollment.Json);
        }
    }

    public IResult Refresh(string refreshToken)
    {
        if (!_refresh.TryRemove(refreshToken, out var old)) throw Refuse(401, "invalid_token", "Sign in online again.");
        if (old.Full && !old.Company.Paid) throw Refuse(403, "subscription_inactive", "The company's trial or subscription is not active. Purchase or renew it to continue.");
        lock (old.Company.Gate) return Results.Json(Issue(old.Company, old.User, old.Device, old.Full), CloudEnrollment.Json);
    }

    CloudLoginResult Issue(Company company, Session user, Device? device, bool full)
    {
        var now = DateTimeOffset.UtcNow;
        var token = new Token(company, user, device, full, now + AccessLifetime);
        string access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        _access[access] = token; _refresh[refresh] = token with { Expires = now.AddDays(30) };
        return new(access, refresh, token.Expires, company.TenantId, company.Name, device?.DeviceId ?? "", company.DatabaseId, device?.Namespace ?? 0, Store.DatabaseSchemaVersion,
            full ? now + OfflineLease : now, now, user);
    }

    public CompanySubscription Subscription(Company company) => new(company.Paid ? "active" : "expired", company.Paid ? "annual" : "standard", Plan.AnnualPriceMinor, Plan.Currency, Plan.BillingMode,
        company.PaidUntil, company.Registered, null, company.Registered, company.PaidUntil, null, company.Paid, company.Purchases.Values.FirstOrDefault(p => p.Status == "pending"), company.LastPurchase);

    /// <summary>A checkout that never completes: the purchase stays pending.</summary>
    public IResult Purchase(Token token, PurchaseRequest request, string baseUrl)
    {
        if (!CloudSessions.Same(request.TenantId, token.Company.TenantId)) throw Refuse(403, "wrong_company", "This session belongs to another company.");
        if (!token.Company.Purchases.TryGetValue(request.IdempotencyKey, out var purchase))
            token.Company.Purchases[request.IdempotencyKey] = token.Company.LastPurchase = purchase = new(Guid.NewGuid().ToString("N"), "pending", DateTimeOffset.UtcNow);
        return Results.Json(new SubscriptionPurchase(purchase.Id, purchase.Status, baseUrl + "/checkout/" + purchase.Id), CloudEnrollment.Json);
    }

    /// <summary>Only a caller holding the test key may mark a company paid.</summary>
    public IResult MarkPaid(HttpRequest http, string code)
    {
        if (testKey is not { Length: > 0 } || http.Headers["X-Test-Key"] != testKey || !_companies.TryGetValue(code, out var company)) return Results.NotFound();
        company.PaidUntil = DateTimeOffset.UtcNow.AddYears(1);
        return Results.Ok();
    }

    Store StoreOf(Token token) => token.Company.Sessions.TryGetValue(token.User.Id, out var store) ? store : throw Refuse(401, "invalid_token", "Sign in online again.");

    /// <summary>The company as it is now, as a SQLite file.</summary>
    public IResult Seed(Token token)
    {
        var file = Path.Combine(data, Guid.NewGuid().ToString("N") + ".snapshot");
        StoreOf(token).Snapshot(file);
        var bytes = File.ReadAllBytes(file); File.Delete(file);
        return Results.Bytes(bytes, "application/octet-stream");
    }

    /// <summary>The accounts, with every active user approved for offline replicas.</summary>
    public IResult Identities(Token token)
    {
        var snapshot = StoreOf(token).ExportSynchronizationIdentities();
        return Results.Json(snapshot with { OfflineUserIds = snapshot.Users.Where(u => u.Active).Select(u => u.Id).ToArray() }, CloudEnrollment.Json);
    }

    /// <summary>Applies the commands in order; the first refusal is a conflict and ends the batch.</summary>
    public IResult Upload(Token token, SyncUploadRequest request)
    {
        var store = StoreOf(token); var receipts = new List<SyncUploadReceipt>();
        foreach (var command in request.Commands)
        {
            try { var applied = store.ApplySyncCommand(command); receipts.Add(new(applied.OperationId, applied.Cursor, applied.Replayed, applied.Replayed ? "replayed" : "applied")); }
            catch (BusinessException error) { receipts.Add(new(command.OperationId, 0, false, "conflict", error.Message)); break; }
        }
        return Results.Json(new SyncUploadResponse(receipts.ToArray()), CloudEnrollment.Json);
    }

    public IResult Download(Token token, long after, int limit)
    {
        var entries = StoreOf(token).ReadSyncFeed(after, limit).ToArray();
        return Results.Json(new SyncDownloadResponse(entries, entries.Length == limit, entries.LastOrDefault()?.Cursor ?? after), CloudEnrollment.Json);
    }

    /// <summary>The main computer publishes its database access for the company's terminals.</summary>
    public IResult Publish(Token token, LanPublishRequest request)
    {
        if (token.User.Role != "admin") throw Refuse(403, "admin_required", "Only a company administrator can enable the main computer.");
        if (!LanOfflineAuthority.IsPrivateAddress(request.Connection.Address)) throw Refuse(400, "invalid_address", "Choose a local-network IP address belonging to this computer.");
        if (token.Company.Host is { } host && host.Access.Address == request.Connection.Address && host.HostDeviceId != token.Device!.DeviceId)
            throw Refuse(409, "address_in_use", "Another registered main computer already uses this address for this company.");
        token.Company.Host = new(request.Connection, token.Device!.DeviceId, token.Device.Namespace);
        return Results.Ok();
    }

    /// <summary>A grant for this terminal, user and role to the published main computer, signed with the service's key.</summary>
    public IResult Grant(Token token, LanConnectRequest request, bool provision)
    {
        var host = token.Company.Host ?? throw Refuse(404, "lan_not_enabled", "Local-network enrollment is not enabled on this server yet.");
        if (host.Access.Address != request.Address) throw Refuse(404, "lan_address_mismatch", "Enable local-network access on the main computer first, then enter its IP address here.");
        var now = DateTimeOffset.UtcNow;
        var grant = new LanGrant(1, "online-service-stand-in", "terminal", token.Company.TenantId, token.Company.DatabaseId, host.HostDeviceId, host.HostNamespace, host.Access.CertificateSha256,
            now, now + GrantLifetime, token.Device!.DeviceId, token.User.Id, token.User.Role);
        var payload = JsonSerializer.Serialize(grant, LanAuthority.Json);
        var signed = new SignedLanGrant(_keyId, payload, Convert.ToBase64String(_signing.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256)));
        var point = _signing.ExportParameters(false).Q;
        var key = new LanPublicKey(_keyId, Convert.ToBase64String(point.X!), Convert.ToBase64String(point.Y!));
        return provision ? Results.Json(new LanConnectResult(host.Access, signed, key), LanAuthority.Json) : Results.Json(new LanRenewResult(signed, key), LanAuthority.Json);
    }
}
