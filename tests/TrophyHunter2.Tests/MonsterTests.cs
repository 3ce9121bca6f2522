/*
 * Tests the plugin's monster list by driving the stub game with text commands: logging in,
 * spawning and releasing objects, sending kill and xp messages, and clicking, checking and typing
 * into the view's controls. Each call to Play returns only the output of its own commands. Game
 * state carries over between calls, so setup calls are made without keeping their output. Tests
 * compare chat lines and "show" dumps with expected text, then read the counts the plugin stored
 * in the registry under the player's key. Seed and direct registry writes put stored data in place
 * before login.
 */
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Xunit;

namespace TrophyHunter2.Tests
{
    public class MonsterTests : Session
    {
        [Fact]
        public void AKillIsCreditedWhenTheKilledMonsterGoesAway()
        {
            // Drudge Skulker is added first and Mite second, yet the first show below lists Mite
            // on row 0, so a newly added monster goes on top.
            Play(LOGIN, "check chkTrackKills on", "check chkAddMobs on", "check chkMoveToTop on",
                "type edtManualName \"Drudge Skulker\"", "click btnAddMonster", "type edtManualName Mite", "click btnAddMonster");

            // The first show comes after the kill message but before the release, and Drudge
            // Skulker still reads 0. The kill is credited only when object 100 goes away, and then
            // that row moves to the top with 1 kill, 1 of them this session.
            string output = Play("spawn 100 \"Drudge Skulker\"", "kill \"You killed the Drudge Skulker!\"",
                "show lstMonsters", "release 100", "show lstMonsters");

            Assert.Equal("0: |I_EMPTY | Mite | 0 | 0\n1: |I_EMPTY | Drudge Skulker | 0 | 0\n"
                + "0: |I_EMPTY | Drudge Skulker | 1 | 1\n1: |I_EMPTY | Mite | 0 | 0\n", output);
            // The credited kill is also written as the Kills value of the monster's key.
            Assert.Equal(1, Value(BOB + "\\Drudge Skulker", "Kills"));
        }

        [Fact]
        public void ARestoredMonsterIsCreditedWhateverTheCaseOfItsStoredNameAndOnlineTrophiesIsNoMonster()
        {
            // Four kills are stored before login. The list shows the name in lower case, and the
            // new kill still lands on that row: 4 + 1 = 5. Registry key names are
            // case-insensitive, so the Value call reads the same key whatever the case.
            Seed("Drudge Skulker", 4);
            // The Online Trophies key holds a value as a monster key would, but the single row in
            // the output shows that it is not loaded as a monster.
            Registry.LocalMachine.CreateSubKey(BOB + "\\Online Trophies\\Pyreal Mote").SetValue("Notify", false);

            string output = Play(LOGIN, "check chkTrackKills on", "spawn 100 \"Drudge Skulker\"",
                "kill \"You killed the Drudge Skulker!\"", "release 100", "show lstMonsters");

            Assert.Equal("0: |I_EMPTY | drudge skulker | 5 | 1\n", output);
            Assert.Equal(5, Value(BOB + "\\Drudge Skulker", "Kills"));
        }

        [Theory]
        [InlineData("off", "on")]
        [InlineData("on", "off")]
        public void NoKillIsCreditedWithTrackKillsOffNorAnUnknownMonsterAddedWithAddMobsOff(string trackKills, string addMobs)
        {
            // Either switch being off is enough: the show prints no rows at all, and no Kills
            // value is written.
            string output = Play(LOGIN, "check chkTrackKills " + trackKills, "check chkAddMobs " + addMobs,
                "spawn 100 \"Drudge Skulker\"", "kill \"You killed the Drudge Skulker!\"", "release 100", "show lstMonsters");

            Assert.Equal("", output);
            Assert.Null(Value(BOB + "\\Drudge Skulker", "Kills"));
        }

        [Fact]
        public void AddMonsterAddsTheTypedNameAndRefusesAnEmptyOne()
        {
            // A name of only spaces is refused with a chat line. The real name is then announced,
            // listed and stored with 0 kills.
            string output = Play(LOGIN, "check chkAddMobs on", "type edtManualName \"  \"", "click btnAddMonster",
                "type edtManualName \"Drudge Skulker\"", "click btnAddMonster", "show lstMonsters");

            Assert.Equal("TrophyHunter2: Cannot add new Monster.  Please enter a name.\n"
                + "TrophyHunter2: Mob \"Drudge Skulker\" added manually.\n0: |I_EMPTY | Drudge Skulker | 0 | 0\n", output);
            Assert.Equal(0, Value(BOB + "\\Drudge Skulker", "Kills"));
        }

