// Stand-in for BepInEx's plug-in attributes (BepInPlugin, BepInDependency).
using System;

namespace BepInEx
{
    /// <summary>Marks the plug-in class with its unique id, shown name and version.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out Version v) ? v : null;
        }

        /// <summary>The attribute of a plug-in type, or null when it has none.</summary>
        public static BepInPlugin FromType(Type pluginType)
        {
            object[] atributos = pluginType.GetCustomAttributes(typeof(BepInPlugin), true);
            return atributos.Length > 0 ? (BepInPlugin)atributos[0] : null;
        }
    }

    /// <summary>Names a plug-in that must load before this one.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID) { }
    }
}
