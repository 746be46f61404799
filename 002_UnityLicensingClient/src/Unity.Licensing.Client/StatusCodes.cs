namespace Unity.Licensing.Client
{
    /// <summary>
    /// HTTP-like status codes used in IPC responses.
    /// </summary>
    public static class StatusCodes
    {
        public const int OK = 200;
        public const int MultiStatus = 207;
        public const int UnsupportedMediaType = 415;
        public const int InternalServerError = 500;
    }
}
