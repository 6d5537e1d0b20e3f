using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using KKMLib.Logic;
using Xunit;

namespace KKMAgent.Tests
{
    public class QueueTask
    {
        public string Name { get; set; }
    }

    public class LocalQueueTests
    {
        private static string CleanFolder()
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalQueue");
            if (Directory.Exists(path)) Directory.Delete(path, true);
            return Path.Combine(path, nameof(QueueTask));
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var until = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < until, "timeout");
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void Task_IsStoredBeforeHandling_RetriedAfterFalse_AndRemovedWhenDone()
        {
            var folder = CleanFolder();
            var calls = new ConcurrentQueue<string>();
            var queue = new LocalQueue<QueueTask>(x => { calls.Enqueue(x.Name); return calls.Count >= 2; }, new LocalQueueSettings { RepeatTimeout = 1 });

            var id = queue.Add(new QueueTask { Name = "check" });
            Assert.True(File.Exists(id));
            Assert.Equal(folder, Path.GetDirectoryName(id));

            queue.Run(id);
            WaitUntil(() => calls.Count == 2 && !File.Exists(id));
            Assert.Equal(new[] { "check", "check" }, calls.ToArray());
        }

        [Fact]
        public void TasksLeftFromEarlierRun_AreHandledAfterRestart_CancelledOnesAreNot()
        {
            CleanFolder();
            var first = new LocalQueue<QueueTask>(x => false, null);
            first.Add(new QueueTask { Name = "left" });
            var cancelled = first.Add(new QueueTask { Name = "cancelled" });
            first.Cancel(cancelled);

            var handled = new ConcurrentQueue<string>();
            new LocalQueue<QueueTask>(x => { handled.Enqueue(x.Name); return true; }, null);

            WaitUntil(() => handled.Count == 1);
            Thread.Sleep(300);
            Assert.Equal(new[] { "left" }, handled.ToArray());
        }

        [Fact]
        public void CompleteCodes_AreKeptAcrossRestart()
        {
            CleanFolder();
            new LocalQueue<QueueTask>(x => true, null).SaveComplete("code-1", new QueueTask(), false);

            var restarted = new LocalQueue<QueueTask>(x => true, null);
            Assert.True(restarted.CheckComplete("code-1"));
            Assert.False(restarted.CheckComplete("code-2"));
        }
    }
}
