using System.Net;

namespace GALTADOR.Launcher.Core;

public sealed class LauncherApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
