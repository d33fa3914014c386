/*
 * Runs the install hooks a plugin declares in its installed package data. A hook is text of the
 * form "TypeName.Method", resolved by searching every loaded assembly for the type and calling its
 * static method with no arguments. Run reports failures through the Unity log and returns false.
 * RunAllPostInstall drains the pending new-install collection one plugin at a time.
 */
using System;
using System.Reflection;
using Zalvenia.Teltatix.Data;
using UnityEngine;

namespace Zalvenia.Teltatix.Manager
{
    internal static class ScriptsManager
    {
        private static Type FindType(string name)
        {
            // The first assembly holding the full type name wins.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType(name);
                if (type != null) return type;
            }

            return null;
        }

        public static bool Run(string tool, ScriptEvent scriptEvent)
        {
            try
            {
                return RunImpl(tool, scriptEvent);
            }
            catch (Exception e)
            {
                // Any failure, including the errors thrown below, is logged with the tool and
                // event and turns into false.
                var newException = new Exception($"[{tool}] Run script {scriptEvent} fail! Reason: {e.Message}", e);
                Debug.LogException(newException);
            }

            return false;
        }

        private static bool RunImpl(string tool, ScriptEvent scriptEvent)
        {
            var pluginData = SyroTia.PluginManager.FindPlugin(tool);
            // A missing plugin, no installed package data or a blank hook returns false without an
            // error.
            if (pluginData == null || pluginData.LocalPackageData == null) return false;
            var script = GetScript(scriptEvent, pluginData.LocalPackageData);
            if (script == null) return false;
            if (string.IsNullOrEmpty(script.Trim())) return false;

            // Example: "My.Tools.Setup.Run" gives type "My.Tools.Setup" and method "Run"; text
            // with no dot throws.
            var parts = script.Split('.'); //As no namespace, the last part is method name.
            if (parts.Length < 2) throw new InvalidOperationException($"Invalid script data: \"{script}\" !");

            var typeName = string.Join(".", parts, 0, parts.Length - 1);
            var methodName = parts[parts.Length - 1];
            var type = FindType(typeName);
            if (type == null) throw new InvalidOperationException($"Type \"{typeName}\" not found !");
            // Finds public or non-public static methods. The method must take no parameters, since
            // Invoke is given an empty argument array.
            var method = type.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null) throw new InvalidOperationException($"Method not found: \"{methodName}\" !");
            method.Invoke(null, new object[0]);
            return true;
        }

        private static string GetScript(ScriptEvent scriptEvent, ZalveniaPluginPackageData data)
        {
            if (data == null || data.scripts == null) return null;
            switch (scriptEvent)
            {
                case ScriptEvent.PostInstall:
                    return data.scripts.postinstall;
                case ScriptEvent.PreUninstall:
                    return data.scripts.preuninstall;
            }

            return null;
        }

        public static void RunAllPostInstall()
        {
            // Copied to an array because RemoveNewInstall changes the collection during the loop.
            string[] names = PluginPrefs.InstallData.newInstall.ToArray();
            foreach (var name in names)
            {
                // Each name is removed before its hook runs, so a hook that fails is not retried
                // on a later call.
                PluginPrefs.RemoveNewInstall(name);
                Run(name, ScriptEvent.PostInstall);
            }
        }
    }
}
