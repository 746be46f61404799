namespace Unity.Licensing.Ipc
{
    /// <summary>
    /// Response codes of the IPC layer itself (sent as <see cref="Messages.Response.ResponseCode"/>),
    /// on the HTTP pattern the controllers use too.
    /// </summary>
    public enum IpcResponseCode
    {
        /// <summary>The request has no message type.</summary>
        BadRequest = 400,

        /// <summary>The request could not be read as a known message.</summary>
        UnknownMediaType = 415,

        /// <summary>The response could not be serialized.</summary>
        UnsupportedSerialization = 406,

        /// <summary>The response could not be sent; the client never receives this code (it is logged only).</summary>
        NotSent = 499,

        /// <summary>A controller failed with an exception.</summary>
        UnexpectedError = 500,

        /// <summary>No controller handles this message type.</summary>
        NoResponse = 501
    }
}
