/*
 * Checks the chaining helpers on results. A step runs only after a success, and a failure passes
 * through unchanged. A recovery step can replace a failure, either any failure or only one whose
 * error matches. Values and codes carry through to the final result. Lists of results aggregate
 * into one outcome with the success values and errors gathered.
 */
using System.Linq;
using System.Threading.Tasks;
using Unity.Licensing.Infrastructure;
using Xunit;

namespace Unity.Licensing.Client.Tests.Foundation
{
    public class ResultExtensionsTests
    {
        [Fact]
        public async Task OnSuccess_RunsTheNextStepOnlyAfterASuccess()
        {
            // Counts how many chained steps actually ran.
            var steps = 0;
            // Ok lets the step run, so the chain ends with the step's own failure.
            var chained = Result.Ok().OnSuccess(() => { steps++; return Result.Fail("second step failed"); });
            // Fail skips the step, and the first error passes through unchanged.
            var stopped = Result.Fail("first step failed").OnSuccess(() => { steps++; return Result.Ok(); });

            Assert.Equal("second step failed", chained.Error);
            Assert.Equal("first step failed", stopped.Error);
            // One, because only the lambda chained onto Ok ran.
            Assert.Equal(1, steps);

            var asyncChained = await Task.FromResult(Result.Ok()).OnSuccessAsync(() => Task.FromResult(Result.Fail("async step failed")));
            var asyncStopped = await Task.FromResult(Result.Fail("not run")).OnSuccessAsync(() => Task.FromResult(Result.Ok()));
            Assert.Equal("async step failed", asyncChained.Error);
            Assert.Equal("not run", asyncStopped.Error);
        }

        [Fact]
        public async Task OnSuccessAndOnFailure_WithCode_PassTheValueOrTheFailureOn()
        {
            // 21 is doubled to 42, and the code comes from the step's result (201), not the
            // input's (200).
            var doubled = await Task.FromResult(Result.Ok(21, 200)).OnSuccess(v => Task.FromResult(Result.Ok(v * 2, 201)));
            Assert.Equal((42, 201), (doubled.Value, doubled.Code));

            // The failure skips the step and keeps both code 404 and its message.
            var failed = await Task.FromResult(Result.Fail<int>(404, "missing")).OnSuccess(v => Task.FromResult(Result.Ok(v, 200)));
            Assert.Equal((false, 404, "missing"), (failed.Success, failed.Code, failed.Error));

            // OnFailure receives the failed result; here it turns code 500 into a successful value
            // of 500.
            var recovered = await Task.FromResult(Result.Fail<int>(500, "down")).OnFailure(r => Task.FromResult(Result.Ok(r.Code, 200)));
            Assert.Equal((true, 500), (recovered.Success, recovered.Value));
        }

        [Theory]
        [InlineData("Lease token not found.", "not found", true)]
        [InlineData("Lease token not found.", "expired", false)]
        public void OnFailureFor_RecoversOnlyTheNamedError(string error, string handledError, bool recovered)
        {
            // A handled text of "not found" is enough to match "Lease token not found." and
            // recover, while "expired" is not, so that failure stays.
            var result = Result.Fail(error).OnFailureFor(handledError, Result.Ok);

            Assert.Equal(recovered, result.Success);
            // Without recovery, the result still reports the original error.
            Assert.Equal(!recovered, result.HasError(error));
        }

        [Fact]
        public void WithValueAndWithCode_KeepTheOutcome()
        {
            // WithCode takes the first code on success (200) and the second on failure, so failed
            // gets 403.
            var ok = Result.Ok().WithValue("token").WithCode(200, 400);
            var failed = Result.Fail("refused").WithValue("token").WithCode(200, 403);

            Assert.Equal((true, 200, "token"), (ok.Success, ok.Code, ok.Value));
            Assert.Equal((false, 403, "refused"), (failed.Success, failed.Code, failed.Error));
            // A failed result has no value even after WithValue.
            Assert.Null(failed.Value);
        }

        [Fact]
        public void Aggregation_CollectsSuccessValuesAndErrors()
        {
            var results = new Result<int>[] { Result.Ok(1), Result.Fail<int>("two failed"), Result.Ok(3) };

            // AllSuccess fails if any one result fails, yet still gathers the success values 1 and
            // 3 and every error.
            var all = results.AllSuccess();
            Assert.False(all.Success);
            Assert.Equal(new[] { 1, 3 }, all.SuccessValues);
            Assert.Equal(new[] { "two failed" }, all.Errors);

            // One success among the results is enough.
            var any = results.AnySuccess("none");
            Assert.True(any.Success);

            // With no success at all, the given message becomes the error.
            var noneSucceeded = results.Where(r => !r.Success).AnySuccess("none");
            Assert.Equal((false, "none"), (noneSucceeded.Success, noneSucceeded.Error));

            // The untyped overload with no message keeps each result's error, in order.
            var untyped = new[] { Result.Fail("a"), Result.Fail("b") }.AnySuccess();
            Assert.False(untyped.Success);
            Assert.Equal(new[] { "a", "b" }, untyped.Errors);
        }
    }
}
