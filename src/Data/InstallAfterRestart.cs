/*
 * Serializable container holding an array of InstallTask entries, nothing more.
 */
using System;
using UnityEngine;
using UnityEditor;
using Zalvenia.Teltatix.Data;

namespace Zalvenia.Teltatix.Data
{
    [Serializable]
    internal class InstallAfterRestart
    {
        /// <summary>
        /// Public field, so serialization stores and restores it.
        /// </summary>
        public InstallTask[] tasks;
    }
}
