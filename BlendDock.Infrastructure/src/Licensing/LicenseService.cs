using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using BlendDock.Core.Licensing;
using BlendDock.Infrastructure.Persistence;

namespace BlendDock.Infrastructure.Licensing;

/// <summary>
/// Activates, rechecks and deactivates a licence key against the licence service, keeping the
/// result in the stored <see cref="LicenseDocument"/>. The service speaks JSON over HTTPS: POST
/// <c>licenses/activate</c> {licenseKey, instanceName}, <c>licenses/validate</c> and
/// <c>licenses/deactivate</c> {licenseKey, instanceId}. A success status answers {instanceId,
/// productId, productName}; a 4xx status with an {error} code is a refusal.
/// </summary>
public sealed class LicenseService
{
    /// <summary>The vendor's live licence service.</summary>
    public const string LiveServiceRoot = "https://vendor.example/";

    private readonly AtomicJsonStore<LicenseDocument> store;
    private readonly HttpClient http;
    private readonly Uri serviceRoot;

    public LicenseService(AtomicJsonStore<LicenseDocument> store, HttpClient httpClient, Uri serviceRoot)
    {
        this.store = store;
        http = httpClient;
        this.serviceRoot = serviceRoot;
    }

    /// <summary>The service to ask — overridable for offline testing via
    /// <c>BLENDOCK_LICENSE_SERVICE</c>.</summary>
    public static Uri ResolveServiceRoot() =>
        Uri.TryCreate(Environment.GetEnvironmentVariable("BLENDOCK_LICENSE_SERVICE"), UriKind.Absolute, out var root)
            ? root
            : new(LiveServiceRoot);

    /// <summary>
    /// An empty document until <see cref="LoadAsync"/> runs; replaced, never edited, by each action.
    /// </summary>
    public LicenseDocument Current { get; private set; } = new();

    /// <summary>
    /// The stored edition counts only for an activated key that this service confirmed; a document
    /// confirmed by another service root reads as Basic.
    /// </summary>
    public Edition CurrentEdition =>
        Current.IsActivated() && string.Equals(Current.ServiceRoot, serviceRoot.AbsoluteUri, StringComparison.OrdinalIgnoreCase)
            ? Current.Edition
            : Edition.Basic;

    public async Task LoadAsync(CancellationToken cancellationToken = default) =>
        Current = await store.LoadAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Only a key the service accepts for a BlenDock product is stored; every failure leaves the
    /// current document as it was.
    /// </summary>
    public async Task<LicenseActionResult> ActivateAsync(string? licenseKey, string instanceName)
    {
        var key = licenseKey?.Trim();
        if (string.IsNullOrEmpty(key))
            return new(false, "Enter your licence key.");

        var reply = await PostAsync("licenses/activate", new LicenseRequest(key, instanceName, null)).ConfigureAwait(false);
        if (reply.Error is not null)
            return new(false, reply.Error);
        if (string.IsNullOrWhiteSpace(reply.Body!.InstanceId)
            || await ConfirmAsync(key, reply.Body.InstanceId, reply.Body, null).ConfigureAwait(false) is not { } edition)
            return new(false, "This key isn't for BlenDock Pro or Studio.");

        return new(true, $"BlenDock {EditionRules.DisplayName(edition)} is activated on this computer.");
    }

    /// <summary>
    /// A refusal drops the licence to Basic; an unanswered call keeps it, to be checked again later.
    /// </summary>
    public async Task<LicenseActionResult> RecheckAsync()
    {
        var document = Current;
        if (!document.IsActivated())
            return new(false, "No licence is activated on this computer.");

        var reply = await PostAsync("licenses/validate",
            new LicenseRequest(document.LicenseKey!, null, document.InstanceId)).ConfigureAwait(false);
        if (reply.Refused)
        {
            await SaveAsync(new LicenseDocument()).ConfigureAwait(false);
            return new(false, reply.Error + " BlenDock is back on the free Basic plan.");
        }
        if (reply.Error is not null)
            return new(false, reply.Error);
        if (await ConfirmAsync(document.LicenseKey!, document.InstanceId!, reply.Body!, document.ActivatedAt)
                .ConfigureAwait(false) is { } edition)
            return new(true, $"BlenDock {EditionRules.DisplayName(edition)} is active.");

        await SaveAsync(new LicenseDocument()).ConfigureAwait(false);
        return new(false, "This key isn't for BlenDock Pro or Studio. BlenDock is back on the free Basic plan.");
    }

