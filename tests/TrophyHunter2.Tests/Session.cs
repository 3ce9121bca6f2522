using System.IO;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrophyHunter2.Tests
{
    // A game played through DecalHost on an empty Trophy Hunter registry.
    public abstract class Session
    {
        protected const string PLAYERS = "Software\\Decal Plugins\\Trophy Hunter\\Players";
        protected const string BOB = PLAYERS + "\\50000001";
        protected const string LOGIN = "login 0x50000001 \"Bob Smith\" Frostfell 20 1000000";

        // Bob logged in, with Add mobs on, the monster Drudge Skulker and its trophy Pyreal Mote.
        protected static readonly string[] DRUDGE_WITH_MOTE = {
            LOGIN, "check chkAddMobs on", "type edtManualName \"Drudge Skulker\"", "click btnAddMonster",
            "type edtManualName \"Pyreal Mote\"", "click btnAddTrophy"
        };

        private readonly StringWriter m_output = new StringWriter();
        protected DecalHost.Game Game;

        protected Session()
        {
            // Each test starts from an empty Trophy Hunter tree. false means no exception when the
            // tree is absent.
            Registry.LocalMachine.DeleteSubKeyTree("Software\\Decal Plugins\\Trophy Hunter", false);
            Restart();
        }

        // Decal loads the plugin again, as when the game is started anew.
        protected void Restart()
        {
            // The new game writes to the same writer, so Play still captures its output after a
            // restart.
            Game = new DecalHost.Game(m_output);
            Game.Start();
        }

        // Runs the commands and returns what the host printed for them.
        protected string Play(params string[] commands)
        {
            // Cleared so that each Play returns only the output of its own commands.
            m_output.GetStringBuilder().Clear();
            foreach (string command in commands)
            {
                Game.Run(command);
                // Pumping after each command lets the plugin handle queued work before the next
                // one.
                Game.Pump(0);
            }
            return m_output.ToString();
        }

        // Stores a monster of Bob's and its trophies (name, count, ...), as an earlier game would have.
        protected static void Seed(string mob, int kills, params object[] trophies)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(BOB + "\\" + mob))
            {
                key.SetValue("Kills", kills);
                // trophies alternate name and count, so its length must be even.
                for (int i = 0; i < trophies.Length; i += 2)
                    key.CreateSubKey("Trophies").SetValue((string)trophies[i], trophies[i + 1]);
            }
        }

        protected static object Value(string key, string name)
        {
            // Gives null when either the key or the value is absent.
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(key))
                return registryKey == null ? null : registryKey.GetValue(name);
        }
    }
}
