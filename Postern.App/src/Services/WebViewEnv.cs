using Microsoft.Web.WebView2.Core;
using Postern.Core.Api;
using Postern.Core.Rendering;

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

    /// <summary>
    /// Lets a mail page reach only the engine: the top-level document comes from NavigateToString,
    /// not the network, so it is let through, and a subresource goes through when
    /// <see cref="MailDocument.IsAllowedResource"/> allows it against the session's engine. Every
    /// other request, and every one while there is no API session, gets an empty 403 instead of
    /// being sent out, so no other fetch, image or tracking pixel reaches the network.
    /// </summary>
    public static void AllowOnlyEngine(CoreWebView2 core, CoreWebView2Environment env, Func<PosternApiClient?> api)
    {
        core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            if (e.ResourceContext == CoreWebView2WebResourceContext.Document) return;
            if (api() is not { } client || !MailDocument.IsAllowedResource(e.Request.Uri, client.BaseUrl))
                e.Response = env.CreateWebResourceResponse(null, 403, "Blocked", "");
        };
    }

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
