/*
 * Sends a licence activation request to a remote HTTP API and turns the common failures (rate
 * limiting, error statuses, timeouts, network errors, malformed JSON) into ActivationResult values
 * instead of exceptions. ApiLicensingService checks its endpoint once, at construction, and then
 * posts JSON for each call. MockLicensingService answers from a supplied delegate and counts its
 * calls.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using PelneNix.Core;

namespace PelneNix.Services;

/// <summary>
/// PelneNix Professional activation through the online licence API.
///
/// The app submits the purchase email, licence key, fixed PelneNix Professional product name,
/// product version and machine fingerprint over HTTPS and receives an activation result.
/// </summary>
public interface ILicensingService
{
    Task<ActivationResult> ActivateAsync(string email, string key, string machineId, CancellationToken cancellationToken = default);
}

public sealed class ApiLicensingService : ILicensingService
{
    private readonly HttpClient client;
    private readonly Uri baseUri;
    private readonly AppLog? log;

    public ApiLicensingService(HttpClient client, Uri baseUri, AppLog? log = null)
    {
        if (!IsAllowedEndpoint(baseUri))
            throw new ArgumentException("Licensing requires HTTPS.");
        this.client = client;
        this.baseUri = baseUri;
        this.log = log;
    }

    /// <summary>
    /// True only for licence endpoints the app is willing to contact: HTTPS, or plain HTTP to the
    /// loopback address for local testing.
    /// </summary>
    public static bool IsAllowedEndpoint(Uri? uri) =>
        uri is not null && (uri.Scheme == Uri.UriSchemeHttps ||
                            (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback));

    public async Task<ActivationResult> ActivateAsync(string email, string key, string machineId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var response = await client.PostAsJsonAsync(
                new Uri(baseUri, "api/licence/activate"),
                new
                {
                    email = email.Trim(),
                    key = key.Trim(),
                    product = "PelneNix Professional",
                    machineId,
                    machineName = Environment.MachineName,
                    productVersion = AppBrand.Version,
                }, cancellationToken);
            // HTTP 429 is tested before the general failure branch, so the user gets a wait
            // message and nothing is logged.
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                return new(false, "Too many activation attempts. Please wait a few minutes and try again.");
            if (!response.IsSuccessStatusCode)
            {
                log?.Warn("licence.activate", $"Licence server returned HTTP {(int)response.StatusCode}.");
                return new(false, $"The activation service returned an error ({(int)response.StatusCode}). Please try again later or contact support.");
            }
            // A body that deserialises to JSON null gives the fallback result.
            return await response.Content.ReadFromJsonAsync<ActivationResult>(cancellationToken) ??
                new ActivationResult(false, "The activation response was empty.");
        }
        catch (TaskCanceledException)
        {
            // Cancelling through cancellationToken also lands here and is reported as a timeout.
            return new(false, "Activation timed out. Please check your internet connection and try again.");
        }
        catch (HttpRequestException ex)
        {
            log?.Error("licence.activate", ex);
            return new(false, "Could not reach the activation service. Please check your internet connection and try again.");
        }
        catch (JsonException ex)
        {
            log?.Error("licence.activate", ex);
            return new(false, "The activation service sent an unexpected response. Please try again later.");
        }
    }
}

public sealed class MockLicensingService(Func<string, string, string, ActivationResult> respond) : ILicensingService
{
    public int Calls { get; private set; }
    /// <summary>
    /// The delegate receives the untrimmed email, key and machineId, and Calls counts every
    /// invocation.
    /// </summary>
    public Task<ActivationResult> ActivateAsync(string email, string key, string machineId, CancellationToken cancellationToken = default)
    {
        Calls++;
        return Task.FromResult(respond(email, key, machineId));
    }
}
