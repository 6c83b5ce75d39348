using Microsoft.Web.WebView2.Core;

namespace Postern.App.Services;

/// <summary>
/// One shared WebView2 environment for the whole app. We own its user-data folder
/// (AppPaths.WebViewData) so Postern never touches the runtime's default folder.
/// </summary>
public static class WebViewEnv
{
    private static Task<CoreWebView2Environment>? _env;
    /// <summary>
    /// The first caller's task is cached and shared, so every WebView gets the same environment; a
    /// faulted creation stays cached too. Not synchronized, so concurrent first calls from
    /// different threads could create two.
    /// </summary>
    public static Task<CoreWebView2Environment> GetAsync() => _env ??= CreateAsync();

    private static Task<CoreWebView2Environment> CreateAsync()
    {
        // The folder must exist before the environment is created on it.
        System.IO.Directory.CreateDirectory(AppPaths.WebViewData);
        var opts = new CoreWebView2EnvironmentOptions
        {
            // Background services we never need.
            AdditionalBrowserArguments = "--disable-background-networking --disable-sync --disable-features=msSmartScreenProtection",
        };
        // Null browser folder means the installed Evergreen runtime is used rather than a
        // fixed-version copy.
        return CoreWebView2Environment.CreateWithOptionsAsync(null, AppPaths.WebViewData, opts).AsTask();
    }
}
