using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEditor;
using UnityEngine;
using Zalvenia.Teltatix.Manager;

namespace Zalvenia.Teltatix {
    /// <summary>
    /// A coroutine that can be awaited by yielding it from another. Catch and Final must be set
    /// before it starts.
    /// </summary>
    public interface IPromise {
        bool IsDone { get; }
        Exception Error { get; }
        IPromise Catch(Action<Exception> onError);
        IPromise Final(Action onFinal);
        IPromise StartPromise(object owner);
    }

    public interface IPromise<T> : IPromise {
        T Value { get; }
    }

    public interface IValueSetter<T> {
        T Value { get; set; }
    }
}

namespace Zalvenia.Teltatix.Manager {
    /// <summary>
    /// Editor coroutines driven by Update, which SyroTia calls from EditorApplication.update. A
    /// step may yield null (next tick), an IEnumerator (run nested), an IPromise (started if
    /// needed and awaited; its failure fails the awaiting one instead) or a WaitForSeconds. A
    /// failure goes to Catch, else to the log.
    /// </summary>
    public class Promise : IPromise {
        private static readonly List<Promise> Running = new List<Promise>();
        private static readonly Log.ILogger Logger = Log.Logger.Get<Promise>();
        private static readonly FieldInfo SecondsField =
            typeof(WaitForSeconds).GetField("m_Seconds", BindingFlags.Instance | BindingFlags.NonPublic);

        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private Action<Exception> _onError;
        private Action _onFinal;
        private IPromise _waitPromise;
        private double _waitUntil;
        private object _owner;
        private bool _started;
        private bool _awaited;

        public bool IsDone { get; private set; }
        public Exception Error { get; private set; }

        public static IPromise Wrap(IEnumerator routine) {
            var promise = new Promise();
            promise._stack.Push(routine);
            return promise;
        }

        public static IPromise<T> Wrap<T>(Func<IValueSetter<T>, IEnumerator> routine) {
            var promise = new Promise<T>();
            promise._stack.Push(routine(promise));
            return promise;
        }

        /// <summary>
        /// Done once the condition holds, checked once a tick.
        /// </summary>
        public static IPromise Until(Func<bool> condition) {
            return Wrap(WaitUntil(condition));
        }

        private static IEnumerator WaitUntil(Func<bool> condition) {
            while (!condition()) yield return null;
        }

        public IPromise Catch(Action<Exception> onError) {
            _onError += onError;
            return this;
        }

        public IPromise Final(Action onFinal) {
            _onFinal += onFinal;
            return this;
        }

        /// <summary>
        /// Runs at once up to the first wait, as Unity's StartCoroutine does. Starting again does
        /// nothing.
        /// </summary>
        public IPromise StartPromise(object owner) {
            if (_started) return this;
            _started = true;
            _owner = owner;
            if (!Step()) Running.Add(this);
            return this;
        }

        public static void Update() {
            foreach (var promise in Running.ToArray()) {
                if (promise.Step()) Running.Remove(promise);
            }
        }

        /// <summary>
        /// Runs until the next wait; true once finished.
        /// </summary>
        private bool Step() {
            while (true) {
                if (_waitPromise != null) {
                    if (!_waitPromise.IsDone) return false;
                    var awaited = _waitPromise;
                    _waitPromise = null;
                    if (awaited.Error != null) return Finish(awaited.Error);
                }

                if (EditorApplication.timeSinceStartup < _waitUntil) return false;
                var top = _stack.Peek();
                bool moved;
                try {
                    moved = top.MoveNext();
                }
                catch (Exception e) {
                    return Finish(e);
                }

                if (!moved) {
                    _stack.Pop();
                    if (_stack.Count == 0) return Finish(null);
                    continue;
                }

                switch (top.Current) {
                    case IEnumerator nested:
                        _stack.Push(nested);
                        break;
                    case IPromise promise:
                        if (promise is Promise awaited) awaited._awaited = true;
                        _waitPromise = promise.StartPromise(_owner);
                        break;
                    case WaitForSeconds wait:
                        _waitUntil = EditorApplication.timeSinceStartup + (float) SecondsField.GetValue(wait);
                        return false;
                    default:
                        return false;
                }
            }
        }

        private bool Finish(Exception error) {
            IsDone = true;
            Error = error;
            try {
                if (error != null && _onError != null) _onError(error);
                else if (error != null && !_awaited) Logger.Exception(new Exception($"Coroutine of {_owner} failed: {error.Message}", error));
                _onFinal?.Invoke();
            }
            catch (Exception e) {
                Logger.Exception(e);
            }

            return true;
        }
    }

    internal class Promise<T> : Promise, IPromise<T>, IValueSetter<T> {
        public T Value { get; set; }
    }

    public static class CoroutineExtensions {
        public static IPromise StartCoroutine(this object owner, IEnumerator routine) {
            return Promise.Wrap(routine).StartPromise(owner);
        }
    }
}
