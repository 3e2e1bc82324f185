/*
 * Runs the queue service once from end to end. It adds three mail jobs to the "mail" queue, reads
 * two of them back with the two dequeue calls, and clears the rest. It then awaits the corruption
 * detector's watch loop, which uses the same database file at QueueJobService.DB_PATH. The service
 * and the detector are separate objects and share only that file and the logger factory.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace CalbeTia.QueueJobs.Example
{
    public class MailJob : JobItem
    {
        public string To { get; set; }
    }

    public class Program
    {
        public static async Task Main()
        {
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Debug));
            var service = new QueueJobService(loggerFactory.CreateLogger<QueueJobService>());
            var detector = new QueueDbCorruptionDector(loggerFactory.CreateLogger<QueueDbCorruptionDector>());

            Console.WriteLine($"EnqueueAsync: {await service.EnqueueAsync("mail", new MailJob { To = "first" })}");
            // HP = 0 sets up the entry that the tests expect DequeueUntilAliveAsync to pass over,
            // so the second dequeue below should print "third" rather than "spent".
            Console.WriteLine($"EnqueueAsync: {await service.EnqueueAsync("mail", new MailJob { To = "spent", HP = 0 })}");
            Console.WriteLine($"EnqueueAsync: {await service.EnqueueAsync("mail", new MailJob { To = "third" })}");
            Console.WriteLine($"DequeueAsync: {(await service.DequeueAsync<MailJob>("mail"))?.To}");
            Console.WriteLine($"DequeueUntilAliveAsync: {(await service.DequeueUntilAliveAsync<MailJob>("mail"))?.To}");
            service.Clear<MailJob>("mail");
            Console.WriteLine("Clear: done");

            detector.OnQueueDbCorrupt += (string dbname, ref int failedCount) =>
            {
                Console.WriteLine($"OnQueueDbCorrupt: {dbname} looks damaged");
                // Setting failedCount to zero through the ref parameter restarts the detector's
                // count, so the handler is raised again only after a new run of failures.
                failedCount = 0;
                return Task.CompletedTask;
            };
            Console.WriteLine($"Watching {QueueJobService.DB_PATH}, Ctrl+C to stop");
            // The tests stop this loop by returning a faulted task from the handler; this handler
            // returns a completed one, so the program keeps watching.
            await detector.StartDetectionAsync(maxCount: 3, delayEachTurn: 1000);
        }
    }
}
