using Lansanex.MyFinances.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// How many of the signed-in user's attachments wait in the inbox (linked to nothing), for the
/// inbox badge. Refreshed by whoever links or adds one.
/// </summary>
public sealed class AttachmentInboxState
{
    private readonly IAuthService _auth;
    private readonly IServiceScopeFactory _scopes;

    public AttachmentInboxState(IAuthService auth, IServiceScopeFactory scopes)
    {
        _auth = auth;
        _scopes = scopes;
    }

    public int Count { get; private set; }

    public event Action? Changed;

    public async Task RefreshAsync()
    {
        var count = 0;
        if (_auth.UserId is { } userId)
        {
            using var scope = _scopes.CreateScope();
            count = (await scope.ServiceProvider.GetRequiredService<AttachmentService>().GetInboxAsync(userId)).Count;
        }
        if (count == Count) return;
        Count = count;
        Changed?.Invoke();
    }
}
