/*
 * Tests the orchestrator's lease tracking, along with Transaction, AsyncTimer and Scheduler, in
 * process with fake floating-licensing and replication services. Track plants leases directly in
 * the orchestrator's tracked-lease map, and the tests then read back which tokens the fake service
 * was asked to return. The timer and scheduler tests count ticks with Interlocked and poll with
 * WaitUntil, which allows each condition about two seconds.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Unity.Licensing.Client.Communication;
using Unity.Licensing.Client.Services;
using Unity.Licensing.Infrastructure;
using Unity.Licensing.Server.Shared;
using Unity.Licensing.Server.Shared.Contracts;
using Xunit;

namespace Unity.Licensing.Client.Tests.Server
{
    /// <summary>
    /// The services the server rests on, in process: lease tracking of the orchestrator, transactions, timers.
    /// </summary>
    public class ServiceRulesTests
    {
        /// <summary>
        /// xUnit creates a new test-class instance for every test, so this fake's answer and its
        /// Returned list start fresh each time.
        /// </summary>
        private readonly FakeFloatingLicensingService m_Floating = new FakeFloatingLicensingService();

        /// <summary>
        /// Rows: a 201 that is granted and replicated succeeds with 201, and a 409 refusal is
        /// forwarded as is. An unlisted 503 becomes 502. A granted lease whose replication fails
        /// gives 500 but is still tracked.
        /// </summary>
        [Theory]
        [InlineData(201, true, true, 201)]
        [InlineData(409, false, true, 409)]
        [InlineData(503, false, true, 502)]
        [InlineData(201, true, false, 500)]
        public async Task BorrowLicenseLease_TracksTheBorrowLease_AndForwardsOnlyKnownServerCodes(int serverCode, bool granted, bool replicated, int responseCode)
        {
            var orchestrator = NewOrchestrator(replicated);
            m_Floating.BorrowAnswer = granted
                ? Result.Ok(new LicenseLease(LicenseLeaseState.Active, "borrow-1", DateTime.UtcNow.AddDays(3)), serverCode)
                : Result.Fail<LicenseLease>(serverCode, "refused by the server");

            var result = await orchestrator.BorrowLicenseLease(3);

            Assert.Equal((granted && replicated, responseCode), (result.Success, result.Code));
            // The lease the fake answered as borrow-1 must be found under BORROW-1, so a grant is
            // tracked whether or not replication succeeded.
            Assert.Equal(granted, orchestrator.m_TrackedLeasesByToken.TryGetValue("BORROW-1", out var tracked));
            // The tracked lease is typed Borrow even though the fake's answer was built without a
            // lease type.
            Assert.Equal(granted ? LeaseType.Borrow : null, tracked?.Lease.LeaseType);
        }

        /// <summary>
        /// unknown is not tracked at all, and floating-1 is tracked but is not a borrow. The fake
        /// refuses borrow-refused and throws on borrow-throws. Only borrow-1 returns cleanly.
        /// </summary>
        [Theory]
        [InlineData("unknown", LicensingOrchestrator.ErrorLeaseTokenNotFound)]
        [InlineData("floating-1", LicensingOrchestrator.ErrorLeaseNotBorrowType)]
        [InlineData("borrow-refused", LicensingOrchestrator.ErrorLeaseReturnFailed)]
        [InlineData("borrow-throws", LicensingOrchestrator.ErrorLeaseReturnException)]
        [InlineData("borrow-1", null)]
        public void TryReturnBorrowLicense_ReturnsOnlyATrackedBorrowLease(string token, string error)
        {
            var orchestrator = NewOrchestrator();
            Track(orchestrator, "floating-1", LeaseType.Floating);
            foreach (var borrow in new[] { "borrow-refused", "borrow-throws", "borrow-1" })
            {
                Track(orchestrator, borrow, LeaseType.Borrow);
            }

            var returned = orchestrator.TryReturnBorrowLicense(token, out var errorMessage);

            Assert.Equal((error == null, error), (returned, errorMessage));
            // The fake records every borrow token it was asked to return except the one that
            // throws. Tokens refused before the call never reach it.
            Assert.Equal(token.StartsWith("borrow") && !token.EndsWith("throws") ? new[] { token } : new string[0], m_Floating.Returned);
        }

        [Fact]
        public void TryReturnLicense_ReturnsTheFloatingLeasesWhenTheLastEditorSessionEnds_AndKeepsBorrowLeases()
        {
            var orchestrator = NewOrchestrator();
            var floatingToken = "floating-" + Guid.NewGuid().ToString("N");
            Track(orchestrator, floatingToken, LeaseType.Floating);
            Track(orchestrator, "borrow-1", LeaseType.Borrow);
            var first = new PipeContext();
            var last = new PipeContext();
            // Two handshakes with no user agent each open a session, with its own SessionId.
            Assert.True(orchestrator.OnClientHandshakeSuccess(first, null).Success);
            Assert.True(orchestrator.OnClientHandshakeSuccess(last, null).Success);

            // Ending the first of two sessions, or an unknown session id, returns nothing and
            // answers false.
            Assert.False(orchestrator.TryReturnLicense(first.SessionId));
            Assert.False(orchestrator.TryReturnLicense("not-an-editor-session"));
            Assert.Empty(m_Floating.Returned);
            // Ending the last session returns only the floating lease, so borrow-1 stays tracked.
            Assert.True(orchestrator.TryReturnLicense(last.SessionId));
            Assert.Equal(new[] { floatingToken }, m_Floating.Returned);
        }

        [Fact]
        public void Transaction_RunsAlone_AndOneThatCannotWaitRunsNothing()
        {
            var runs = new List<string>();
            // While first exists but has not executed, second, which is built without a wait time,
            // reports Success but runs nothing. first still runs, and third runs after first is
            // disposed.
            using (var first = new Transaction(() => Run(runs, "first"), 10_000))
            {
                using var second = new Transaction(() => Run(runs, "second"));

                Assert.True(second.Execute().Success);
                Assert.True(first.Execute().Success);
            }

            using var third = new Transaction(() => Run(runs, "third"), 10_000);
            third.Execute();

            Assert.Equal(new[] { "first", "third" }, runs);
        }

        [Fact]
        public async Task AsyncTimer_RepeatsByTheHandlerDelay_StopsOnNeverOrStopOrAFault_AndRestarts()
        {
            var ticks = 0;
            // Every third tick answers Never, so the timer stops after ticks 3 and 6. Every other
            // tick asks for another run in 5 ms.
            using var timer = new AsyncTimer(_ => Task.FromResult(Interlocked.Increment(ref ticks) % 3 == 0 ? AsyncTimer.Never : TimeSpan.FromMilliseconds(5)));
            var endlessTicks = 0;
            using var endless = new AsyncTimer(_ => Tick(ref endlessTicks));

            timer.Start();
            await WaitUntil(() => ticks == 3 && timer.State == AsyncTimer.TimerState.Stopped);
            // Restart continues the count from 4, so the next stop comes at tick 6.
            timer.Restart();
            await WaitUntil(() => ticks == 6 && timer.State == AsyncTimer.TimerState.Stopped);
            endless.Start();
            await WaitUntil(() => endlessTicks >= 2);
            endless.Stop();
            var ticksAtStop = endlessTicks;
            await Task.Delay(50);

            Assert.Equal(AsyncTimer.TimerState.Stopped, endless.State);
            // Stop may let a tick that is already running finish, so at most one extra tick is
            // allowed.
            Assert.InRange(endlessTicks, ticksAtStop, ticksAtStop + 1);

            var failingTicks = 0;
            // The first tick throws, and the timer moves to Stopped instead of failing. A second
            // Start then runs a tick again.
            using var failing = new AsyncTimer(_ => Interlocked.Increment(ref failingTicks) == 1 ? throw new InvalidOperationException("first tick fails") : Task.FromResult(AsyncTimer.Never));
            failing.Start();
            await WaitUntil(() => failing.State == AsyncTimer.TimerState.Stopped);
            failing.Start();
            await WaitUntil(() => failingTicks == 2);
        }

        [Fact]
        public async Task Scheduler_ReschedulesByTheTickerAnswer_RetriesAfterAFault_AndStopsOnNeverOrDispose()
        {
            var ticks = 0;
            // Tick 1 throws, ticks 2 and 3 ask for 5 ms, and tick 4 answers Never. No Start is
            // called, so the scheduler begins ticking as soon as it is constructed.
            using var scheduler = new Scheduler(() => Interlocked.Increment(ref ticks) switch
            {
                1 => throw new InvalidOperationException("first tick fails"),
                < 4 => Task.FromResult(TimeSpan.FromMilliseconds(5)),
                _ => Task.FromResult(Scheduler.Never),
            }, TimeSpan.FromMilliseconds(5));
            var endlessTicks = 0;
            var endless = new Scheduler(() => Tick(ref endlessTicks), TimeSpan.Zero);

            await WaitUntil(() => ticks == 4 && endlessTicks >= 2);
            endless.Dispose();
            var ticksAtDispose = endlessTicks;
            await Task.Delay(50);

            // The count is still 4 after 50 ms, so Never stopped the scheduler for good even after
            // the earlier fault.
            Assert.Equal(4, ticks);
            // As with the timer, one tick already running at Dispose may still finish.
            Assert.InRange(endlessTicks, ticksAtDispose, ticksAtDispose + 1);
        }

        private LicensingOrchestrator NewOrchestrator(bool replicated = true)
        {
            // Replication succeeds unless a row asks otherwise, and the last constructor argument
            // is passed as null.
            var orchestrator = new LicensingOrchestrator(NullLogger<LicensingOrchestrator>.Instance, m_Floating,
                new FakeReplicationService { Replicated = replicated }, new FixedResolverProvider(), null);
            orchestrator.OnResolverUpdated = () => { };
            return orchestrator;
        }

        private void Track(LicensingOrchestrator orchestrator, string token, LeaseType leaseType)
        {
            // Builds the lease with an explicit type and stores it under its token directly,
            // without going through a borrow call.
            var lease = new LicensingOrchestrator.LicenseLease(LicenseLeaseState.Active, token, DateTime.UtcNow.AddDays(1), leaseType);
            orchestrator.m_TrackedLeasesByToken[token] = new LicensingOrchestrator.TrackedLease(lease, m_Floating, NullLogger.Instance);
        }

        private static Result Run(List<string> runs, string name)
        {
            runs.Add(name);
            return Result.Ok();
        }

        /// <summary>
        /// Counts the tick and always asks for the next one in 5 ms, so it never stops on its own.
        /// </summary>
        private static Task<TimeSpan> Tick(ref int ticks)
        {
            Interlocked.Increment(ref ticks);
            return Task.FromResult(TimeSpan.FromMilliseconds(5));
        }

        private static async Task WaitUntil(Func<bool> condition)
        {
            // Polls every 10 ms, up to 200 times (about two seconds).
            for (var i = 0; i < 200 && !condition(); i++)
            {
                await Task.Delay(10);
            }

            // Checking once more after the loop makes a timeout fail the test with the condition
            // still false.
            Assert.True(condition());
        }
    }
}
