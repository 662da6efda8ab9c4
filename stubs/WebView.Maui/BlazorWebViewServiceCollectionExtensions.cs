// Stand-in for AddMauiBlazorWebView() of the MAUI BlazorWebView package. There is no web view here:
// the host stand-in (stubs/Host) renders the components, so this registers nothing.
using Microsoft.Extensions.DependencyInjection;

namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services) => services;
}
