/*
 * Stores jobs persistently in the LiteDB file named by DB_PATH, with one collection per job name;
 * the corruption detector polls the same file. Every call opens the file in shared mode, works
 * inside a transaction and commits before the database is disposed. Dequeuing takes the first
 * document the collection returns and deletes it by Id. Enqueue and both dequeue methods catch
 * failures, log them and return false or null instead of throwing.
 */
using LiteDB;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CalbeTia.QueueJobs
{
    public class QueueJobService
    {
        public const string DB_PATH = "QueueJobs.db";
        private readonly ILogger<QueueJobService> _logger;

        public QueueJobService(ILogger<QueueJobService> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// 加入队列 
        /// </summary>
        /// <returns>
        /// 如果<paramref name="item"/>成功被加入到队列，结果为<see langword="true"/>；
        /// 否则为<see langword="false"/>;
        /// </returns>
        public Task<bool> EnqueueAsync<TItem>(string jobName, TItem item)
            where TItem : JobItem
        {
            if (string.IsNullOrEmpty(jobName))
            {
                throw new ArgumentException($"'{nameof(jobName)}' cannot be null or empty", nameof(jobName));
            }

            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // The work runs synchronously on the caller's thread, and the returned task is already
            // completed.
            try
            {
                using var db = new LiteDatabase($"Filename={DB_PATH};Connection=shared");
                db.BeginTrans();
                var col = db.GetCollection<TItem>(jobName);
                col.Insert(item);
                db.Commit();
                _logger.LogDebug($"Item.Id={item.Id}进入队列");
            }
            catch (Exception ex)
            {
                // When an exception is thrown before Commit, the insert is not committed, so the
                // item is serialized to JSON to keep a record of it in the log.
                string itemjson = JsonConvert.SerializeObject(item);
                _logger.LogWarning("加入Item=" + itemjson + "到队列" + jobName + "出错！" + ex.Message);
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// 从队列中出队数据。
        /// </summary>
        /// <returns>
        /// 如果有数据，返回对象；
        /// 否则为返回默认值；
        /// </returns>
        public Task<TItem> DequeueAsync<TItem>(string jobName)
            where TItem : JobItem
        {
            if (string.IsNullOrEmpty(jobName))
            {
                throw new ArgumentException($"'{nameof(jobName)}' cannot be null or empty", nameof(jobName));
            }

            try
            {
                using var db = new LiteDatabase($"Filename={DB_PATH};Connection=shared");
                db.BeginTrans();
                var col = db.GetCollection<TItem>(jobName);
                TItem item = col.FindAll().FirstOrDefault();
                if (item != null)
                {
                    // Deleting by Id removes the document just read; on an empty collection
                    // nothing is deleted and null is returned.
                    col.DeleteMany(x => x.Id == item.Id);
                    _logger.LogDebug($"Item.Id={item.Id}出队");
                }
                db.Commit();
                return Task.FromResult(item);
            }
            catch (Exception ex)
            {
                _logger.LogWarning($"队列{jobName}出队出错！" + ex.Message);
                // A failure returns null, the same as an empty queue, so callers cannot tell the
                // two cases apart.
                return Task.FromResult<TItem>(null);
            }
        }

        /// <summary>
        /// 一直出队，直到祖宗十八代面前走一遭...
        /// </summary>
        /// <returns>
        /// 如果有数据，返回对象；
        /// 否则为返回默认值；
        /// </returns>
        public Task<TItem> DequeueUntilAliveAsync<TItem>(string jobName)
            where TItem : JobItem
        {
            if (string.IsNullOrEmpty(jobName))
            {
                throw new ArgumentException($"'{nameof(jobName)}' cannot be null or empty", nameof(jobName));
            }

            try
            {
                using var db = new LiteDatabase($"Filename={DB_PATH};Connection=shared");
                db.BeginTrans();
                var col = db.GetCollection<TItem>(jobName);
                // 循环
                while (true)
                {
                    // Each pass reads the current head. Items whose HP is zero or negative are
                    // deleted and dropped, and the loop goes on until it finds one with HP above
                    // zero or the collection is empty. For example, with HP values 0, -1, 2 in
                    // that order, the first two are removed and the third is returned, all under
                    // one commit.
                    TItem item = col.FindAll().FirstOrDefault();
                    if (item == null)
                    {
                        // If every item had HP at most zero, the collection is now empty, and this
                        // commit makes those deletions permanent.
                        db.Commit();
                        return Task.FromResult<TItem>(null);
                    }
                    // 出队（无论该JobItem是否在祖宗十八代面前走一遭）
                    col.DeleteMany(x => x.Id == item.Id);
                    _logger.LogDebug($"Item.Id={item.Id}出队");

                    // 如果该JobItem合格出队，返回
                    if (item.HP > 0)
                    {
                        db.Commit();
                        return Task.FromResult(item);
                    }
                    // 如果该JobItem不合格出队...
                    _logger.LogInformation($"当前Item.Id={item.Id} TTL={item.HP}，现在重新取下一个Item");

                    // 继续循环...
                }
            }
            catch (Exception ex)
            {
                // An exception here skips Commit, so deletions made earlier in this call are not
                // committed.
                _logger.LogWarning($"队列{jobName}出队出错！" + ex.Message);
                return Task.FromResult<TItem>(null);
            }
        }

        /// <summary>
        /// 清空一个队列
        /// </summary>
        public void Clear<TItem>(string jobName)
            where TItem : JobItem
        {
            if (string.IsNullOrEmpty(jobName))
            {
                throw new ArgumentException($"'{nameof(jobName)}' cannot be null or empty", nameof(jobName));
            }

            // Unlike the other methods this one has no try, so failures to open the file or delete
            // reach the caller.
            using var db = new LiteDatabase($"Filename={DB_PATH};Connection=shared");
            db.BeginTrans();
            // TItem only restricts the call; the collection is opened as JobItem, and every
            // document in it is removed.
            var col = db.GetCollection<JobItem>(jobName);
            col.DeleteAll();
            db.Commit();
        }
    }
}
