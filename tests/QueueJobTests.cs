/*
 * xUnit tests for QueueJobService and QueueDbCorruptionDector. They check first-in-first-out
 * order, the skipping of entries set up with HP = 0, clearing of a single queue, argument checks,
 * refusal of a repeated item, many concurrent calls, and the point at which the detector raises
 * its event. Each test starts from deleted database files and uses a fresh service. Where a test
 * must stop the detector, its handler returns a faulted task, and the test expects
 * StartDetectionAsync to rethrow that exception.
 */
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace CalbeTia.QueueJobs.Tests
{
    public class TestJob : JobItem
    {
        public string Name { get; set; }
    }

    // All tests share the fixed QueueJobService.DB_PATH, so they stay in this one class (one collection, run one at a time).
    public class QueueJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a new service, and the
        /// constructor's file cleanup runs first.
        /// </summary>
        private readonly QueueJobService _service = new QueueJobService(NullLogger<QueueJobService>.Instance);

        public QueueJobTests()
        {
            // File.Delete does not throw when the file is absent, so the first run works too.
            File.Delete(QueueJobService.DB_PATH);
            File.Delete("QueueJobs-log.db");
        }

        [Fact]
        public async Task Enqueue_PutsItemIntoNamedQueue()
        {
            Assert.True(await _service.EnqueueAsync("jobs", new TestJob { Name = "a" }));

            Assert.Equal("a", (await _service.DequeueAsync<TestJob>("jobs")).Name);
        }

        [Fact]
        public async Task CallsFromSeveralThreadsAndDetectorAtOnce_LoseAndRepeatNoItem()
        {
            // 200 distinct names let the final comparison catch both a lost item and an item
            // delivered twice.
            var names = Enumerable.Range(0, 200).Select(i => i.ToString()).ToList();
            var detector = new QueueDbCorruptionDector(NullLogger<QueueDbCorruptionDector>.Instance);
            var raised = 0;
            detector.OnQueueDbCorrupt += (string dbname, ref int failedCount) =>
            {
                raised++;
                return Task.FromException(new OperationCanceledException());    // ends the loop
            };
            // With maxCount 0 and a 1 ms delay, a single failed check while the threads are
            // working would raise the handler almost at once.
            var detection = detector.StartDetectionAsync(maxCount: 0, delayEachTurn: 1);

            // LongRunning asks for a dedicated thread, and .Result blocks it, so the 200 calls
            // overlap instead of waiting in turn on the pool.
            var enqueued = await Task.WhenAll(names.Select(name => Task.Factory.StartNew(() => _service.EnqueueAsync("jobs", new TestJob { Name = name }).Result, TaskCreationOptions.LongRunning)));
            // Even indexes call DequeueAsync and odd ones call DequeueUntilAliveAsync; with HP
            // left unset, both kinds are expected to return an item.
            var dequeued = await Task.WhenAll(names.Select((name, i) => Task.Factory.StartNew(() => (i % 2 == 0 ? _service.DequeueAsync<TestJob>("jobs") : _service.DequeueUntilAliveAsync<TestJob>("jobs")).Result, TaskCreationOptions.LongRunning)));

            // Captured before the file is damaged, so the raise that is meant to come from the
            // junk file is not counted against the concurrent calls.
            var raisedDuringCalls = raised;
            File.WriteAllText("junk.db", new string('x', 8192));
            File.Move("junk.db", QueueJobService.DB_PATH, true);    // at once, so that the detector never opens a half-written file
            // The handler's exception surfacing here shows that the detector was still running and
            // did see the damaged file.
            await Assert.ThrowsAsync<OperationCanceledException>(() => detection);

            Assert.All(enqueued, Assert.True);
            // Threads finish in any order, so both lists are sorted before comparing; a null from
            // an empty dequeue would show up as a missing name.
            Assert.Equal(names.OrderBy(name => name), dequeued.Select(item => item?.Name).OrderBy(name => name));
            Assert.Equal(0, raisedDuringCalls);
        }

        [Fact]
        public async Task Dequeue_FirstInFirstOut_ThenNull()
        {
            await _service.EnqueueAsync("jobs", new TestJob { Name = "a" });
            await _service.EnqueueAsync("jobs", new TestJob { Name = "b" });

            Assert.Equal("a", (await _service.DequeueAsync<TestJob>("jobs")).Name);
            Assert.Equal("b", (await _service.DequeueAsync<TestJob>("jobs")).Name);
            Assert.Null(await _service.DequeueAsync<TestJob>("jobs"));
        }

        [Fact]
        public async Task DequeueUntilAlive_DropsSpentItems()
        {
            await _service.EnqueueAsync("jobs", new TestJob { Name = "dead", HP = 0 });
            await _service.EnqueueAsync("jobs", new TestJob { Name = "alive", HP = 1 });
            await _service.EnqueueAsync("jobs", new TestJob { Name = "last", HP = 0 });

            Assert.Equal("alive", (await _service.DequeueUntilAliveAsync<TestJob>("jobs")).Name);
            // The last entry also has HP = 0, so this call is expected to drop it and return null,
            // which leaves nothing for the plain dequeue below.
            Assert.Null(await _service.DequeueUntilAliveAsync<TestJob>("jobs"));
            Assert.Null(await _service.DequeueAsync<TestJob>("jobs"));
        }

        [Fact]
        public async Task Clear_EmptiesOneQueueOnly()
        {
            await _service.EnqueueAsync("a", new TestJob { Name = "a" });
            await _service.EnqueueAsync("b", new TestJob { Name = "b" });

            _service.Clear<TestJob>("a");

            Assert.Null(await _service.DequeueAsync<TestJob>("a"));
            // Queue "b" must still hold its item, which shows that Clear touches only the named
            // queue.
            Assert.Equal("b", (await _service.DequeueAsync<TestJob>("b")).Name);
        }

        [Fact]
        public async Task Detection_RaisesOnQueueDbCorrupt_AfterMoreThanMaxCountFailures()
        {
            // 8192 'x' characters are not a readable database, so every check the detector makes
            // is expected to fail.
            File.WriteAllText(QueueJobService.DB_PATH, new string('x', 8192));
            var detector = new QueueDbCorruptionDector(NullLogger<QueueDbCorruptionDector>.Instance);
            var seen = new List<(string, int)>();
            detector.OnQueueDbCorrupt += (string dbname, ref int failedCount) =>
            {
                seen.Add((dbname, failedCount));
                if (seen.Count == 1)
                {
                    failedCount = 0;    // the handler's reset starts a new count
                    return Task.CompletedTask;
                }
                return Task.FromException(new OperationCanceledException());    // ends the loop
            };

            await Assert.ThrowsAsync<OperationCanceledException>(() => detector.StartDetectionAsync(maxCount: 2, delayEachTurn: 10));

            // With maxCount 2, the handler first sees a count of 3. After its reset, the count
            // climbs to 3 again before the second call, which ends the loop.
            Assert.Equal(new[] { ("QueueJobs.db", 3), ("QueueJobs.db", 3) }, seen);
        }

        [Fact]
        public async Task ErrorPaths()
        {
            var item = new TestJob();
            await Assert.ThrowsAsync<ArgumentException>(() => _service.EnqueueAsync("", item));
            await Assert.ThrowsAsync<ArgumentException>(() => _service.DequeueAsync<TestJob>(""));
            await Assert.ThrowsAsync<ArgumentException>(() => _service.DequeueUntilAliveAsync<TestJob>(null));
            Assert.Throws<ArgumentException>(() => _service.Clear<TestJob>(""));
            // A null item fails with ArgumentNullException, while the empty or null queue names
            // above fail with ArgumentException.
            await Assert.ThrowsAsync<ArgumentNullException>(() => _service.EnqueueAsync<TestJob>("jobs", null));

            Assert.True(await _service.EnqueueAsync("jobs", item));
            // Adding the same instance a second time is expected to return false rather than
            // throw.
            Assert.False(await _service.EnqueueAsync("jobs", item));
        }
    }
}
