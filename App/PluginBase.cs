/*
 * Defines what a plugin must supply and finds plugins at run time. LoadPlugins scans a folder's
 * dll files by reflection and creates one instance of each concrete PluginBase subclass through
 * its parameterless constructor. A host can then read PluginName and Description and call OnLoad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AcceleriderLite.Models;

namespace AcceleriderLite.Plugin
{
    public abstract class PluginBase
    {
        public abstract string PluginName { get; }

        public abstract string Description { get; }

        public virtual bool HasSetting => false;

        public abstract void OnLoad();

        public virtual void OnOpenSetting()
        {
        }

        /// <summary>
        /// Creates every PluginBase type found in the dll files of the folder.
        /// </summary>
        public static List<PluginBase> LoadPlugins(string folder)
        {
            var result = new List<PluginBase>();
            // A missing folder gives an empty list instead of an exception.
            if (!Directory.Exists(folder)) return result;
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                // If loading the assembly, reading its types or constructing a plugin throws, the
                // error is logged with the file name and the scan moves on to the next file.
                try
                {
                    result.AddRange(Assembly.LoadFrom(file).GetTypes()
                        .Where(t => t.IsSubclassOf(typeof(PluginBase)) && !t.IsAbstract)
                        .Select(t => (PluginBase)Activator.CreateInstance(t)));
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Error to load plugin " + file, ex);
                }
            }
            return result;
        }
    }
}
