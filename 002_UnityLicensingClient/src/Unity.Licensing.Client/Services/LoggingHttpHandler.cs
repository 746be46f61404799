using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;

namespace Unity.Licensing.Client.Services;

/// <summary>
/// This is a simple wrapper to help us log HTTP messages in an less painful way
/// as you can't read the entire content of a request message or response without getting in
/// all sorts of problems.
/// It obviously burns up a little more memory to do what it does, but it also allows
/// us to have a reliable way to log the proper information we require.
/// </summary>
public class LoggingHttpHandler<TConsumer> : DelegatingHandler
{
    private readonly ILogger m_Logger;

    public LoggingHttpHandler(ILoggerFactory loggerFactory)
    {
        m_Logger = loggerFactory.CreateLogger(GetLoggerName());
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var requestContent = string.Empty;
        if (request.Content != null)
        {
            // The body is read into a string before sending so it can appear in the send, failure
            // and response log entries. A request without content logs an empty string.
            requestContent = await request.Content.ReadAsStringAsync(cancellationToken);
        }

        HttpResponseMessage response;

        try
        {
            m_Logger.LogDebug("Sending request:[{request.Method} | {request.RequestUri} | {RequestContent}]", request.Method, request.RequestUri, requestContent);
            response = await base.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            m_Logger.LogError(exception, "/!\\ Exception caught while sending request: [{request.Method} | {request.RequestUri} | {RequestContent}]", request.Method, request.RequestUri, requestContent);
            // Rethrows after logging, so the caller still sees the original exception and no
            // response is logged.
            throw;
        }

        // Non-success status codes log at Warning so they show up without Debug logging.
        var logLevel = response.IsSuccessStatusCode ? LogLevel.Debug : LogLevel.Warning;
        
        var responseContent = await response.Content.ReadAsStringAsync(cancellationToken);
        // Write out the response to the log
        m_Logger.Log(logLevel, "Handled response: [{response.StatusCode:D} | {response.ReasonPhrase} | {ResponseContent}] from request: [{request.Method} | {request.RequestUri} | {RequestContent}]", 
            response.StatusCode, 
            response.ReasonPhrase, 
            responseContent, 
            request.Method,
            request.RequestUri,
            requestContent
            );

        return response;
    }

    /// <summary>
    /// The logger category is the consumer type's name plus ".HttpRequests", for example
    /// "ReplicationService.HttpRequests".
    /// </summary>
    internal static string GetLoggerName() => typeof(TConsumer).Name + ".HttpRequests";
}
