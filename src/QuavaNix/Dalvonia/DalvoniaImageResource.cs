/*
 * Creates one ResourceManager for the process over the first embedded resource set of
 * ImageResources.dll in the configured root directory, and hands it to callers through a ref
 * parameter together with a success flag. Creation happens under a double-checked lock. If the
 * root directory is not set yet, settings are loaded and paths updated first. If the DLL is
 * absent, nothing is cached and the next call tries again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Resources;

namespace Dalvonia
{
    public sealed class DalvoniaImageResource
    {
        private DalvoniaImageResource()
        { }

        private static volatile ResourceManager uniqueInstance;
        private static object syncRoot = new Object();

        public static bool GetResInstance(ref ResourceManager Instance)
        {
            if (uniqueInstance == null)
            {
                lock (syncRoot)
                {
                    if (uniqueInstance == null)
                    {
                        Settings oSettings = Settings.GetInstance();
                        if (string.IsNullOrEmpty(oSettings._DalvoniaPaths.RootDirectory))
                        {
                            oSettings.LoadFeaturesXML();
                            oSettings.UpdatePaths();
                        }
                        string ResourceDLLPath = oSettings._DalvoniaPaths.RootDirectory + @"ImageResources.dll";
                        if (File.Exists(ResourceDLLPath) == true)
                        {
                            Assembly assembly = Assembly.LoadFile(ResourceDLLPath);
                            // ResourceManager expects a base name, so the ".resources" suffix is
                            // removed, e.g. "A.Images.resources" becomes "A.Images"; only the
                            // first manifest resource is used.
                            uniqueInstance = new ResourceManager(assembly.GetManifestResourceNames()[0].Replace(".resources", string.Empty), assembly);
                        }                        
                    }
                }
            }
            Instance = uniqueInstance;

            if (Instance == null)
                return false;

            return true;
        }
    }
}
