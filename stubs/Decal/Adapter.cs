// Stand-in for Decal's Decal.Adapter: the base class of a plugin and the host object Decal
// hands it, with the chat and selection hooks, the filters and the view loader.
using System;
using System.Reflection;
using System.Xml;
using Decal.Adapter.Wrappers;
using Decal.Interop.Filters;

namespace Decal.Adapter
{
    public abstract class PluginBase
    {
        public PluginHost Host { get; private set; }

        protected abstract void Startup();

        protected abstract void Shutdown();

        // Called by the host program as Decal loads and unloads the plugin.
        public void Start(PluginHost host)
        {
            Host = host;
            Startup();
        }

        public void Stop()
        {
            Shutdown();
        }
    }

    public class PluginHost
    {
        public PluginHost(HooksWrapper actions, World world, CharacterStats characterStats, EchoFilter echoFilter)
        {
            Actions = actions;
            World = world;
            CharacterStats = characterStats;
            EchoFilter = echoFilter;
        }

        public HooksWrapper Actions { get; private set; }
        public World World { get; private set; }
        public CharacterStats CharacterStats { get; private set; }
        public EchoFilter EchoFilter { get; private set; }

        // The view last loaded, for the host program to reach its controls.
        public ViewWrapper View { get; private set; }

        public ViewWrapper LoadViewResource(string resourceName, Assembly assembly)
        {
            XmlDocument document = new XmlDocument();
            using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new ArgumentException("no view resource " + resourceName);
                document.Load(stream);
            }
            View = new ViewWrapper(document);
            return View;
        }
    }

    public class ChatTextInterceptEventArgs : EventArgs
    {
    }
}
