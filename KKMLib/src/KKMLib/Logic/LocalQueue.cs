/*
 * A file-backed work queue. Add writes an item as a JSON file in a folder per item type, and Run
 * puts that file's path on an in-memory list. A single background thread passes items to the
 * handler in list order. A file is deleted only when the handler returns true; otherwise the same
 * item is retried after RepeatTimeout seconds, which holds up the items behind it. The constructor
 * queues files left from an earlier run again, and a separate completion list on disk lets callers
 * skip items that are already done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using KKMCommon.Models;
using Newtonsoft.Json;
using NLog;

namespace KKMLib.Logic
{
    public class LocalQueueSettings
    {
        /// <summary>
        /// Пауза в секундах перед повтором задачи, которую обработчик не выполнил
        /// </summary>
        public int RepeatTimeout { get; set; } = 1;
    }

    /// <summary>
    /// Локальная очередь задач: задача хранится на диске с момента добавления до успешной обработки,
    /// поэтому сообщение из RabbitMQ / ККМ сервера подтверждается сразу, а после перезапуска незавершенные задачи выполняются снова
    /// </summary>
    public class LocalQueue<T>
    {
        private readonly Func<T, bool> _Handler;
        private readonly LocalQueueSettings _Settings;
        private readonly string _Path;
        private readonly CheckUniqControl _Complete;
        private readonly List<string> _Ready = new List<string>();
        private readonly object _Lock = new object();
        private Thread _Worker;

        public LocalQueue(Func<T, bool> handler, LocalQueueSettings settings)
        {
            _Handler = handler;
            _Settings = settings ?? new LocalQueueSettings();
            // Queues created for the same T use the same folder and therefore the same files.
            _Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LocalQueue", typeof(T).Name);
            // The completion file sits next to the folder and is named after it with _complete.txt
            // appended.
            _Complete = new CheckUniqControl(InitDirectory() + "_complete.txt");
            _Complete.Init();

            // задачи, оставшиеся с прошлого запуска
            foreach (var file in Directory.Exists(_Path) ? Directory.GetFiles(_Path, "*.json").OrderBy(x => x) : Enumerable.Empty<string>())
            {
                LoggerModel.Create(LogLevel.Debug, $"Локальная очередь - задача с прошлого запуска: {file}");
                // File names start with a timestamp, so sorting by name replays leftover items in
                // the order they were added.
                Run(file);
            }
        }

        public string InitDirectory()
        {
            Directory.CreateDirectory(_Path);
            return _Path;
        }

        /// <summary>
        /// Сохранить задачу на диск
        /// </summary>
        /// <returns>Идентификатор задачи</returns>
        public string Add(T item)
        {
            // The name is a timestamp down to ten-millionths of a second plus a GUID, which keeps
            // names unique and sortable by creation time; the full path is the id that Run and
            // Cancel take.
            var file = Path.Combine(InitDirectory(), $"{DateTime.Now:yyyyMMddHHmmssfffffff}-{Guid.NewGuid()}.json");
            File.WriteAllText(file, JsonConvert.SerializeObject(item));
            return file;
        }

        /// <summary>
        /// Передать задачу на выполнение потоку очереди
        /// </summary>
        public void Run(string id)
        {
            lock (_Lock)
            {
                _Ready.Add(id);
                // At most one worker thread runs at a time. It clears _Worker under this same lock
                // when the list runs empty, so a Run that arrives during that exit starts a new
                // thread.
                if (_Worker == null)
                {
                    _Worker = new Thread(Work) { IsBackground = true };
                    _Worker.Start();
                }
            }
        }

        public void Cancel(string id)
        {
            lock (_Lock)
            {
                // Cancel drops the id from the list and deletes its file; the worker also skips
                // ids whose file is gone.
                _Ready.Remove(id);
                File.Delete(id);
            }
        }

        public bool CheckComplete(string uniqCode)
        {
            return _Complete.IsDuplicate(uniqCode);
        }

        public void SaveComplete(string uniqCode, T item, bool a_keepItem)
        {
            _Complete.Register(uniqCode);
        }

        private void Work()
        {
            while (true)
            {
                string id;
                lock (_Lock)
                {
                    if (_Ready.Count == 0)
                    {
                        _Worker = null;
                        return;
                    }
                    id = _Ready[0];
                    if (!File.Exists(id))
                    {
                        _Ready.RemoveAt(0);
                        continue;
                    }
                }

                bool done;
                try
                {
                    // The handler runs outside the lock, so Add, Run and Cancel are not blocked
                    // while an item is being processed; an exception counts as a failure, and the
                    // item is retried.
                    done = _Handler(JsonConvert.DeserializeObject<T>(File.ReadAllText(id)));
                }
                catch (Exception e)
                {
                    LoggerModel.Create(LogLevel.Error, $"Локальная очередь - ошибка обработки задачи {id}: {e}");
                    done = false;
                }

                if (done)
                {
                    Cancel(id);
                }
                else
                {
                    Thread.Sleep(TimeSpan.FromSeconds(_Settings.RepeatTimeout));
                }
            }
        }
    }
}
