using System.Collections.Generic;

namespace Unity.Licensing.Ipc.Messages
{
    /// <summary>
    /// A response that carries one result per item of the request.
    /// </summary>
    public class MultiStatusResponse<T> : Response
    {
        public IEnumerable<T> Results { get; set; }
    }
}
