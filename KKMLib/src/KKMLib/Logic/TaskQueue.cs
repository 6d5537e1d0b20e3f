/*
 * Runs Func<bool> tasks one after another per string key, each key having its own FIFO queue and a
 * worker thread started on demand. AddTask enqueues and starts a worker when the key has no
 * registered live thread; the worker dequeues until the queue is empty, then removes its own
 * registration and exits. Both dictionaries are static and shared by all callers, guarded by locks
 * on themselves.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using NLog;
using KKMCommon.Models;

namespace KKMLib.Logic
{
    public static class TaskQueue
    {
        /// <summary>
        /// Sums the pending counts of all queues under the _Tasks lock; tasks already running are
        /// not counted.
        /// </summary>
        public static int AllQueuesSize { get { lock (_Tasks) { return _Tasks.Sum((KeyValuePair<string, Queue<Func<bool>>> o) => o.Value.Count); } } }

        private static Dictionary<string, Thread> _Threads = new Dictionary<string, Thread>();
        private static Dictionary<string, Queue<Func<bool>>> _Tasks = new Dictionary<string, Queue<Func<bool>>>();
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static void AddTask(string threadId, System.Func<bool> task)
        {
            LoggerModel.Create(LogLevel.Debug, "Задача очереди сообщений - добавлена задача в поток (принтера): " + threadId, "");

            lock (_Tasks)
            {
                // Each key gets its queue on first use; the queue is never removed, so it is
                // reused by later workers.
                if (!_Tasks.ContainsKey(threadId))
                {
                    _Tasks[threadId] = new Queue<System.Func<bool>>();
                }

                _Tasks[threadId].Enqueue(task);
            }

            lock (_Threads)
            {
                // A new worker is started when no thread is registered for the key or the
                // registered one has finished; the thread receives the queue object itself.
                if (!_Threads.ContainsKey(threadId) || !_Threads[threadId].IsAlive)
                {
                    _Threads[threadId] = new Thread(WorkThread);
                    _Threads[threadId].Start(_Tasks[threadId]);
                }
            }
        }

        private static void WorkThread(object __tasks)
        {
            LoggerModel.Create(LogLevel.Debug, "Задача очереди сообщений - запуск потока", "");

            Queue<Func<bool>> tasks = (Queue<Func<bool>>)__tasks;
            Func<bool> task;

            while ((task = GetTask(tasks)) != null)
            {
                // The task's bool result is ignored.
                task();
            }

            LoggerModel.Create(LogLevel.Debug, "Задача очереди сообщений - остановка потока", "");
        }

        private static Func<bool> GetTask(Queue<Func<bool>> tasks)
        {
            // Checking for emptiness and deregistering under the _Tasks lock means an enqueue in
            // AddTask either is dequeued here or happens after the removal, in which case AddTask
            // starts a new worker.
            lock (_Tasks)
            {
                if (tasks.Count > 0)
                    return tasks.Dequeue();

                // поток завершается: следующая задача этой очереди запустит новый поток
                lock (_Threads)
                {
                    // Finds the dictionary entry whose thread is the current worker.
                    _Threads.Remove(_Threads.First(o => o.Value == Thread.CurrentThread).Key);
                }
                return null;
            }
        }
    }
}
