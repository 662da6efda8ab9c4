// Stand-ins for the Windows device the app runs on: what MAUI's platform code would answer there.
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Media;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Storage;

namespace Lansanex.MyFinances.Host.Stub;

public sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "Host";
    public string Manufacturer => "Host";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.VersionString;
    public Version Version => Environment.OSVersion.Version;
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

/// <summary>Always on a wired network.</summary>
public sealed class HostConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    /// <summary>
    /// Handlers are dropped, so this event is never raised, unlike MAUI, which raises it when the
    /// network changes.
    /// </summary>
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

public sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "com.lansanex.myfinances";
    public string Name => "My Finances";
    public string VersionString => typeof(Lansanex.MyFinances.Maui.MauiProgram).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public Version Version => Version.Parse(VersionString);
    public string BuildString => "1";
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
    /// <summary>
    /// Does nothing here, unlike MAUI, which opens the app's settings page.
    /// </summary>
    public void ShowSettingsUI() { }
}

public sealed class HostFileSystem : IFileSystem
{
    private static readonly string Root = Directory.CreateDirectory(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lansanex", "host")).FullName;

    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(Root, "Cache")).FullName;
    public string AppDataDirectory => Directory.CreateDirectory(Path.Combine(Root, "AppData")).FullName;
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
}

/// <summary>Returns the files named in the setting FilePicker:Files (separated by ';'), or cancels when none.</summary>
public sealed class HostFilePicker(string? files) : IFilePicker
{
    private IEnumerable<FileResult> Files => (files ?? string.Empty)
        .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(path => new FileResult(path));

    public Task<FileResult?> PickAsync(PickOptions? options = null) => Task.FromResult(Files.FirstOrDefault());
    public Task<IEnumerable<FileResult>?> PickMultipleAsync(PickOptions? options = null) => Task.FromResult<IEnumerable<FileResult>?>(Files.ToList());
}

/// <summary>A desktop without camera or gallery: nothing is captured or picked.</summary>
public sealed class HostMediaPicker : IMediaPicker
{
    public bool IsCaptureSupported => false;
    public Task<FileResult?> PickPhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickPhotosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CapturePhotoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<FileResult?> PickVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
    public Task<List<FileResult>> PickVideosAsync(MediaPickerOptions? options = null) => Task.FromResult(new List<FileResult>());
    public Task<FileResult?> CaptureVideoAsync(MediaPickerOptions? options = null) => Task.FromResult<FileResult?>(null);
}

/// <summary>One dispatcher for every thread: the work runs on the thread pool.</summary>
public sealed class HostDispatcherProvider : IDispatcherProvider, IDispatcher
{
    public IDispatcher GetForCurrentThread() => this;
    public bool IsDispatchRequired => false;
    /// <summary>
    /// Runs the action at once on the calling thread, unlike MAUI, which queues it on the
    /// dispatcher's UI thread.
    /// </summary>
    public bool Dispatch(Action action) { action(); return true; }
    public bool DispatchDelayed(TimeSpan delay, Action action) { _ = Task.Delay(delay).ContinueWith(_ => action()); return true; }
    public IDispatcherTimer CreateTimer() => new Timer();

    private sealed class Timer : IDispatcherTimer
    {
        private System.Threading.Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start() => _timer ??= new System.Threading.Timer(_ =>
        {
            Tick?.Invoke(this, EventArgs.Empty);
            if (!IsRepeating) Stop();
        }, null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }
}
