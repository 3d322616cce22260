// Stand-in for BepInEx's BaseUnityPlugin and PluginInfo: the plug-in component with its .cfg,
// made from the class's [BepInPlugin] attribute.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ConfigFile _config;

        protected BaseUnityPlugin()
        {
            _ = Info;
        }

        public PluginInfo Info
        {
            get
            {
                if (_info == null)
                {
                    BepInPlugin metadata = BepInPlugin.FromType(GetType());
                    if (metadata == null)
                        throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");
                    _info = new PluginInfo { Metadata = metadata };
                    Chainloader.PluginInfos[metadata.GUID] = _info;
                }
                return _info;
            }
        }

        /// <summary>The plug-in's settings, in Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config
        {
            get
            {
                // The file is made and read on first use in this stub, while BepInEx creates the
                // plug-in's ConfigFile in its constructor.
                if (_config == null)
                    _config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), false, Info.Metadata);
                return _config;
            }
        }
    }
}
