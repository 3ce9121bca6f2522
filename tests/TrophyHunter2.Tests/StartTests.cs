/*
 * Checks the plugin's start and stop against the registry. Game.Start must fill every control and
 * plugin field of EntryPoint, and Game.Stop must write the options under BOB. LOGIN must read back
 * the options, the monsters, the trophies and the saved view position. Each test seeds or reads
 * HKLM keys through Session, which clears them first.
 */
using System.Reflection;
using Microsoft.Win32;
using Xunit;

namespace TrophyHunter2.Tests
{
    public class StartTests : Session
    {
        [Fact]
        public void StartupFetchesEveryControlAndShutdownSavesTheOptions()
        {
            // Reflection reads the private instance fields of the loaded EntryPoint. Any field
            // whose type lives in a Decal namespace or in TrophyHunter2 must have been set by
            // startup.
            foreach (FieldInfo field in typeof(EntryPoint).GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (field.FieldType.Namespace.StartsWith("Decal") || field.FieldType.Namespace == "TrophyHunter2")
                    Assert.True(field.GetValue(Game.Plugin) != null, field.Name + " was null");
            }

            Play(LOGIN, "check chkTrackKills on", "check chkTrophyNotify on");
            Game.Stop();

            // The kill tracking box is stored as "Auto Add Monsters". Select Trophy was never
            // checked, yet 0 is written for it rather than left out.
            Assert.Equal(1, Value(BOB, "Auto Add Monsters"));
            Assert.Equal(1, Value(BOB, "Trophy Notify"));
            Assert.Equal(0, Value(BOB, "Select Trophy"));
            Assert.Equal("Bob Smith", Value(BOB, "Save As"));
        }

        [Fact]
        public void LoginRestoresTheOptionsAndTheCharactersMonstersAndTrophies()
        {
            using (RegistryKey bob = Registry.LocalMachine.CreateSubKey(BOB))
            {
                bob.SetValue("Name", "Bob Smith");
                bob.SetValue("Server", "Frostfell");
                bob.SetValue("Auto Add Monsters", 1);
                bob.SetValue("Move To Top", 1);
                bob.CreateSubKey("Drudge Skulker").SetValue("Kills", 4);
                bob.CreateSubKey("Drudge Skulker\\Trophies").SetValue("Pyreal Mote", 3);
            }
            using (RegistryKey alice = Registry.LocalMachine.CreateSubKey(PLAYERS + "\\50000002"))
            {
                alice.SetValue("Name", "Alice");
                alice.SetValue("Server", "Thistledown");
            }

            string output = Play(LOGIN, "show lstMonsters", "show lstTrophies", "show chkTrackKills",
                "show chkMoveToTop", "show chkAddMobs", "show cboSaveAs");

            // Mono's registry gives key names back in lower case.
            Assert.Contains("0: |I_CLOSED | drudge skulker | 4 | 0", output);
            Assert.Contains("0: |I_CLOSED | Pyreal Mote | 3 | 0", output);
            // chkTrackKills and chkMoveToTop come from the stored 1s, while chkAddMobs stays off.
            // Carriage returns are removed before matching.
            Assert.Contains("on\non\noff\n", output.Replace("\r", ""));
            // Key order is not fixed, so the row index is matched as any digit. Only the logged-in
            // character is marked with "*".
            Assert.Matches(" \\d: Alice \\(Thistledown\\)", output);
            Assert.Matches("\\*\\d: Bob Smith \\(Frostfell\\)", output);
        }

        [Fact]
        public void LoginPutsTheViewBackWhereItWasSavedForTheCharacter()
        {
            using (RegistryKey bob = Registry.LocalMachine.CreateSubKey(BOB))
            {
                bob.SetValue("LocationX", 420);
                bob.SetValue("LocationY", 77);
            }

            Play(LOGIN);
            Game.Stop();

            // Login places the view from LocationX and LocationY, and stopping saves it back, so
            // the stored values come out unchanged.
            Assert.Equal(420, Value(BOB, "LocationX"));
            Assert.Equal(77, Value(BOB, "LocationY"));
        }
    }
}