        [Fact]
        public void IncrementAndDecrementChangeTheSelectedMonstersKillsOrTrophyCount()
        {
            Play(DRUDGE_WITH_MOTE);

            // Two increments and one decrement leave the monster at 1 kill. Column 0 of row 0
            // opens its trophies and column 2 of row 1 selects Pyreal Mote, so the last increment
            // goes to the trophy. The trophy then shows as 1 (100%): 1 trophy over 1 kill.
            string output = Play("click btnIncrement", "click btnIncrement", "click btnDecrement",
                "cell lstMonsters 0 0", "cell lstMonsters 2 1", "click btnIncrement", "show lstMonsters");

            Assert.Equal("0: |I_OPEN | Drudge Skulker | 1 | 1\n1: |X_BOTTOM | Pyreal Mote | 1 (100%) | 1\n", output);
            Assert.Equal(1, Value(BOB + "\\Drudge Skulker", "Kills"));
            Assert.Equal(1, Value(BOB + "\\Drudge Skulker\\Trophies", "Pyreal Mote"));
        }

        [Fact]
        public void DeleteRemovesTheSelectedTrophyOrMonsterFromTheListAndTheRegistry()
        {
            Play(DRUDGE_WITH_MOTE);
            // Mite is added above Drudge Skulker, so Drudge Skulker is row 1 from here on.
            Play("type edtManualName \"Mana Stone\"", "click btnAddTrophy", "type edtManualName Mite", "click btnAddMonster");

            // Column 0 of row 1 opens Drudge Skulker, and row 2 is then its Mana Stone trophy,
            // which the delete removes from both the list and the Trophies key.
            string trophy = Play("cell lstMonsters 0 1", "cell lstMonsters 2 2", "click btnDelete", "show lstMonsters");
            // With the monster's own row selected through column 1, the delete removes the row and
            // the monster's whole registry key.
            string monster = Play("cell lstMonsters 1 1", "click btnDelete", "show lstMonsters");

            Assert.Equal("TrophyHunter2: Trophy Mana Stone deleted from Monster Drudge Skulker\n"
                + "0: |I_EMPTY | Mite | 0 | 0\n1: |I_CLOSED | Drudge Skulker | 0 | 0\n", trophy);
            Assert.Null(Value(BOB + "\\Drudge Skulker\\Trophies", "Mana Stone"));
            Assert.Equal("TrophyHunter2: Monster Drudge Skulker deleted.\n0: |I_EMPTY | Mite | 0 | 0\n", monster);
            Assert.Null(Registry.LocalMachine.OpenSubKey(BOB + "\\Drudge Skulker"));
        }

        [Fact]
        public void SortOrdersTheMonstersByNameKillsOrSessionAndReversesWhenPressedAgain()
        {
            // Counts of 5, 2 and 3 keep the kill order different from the name order.
            Seed("mite", 5);
            Seed("banderling", 2);
            Seed("drudge skulker", 3);

            // The first press sorts the names from z to a and the second from a to z, which leaves
            // banderling, drudge skulker and mite as rows 0 to 2.
            string byName = Play(LOGIN, "click btnMobSortName", "show lstMonsters", "click btnMobSortName", "show lstMonsters");
            // Banderling gets two increments, giving 4 kills with 2 this session, and mite gets
            // one, giving 6 and 1. Drudge skulker stays at 3 and 0.
            Play("cell lstMonsters 1 0", "click btnIncrement", "click btnIncrement", "cell lstMonsters 1 2", "click btnIncrement");
            // Kills sort ascending on the first press (3, 4, 6) and descending on the second.
            string byKills = Play("click btnMobSortCount", "show lstMonsters", "click btnMobSortCount", "show lstMonsters");
            // The session sort orders the rows by their session counts, 0, 1 and 2, ascending.
            string bySession = Play("click btnMobSortSession", "show lstMonsters");

            Assert.Equal("0: |I_EMPTY | mite | 5 | 0\n1: |I_EMPTY | drudge skulker | 3 | 0\n2: |I_EMPTY | banderling | 2 | 0\n"
                + "0: |I_EMPTY | banderling | 2 | 0\n1: |I_EMPTY | drudge skulker | 3 | 0\n2: |I_EMPTY | mite | 5 | 0\n", byName);
            Assert.Equal("0: |I_EMPTY | drudge skulker | 3 | 0\n1: |I_EMPTY | banderling | 4 | 2\n2: |I_EMPTY | mite | 6 | 1\n"
                + "0: |I_EMPTY | mite | 6 | 1\n1: |I_EMPTY | banderling | 4 | 2\n2: |I_EMPTY | drudge skulker | 3 | 0\n", byKills);
            Assert.Equal("0: |I_EMPTY | drudge skulker | 3 | 0\n1: |I_EMPTY | mite | 6 | 1\n2: |I_EMPTY | banderling | 4 | 2\n", bySession);
        }

