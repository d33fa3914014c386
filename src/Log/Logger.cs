/*
 * Gives each type its own logger that writes to the Unity console, with every line prefixed by the
 * type's name in brackets, and Get<T> builds a new logger on each call. Exception wraps the error
 * in a new exception whose message carries the prefix and keeps the original as the inner
 * exception.
 */
using System;
using UnityEngine;

namespace Zalvenia.Teltatix.Log {
    public interface ILogger {
        void Info(string message);
        void Error(object message);
        void Exception(Exception e);
    }

    /// <summary>
    /// Loggers that write to the Unity console, each line marked with its owner's type name.
    /// </summary>
    public static class Logger {
        public static ILogger Get<T>() {
            return new TypeLogger(typeof(T).Name);
        }

        private class TypeLogger : ILogger {
            private readonly string _name;

            public TypeLogger(string name) {
                _name = name;
            }

            public void Info(string message) {
                Debug.Log($"[{_name}] {message}");
            }

            public void Error(object message) {
                Debug.LogError($"[{_name}] {message}");
            }

            public void Exception(Exception e) {
                Debug.LogException(new Exception($"[{_name}] {e.Message}", e));
            }
        }
    }
}
