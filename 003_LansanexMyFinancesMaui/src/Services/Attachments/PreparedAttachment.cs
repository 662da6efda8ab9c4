using Lansanex.MyFinances.Core.Services;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// Lo que un formulario muestra entre elegir un archivo y guardar el comprobante: los archivos
/// ya procesados y, si alguno esta registrado de otra vez, la pista.
/// </summary>
public sealed record PreparedAttachment(
    IReadOnlyList<PreparedAttachmentFile> Files,
    DuplicateAttachment? Duplicate);
