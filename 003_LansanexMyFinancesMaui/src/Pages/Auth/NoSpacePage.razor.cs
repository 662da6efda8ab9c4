using Microsoft.AspNetCore.Components;
using Lansanex.MyFinances.Core.Contracts;
using Lansanex.MyFinances.Maui.Services;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.Auth;

/// <summary>
/// This page is reachable only at this route. The initialization check above redirects users who
/// already belong to a space.
/// </summary>
[Route("/no-space")]
public class NoSpacePage : ComponentBase
{
    /// <summary>
    /// Injected services are assigned by the framework before initialization runs. The
    /// null-forgiving defaults only silence nullability warnings and are never read.
    /// </summary>
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;

    /// <summary>
    /// Starts empty rather than null, so the first render, which happens before the invitations are
    /// loaded, can loop over it safely and shows only the fixed options.
    /// </summary>
    private List<PendingInvitationDto> _pendingInvitations = new();
    /// <summary>
    /// Holds the id of the invitation whose acceptance is in flight, or null when none is.
    /// Rendering compares each row against it to choose between spinner and label.
    /// </summary>
    private Guid? _acceptingId;

    /// <summary>
    /// Sequence numbers are fixed literals that identify each node for diffing between renders. The
    /// loop body reuses the same numbers for every invitation. New nodes need numbers that do not
    /// collide with the existing ones.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Web.PageTitle>(0);
        __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddMarkupContent(2, "Sin espacio — My Finances");
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\n\n");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "auth-page-center");
        __builder.OpenComponent<MudBlazor.MudContainer>(6);
        // Limits the centred card to the small container width, so the option cards stay narrow on
        // wide windows.
        __builder.AddComponentParameter(7, "MaxWidth", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.MaxWidth>(MudBlazor.MaxWidth.Small));
        __builder.AddAttribute(8, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.OpenComponent<MudBlazor.MudPaper>(9);
            __builder2.AddComponentParameter(10, "Elevation", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
            __builder2.AddComponentParameter(11, "Class", (object) "pa-8");
            __builder2.AddAttribute(12, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                __builder3.OpenComponent<MudBlazor.MudStack>(13);
                __builder3.AddComponentParameter(14, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(4));
                __builder3.AddAttribute(15, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                    __builder4.OpenElement(16, "div");
                    __builder4.OpenComponent<MudBlazor.MudText>(17);
                    __builder4.AddComponentParameter(18, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.h5));
                    __builder4.AddAttribute(19, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddContent(20, "Todavia no tenes un espacio");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(21, "\n                ");
                    __builder4.OpenComponent<MudBlazor.MudText>(22);
                    __builder4.AddComponentParameter(23, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
                    __builder4.AddComponentParameter(24, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Secondary));
                    __builder4.AddComponentParameter(25, "Class", (object) "mt-1");
                    __builder4.AddAttribute(26, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.AddMarkupContent(27, "\n                    Crea uno nuevo o unite a uno existente para empezar.\n                ");
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.CloseElement();
                    // One card is emitted per pending invitation, in list order. The cards carry
                    // no keys, so after a removal the diff matches the remaining rows by position.
                    foreach (PendingInvitationDto inv in _pendingInvitations)
                    {
                        __builder4.OpenComponent<MudBlazor.MudPaper>(28);
                        __builder4.AddComponentParameter(29, "Outlined", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder4.AddComponentParameter(30, "Class", (object) "pa-4");
                        // The warning-coloured border and icon set invitation cards apart from the
                        // plain option cards below them.
                        __builder4.AddComponentParameter(31, "Style", (object) "border-radius:12px; border-color: var(--mud-palette-warning);");
                        __builder4.AddAttribute(32, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                            __builder5.OpenComponent<MudBlazor.MudStack>(33);
                            __builder5.AddComponentParameter(34, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                            __builder5.AddComponentParameter(35, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(2));
                            __builder5.AddComponentParameter(36, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<MudBlazor.AlignItems>>(new System.Nullable<MudBlazor.AlignItems>(global::MudBlazor.AlignItems.Start)));
                            __builder5.AddAttribute(37, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                __builder6.OpenComponent<MudBlazor.MudIcon>(38);
                                __builder6.AddComponentParameter(39, "Icon", (object) "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>");
                                __builder6.AddComponentParameter(40, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Warning));
                                __builder6.AddComponentParameter(41, "Style", (object) "margin-top:2px; flex-shrink:0;");
                                __builder6.CloseComponent();
                                __builder6.AddMarkupContent(42, "\n                        ");
                                __builder6.OpenComponent<MudBlazor.MudStack>(43);
                                __builder6.AddComponentParameter(44, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(1));
                                // A zero minimum width lets this flex child shrink, so long
                                // inviter or space names wrap instead of pushing the button out of
                                // the card.
                                __builder6.AddComponentParameter(45, "Style", (object) "flex:1; min-width:0;");
                                __builder6.AddAttribute(46, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                    __builder7.OpenComponent<MudBlazor.MudText>(47);
                                    __builder7.AddComponentParameter(48, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.subtitle2));
                                    __builder7.AddComponentParameter(49, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Warning));
                                    __builder7.AddAttribute(50, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                        __builder8.AddMarkupContent(51, "\n                                Invitacion pendiente\n                            ");
                                    }
                                    ));
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(52, "\n                            ");
                                    __builder7.OpenComponent<MudBlazor.MudText>(53);
                                    __builder7.AddComponentParameter(54, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
                                    __builder7.AddAttribute(55, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                        // Both names are added as text content, so any markup
                                        // characters in them are shown literally instead of being
                                        // interpreted as HTML.
                                        __builder8.AddContent(56, inv.InvitedByName);
                                        __builder8.AddContent(57, " te invito a sumarte a \"");
                                        __builder8.AddContent(58, inv.TenantName);
                                        __builder8.AddMarkupContent(59, "\"\n                            ");
                                    }
                                    ));
                                    __builder7.CloseComponent();
                                    __builder7.AddMarkupContent(60, "\n                            ");
                                    __builder7.OpenComponent<MudBlazor.MudButton>(61);
                                    __builder7.AddComponentParameter(62, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Outlined));
                                    __builder7.AddComponentParameter(63, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(MudBlazor.Size.Small));
                                    __builder7.AddComponentParameter(64, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
                                    __builder7.AddComponentParameter(65, "Class", (object) "mt-1");
                                    // Each iteration captures its own loop variable, so every
                                    // button's callback is bound to the invitation of that row and
                                    // not to the last one in the list.
                                    __builder7.AddComponentParameter(66, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AcceptInvitationAsync(inv))));
                                    // Only the row being accepted is disabled. Other rows stay
                                    // clickable, and their clicks are absorbed by the guard in the
                                    // accept method.
                                    __builder7.AddComponentParameter(67, "Disabled", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(_acceptingId == inv.Id));
                                    __builder7.AddComponentParameter(68, "Style", (object) "align-self:flex-start;");
                                    __builder7.AddAttribute(69, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                        // While this row's request runs, the label is swapped for
                                        // a small indeterminate spinner. The same comparison as
                                        // the disabled flag keeps both in step.
                                        if (_acceptingId == inv.Id)
                                        {
                                            __builder8.OpenComponent<MudBlazor.MudProgressCircular>(70);
                                            __builder8.AddComponentParameter(71, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(MudBlazor.Size.Small));
                                            __builder8.AddComponentParameter(72, "Indeterminate", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                                            __builder8.CloseComponent();
                                        }
                                        else
                                        {
                                            __builder8.AddMarkupContent(73, "<span>Aceptar</span>");
                                        }
                                    }
                                    ));
                                    __builder7.CloseComponent();
                                }
                                ));
                                __builder6.CloseComponent();
                            }
                            ));
                            __builder5.CloseComponent();
                        }
                        ));
                        __builder4.CloseComponent();
                    }

                    __builder4.OpenComponent<MudBlazor.MudPaper>(74);
                    __builder4.AddComponentParameter(75, "Outlined", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder4.AddComponentParameter(76, "Class", (object) "pa-4");
                    __builder4.AddComponentParameter(77, "Style", (object) "border-radius:12px;");
                    __builder4.AddAttribute(78, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.OpenComponent<MudBlazor.MudStack>(79);
                        __builder5.AddComponentParameter(80, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder5.AddComponentParameter(81, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
                        __builder5.AddComponentParameter(82, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<MudBlazor.AlignItems>>(new System.Nullable<MudBlazor.AlignItems>(global::MudBlazor.AlignItems.Start)));
                        __builder5.AddAttribute(83, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                            __builder6.OpenComponent<MudBlazor.MudAvatar>(84);
                            __builder6.AddComponentParameter(85, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
                            __builder6.AddComponentParameter(86, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Filled));
                            // A fixed avatar size with flex-shrink disabled keeps the icon from
                            // being squeezed when the text beside it is long.
                            __builder6.AddComponentParameter(87, "Style", (object) "width:36px;height:36px;flex-shrink:0;");
                            __builder6.AddAttribute(88, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                __builder7.OpenComponent<MudBlazor.MudIcon>(89);
                                __builder7.AddComponentParameter(90, "Icon", (object) "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
                                __builder7.CloseComponent();
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(91, "\n                    ");
                            __builder6.OpenComponent<MudBlazor.MudStack>(92);
                            __builder6.AddComponentParameter(93, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(1));
                            __builder6.AddComponentParameter(94, "Style", (object) "flex:1;min-width:0;");
                            __builder6.AddAttribute(95, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                __builder7.OpenComponent<MudBlazor.MudText>(96);
                                __builder7.AddComponentParameter(97, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.subtitle1));
                                __builder7.AddAttribute(98, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                    __builder8.AddContent(99, "Crear un espacio nuevo");
                                }
                                ));
                                __builder7.CloseComponent();
                                __builder7.AddMarkupContent(100, "\n                        ");
                                __builder7.OpenComponent<MudBlazor.MudText>(101);
                                __builder7.AddComponentParameter(102, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
                                __builder7.AddComponentParameter(103, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Secondary));
                                __builder7.AddAttribute(104, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                    __builder8.AddMarkupContent(105, "\n                            Empezas de cero, con tus propias cuentas y categorias.\n                        ");
                                }
                                ));
                                __builder7.CloseComponent();
                                __builder7.AddMarkupContent(106, "\n                        ");
                                __builder7.OpenElement(107, "div");
                                __builder7.AddAttribute(108, "class", "mt-2");
                                __builder7.OpenComponent<MudBlazor.MudButton>(109);
                                __builder7.AddComponentParameter(110, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Outlined));
                                __builder7.AddComponentParameter(111, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
                                __builder7.AddComponentParameter(112, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(MudBlazor.Size.Small));
                                // Creating a space happens on its own route. This page only
                                // navigates there and does not wait for any result.
                                __builder7.AddComponentParameter(113, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Nav.NavigateTo("/create-space"))));
                                __builder7.AddAttribute(114, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                    __builder8.AddMarkupContent(115, "\n                                Crear espacio\n                            ");
                                }
                                ));
                                __builder7.CloseComponent();
                                __builder7.CloseElement();
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(116, "\n\n            ");
                    __builder4.OpenComponent<MudBlazor.MudPaper>(117);
                    __builder4.AddComponentParameter(118, "Outlined", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder4.AddComponentParameter(119, "Class", (object) "pa-4");
                    __builder4.AddComponentParameter(120, "Style", (object) "border-radius:12px;");
                    __builder4.AddAttribute(121, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.OpenComponent<MudBlazor.MudStack>(122);
                        __builder5.AddComponentParameter(123, "Row", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                        __builder5.AddComponentParameter(124, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(3));
                        __builder5.AddComponentParameter(125, "AlignItems", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Nullable<MudBlazor.AlignItems>>(new System.Nullable<MudBlazor.AlignItems>(global::MudBlazor.AlignItems.Start)));
                        __builder5.AddAttribute(126, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                            __builder6.OpenComponent<MudBlazor.MudAvatar>(127);
                            __builder6.AddComponentParameter(128, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Outlined));
                            __builder6.AddComponentParameter(129, "Style", (object) "width:36px;height:36px;flex-shrink:0;");
                            __builder6.AddAttribute(130, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                __builder7.OpenComponent<MudBlazor.MudIcon>(131);
                                __builder7.AddComponentParameter(132, "Icon", (object) "<g><rect fill=\"none\" height=\"24\" width=\"24\"/><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><polygon points=\"22,9 22,7 20,7 20,9 18,9 18,11 20,11 20,13 22,13 22,11 24,11 24,9\"/><path d=\"M8,12c2.21,0,4-1.79,4-4s-1.79-4-4-4S4,5.79,4,8S5.79,12,8,12z\"/><path d=\"M8,13c-2.67,0-8,1.34-8,4v3h16v-3C16,14.34,10.67,13,8,13z\"/><path d=\"M12.51,4.05C13.43,5.11,14,6.49,14,8s-0.57,2.89-1.49,3.95C14.47,11.7,16,10.04,16,8S14.47,4.3,12.51,4.05z\"/><path d=\"M16.53,13.83C17.42,14.66,18,15.7,18,17v3h2v-3C20,15.55,18.41,14.49,16.53,13.83z\"/></g></g>");
                                __builder7.CloseComponent();
                            }
                            ));
                            __builder6.CloseComponent();
                            __builder6.AddMarkupContent(133, "\n                    ");
                            __builder6.OpenComponent<MudBlazor.MudStack>(134);
                            __builder6.AddComponentParameter(135, "Spacing", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(1));
                            __builder6.AddComponentParameter(136, "Style", (object) "flex:1;min-width:0;");
                            __builder6.AddAttribute(137, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                __builder7.OpenComponent<MudBlazor.MudText>(138);
                                __builder7.AddComponentParameter(139, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.subtitle1));
                                __builder7.AddAttribute(140, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                    __builder8.AddContent(141, "Unirme a un espacio existente");
                                }
                                ));
                                __builder7.CloseComponent();
                                __builder7.AddMarkupContent(142, "\n                        ");
                                __builder7.OpenComponent<MudBlazor.MudText>(143);
                                __builder7.AddComponentParameter(144, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
                                __builder7.AddComponentParameter(145, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Secondary));
                                __builder7.AddAttribute(146, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                    __builder8.AddMarkupContent(147, "\n                            Necesitas un codigo de invitacion del administrador.\n                        ");
                                }
                                ));
                                __builder7.CloseComponent();
                                __builder7.AddMarkupContent(148, "\n                        ");
                                __builder7.OpenElement(149, "div");
                                __builder7.AddAttribute(150, "class", "mt-2");
                                __builder7.OpenComponent<MudBlazor.MudButton>(151);
                                __builder7.AddComponentParameter(152, "Variant", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Variant>(MudBlazor.Variant.Outlined));
                                __builder7.AddComponentParameter(153, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Default));
                                __builder7.AddComponentParameter(154, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(MudBlazor.Size.Small));
                                // Joining with a code is handled on a separate route. Pending
                                // invitations listed above are accepted here directly instead.
                                __builder7.AddComponentParameter(155, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => Nav.NavigateTo("/join-space"))));
                                __builder7.AddAttribute(156, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                    __builder8.AddMarkupContent(157, "\n                                Unirme a un espacio\n                            ");
                                }
                                ));
                                __builder7.CloseComponent();
                                __builder7.CloseElement();
                            }
                            ));
                            __builder6.CloseComponent();
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(158, "\n\n            ");
                    __builder4.OpenComponent<MudBlazor.MudText>(159);
                    __builder4.AddComponentParameter(160, "Typo", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(MudBlazor.Typo.body2));
                    __builder4.AddComponentParameter(161, "Align", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Align>(MudBlazor.Align.Center));
                    __builder4.AddAttribute(162, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                        __builder5.OpenComponent<MudBlazor.MudLink>(163);
                        __builder5.AddComponentParameter(164, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Default));
                        // The method group is wrapped in an event callback tied to this component,
                        // so the component re-renders after the async handler completes if it is
                        // still shown.
                        __builder5.AddComponentParameter(165, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LogoutAsync)));
                        __builder5.AddAttribute(166, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                            __builder6.AddContent(167, "Cerrar sesion");
                        }
                        ));
                        __builder5.CloseComponent();
                    }
                    ));
                    __builder4.CloseComponent();
                }
                ));
                __builder3.CloseComponent();
            }
            ));
            __builder2.CloseComponent();
        }
        ));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // A user who already has a tenant is sent to the root route and the invitation lookup is
        // skipped. Replacing the history entry keeps Back from bouncing through this page.
        if (AuthService.TenantId.HasValue) { Nav.NavigateTo("/", replace: true); return; }
        // If this call throws, the list keeps its initial empty value and only the create, join
        // and sign-out options are shown.
        try
        {
            var invData = await AuthService.GetMyInvitationsAsync();
            // The result is copied into a mutable list because failed acceptances remove entries from
            // it later. An empty result renders no invitation cards at all.
            _pendingInvitations = invData.ToList();
        }
        catch { }
    }

    private async Task AcceptInvitationAsync(PendingInvitationDto inv)
    {
        // Only one acceptance can run at a time, across all rows. A click on any invitation while
        // another request is pending returns here without doing anything, even though that row's
        // button is still enabled.
        if (_acceptingId.HasValue) return;
        // The id must be set before the first await. Otherwise a second click could pass the guard
        // above while the first request is still in flight.
        _acceptingId = inv.Id;
        // Forces a render before the network call, so the clicked button shows its spinner and
        // turns disabled at once instead of after the request returns.
        StateHasChanged();
        try
        {
            // The id of the DTO passed in from the row is sent. The row's lambda captured that
            // exact instance, so the accepted invitation is always the one whose button was
            // pressed.
            var acceptResult = await AuthService.AcceptInvitationByIdAsync(inv.Id);
            if (acceptResult.Success)
            {
                // On success the page leaves for the root route. It replaces the history entry so
                // going back does not return to a screen meant only for users without a space.
                Nav.NavigateTo("/", replace: true);
            }
            else
            {
                // Falls back to a fixed message when the result carries no error text, so the user
                // always sees something.
                Snackbar.Add(acceptResult.Error ?? "No se pudo aceptar la invitacion.", Severity.Error);
                // A failed invitation is dropped from the local list, so its card disappears on
                // the next render and cannot be retried from this screen. Removal is by reference,
                // matching the instance the row rendered. Reloading the page fetches the list
                // again from the service.
                _pendingInvitations.Remove(inv);
            }
        }
        finally
        {
            // Runs on success, on failure and when the call throws, so the guard above never stays
            // locked. An exception still propagates after this reset. On success the field is
            // cleared after the navigation has been requested.
            _acceptingId = null;
        }
    }

    private async Task LogoutAsync()
    {
        // Sign-out is awaited before navigating, so the login page is reached only after the
        // service has finished clearing the session. If it throws, no navigation happens.
        await AuthService.LogoutAsync();
        // Replacing the history entry keeps Back from returning to this signed-in-only screen
        // after logout.
        Nav.NavigateTo("/login", replace: true);
    }
}
