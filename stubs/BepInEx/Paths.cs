// Stand-in for BepInEx's Paths: the BepInEx folders under the working folder.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>BepInEx under the current working folder.</summary>
        public static string BepInExRootPath => Path.Combine(Environment.CurrentDirectory, "BepInEx");

        /// <summary>Where the plug-ins' .cfg files and the files commands write go.</summary>
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
