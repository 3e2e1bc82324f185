/*
 * Polls the queue database file forever, opening it in shared mode and reading one document from
 * each collection on every turn. A pass with no exception resets the consecutive-failure counter,
 * and any exception increments it. Once the counter exceeds maxCount, the OnQueueDbCorrupt
 * handlers are awaited with the counter passed by reference, and the loop then waits delayEachTurn
 * milliseconds before the next turn.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using LiteDB;

namespace CalbeTia.QueueJobs
{
    public class QueueDbCorruptionDector
    {
        private readonly ILogger<QueueDbCorruptionDector> _logger;

        public QueueDbCorruptionDector(ILogger<QueueDbCorruptionDector> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Handlers receive the counter by reference, so one can reset it; otherwise it stays above
        /// the limit and the handlers run again on every later turn.
        /// </summary>
        public delegate Task QueueDbCorruptionHandle(string dbname, ref int failedCount);

        /// <summary>
        /// 数据库损坏处理 
        /// </summary> 
        public event QueueDbCorruptionHandle OnQueueDbCorrupt;

        public async Task<bool> StartDetectionAsync(int maxCount = 10, int delayEachTurn = 10_000)
        {
            string dbname = QueueJobService.DB_PATH;
            int failedCount = 0;
            while (true)
            {
                try
                {
                    using var db = new LiteDatabase($"Filename={dbname};Connection=shared");
                    var names = db.GetCollectionNames();
                    foreach (var name in names)
                    {
                        var col = db.GetCollection(name);
                        col.FindOne(e => true);
                    }

                    failedCount = 0;    // 重置连续失败次数统计
                }
                catch
                {
                    failedCount++;
                    _logger.LogCritical($"检测到访问数据文件{dbname}失败，当前连续失败计数={failedCount}");
                }

                // With maxCount 10, the eleventh consecutive failure is the first one to trigger
                // the handlers.
                if (failedCount > maxCount)
                {
                    _logger.LogCritical($"数据文件{dbname}似乎已经损坏，访问失败次数大于{maxCount}！");

                    if (OnQueueDbCorrupt != null)
                    {
                        await OnQueueDbCorrupt(dbname, ref failedCount);
                    }
                }

                await Task.Delay(delayEachTurn);
            }
        }
    }
}
