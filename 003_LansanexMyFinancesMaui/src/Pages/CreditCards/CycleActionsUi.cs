/*
 * Asks for confirmation in a MudBlazor message box before each billing-cycle state change. The
 * matching BillingCycleService method is called only when the user picks the confirm button, and
 * the outcome is then reported in a snackbar. Each method returns true only once the service call
 * has finished, so the caller can refresh. DeleteAsync is the one method that turns a service
 * InvalidOperationException into a warning and a false result.
 */
using Lansanex.MyFinances.Core.Entities;
using Lansanex.MyFinances.Core.Services;
using MudBlazor;

namespace Lansanex.MyFinances.Maui.Pages.CreditCards;

/// <summary>Diálogos de confirmación para las acciones de ciclos (cerrar, reabrir, deshacer, borrar).
/// Retorna true si la acción se ejecutó.</summary>
public static class CycleActionsUi
{
    public static async Task<bool> CloseAsync(IDialogService dialogs, ISnackbar snackbar, BillingCycleService service, BillingCycle cycle)
    {
        var ok = await dialogs.ShowMessageBoxAsync("Cerrar resumen", $"¿Cerrar el resumen con vencimiento {cycle.PaymentDate:dd/MM/yyyy}?", "Cerrar", null, "Cancelar");
        // ShowMessageBoxAsync yields a nullable bool, and the "Cancelar" button or dismissing the
        // box does not give true, so comparing against true treats every non-confirm outcome as
        // declined.
        if (ok != true) return false;
        // Unlike DeleteAsync, an exception from this service call is not caught here, so it
        // reaches the caller and no snackbar is shown.
        await service.CloseAsync(cycle.Id);
        snackbar.Add("Resumen cerrado.", Severity.Success);
        return true;
    }

    public static async Task<bool> ReopenAsync(IDialogService dialogs, ISnackbar snackbar, BillingCycleService service, BillingCycle cycle)
    {
        var ok = await dialogs.ShowMessageBoxAsync("Reabrir resumen", $"¿Reabrir el resumen con cierre {cycle.ClosingDate:dd/MM/yyyy}? Vuelve a estado Abierto.", "Reabrir", null, "Cancelar");
        if (ok != true) return false;
        await service.ReopenAsync(cycle.Id);
        snackbar.Add("Resumen reabierto.", Severity.Info);
        return true;
    }

    public static async Task<bool> UndoPayAsync(IDialogService dialogs, ISnackbar snackbar, BillingCycleService service, BillingCycle cycle)
    {
        var ok = await dialogs.ShowMessageBoxAsync("Deshacer pago", $"¿Deshacer los pagos del resumen con cierre {cycle.ClosingDate:dd/MM/yyyy}? Se borran todas las transacciones de pago y queda en estado Cerrado.", "Deshacer", null, "Cancelar");
        if (ok != true) return false;
        await service.UndoPayAsync(cycle.Id);
        snackbar.Add("Pago deshecho. Resumen vuelto a Cerrado.", Severity.Info);
        return true;
    }

    public static async Task<bool> DeleteAsync(IDialogService dialogs, ISnackbar snackbar, BillingCycleService service, BillingCycle cycle)
    {
        var ok = await dialogs.ShowMessageBoxAsync("Borrar resumen", "¿Borrar este resumen? Las transacciones asignadas quedan sin resumen (no se borran).", "Borrar", null, "Cancelar");
        if (ok != true) return false;
        try
        {
            // Only InvalidOperationException is caught below; its message is shown to the user as
            // a warning and the method reports false, while any other exception propagates.
            await service.DeleteOpenCycleAsync(cycle.Id);
        }
        catch (InvalidOperationException ex)
        {
            snackbar.Add(ex.Message, Severity.Warning);
            return false;
        }
        snackbar.Add("Resumen borrado. Las transacciones quedaron sin asignar.", Severity.Info);
        return true;
    }
}
