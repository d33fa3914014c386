/*
 * Any thread can queue actions with Run. Each Update call drains the queue under one lock and runs
 * the actions in order, logging any exception so the rest still run.
 */
using System;
using System.Collections.Generic;
using Zalvenia.Teltatix.Log;

namespace Zalvenia.Teltatix.Manager
{
    //帮助在Unity线程执行代码
    internal class UnityThreadRunner : IUpdater
    {
        private readonly List<Action> _unityThreadActions = new List<Action>();

        private readonly ILogger _logger = Logger.Get<UnityThreadRunner>();

        public void Update(float dt)
        {
            lock (_unityThreadActions)
            {
                if (_unityThreadActions.Count == 0) return;
                // Snapshot then clear: an action that calls Run is queued for the next Update
                // rather than this loop, and the lock is reentrant on the same thread.
                var actions = _unityThreadActions.ToArray();
                _unityThreadActions.Clear();
                foreach (Action action in actions)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        _logger.Exception(e);
                    }
                }
            }
        }

        public void Run(Action action)
        {
            lock (_unityThreadActions)
            {
                _unityThreadActions.Add(action);
            }
        }
    }
}
