/*
 * A MudBlazor dialog for renaming a space, whose markup is built by hand with RenderTreeBuilder.
 * OnInitialized copies CurrentName into the working field _name. The text field then rewrites
 * _name on every keystroke. Each change re-renders the component, which recomputes the avatar
 * initials and whether Save is enabled. Cancel dismisses the dialog through the cascaded instance,
 * and Save closes it with the trimmed name as an Ok result.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Color = MudBlazor.Color;
 
namespace Lansanex.MyFinances.Maui.Pages.Settings;
 
public class EditSpaceDialog : ComponentBase
{
    /// <summary>
    /// Cascaded by MudBlazor's dialog infrastructure. Cancel and Save dereference it with the
    /// null-forgiving operator, so the component only works when opened as a dialog.
    /// </summary>
    [CascadingParameter] private IMudDialogInstance? MudDialog { get; set; }
    /// <summary>
    /// Read once in OnInitialized. If the caller changes it later, the text the user is editing is
    /// not reset.
    /// </summary>
    [Parameter] public string CurrentName { get; set; } = string.Empty;
 
    private string _name = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The integer arguments are Blazor sequence numbers used to diff render trees. They run 0
        // to 53 across all four builder methods and must stay literal constants, unique within
        // each builder, or updates may be matched to the wrong nodes.
        builder.OpenComponent<MudDialog>(0);
        // The body and the action buttons go in as separate fragments, which MudDialog places in
        // its content and action areas.
        builder.AddAttribute(1, "DialogContent", (RenderFragment)BuildDialogContent);
        builder.AddAttribute(40, "DialogActions", (RenderFragment)BuildDialogActions);
        builder.CloseComponent();
    }

    private void BuildDialogContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudStack>(2);
        builder.AddComponentParameter(3, "Spacing", 3);
        builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildStackContent);
        builder.CloseComponent();
    }

    private void BuildStackContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        builder.AddComponentParameter(7, "Color", Color.Secondary);
        builder.AddAttribute(8, "ChildContent", (RenderFragment)(text =>
            text.AddMarkupContent(9, "\r\n                Solo vos, como admin, podes cambiar esto.\r\n            ")));
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\r\n            ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "style", "display:flex; justify-content:center; margin-bottom:4px;");
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "position:relative;");

        builder.OpenComponent<MudAvatar>(15);
        builder.AddComponentParameter(16, "Color", Color.Default);
        builder.AddComponentParameter(17, "Variant", Variant.Outlined);
        builder.AddComponentParameter(18, "Style", "width:64px; height:64px; font-size:20px; font-weight:500; border-radius:14px; opacity:0.6;");
        // This is evaluated on every render, so the initials follow the text field as the user
        // types.
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(avatar =>
            avatar.AddContent(20, GetInitials(_name))));
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\r\n                    ");

        builder.OpenComponent<MudIcon>(22);
        builder.AddComponentParameter(23, "Icon", Icons.Material.Filled.PhotoCamera);
        builder.AddComponentParameter(24, "Style", "position:absolute; bottom:-6px; right:-6px; font-size:14px; opacity:0.4;");
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\r\n            ");

        builder.OpenComponent<MudText>(26);
        builder.AddComponentParameter(27, "Typo", Typo.caption);
        builder.AddComponentParameter(28, "Color", Color.Secondary);
        builder.AddComponentParameter(29, "Align", Align.Center);
        builder.AddAttribute(30, "ChildContent", (RenderFragment)(text =>
            text.AddMarkupContent(31, "\r\n                Icono personalizado - proximamente\r\n            ")));
        builder.CloseComponent();
        builder.AddMarkupContent(32, "\r\n            ");

        builder.OpenComponent<MudTextField<string>>(33);
        builder.AddComponentParameter(34, "Label", "Nombre del espacio");
        builder.AddComponentParameter(35, "AutoFocus", true);
        builder.AddComponentParameter(36, "MaxLength", 60);
        builder.AddComponentParameter(37, "Immediate", true);
        builder.AddComponentParameter(38, "Value", _name);
        // The callback is created with this component as receiver, so each assignment triggers a
        // re-render of this dialog.
        builder.AddComponentParameter(39, "ValueChanged", EventCallback.Factory.Create<string>(this, (string value) => _name = value));
        builder.CloseComponent();
    }

    private void BuildDialogActions(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudButton>(41);
        builder.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        builder.AddComponentParameter(43, "Variant", Variant.Text);
        builder.AddAttribute(44, "ChildContent", (RenderFragment)(button =>
            button.AddContent(45, "Cancelar")));
        builder.CloseComponent();
        builder.AddMarkupContent(46, "\r\n        ");

        builder.OpenComponent<MudButton>(47);
        builder.AddComponentParameter(48, "Variant", Variant.Filled);
        builder.AddComponentParameter(49, "Color", Color.Primary);
        // A whitespace-only name such as "   " disables Save, so Save never returns an empty
        // trimmed string.
        builder.AddComponentParameter(50, "Disabled", string.IsNullOrWhiteSpace(_name));
        builder.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        builder.AddAttribute(52, "ChildContent", (RenderFragment)(button =>
            button.AddMarkupContent(53, "\r\n            Guardar\r\n        ")));
        builder.CloseComponent();
    }

    protected override void OnInitialized() => _name = CurrentName;
 
    private void Cancel() => MudDialog!.Cancel();
 
    /// <summary>
    /// Surrounding spaces are dropped, so "  Casa  " is returned as "Casa".
    /// </summary>
    private void Save() => MudDialog!.Close(DialogResult.Ok(_name.Trim()));
 
    /// <summary>
    /// Builds at most two upper-case characters for the avatar. Only the space character separates
    /// words. Examples: "" gives "?", "casa" gives "CA", "x" gives "X", and "mi casa nueva" gives
    /// "MC".
    /// </summary>
    private static string GetInitials(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "?";
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // With fewer than two words, the first two characters of the trimmed name are used.
        // Math.Min keeps a one-character name from overrunning the range.
        if (parts.Length < 2) return name.Trim()[..Math.Min(2, name.Trim().Length)].ToUpperInvariant();
        // The first letter of each of the first two words is taken, and any further words are
        // ignored.
        return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
    }
}
