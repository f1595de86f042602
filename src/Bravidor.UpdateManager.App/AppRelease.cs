/*
 * Reads the public release document and checks that it names this product, is marked publicly
 * approved and carries a three-part version. The caller gets a Version that it can compare with
 * InstalledVersion. Any mismatch, HTTP failure or bad JSON ends in an exception rather than a
 * version.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace Bravidor.UpdateManager.App;

/// <summary>Checks only the fixed read-only release document over HTTPS.</summary>
static class AppRelease
{
    const string Product = "BRAVIDOR Software Update Manager";
    static readonly Uri BasePage = new("https://updates.example/software-update-manager/");
    static readonly HttpClient Client = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromSeconds(10),
        MaxResponseContentBufferSize = 16 * 1024
    };

    /// <summary>
    /// Trimmed to three parts, so it compares directly with the published version.
    /// </summary>
    public static Version InstalledVersion { get; } = new(typeof(AppRelease).Assembly
        .GetName().Version!.ToString(3));
    public static Uri DownloadPage { get; } = new(BasePage, "index.html");
    public static Uri HelpPage { get; } = new(BasePage, "help/index.html");
    public static Uri ChangesPage { get; } = new(BasePage, "changes/index.html");

    public static async Task<Version> GetPublishedVersionAsync()
    {
        using var response = await Client.GetAsync(new Uri(BasePage, "releases/latest.json"));
        response.EnsureSuccessStatusCode();
        var release = await response.Content.ReadFromJsonAsync<PublicRelease>();
        if (release?.Product != Product || !release.PublicApproved
            || !Version.TryParse(release.Version, out var version)
            || version.Build < 0 || version.Revision >= 0)
            throw new InvalidDataException("The official release metadata could not be verified.");
        return version;
    }

    sealed record PublicRelease(string Product, bool PublicApproved, string Version);
}
