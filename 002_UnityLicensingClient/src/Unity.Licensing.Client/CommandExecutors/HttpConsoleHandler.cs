/*
 * Logs failed HTTP exchanges to a text writer from within a message handler pipeline, and passes
 * other responses through untouched. Send failures become a synthetic 503 response instead of an
 * exception. For error responses, the body is read and printed, either as a formatted problem
 * description or as raw text. The body is then re-attached so that callers can still read it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Unity.Licensing.Infrastructure;

namespace Unity.Licensing.Client.CommandExecutors;

internal class HttpConsoleHandler : DelegatingHandler
{
    private readonly TextWriter m_Output;

    public HttpConsoleHandler(TextWriter output)
    {
        m_Output = output;
    }

    public HttpConsoleHandler(TextWriter output, HttpMessageHandler innerHandler)
        : base(innerHandler)
    {
        m_Output = output;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        HttpResponseMessage response;
        try
        {
            response = await base.SendAsync(request, cancellationToken);
        }
        catch (HttpRequestException hre)
        {
            m_Output.WriteLine($"An error occurred while sending request to {request.RequestUri}: {hre.InnerException?.Message ?? hre.Message}");
            // Callers get a failed status to check instead of an exception; this response carries
            // no body.
            return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        }

        // Any status below 400 passes through unlogged, so a 302 or 304 is returned as is.
        if (response.IsSuccessStatusCode || (int)response.StatusCode < 400)
        {
            return response;
        }

        //if there is an error, write the problem to output.
        m_Output.WriteLine($"Error [{response.StatusCode:D} {response.ReasonPhrase}] received from: {request.RequestUri}");
        if (response.Content is null)
        {
            return response;
        }

        // Reading the body consumes it, so the body is rebuilt from this string before returning.
        var content = await response.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(content))
        {
            return response;
        }

        try
        {
            var problemDetails = JsonConvert.DeserializeObject<ProblemDetails>(content);
            // A body that parses but has no title, such as "{}", falls through to the raw output.
            if (problemDetails is not null && !string.IsNullOrWhiteSpace(problemDetails.Title))
            {
                m_Output.WriteLine("[" + problemDetails + "]");
            }
            else
            {
                m_Output.WriteLine(content);
            }
        }
        catch (JsonException)
        {
            // response was not a valid ProblemDetails object
            m_Output.WriteLine(content);
        }
            
        //update response to include content as it's written to the output.
        response.Content = new StringContent(content, Encoding.UTF8, response.Content.Headers.ContentType?.MediaType);

        return response;
    }
}
