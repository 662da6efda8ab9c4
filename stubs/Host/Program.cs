// Stand-in for the Windows MAUI platform and its BlazorWebView, neither of which exists on Linux.
// It runs the app's own start (MauiProgram), plays the device (DeviceStandIns.cs), creates the
// app's window, and serves the app's Routes in a browser as an interactive Blazor Server page.
using Lansanex.MyFinances.Host.Stub;
using Lansanex.MyFinances.Maui;
using Microsoft.AspNetCore.Components.WebView.Maui;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

var mauiBuilder = MauiProgram.CreateMauiAppBuilder();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5000");

// The app's registrations, except the (service type, key) pairs the web host already has.
var present = builder.Services.Select(d => (d.ServiceType, d.ServiceKey)).ToHashSet();
foreach (var descriptor in mauiBuilder.Services)
{
    if (!present.Contains((descriptor.ServiceType, descriptor.ServiceKey)))
        builder.Services.Add(descriptor);
}

// The device, registered after the app's own so these win; EssentialsInitializer hands them to
// the static Essentials APIs (DeviceInfo.Current, Connectivity.Current, FilePicker.Default...).
builder.Services.AddSingleton<IDeviceInfo, HostDeviceInfo>();
builder.Services.AddSingleton<IConnectivity, HostConnectivity>();
builder.Services.AddSingleton<IAppInfo, HostAppInfo>();
builder.Services.AddSingleton<IFileSystem, HostFileSystem>();
builder.Services.AddSingleton<IFilePicker>(new HostFilePicker(builder.Configuration["FilePicker:Files"]));
builder.Services.AddSingleton<IMediaPicker, HostMediaPicker>();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();

var dispatcher = new HostDispatcherProvider();
DispatcherProvider.SetCurrent(dispatcher);
foreach (var initializer in app.Services.GetServices<IMauiInitializeService>())
    initializer.Initialize(app.Services);

// The window, as the platform would create it, with MainPage asking for Routes at #app.
var mauiApplication = app.Services.GetRequiredService<IApplication>();
var window = mauiApplication.CreateWindow(null!);
var webView = (window as Microsoft.Maui.Controls.Window)?.Page is Microsoft.Maui.Controls.ContentPage { Content: BlazorWebView view } ? view : null;
if (webView?.RootComponents.Any(c => c.Selector == "#app" && c.ComponentType == typeof(Routes)) != true)
    throw new InvalidOperationException("MainPage does not host Routes at #app.");
window.Created();
window.Activated();
app.Lifetime.ApplicationStopping.Register(window.Stopped);

app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<HostDocument>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(Routes).Assembly);

app.Run();
