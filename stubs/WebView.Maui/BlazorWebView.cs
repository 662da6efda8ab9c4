// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui.BlazorWebView and RootComponent (the MAUI
// BlazorWebView package). It only holds what the page asks for; stubs/Host serves the root components.
using Microsoft.Maui.Controls;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

/// <summary>A view that hosts Blazor: the host page and the root components to render in it.</summary>
public class BlazorWebView : View
{
    public string? HostPage { get; set; }

    public RootComponentsCollection RootComponents { get; } = new();
}

/// <summary>The root components of a <see cref="BlazorWebView"/>.</summary>
public class RootComponentsCollection : System.Collections.ObjectModel.ObservableCollection<RootComponent>;

/// <summary>A component rendered at the element that <see cref="Selector"/> names.</summary>
public class RootComponent
{
    public string? Selector { get; set; }

    public Type? ComponentType { get; set; }

    public IDictionary<string, object?>? Parameters { get; set; }
}
