using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Unity.Licensing.Client.Analytics
{
    /// <summary>
    /// Records each HTTP request of <typeparamref name="TConsumer"/> as an analytics span: the request method, host and path,
    /// and the answer status (or the error when no answer came).
    /// </summary>
    public class AnalyticHttpHandler<TConsumer> : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            using var span = LicensingClientAnalytics.StartSpan(LicensingClientAnalytics.HttpRequestName);
            span?.SetTag("consumer", typeof(TConsumer).Name);
            span?.SetTag("method", request.Method.Method);
            span?.SetTag("host", request.RequestUri?.Host);
            span?.SetTag("path", request.RequestUri?.AbsolutePath);

            try
            {
                var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
                span?.SetTag("statusCode", (int)response.StatusCode);
                if (!response.IsSuccessStatusCode)
                {
                    span?.SetStatus(ActivityStatusCode.Error, response.ReasonPhrase);
                }

                return response;
            }
            catch (Exception e)
            {
                span?.SetStatus(ActivityStatusCode.Error, e.Message);
                throw;
            }
        }
    }
}
