/*
 * Renders a MudBlazor dialog, built by hand in BuildRenderTree, that either grants a user access
 * to an account or edits an access entry passed in as ExistingPermission. The form values live in
 * private fields. OnParametersSet loads them from ExistingPermission, the selects and switch write
 * them back through ValueChanged callbacks, and only SaveAsync copies them onto an
 * AccountPermission. The transaction and balance fields appear only for the three lower access
 * levels, and SaveAsync overrides those values for Editor and above. Saving goes through
 * IUnitOfWork and then closes the dialog with an Ok result, while Cancel closes it without
 * touching the entity.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Interfaces;
using Lansanex.MyFinances.Maui.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.Accounts;

public class PermissionEditDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    [Inject]
    private IAuthService AuthService { get; set; } = default!;

    [Inject]
    private IUnitOfWork UnitOfWork { get; set; } = default!;

    [Parameter]
    public Guid AccountId { get; set; }

    [Parameter]
    public List<TenantUserDto> TenantUsers { get; set; } = [];

    [Parameter]
    public AccountPermission? ExistingPermission { get; set; }

    [Parameter]
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// Form state for the dialog. These defaults are what a new permission starts with, and the
    /// fields are only copied onto an AccountPermission in SaveAsync.
    /// </summary>
    private AccountAccessLevel _level = AccountAccessLevel.ReadOnly;
    private TransactionVisibility _transactions = TransactionVisibility.All;
    /// <summary>
    /// Stays null in edit mode, because the user picker is rendered only when ExistingPermission is
    /// null.
    /// </summary>
    private TenantUserDto? _selectedUser;
    private bool _canSeeBalance;
    private string? _alias;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match frames across renders. Loops
    /// reuse one number for every item they emit.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(56, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(2);
        builder.AddAttribute(3, "Spacing", 3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildFields);
        builder.CloseComponent();
    }

    private void BuildFields(RenderTreeBuilder builder)
    {
        // With no ExistingPermission the dialog is in create mode and shows a user picker.
        // Otherwise it only shows the DisplayName it was given.
        if (ExistingPermission == null)
        {
            builder.OpenComponent<MudSelect<TenantUserDto>>(5);
            builder.AddAttribute(6, "Label", "Usuario");
            // Returns an empty string for null, which is the select's value before any user is
            // picked. For example, a user "Ana" with email a@x shows as "Ana (a@x)".
            builder.AddAttribute(7, "ToStringFunc", new Func<TenantUserDto, string>(u => u == null ? "" : u.DisplayName + " (" + u.Email + ")"));
            builder.AddAttribute(8, "Value", _selectedUser);
            // Because the callback targets this component, picking a user re-renders it, which
            // re-evaluates the Disabled flag on the save button.
            builder.AddAttribute(9, "ValueChanged", EventCallback.Factory.Create<TenantUserDto>(this, value => { _selectedUser = value; }));
            builder.AddAttribute(10, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var user in TenantUsers)
                {
                    items.OpenComponent<MudSelectItem<TenantUserDto>>(11);
                    items.AddAttribute(12, "Value", user);
                    items.AddAttribute(13, "ChildContent", (RenderFragment)(text =>
                    {
                        text.AddContent(14, user.DisplayName);
                        text.AddContent(15, " (");
                        text.AddContent(16, user.Email);
                        text.AddContent(17, ")");
                    }));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudText>(18);
            builder.AddAttribute(19, "Typo", Typo.subtitle1);
            builder.AddAttribute(20, "ChildContent", (RenderFragment)(text => text.AddContent(21, DisplayName)));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudSelect<AccountAccessLevel>>(22);
        builder.AddAttribute(23, "Label", "Nivel de acceso");
        builder.AddAttribute(24, "Value", _level);
        builder.AddAttribute(25, "ValueChanged", EventCallback.Factory.Create<AccountAccessLevel>(this, value => { _level = value; }));
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(items =>
        {
            // Owner is filtered out, so this dialog offers only the levels below it.
            foreach (var lvl in Enum.GetValues<AccountAccessLevel>().Where(l => l != AccountAccessLevel.Owner))
            {
                items.OpenComponent<MudSelectItem<AccountAccessLevel>>(27);
                items.AddAttribute(28, "Value", lvl);
                items.AddAttribute(29, "ChildContent", (RenderFragment)(text => text.AddContent(30, GetLevelLabel(lvl))));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // Picking a level re-renders through its ValueChanged callback and switches between these
        // fields and the caption. The hidden values stay in their fields and are overwritten in
        // SaveAsync for Editor and above.
        if (_level is AccountAccessLevel.ReadOnly or AccountAccessLevel.TransferIn or AccountAccessLevel.Contributor)
        {
            builder.OpenComponent<MudSelect<TransactionVisibility>>(31);
            builder.AddAttribute(32, "Label", "Ver transacciones");
            builder.AddAttribute(33, "Value", _transactions);
            builder.AddAttribute(34, "ValueChanged", EventCallback.Factory.Create<TransactionVisibility>(this, value => { _transactions = value; }));
            builder.AddAttribute(35, "ChildContent", (RenderFragment)(items =>
            {
                foreach (var v in Enum.GetValues<TransactionVisibility>())
                {
                    items.OpenComponent<MudSelectItem<TransactionVisibility>>(36);
                    items.AddAttribute(37, "Value", v);
                    items.AddAttribute(38, "ChildContent", (RenderFragment)(text => text.AddContent(39, GetVisibilityLabel(v))));
                    items.CloseComponent();
                }
            }));
            builder.CloseComponent();

            builder.OpenComponent<MudSwitch<bool>>(41);
            builder.AddAttribute(42, "Label", "Puede ver el saldo");
            builder.AddAttribute(43, "Value", _canSeeBalance);
            builder.AddAttribute(44, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => { _canSeeBalance = value; }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenComponent<MudText>(45);
            builder.AddAttribute(46, "Typo", Typo.caption);
            builder.AddAttribute(47, "Color", MudBlazor.Color.Secondary);
            builder.AddAttribute(48, "ChildContent", (RenderFragment)(text =>
                text.AddContent(49, "Editor y Owner siempre ven todas las transacciones y el saldo.")));
            builder.CloseComponent();
        }

        builder.OpenComponent<MudTextField<string>>(50);
        builder.AddAttribute(51, "Label", "Alias (opcional)");
        builder.AddAttribute(52, "Placeholder", "Nombre personalizado para este usuario");
        builder.AddAttribute(53, "HelperText", "Si se deja vacio, se mostrara el nombre de la cuenta.");
        builder.AddAttribute(54, "Value", _alias);
        builder.AddAttribute(55, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { _alias = value; }));
        builder.CloseComponent();
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(57);
        builder.AddAttribute(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddAttribute(59, "ChildContent", (RenderFragment)(text => text.AddContent(60, "Cancelar")));
        builder.CloseComponent();

        builder.OpenComponent<MudButton>(62);
        builder.AddAttribute(63, "Color", MudBlazor.Color.Primary);
        builder.AddAttribute(64, "Variant", Variant.Filled);
        builder.AddAttribute(65, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAsync));
        // Saving is blocked only in create mode while no user is selected. In edit mode the button
        // is always enabled.
        builder.AddAttribute(66, "Disabled", ExistingPermission == null && _selectedUser == null);
        builder.AddAttribute(67, "ChildContent", (RenderFragment)(text => text.AddContent(68, "Guardar")));
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs before the first render and again each time the parent supplies parameters. With an
    /// ExistingPermission, that reloads the fields and replaces any edits not yet saved.
    /// </summary>
    protected override void OnParametersSet()
    {
        // With no ExistingPermission the defaults stay: ReadOnly, all transactions, no balance, no
        // alias.
        if (ExistingPermission != null)
        {
            _level = ExistingPermission.Level;
            _transactions = ExistingPermission.Transactions;
            _canSeeBalance = ExistingPermission.CanSeeBalance;
            _alias = ExistingPermission.Alias;
        }
    }

    private async Task SaveAsync()
    {
        // This uses the enum's numeric order, so it catches Editor and any level ordered above it,
        // matching the caption shown for those levels.
        if (_level >= AccountAccessLevel.Editor)
        {
            _transactions = TransactionVisibility.All;
            _canSeeBalance = true;
        }
        // Edit path: changes the passed-in object itself and then calls SaveChangesAsync, with no
        // separate update call.
        if (ExistingPermission != null)
        {
            ExistingPermission.Level = _level;
            ExistingPermission.Transactions = _transactions;
            ExistingPermission.CanSeeBalance = _canSeeBalance;
            // Whitespace-only or empty aliases are stored as null, and other aliases are trimmed,
            // so "  Ana " becomes "Ana".
            ExistingPermission.Alias = string.IsNullOrWhiteSpace(_alias) ? null : _alias.Trim();
            ExistingPermission.UpdatedAt = DateTime.UtcNow;
            await UnitOfWork.SaveChangesAsync();
        }
        else if (_selectedUser != null)
        {
            // A null tenant from AuthService is stored as Guid.Empty.
            var permission = new AccountPermission
            {
                AccountId = AccountId,
                UserId = _selectedUser.Id,
                Level = _level,
                Transactions = _transactions,
                CanSeeBalance = _canSeeBalance,
                Alias = string.IsNullOrWhiteSpace(_alias) ? null : _alias.Trim(),
                TenantId = AuthService.TenantId ?? Guid.Empty,
                UpdatedAt = DateTime.UtcNow
            };

            await UnitOfWork.AccountPermissions.AddAsync(permission);
            await UnitOfWork.SaveChangesAsync();
        }

        // This is reached only after the save calls complete, so an exception from them leaves the
        // dialog open.
        MudDialog?.Close(DialogResult.Ok(true));
    }

    /// <summary>
    /// Edits live only in the private fields until SaveAsync, so cancelling leaves
    /// ExistingPermission as it was.
    /// </summary>
    private void Cancel() => MudDialog?.Cancel();

    /// <summary>
    /// Spanish display labels for the access levels. Any value not listed falls back to its enum
    /// name.
    /// </summary>
    private static string GetLevelLabel(AccountAccessLevel level) => level switch
    {
        AccountAccessLevel.ReadOnly => "Solo lectura",
        AccountAccessLevel.TransferIn => "Puede transferir",
        AccountAccessLevel.Contributor => "Colaborador",
        AccountAccessLevel.Editor => "Editor",
        AccountAccessLevel.Owner => "Propietario",
        _ => level.ToString()
    };

    /// <summary>
    /// Spanish display labels for transaction visibility. Any value not listed falls back to its
    /// enum name.
    /// </summary>
    private static string GetVisibilityLabel(TransactionVisibility v) => v switch
    {
        TransactionVisibility.None => "Ninguna",
        TransactionVisibility.Own => "Solo propias",
        TransactionVisibility.All => "Todas",
        _ => v.ToString()
    };
}
