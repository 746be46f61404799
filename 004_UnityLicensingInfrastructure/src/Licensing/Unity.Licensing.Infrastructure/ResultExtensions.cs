/*
 * Chains Result-returning steps: each OnSuccess variant runs the next step only when the previous
 * result succeeded and otherwise returns the failure unchanged, while OnFailure variants run only
 * on failure to log, recover or substitute. WithValue and WithCode convert between the result
 * kinds from Result.cs. AllSuccess and AnySuccess fold a collection of results into an aggregate
 * that keeps every sub-result and exposes their errors and successful values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Unity.Licensing.Infrastructure
{
    public static class ResultExtensions
    {
        public static Result<T> OnSuccess<T>(this Result<T> result, Func<T, Result> func)
        {
            if (result.Success)
            {
                // The step's return is cast to Result<T>, so it must return a Result<T> or
                // subclass; a plain Result throws InvalidCastException here.
                return (Result<T>)func(result.Value);
            }

            return result;
        }

        public static Result OnSuccess(this Result result, Func<Result> func)
        {
            if (result.Success)
            {
                return func();
            }

            return result;
        }

        public static async Task<Result> OnSuccessAsync(this Task<Result> inputTask, Func<Task<Result>> func)
        {
            // The next step is not invoked until the input task completes, so steps run one after
            // another.
            var result = await inputTask;
            if (result.Success == false)
            {
                return result;
            }

            return await func();
        }

        public static async Task<ResultWithCode<T>> OnSuccess<T>(this Task<ResultWithCode<T>> resultTask, Func<T, Task<ResultWithCode<T>>> func)
        {
            // Since the method is async, these ArgumentNullExceptions surface when the returned
            // task is awaited, not at the call.
            if (resultTask == null)
            {
                throw new ArgumentNullException(nameof(resultTask));
            }
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            // ConfigureAwait(false) lets the step run without the caller's synchronization
            // context, unlike OnSuccessAsync and OnFailureAsync, which resume on it.
            var result = await resultTask.ConfigureAwait(false);
            return result.Success ? await func(result.Value).ConfigureAwait(false) : result;
        }

        public static Result<T> OnFailure<T>(this Result<T> result, Func<T, Result> func)
        {
            if (result.Success == false)
            {
                // The failed result's Value, usually default, is handed to the step, and the same
                // Result<T> cast rule applies.
                return (Result<T>)func(result.Value);
            }

            return result;
        }

        public static Result OnFailureFor(this Result result, string Error, Func<Result> func)
        {
            if (result.Success)
                return result;

            // Matching is an ordinal substring test, e.g. Error "timeout" matches "Save
            // failed:timeout".
            if (result.Error.Contains(Error))
                return func();

            return result;
        }


        public static Result OnFailure(this Result result, Action<Result> action)
        {
            if (result.Success == false)
            {
                // Only runs the action for its side effect; the same instance is returned so the
                // chain continues with the failure.
                action(result);
            }

            return result;
        }

        public static async Task<ResultWithCode<T>> OnFailure<T>(this Task<ResultWithCode<T>> resultTask, Func<ResultWithCode<T>, Task<ResultWithCode<T>>> func)
        {
            if (resultTask == null)
            {
                throw new ArgumentNullException(nameof(resultTask));
            }
            if (func == null)
            {
                throw new ArgumentNullException(nameof(func));
            }

            var result = await resultTask.ConfigureAwait(false);
            // The handler receives the whole failed result, including Code and Error, and its
            // returned result replaces it.
            return result.Success ? result : await func(result).ConfigureAwait(false);
        }

        public static async Task<Result> OnFailureAsync(this Task<Result> inputTask, Func<Result, Task<Result>> func)
        {
            var result = await inputTask;
            return result.Success == false ? await func(result) : result;
        }

        public static bool HasError(this Result result, string error)
        {
            // Any successful result is false before its Error is examined.
            return result.Success == false && result.Error.Contains(error);
        }

        public static Result<T> WithValue<T>(this Result result, T value)
        {
            // On failure the given value is dropped and Value is default; on success the result is
            // a ResultWithCode<T> with code 200.
            return result.Success == false ? Result.Fail<T>(result.Error) : Result.Ok(value);
        }

        /// <summary>
        /// Marks a result<T> with a code
        /// </summary>
        public static ResultWithCode<T> WithCode<T>(this Result<T> result, int successCode, int failCode)
        {
            // Example: a failed Result<T> with "not found" and WithCode(200, 404) becomes code 404
            // with default Value; a success becomes code 200 keeping its value.
            return result.Success == false
                ? Result.Fail<T>(failCode, result.Error)
                : Result.Ok(result.Value, successCode);
        }

        public static AggregatedResults<T> AllSuccess<T>(this IEnumerable<Result<T>> subResults, string errorMessage = null)
        {
            // Materializes the sequence once so it is not enumerated twice; an array is reused
            // without copying.
            var results = subResults as Result<T>[] ?? subResults.ToArray();
            // An empty collection passes All, so AllSuccess of nothing succeeds.
            if (results.All(r => r.Success) == false)
            {
                return new AggregatedResults<T>(false, errorMessage ?? "At least one sub-result wasn't a success", results);
            }
            // Successful aggregates carry a null Error, not the empty string that Result.Ok uses.
            return new AggregatedResults<T>(true, null, results);
        }

        public static AggregatedResults AnySuccess(this IEnumerable<Result> subResults, string errorMessage = null)
        {
            var results = subResults as Result[] ?? subResults.ToArray();
            // An empty collection fails Any, so AnySuccess of nothing is a failure with the
            // default message.
            if (results.Any(r => r.Success) == false)
            {
                return new AggregatedResults(false, errorMessage ?? "All sub-results failed", results);
            }
            return new AggregatedResults(true, null, results);
        }

        public static AggregatedResults<T> AnySuccess<T>(this IEnumerable<Result<T>> subResults, string errorMessage = null)
        {
            var results = subResults as Result<T>[] ?? subResults.ToArray();
            if (results.Any(r => r.Success) == false)
            {
                return new AggregatedResults<T>(false, errorMessage ?? "All sub-results failed", results);
            }
            return new AggregatedResults<T>(true, null, results);
        }

        public static AggregatedResultsWithCode<T> AnySuccessWithCode<T>(this IEnumerable<Result<T>> subResults, string errorMessage = null)
        {
            // Reuses the generic AnySuccess check, then rewraps its outcome and sub-results in the
            // coded aggregate type.
            var results = AnySuccess(subResults, errorMessage);
            return AggregatedResultsWithCode<T>.FromAggregateResult(results);
        }
    }

    /// <summary>
    /// Combination of multiple results together
    /// </summary>
    public class AggregatedResults : Result
    {
        /// <summary>
        /// Copies the sub-results into its own list, so later changes to the source sequence do not
        /// reach Results.
        /// </summary>
        internal AggregatedResults(bool success, string error, IEnumerable<Result> subResults)
            : base(success, error)
        {
            Results = new List<Result>(subResults);
        }

        public ICollection<Result> Results { get; }

        /// <summary>
        /// If this is an unsuccessful result, list all of the errors from the sub-results
        /// </summary>
        public IEnumerable<string> Errors => Results.Where(r => r.Success == false).Select(r => r.Error);
    }

    /// <summary>
    /// Combination of multiple results together
    /// </summary>
    public class AggregatedResults<T> : Result
    {
        internal AggregatedResults(bool success, string error, IEnumerable<Result<T>> subResults)
            : base(success, error)
        {
            Results = new List<Result<T>>(subResults);
        }

        public ICollection<Result<T>> Results { get; }
        
        /// <summary>
        /// Re-evaluated on every enumeration, yielding values only from successful sub-results in
        /// their original order.
        /// </summary>
        public IEnumerable<T> SuccessValues => Results.Where(r => r.Success).Select(r => r.Value);

        /// <summary>
        /// If this is an unsuccessful result, list all of the errors from the sub-results
        /// </summary>
        public IEnumerable<string> Errors => Results.Where(r => r.Success == false).Select(r => r.Error);
    }

    public class AggregatedResultsWithCode<T> : AggregatedResults<T>
    {
        public static AggregatedResultsWithCode<T> FromAggregateResult(AggregatedResults<T> aggregatedResults)
        {
            // The sub-result collection passed here is copied again by the base constructor.
            return new AggregatedResultsWithCode<T>(aggregatedResults.Success, aggregatedResults.Error, aggregatedResults.Results);
        }

        internal AggregatedResultsWithCode(bool success, string error, IEnumerable<Result<T>> subResults)
            : base(success, error, subResults)
        {
        }

        /// <summary>
        /// Builds a new list on each access, and every sub-result must be a ResultWithCode&lt;T&gt;
        /// or the cast throws InvalidCastException.
        /// </summary>
        public ICollection<ResultWithCode<T>> ResultsWithCode => Results.Cast<ResultWithCode<T>>().ToList();
    }
}