    /// <summary>
    /// Frees this computer's activation. The key is forgotten once the service has released it or
    /// no longer knows it; an unanswered call keeps it, so the seat is not lost.
    /// </summary>
    public async Task<LicenseActionResult> DeactivateAsync()
    {
        var document = Current;
        if (!document.IsActivated())
            return new(false, "No licence is activated on this computer.");

        var reply = await PostAsync("licenses/deactivate",
            new LicenseRequest(document.LicenseKey!, null, document.InstanceId)).ConfigureAwait(false);
        if (reply.Error is not null && !reply.Refused)
            return new(false, reply.Error + " The licence stays active on this computer.");

        await SaveAsync(new LicenseDocument()).ConfigureAwait(false);
        return new(true, "The licence was deactivated on this computer. BlenDock is on the free Basic plan.");
    }

    /// <summary>
    /// Stores the key as confirmed now when the service's product maps to an edition; otherwise
    /// stores nothing and returns null.
    /// </summary>
    private async Task<Edition?> ConfirmAsync(string key, string instanceId, LicenseReply reply, DateTimeOffset? activatedAt)
    {
        if (EditionRules.FromProduct(reply.ProductId, reply.ProductName) is not { } edition)
            return null;

        var now = DateTimeOffset.UtcNow;
        await SaveAsync(new LicenseDocument
        {
            LicenseKey = key,
            InstanceId = instanceId,
            ProductId = reply.ProductId,
            ProductName = reply.ProductName,
            Edition = edition,
            ActivatedAt = activatedAt ?? now,
            LastConfirmedAt = now,
            ServiceRoot = serviceRoot.AbsoluteUri
        }).ConfigureAwait(false);
        return edition;
    }

    private async Task SaveAsync(LicenseDocument document)
    {
        await store.SaveAsync(document).ConfigureAwait(false);
        Current = document;
    }

    /// <summary>
    /// Network errors, timeouts, server errors and malformed replies all become an unanswered call;
    /// only a 4xx reply carrying an error code is a refusal.
    /// </summary>
    private async Task<ServiceReply> PostAsync(string path, LicenseRequest request)
    {
        const string unanswered = "Couldn't reach the licence service. Check your connection and try again.";
        var endpoint = new Uri(serviceRoot.AbsoluteUri.TrimEnd('/') + "/" + path);
        try
        {
            // Sent whole with a Content-Length rather than streamed in chunks.
            using var content = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(endpoint, content).ConfigureAwait(false);
            var refused = (int)response.StatusCode is >= 400 and < 500;
            if (!refused && !response.IsSuccessStatusCode)
                return new(null, unanswered, false);
            var body = await response.Content.ReadFromJsonAsync<LicenseReply>().ConfigureAwait(false);
            // A 4xx without an error code (a wrong root, a proxy page) is not the service's refusal.
            if (body is null || refused && body.Error is null)
                return new(null, unanswered, false);
            return refused ? new(null, RefusalMessage(body.Error), true) : new(body, null, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or NotSupportedException)
        {
            return new(null, unanswered, false);
        }
    }

    private static string RefusalMessage(string? error) => error switch
    {
        "activation_limit" => "This key is already active on its maximum number of computers. Deactivate it on one of them first (Settings → General → Deactivate).",
        _ => "This licence key isn't valid. Check it and try again."
    };

    private sealed record ServiceReply(LicenseReply? Body, string? Error, bool Refused);

    private sealed record LicenseRequest(
        [property: JsonPropertyName("licenseKey")] string LicenseKey,
        [property: JsonPropertyName("instanceName"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstanceName,
        [property: JsonPropertyName("instanceId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? InstanceId);

    /// <summary>Shape of every reply from the licence service.</summary>
    private sealed class LicenseReply
    {
        [JsonPropertyName("instanceId")]
        public string? InstanceId { get; set; }

        [JsonPropertyName("productId")]
        public string? ProductId { get; set; }

        [JsonPropertyName("productName")]
        public string? ProductName { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }
    }
}
