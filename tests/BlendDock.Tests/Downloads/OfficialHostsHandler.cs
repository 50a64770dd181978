using System.Net;
using System.Text;

namespace BlendDock.Tests.Downloads;

/// <summary>
/// Stands in for the official Blender hosts, which can't be reached here: answers each https
/// address the test serves with its bytes, and any other with 404 Not Found.
/// </summary>
internal sealed class OfficialHostsHandler : HttpMessageHandler
{
    private readonly Dictionary<string, (byte[] Body, string MediaType)> files = new();

    public void Serve(string uri, string text, string mediaType = "text/html") => Serve(uri, Encoding.UTF8.GetBytes(text), mediaType);

    public void Serve(string uri, byte[] body, string mediaType) => files[new Uri(uri).AbsoluteUri] = (body, mediaType);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (!files.TryGetValue(request.RequestUri!.AbsoluteUri, out var file))
        {
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
        }

        var content = new ByteArrayContent(file.Body);
        content.Headers.ContentType = new(file.MediaType);
        return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = content });
    }
}
