namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// Lo que compartio una pulsacion del sistema: todos los archivos marcados a la vez, para
/// el escritorio y el movil por igual.
/// </summary>
public sealed record SharedBatch(string Directory, IReadOnlyList<string> Files);
