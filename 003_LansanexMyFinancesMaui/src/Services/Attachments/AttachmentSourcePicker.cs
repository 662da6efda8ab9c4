using Lansanex.MyFinances.Core.Constants;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// Lo que el navegador movil no da: camara directa, galeria multiple y un PDF elegido del
/// telefono.
/// </summary>
public sealed class AttachmentSourcePicker
{
    /// <summary>
    /// This cap on raw input is above the 10 MB cap on saved files because images shrink before
    /// that check. It only bounds what is read into memory.
    /// </summary>
    public const long MaxInputBytes = 40L * 1024 * 1024;

    /// <summary>
    /// La camara se pregunta por Capture y no por un permiso: el boton de tomar la foto no existe
    /// donde no se puede, y en Windows ademas hay que pedir acceso al dispositivo aparte.
    /// </summary>
    public static bool CanUseCamera =>
        MediaPicker.Default.IsCaptureSupported
        && DeviceInfo.Platform == DevicePlatform.Android;

    /// <summary>
    /// En Windows la galeria del celular no existe: los archivos se piden del disco, donde ademas
    /// hay que filtrarlos a mano.
    /// </summary>
    public static bool HasGallery => DeviceInfo.Platform == DevicePlatform.Android;

    /// <summary>Null si el usuario sale del visor sin sacar la foto.</summary>
    public async Task<AttachmentInput?> CapturePhotoAsync()
    {
        // The permission is requested on every capture. A denial throws, so null stays reserved
        // for the user leaving the viewer.
        var status = await Permissions.RequestAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
        {
            throw new InvalidOperationException("Para sacar la foto hace falta el permiso de camara.");
        }

        var photo = await MediaPicker.Default.CapturePhotoAsync();
        return photo is null ? null : await ReadAsync(photo);
    }

    public async Task<IReadOnlyList<AttachmentInput>> PickPhotosAsync()
    {
        // The selection limit matches the 10-file cap of a receipt, so the gallery cannot hand
        // over more than PrepareAsync accepts.
        var photos = await MediaPicker.Default.PickPhotosAsync(
            new MediaPickerOptions { SelectionLimit = AttachmentRules.MaxFilesPerAttachment });
        return await ReadAllAsync(photos);
    }

    public async Task<IReadOnlyList<AttachmentInput>> PickFilesAsync()
    {
        var files = await FilePicker.Default.PickMultipleAsync(new PickOptions
        {
            FileTypes = ImagesAndPdf
        });
        return await ReadAllAsync(files);
    }

    private static async Task<IReadOnlyList<AttachmentInput>> ReadAllAsync(IEnumerable<FileResult>? files)
    {
        var inputs = new List<AttachmentInput>();
        // A null collection means the picker was dismissed and gives an empty list. Null entries
        // are skipped.
        foreach (var file in files ?? [])
        {
            if (file is not null)
            {
                inputs.Add(await ReadAsync(file));
            }
        }
        return inputs;
    }

    private static async Task<AttachmentInput> ReadAsync(FileResult file)
    {
        await using var stream = await file.OpenReadAsync();
        return await ReadStreamAsync(file.FileName, stream);
    }

    /// <summary>
    /// Aparte de <see cref="ReadAsync"/> para poder probarlo sin una cuenta de Maui en medio.
    /// </summary>
    public static async Task<AttachmentInput> ReadStreamAsync(string fileName, Stream stream)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(chunk)) > 0)
        {
            // The check runs before writing, so the buffer never grows past MaxInputBytes. A file
            // of exactly 40 MB is accepted, and one byte more throws.
            if (buffer.Length + read > MaxInputBytes)
            {
                throw new InvalidOperationException($"\"{fileName}\" es demasiado grande.");
            }
            buffer.Write(chunk, 0, read);
        }
        // The whole file ends up in a single array. Its size is bounded by the check above.
        return new AttachmentInput(fileName, buffer.ToArray());
    }

    // En Windows la MIME no sirve: el selector de archivos pide las extensiones.
    private static readonly FilePickerFileType ImagesAndPdf = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        [DevicePlatform.Android] = new[] { "image/*", "application/pdf" },
        [DevicePlatform.WinUI] = new[] { ".jpg", ".jpeg", ".png", ".heic", ".pdf" }
    });
}
