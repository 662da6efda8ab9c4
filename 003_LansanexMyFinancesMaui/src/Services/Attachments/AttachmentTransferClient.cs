using System.Net.Http.Headers;

namespace Lansanex.MyFinances.Maui.Services.Attachments;

/// <summary>
/// El envio de un archivo y la bajada de uno, a mano. El paso por <c>HttpClient</c> del cliente
/// generado no sirve en ninguno de los dos: ni el cuerpo crudo ni la respuesta como stream se
/// pueden leer ahi.
/// </summary>
public sealed class AttachmentTransferClient
{
    /// <summary>
    /// Un archivo cerca del tope por una linea lenta se tiene que poder.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    private readonly HttpClient http;

    public AttachmentTransferClient(HttpClient http)
    {
        this.http = http;
    }

    public async Task<HttpResponseMessage> UploadAsync(
        Guid fileId, byte[] content, string contentType, string accessToken, CancellationToken ct)
    {
        var body = new ByteArrayContent(content);
        body.Headers.ContentType = new MediaTypeHeaderValue(contentType);

        var request = new HttpRequestMessage(HttpMethod.Put, ContentPath(fileId)) { Content = body };
        // The token is set per request, not as a default header, so the shared HttpClient is never
        // modified.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        // The response is returned without checking its status. The caller must inspect it and
        // dispose it.
        return await http.SendAsync(request, ct);
    }

    public async Task<HttpResponseMessage> DownloadAsync(Guid fileId, string accessToken, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, ContentPath(fileId));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        return await http.SendAsync(request, ct);
    }

    /// <summary>
    /// Format "D" writes the id as 36 characters with hyphens.
    /// </summary>
    private static string ContentPath(Guid fileId) => $"api/attachment-files/{fileId:D}/content";
}
