/*
 * Models an operation's outcome as an immutable success flag plus error text, with subclasses
 * adding a typed Value, an integer Code, or both. Constructors are protected, so instances come
 * from the static factories. Successes made by these factories carry an empty Error, and failures
 * carry the given message. The generic factories choose the subclass: Fail<T>(message) gives a
 * Result<T> with no code, while every generic Ok returns a ResultWithCode<T>.
 */
namespace Unity.Licensing.Infrastructure
{
    public class Result
    {
        public bool Success { get; private set; }
        public string Error { get; private set; }

        protected Result(bool success, string error)
        {
            Error = error;
            Success = success;
        }

        public static Result Fail(string message)
        {
            return new Result(false, message);
        }

        public static Result Fail(string message, Result innerResult)
        {
            // Joins the messages with a colon, e.g. "Save failed" and an inner "disk full" give
            // "Save failed:disk full"; a null inner gives "Save failed:".
            return new Result(false, $"{message}:{innerResult?.Error}");
        }

        public static Result Ok()
        {
            return new Result(true, string.Empty);
        }

        /// <summary>
        /// On failure Value is default unless a value is passed, so callers should check Success
        /// before reading it.
        /// </summary>
        public static Result<T> Fail<T>(string message, T value = default(T))
        {
            return new Result<T>(value, false, message);
        }

        /// <summary>
        /// Without an explicit code, a success is stamped with 200.
        /// </summary>
        public static ResultWithCode<T> Ok<T>(T value)
        {
            return new ResultWithCode<T>(value, true, 200, string.Empty);
        }

        /// <summary>
        /// Keeps Success, Code and Error but drops the Value.
        /// </summary>
        public static ResultWithCode From<T>(ResultWithCode<T> result)
        {
            return new ResultWithCode(result.Success, result.Code, result.Error);
        }

        public static ResultWithCode<T> Fail<T>(int code, string message, T value = default(T))
        {
            return new ResultWithCode<T>(value, false, code, message);
        }

        public static ResultWithCode<T> Ok<T>(T value, int code)
        {
            return new ResultWithCode<T>(value, true, code, string.Empty);
        }
    }

    public class Result<T> : Result
    {
        public T Value { get; private set; }

        protected internal Result(T value, bool success, string error)
            : base(success, error)
        {
            Value = value;
        }
    }

    public class ResultWithCode : Result
    {
        public int Code { get; }

        protected internal ResultWithCode(bool success, int code, string error)
            : base(success, error)
        {
            Code = code;
        }

        public static ResultWithCode Ok(int code)
        {
            return new ResultWithCode(true, code, string.Empty);
        }

        public static ResultWithCode Fail(int code, string message)
        {
            return new ResultWithCode(false, code, message);
        }
    }

    public class ResultWithCode<T> : Result<T>
    {
        public int Code { get; }

        protected internal ResultWithCode(T value, bool success, int code, string error)
            : base(value, success, error)
        {
            Code = code;
        }
    }
}
