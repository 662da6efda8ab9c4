/*
 * Builds the MAUI host. It registers the UI stack, HTTP clients for the API and for attachment
 * transfers, the session and sync services, and the screen view states. It also registers the
 * SQLite-backed AppDbContext with the unit of work and the domain services, then brings the local
 * database schema up to date before returning the builder. The schema step uses its own
 * short-lived context with a null tenant and a null sync trigger, since no session exists yet.
 * Singletons live as long as the app; scoped services share one AppDbContext within a scope.
 */
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Core.Services;
using Lansanex.MyFinances.Infrastructure.Data;
using Lansanex.MyFinances.Maui.Services;
using Lansanex.MyFinances.Maui.Services.Attachments;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Networking;
using MudBlazor.Services;

namespace Lansanex.MyFinances.Maui;

/// <summary>
/// The app's start: registers the window, the BlazorWebView, MudBlazor and every service the
/// screens inject, and brings the local SQLite schema up to date.
/// </summary>
public static class MauiProgram
{
    public static MauiApp CreateMauiApp() => CreateMauiAppBuilder().Build();

    /// <summary>
    /// Returns the builder unbuilt, so a caller can add or replace registrations before Build; the
    /// schema work below has already run by then.
    /// </summary>
    public static MauiAppBuilder CreateMauiAppBuilder()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>();

        builder.Services.AddMauiBlazorWebView();
        builder.Services.AddMudServices();

        // The base address must end with '/': the calls use relative paths.
        var apiBase = new Uri(Environment.GetEnvironmentVariable("MYFINANCES_API_URL") ?? ApiUrlDefaults.Compute());
        // MYFINANCES_API_URL, when set, replaces the computed default for both clients.
        builder.Services.AddSingleton(new ApiClient(new HttpClient { BaseAddress = apiBase }));
        // A separate HttpClient, so attachment transfers get their own Timeout without changing
        // the API client's.
        builder.Services.AddSingleton(new AttachmentTransferClient(
            new HttpClient { BaseAddress = apiBase, Timeout = AttachmentTransferClient.Timeout }));

        // One AuthService is the session, the current space (ITenantContext) and IAuthService.
        builder.Services.AddSingleton<AuthService>();
        // These are factories that resolve AuthService. AddSingleton<IAuthService, AuthService>
        // would build a second, separate instance instead.
        builder.Services.AddSingleton<IAuthService>(sp => sp.GetRequiredService<AuthService>());
        builder.Services.AddSingleton<ITenantContext>(sp => sp.GetRequiredService<AuthService>());
        builder.Services.AddSingleton<IConnectivity>(_ => Connectivity.Current);
        builder.Services.AddSingleton<IVersionCheckService, VersionCheckService>();
        builder.Services.AddSingleton<TenantApiService>();
        builder.Services.AddSingleton<ThemeService>();

        builder.Services.AddSingleton<AttachmentFileCache>();
        builder.Services.AddSingleton<AttachmentUploadQueue>();
        builder.Services.AddSingleton<AttachmentSourcePicker>();
        builder.Services.AddSingleton<AttachmentInboxState>();
        builder.Services.AddSingleton<IImageProcessor, SkiaImageProcessor>();
        builder.Services.AddScoped<AttachmentCaptureService>();
        builder.Services.AddSingleton<ISyncManager, SyncManager>();
        // This is the ISyncTrigger resolved from the container; the startup context below passes
        // NullSyncTrigger instead.
        builder.Services.AddSingleton<ISyncTrigger, SyncManagerTrigger>();
        builder.Services.AddScoped<NavigationFlowService>();

        builder.Services.AddSingleton<AccountListViewState>();
        builder.Services.AddSingleton<CategoryListViewState>();
        builder.Services.AddSingleton<InstitutionListViewState>();
        builder.Services.AddSingleton<PayeeListViewState>();
        builder.Services.AddSingleton<PurchaseListViewState>();
        builder.Services.AddSingleton<TransactionListViewState>();
        builder.Services.AddSingleton<ReportsPeriodState>();

        // The same string serves the container's contexts and the startup context, so the schema
        // is updated in the same file the app reads.
        var connectionString = $"Data Source={Path.Combine(AppDataPaths.DataDirectory, "myfinances.db")}";
        builder.Services.AddDbContext<AppDbContext>(o => o.UseSqlite(connectionString));
        // Scoped like the context, so within one scope it wraps the AppDbContext the container
        // hands to the scoped services there.
        builder.Services.AddScoped<IUnitOfWork, UnitOfWork>();
        builder.Services.AddScoped<AttachmentService>();
        builder.Services.AddScoped<BillingCycleService>();
        builder.Services.AddScoped<PurchaseService>();
        builder.Services.AddScoped<PaycheckService>();
        builder.Services.AddScoped<TransactionService>();
        builder.Services.AddScoped<InstallmentService>();
        builder.Services.AddScoped<AccountService>();
        builder.Services.AddScoped<ExchangeRateService>();
        builder.Services.AddScoped<ReportService>();
        builder.Services.AddScoped<PortfolioService>();

        // Built by hand rather than resolved, because the container is not built yet; it is
        // disposed before the builder is returned.
        using (var db = new AppDbContext(
                   new DbContextOptionsBuilder<AppDbContext>().UseSqlite(connectionString).Options,
                   new NullTenantContext(), new NullSyncTrigger()))
        {
            // A new device gets the whole schema with the system rows; an existing one its missing tables and columns.
            db.Database.EnsureCreated();
            SqliteSchemaSync.Run(db);
        }

        return builder;
    }
}
