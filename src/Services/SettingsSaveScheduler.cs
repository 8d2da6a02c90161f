using System;
using System.Collections.Generic;
using System.Threading;

namespace MapPhotoExplorer.Services
{
    /// <summary>
    /// 設定保存の遅延実行。
    /// A save is run a short time after it is scheduled, on a worker thread; a newer save for the
    /// same key replaces the pending one, so quick repeated changes write once. Saves never run
    /// at the same time as each other.
    /// </summary>
    public class SettingsSaveScheduler
    {
        private static readonly TimeSpan Delay = TimeSpan.FromMilliseconds(500);

        private readonly object _lock = new();
        private readonly object _runLock = new();
        private readonly Dictionary<string, (Timer Timer, Action Save)> _pending = new();

        /// <summary>キーごとの保存を予約する（同じキーの未実行の保存は置き換える）</summary>
        public void Schedule(string key, Action save)
        {
            lock (_lock)
            {
                if (_pending.TryGetValue(key, out var old))
                {
                    old.Timer.Dispose();
                }

                var timer = new Timer(_ => RunPending(key, save), null, Timeout.Infinite, Timeout.Infinite);
                _pending[key] = (timer, save);
                timer.Change(Delay, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// 未実行の保存をすべて今すぐ実行する（ウィンドウを閉じるとき、設定ファイル全体を書く前）。
        /// A save already running is finished first, so none writes after Flush returns.
        /// </summary>
        public void Flush()
        {
            lock (_runLock)
            {
                List<Action> saves = new();
                lock (_lock)
                {
                    foreach (var entry in _pending.Values)
                    {
                        entry.Timer.Dispose();
                        saves.Add(entry.Save);
                    }
                    _pending.Clear();
                }

                foreach (Action save in saves)
                {
                    Run(save);
                }
            }
        }

        private void RunPending(string key, Action save)
        {
            lock (_runLock)
            {
                lock (_lock)
                {
                    // Replaced or flushed in the meantime: the newer entry runs instead.
                    if (!_pending.TryGetValue(key, out var entry) || entry.Save != save)
                    {
                        return;
                    }
                    entry.Timer.Dispose();
                    _pending.Remove(key);
                }

                Run(save);
            }
        }

        private void Run(Action save)
        {
            lock (_runLock)
            {
                try
                {
                    save();
                }
                catch (Exception ex)
                {
                    AppLogger.Warn("Scheduled settings save failed: " + ex.Message, ex);
                }
            }
        }
    }
}