        [Fact]
        public void ClicksExpandAMonsterSwitchTheSessionColumnToExperienceAndTellADropRate()
        {
            Play(DRUDGE_WITH_MOTE);
            // Each kill is followed by the release of the killed object, so both kills are
            // credited, and they fall between the two xp messages.
            Play("check chkTrackKills on", "xp 1250000", "spawn 100 \"Drudge Skulker\"", "kill \"You killed the Drudge Skulker!\"",
                "release 100", "xp 1250100", "spawn 101 \"Drudge Skulker\"", "kill \"You killed the Drudge Skulker!\"", "release 101");

            // Opening the monster and then clicking its trophy row prints the drop rate: 0 motes
            // over 2 kills is 0%.
            string expanded = Play("cell lstMonsters 0 0", "cell lstMonsters 1 1", "show lstMonsters");
            // Clicking column 3 switches that column to session experience, which leaves the
            // trophy row's cell blank. A second click on it switches the column back to counts.
            string experience = Play("cell lstMonsters 3 0", "show lstMonsters", "cell lstMonsters 3 0");
            // A second click on column 0 closes the monster and hides its trophy row.
            string collapsed = Play("cell lstMonsters 0 0", "show lstMonsters");

            Assert.Equal("TrophyHunter2: 0 Pyreal Mote recieved from 2 Drudge Skulker (0% of kills)\n"
                + "0: |I_OPEN | Drudge Skulker | 2 | 2\n1: |X_BOTTOM | Pyreal Mote | 0 (0%) | 0\n", expanded);
            Assert.Equal("TrophyHunter2: List now showing session experience\n"
                + "0: |I_OPEN | Drudge Skulker | 2 | 250K\n1: |X_BOTTOM | Pyreal Mote | 0 (0%) | \n"
                + "TrophyHunter2: List now showing session count\n", experience);
            Assert.Equal("0: |I_CLOSED | Drudge Skulker | 2 | 2\n", collapsed);
        }

        [Fact]
        public void SettingsAndSaveAsSurviveARestartAndSaveAsPicksWhoseMonstersLoad()
        {
            // A second character's record, with 7 banderling kills, gives Save As another choice.
            using (RegistryKey alice = Registry.LocalMachine.CreateSubKey(PLAYERS + "\\50000002"))
            {
                alice.SetValue("Name", "Alice");
                alice.SetValue("Server", "Thistledown");
                alice.CreateSubKey("banderling").SetValue("Kills", 7);
            }
            string choices = Play(LOGIN, "check chkSelectTrophy on", "check chkMoveTrophyToTop on", "show cboSaveAs");
            // The index printed in front of Alice's line in the choice list is the one chosen, so
            // the test does not depend on the order of the choices.
            Play("choose cboSaveAs " + Regex.Match(choices, "(\\d): Alice").Groups[1].Value);
            // Game.Stop runs the plugin's Shutdown before Restart. The checks below show that the
            // boxes set above and the Save As choice come back after the next login.
            Game.Stop();
            Restart();

            string output = Play(LOGIN, "show chkSelectTrophy", "show chkMoveTrophyToTop", "show chkTrackKills",
                "show lstMonsters", "show cboSaveAs");

            // Both checked boxes come back on, TrackKills stays off, and the list holds the
            // saved-as character's banderling instead of the logged-in player's monsters.
            Assert.StartsWith("on\non\noff\n0: |I_EMPTY | banderling | 7 | 0\n", output);
            // The star marks the selected choice, which now reads Alice with her server.
            Assert.Matches("\\*\\d: Alice \\(Thistledown\\)", output);
        }
    }
}
