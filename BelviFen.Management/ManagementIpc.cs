/*
 * Sends one operation to a local named-pipe server as a single line of JSON and reads back a
 * single JSON line as the response. A failed response becomes a ManagementException carrying its
 * user and technical messages. A successful one has its result deserialized into the caller's
 * type. Each call opens and disposes its own connection, so calls share only the pipe name.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
namespace BelviFen.Management;
public sealed record ManagementRequest(string Operation, JsonElement Payload);
public sealed record ManagementResponse(bool Success, JsonElement? Result, string? UserMessage = null, string? TechnicalDetails = null);
public sealed class ManagementPipeClient
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    private string _pipeName;
    public ManagementPipeClient(string pipeName = "BelviFen.Management")
    {
        _pipeName = pipeName;
    }
    public async Task<TResponse?> SendAsync<TRequest, TResponse>(string operation, TRequest payload, CancellationToken cancellationToken = default)
    {
        await using var pipe = new NamedPipeClientStream(
            ".",
            _pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        // Waits at most 5000 ms for the server to accept the connection, then gives up with an
        // exception.
        await pipe.ConnectAsync(5000, cancellationToken).ConfigureAwait(false);
        // Writing UTF-8 without a byte-order mark keeps the first line pure JSON. AutoFlush sends
        // the request before the read below waits for the reply.
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true)
        {
            AutoFlush = true
        };
        using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
        // The payload is first turned into a JsonElement so it nests inside the request. Web
        // defaults use camelCase property names.
        await writer.WriteLineAsync(JsonSerializer.Serialize(new ManagementRequest(operation, JsonSerializer.SerializeToElement(payload, Options)), Options)).ConfigureAwait(false);
        // A null line means the server closed the pipe before replying.
        var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false)
                   ?? throw new IOException("Service zamknął IPC bez odpowiedzi.");
        var response = JsonSerializer.Deserialize<ManagementResponse>(line, Options)
                      ?? throw new InvalidDataException("Nieprawidłowa odpowiedź IPC.");
        if (!response.Success)
        {
            throw new ManagementException(response.UserMessage ?? "Operacja nie powiodła się.", response.TechnicalDetails);
        }
        if (response.Result is null)
        {
            throw new InvalidDataException("Odpowiedź IPC nie zawiera wyniku.");
        }
        // A JSON null result also throws, so callers never receive null from a successful call.
        return JsonSerializer.Deserialize<TResponse>(response.Result.Value.GetRawText(), Options)
               ?? throw new InvalidDataException("Nie można zdeserializować wyniku IPC.");
    }
}
public sealed class ManagementException(string message, string? technicalDetails) : Exception(message)
{
    public string? TechnicalDetails { get; } = technicalDetails;
}
