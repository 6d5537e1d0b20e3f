/*
 * Keeps a set of completed codes in memory and mirrors it to a text file with one code per line,
 * so duplicates are still recognised after a restart. Init must be called to load the file, and
 * every access is serialised by locking the set.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace KKMLib.Logic
{
    /// <summary>
    /// Защита от дубликатов чеков: уникальные коды выполненных задач, сохраненные на диске
    /// </summary>
    public class CheckUniqControl
    {
        private readonly string _FilePath;
        private readonly HashSet<string> _Codes = new HashSet<string>();

        public CheckUniqControl(string a_filePath = null)
        {
            _FilePath = a_filePath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "uniq-codes.txt");
        }

        /// <summary>
        /// Загрузить коды, зарегистрированные ранее
        /// </summary>
        public void Init()
        {
            lock (_Codes)
            {
                _Codes.Clear();
                if (File.Exists(_FilePath))
                {
                    _Codes.UnionWith(File.ReadAllLines(_FilePath));
                }
            }
        }

        public bool IsDuplicate(string code)
        {
            lock (_Codes)
            {
                return code != null && _Codes.Contains(code);
            }
        }

        public void Register(string code)
        {
            if (code == null)
            {
                return;
            }
            lock (_Codes)
            {
                // Only a newly added code is appended, so this instance writes no duplicate lines
                // to the file.
                if (_Codes.Add(code))
                {
                    File.AppendAllText(_FilePath, code + Environment.NewLine);
                }
            }
        }
    }
}
