// Stand-in for Decal's Decal.Interop.Filters, Decal.Interop.Net and Decal.Interop.Input: the
// game's objects and character, its messages, and a timer.
using System;
using System.Collections.Generic;

namespace Decal.Interop.Filters
{
    public enum StringValueKey
    {
        keyName
    }

    public enum LongValueKey
    {
        keyContainer
    }

    public class WorldObject
    {
        private readonly string m_name;
        private readonly int m_container;
        private double m_ns, m_ew;

        public WorldObject(int guid, string name, int container)
        {
            GUID = guid;
            m_name = name;
            m_container = container;
        }

        public int GUID { get; private set; }

        public string Strings(StringValueKey key, string defaultValue)
        {
            return key == StringValueKey.keyName && m_name != null ? m_name : defaultValue;
        }

        public int Longs(LongValueKey key, int defaultValue)
        {
            return key == LongValueKey.keyContainer ? m_container : defaultValue;
        }

        public void Coordinates(ref double ns, ref double ew)
        {
            ns = m_ns;
            ew = m_ew;
        }

        // The object moves to these coordinates.
        public void MoveTo(double ns, double ew)
        {
            m_ns = ns;
            m_ew = ew;
        }
    }

    public class World
    {
        private readonly Dictionary<int, WorldObject> m_objects = new Dictionary<int, WorldObject>();

        public event Action<WorldObject> CreateObject;
        public event Action<WorldObject> ReleaseObject;

        public WorldObject this[int guid]
        {
            get
            {
                WorldObject obj;
                return m_objects.TryGetValue(guid, out obj) ? obj : null;
            }
        }

        // An object appears in the game.
        public void Add(WorldObject obj)
        {
            m_objects.Add(obj.GUID, obj);
            if (CreateObject != null)
                CreateObject(obj);
        }

        // An object goes away.
        public void Release(int guid)
        {
            WorldObject obj = m_objects[guid];
            m_objects.Remove(guid);
            if (ReleaseObject != null)
                ReleaseObject(obj);
        }
    }

    public class AllegianceInfo
    {
        public string Name { get; set; }
    }

    public class CharacterStats
    {
        public string Name { get; set; }
        public string Server { get; set; }
        public int Character { get; set; }
        public long TotalXP_64 { get; set; }
        public int Level { get; set; }
        public AllegianceInfo Monarch { get; set; }

        public event Action LoginComplete;

        // The character has logged in.
        public void CompleteLogin()
        {
            if (LoginComplete != null)
                LoginComplete();
        }
    }

    public class EchoFilter
    {
        public event Action<Decal.Interop.Net.IMessage> EchoMessage;

        // The server sends a message.
        public void Receive(Decal.Interop.Net.IMessage message)
        {
            if (EchoMessage != null)
                EchoMessage(message);
        }
    }
}

namespace Decal.Interop.Net
{
    public interface IMessage
    {
        int Type { get; }

        object get_Value(string name);
    }
}

namespace Decal.Interop.Input
{
    // Fires on the host's message loop until stopped.
    public class Timer
    {
        private readonly System.Windows.Forms.Timer m_timer = new System.Windows.Forms.Timer();

        public Timer()
        {
            m_timer.Tick += delegate
            {
                if (Timeout != null)
                    Timeout(this);
            };
        }

        public event Action<Timer> Timeout;

        public void Start(int milliseconds)
        {
            m_timer.Interval = milliseconds;
            m_timer.Start();
        }

        public void Stop()
        {
            m_timer.Stop();
        }
    }
}
