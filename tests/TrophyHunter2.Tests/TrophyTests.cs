/*
 * Checks how the plugin notices, counts, lists and sorts trophies found on corpses, driven through
 * DecalHost commands. Most tests start from DRUDGE_WITH_MOTE or seed the registry with Seed, then
 * print lstMonsters and lstTrophies. Their rows read index, tree marker, name, total count and
 * session count. I_OPEN and I_CLOSED mark parent rows, I_LEAF a child that isn't last, and
 * X_BOTTOM the last child. Counts are checked in both lists and in the registry under BOB.
 */
using Xunit;

namespace TrophyHunter2.Tests
{
    public class TrophyTests : Session
    {
        [Fact]
        public void ATrackedTrophyInAMonstersCorpseIsNotedAndSelectedAQuarterSecondLater()
        {
            Play(DRUDGE_WITH_MOTE);
            Play("check chkTrophyNotify on", "check chkSelectTrophy on");

            // Mana Stone is not a listed trophy, so only the Pyreal Mote line is printed.
            string output = Play("spawn 200 \"Corpse of Drudge Skulker\"", "spawn 201 \"Pyreal Mote\" 200",
                "spawn 202 \"Mana Stone\" 200");

            Assert.Equal("TrophyHunter2: Trophy item \"Pyreal Mote\" is in Corpse of Drudge Skulker!\n", output);
            // Selecting waits a quarter second, so it shows up only during the 400 ms wait.
            Assert.Equal("[selected 201]\n", Play("wait 400"));
        }

        [Fact]
        public void APickedUpTrophyIsCountedOnceInBothListsAndTheRegistry()
        {
            Play(DRUDGE_WITH_MOTE);
            // No kill is played. btnIncrement gives Drudge Skulker its one kill, which produces
            // the message's "1 Drudge Skulker (100% of kills)".
            Play("check chkTrackTrophies on", "click btnIncrement", "spawn 200 \"Corpse of Drudge Skulker\"",
                "spawn 201 \"Pyreal Mote\" 200", "select 201");

            // The second loot of the same item counts nothing and prints nothing. Clicking row 0,
            // column 0 expands the monster so its trophy child shows.
            string output = Play("loot", "loot", "cell lstMonsters 0 0", "show lstMonsters", "show lstTrophies");

            Assert.Equal("TrophyHunter2: 1 Pyreal Mote recieved from 1 Drudge Skulker (100% of kills)\n"
                + "0: |I_OPEN | Drudge Skulker | 1 | 1\n1: |X_BOTTOM | Pyreal Mote | 1 (100%) | 1\n"
                + "0: |I_CLOSED | Pyreal Mote | 1 | 1\n", output);
            Assert.Equal(1, Value(BOB + "\\Drudge Skulker\\Trophies", "Pyreal Mote"));
        }

        [Fact]
        public void TrophiesTakenThisSessionAreCountedInBothListsSortBySessionAndStartAtZeroNextSession()
        {
            Play(DRUDGE_WITH_MOTE);
            Play("type edtManualName \"Mana Stone\"", "click btnAddTrophy", "check chkTrackTrophies on",
                "spawn 200 \"Corpse of Drudge Skulker\"", "spawn 201 \"Pyreal Mote\" 200", "select 201", "loot");

            // Two presses of the session sort leave Pyreal Mote (1 this session) above Mana Stone
            // (0). In the monster list, Drudge Skulker has 0 kills, so its trophies show 0% rather
            // than failing on a zero divisor.
            string taken = Play("click btnTrophySortSession", "click btnTrophySortSession", "cell lstTrophies 0 0",
                "show lstTrophies", "cell lstMonsters 0 0", "show lstMonsters");
            Game.Stop();
            Restart();
            string restored = Play(LOGIN, "show lstTrophies");

            Assert.Equal("0: |I_OPEN | Pyreal Mote | 1 | 1\n1: |X_BOTTOM | Drudge Skulker | 1 (100%) | 1\n"
                + "2: |I_CLOSED | Mana Stone | 0 | 0\n0: |I_OPEN | Drudge Skulker | 0 | 0\n"
                + "1: |I_LEAF | Mana Stone | 0 (0%) | 0\n2: |X_BOTTOM | Pyreal Mote | 1 (0%) | 1\n", taken);
            // The total of 1 survives the restart, while the session count starts over at 0.
            Assert.Contains("Pyreal Mote | 1 | 0\n", restored);
        }

        [Fact]
        public void WithMoveTrophyToTopACountedTrophyMovesToTheTopRowKeepingItsExpansion()
        {
            Play(DRUDGE_WITH_MOTE);
            Play("type edtManualName \"Mana Stone\"", "click btnAddTrophy", "cell lstTrophies 0 1", "check chkTrackTrophies on",
                "check chkMoveTrophyToTop on", "spawn 200 \"Corpse of Drudge Skulker\"", "spawn 201 \"Mana Stone\" 200", "select 201");

            // The counted Mana Stone moves to row 0 and stays expanded, with Pyreal Mote closed
            // below it.
            string output = Play("loot", "show lstTrophies");

            Assert.EndsWith("0: |I_OPEN | Mana Stone | 1 | 1\n1: |X_BOTTOM | Drudge Skulker | 1 (100%) | 1\n"
                + "2: |I_CLOSED | Pyreal Mote | 0 | 0\n", output);
        }

        [Fact]
        public void ATrophyFromAnUnlistedMonsterAddsTheMonsterWithAddTrophyMobsAndIsNotCountedWithout()
        {
            Play(DRUDGE_WITH_MOTE);
            // Mosswart is not listed, so with Add Trophy Mobs on it is added with 0 kills, and the
            // message reads "0 Mosswart (0% of kills)".
            Play("check chkTrackTrophies on", "check chkAddTrophyMobs on", "spawn 300 \"Corpse of Mosswart\"",
                "spawn 301 \"Pyreal Mote\" 300", "select 301");

            string added = Play("loot", "show lstMonsters");
            string ignored = Play("check chkAddTrophyMobs off", "spawn 400 \"Corpse of Olthoi\"", "spawn 401 \"Pyreal Mote\" 400",
                "select 401", "loot", "show lstTrophies");

            Assert.Equal("TrophyHunter2: 1 Pyreal Mote recieved from 0 Mosswart (0% of kills)\n"
                + "0: |I_CLOSED | Drudge Skulker | 0 | 0\n1: |I_CLOSED | Mosswart | 0 | 0\n", added);
            Assert.Equal(1, Value(BOB + "\\Mosswart\\Trophies", "Pyreal Mote"));
            // With the option off, the Olthoi trophy is not counted and no monster is added.
            // Pyreal Mote's total stays at the 1 from Mosswart.
            Assert.Equal("0: |I_CLOSED | Pyreal Mote | 1 | 1\n", ignored);
        }

        [Fact]
        public void AnItemInThePlayersOwnCorpseIsIgnored()
        {
            Play(DRUDGE_WITH_MOTE);
            Play("check chkTrackTrophies on", "check chkTrophyNotify on", "check chkSelectTrophy on");

            // A trophy in the player's own corpse gets no note, no selection and no count, so the
            // output is only the unchanged trophy row.
            string output = Play("spawn 300 \"Corpse of Bob Smith\"", "spawn 301 \"Pyreal Mote\" 300", "select 301",
                "loot", "wait 400", "show lstTrophies");

            Assert.Equal("0: |I_CLOSED | Pyreal Mote | 0 | 0\n", output);
        }

        [Fact]
        public void AddTrophyAddsTheTypedNameToTheSelectedMonsterAndRefusesAnEmptyOne()
        {
            string output = Play(LOGIN, "check chkAddMobs on", "type edtManualName \"Drudge Skulker\"", "click btnAddMonster",
                "type edtManualName \"\"", "click btnAddTrophy", "type edtManualName \"Pyreal Mote\"", "click btnAddTrophy",
                "show lstMonsters", "show lstTrophies");

            Assert.EndsWith("TrophyHunter2: Cannot add new Trophy.  Please enter a name.\n"
                + "TrophyHunter2: Trophy item \"Pyreal Mote\" added manually to Drudge Skulker.\n"
                + "0: |I_CLOSED | Drudge Skulker | 0 | 0\n0: |I_CLOSED | Pyreal Mote | 0 | 0\n", output);
            // The empty name was refused with a message. The typed trophy is then stored with a
            // count of 0.
            Assert.Equal(0, Value(BOB + "\\Drudge Skulker\\Trophies", "Pyreal Mote"));
        }

        [Fact]
        public void SortOrdersTheTrophiesByNameOrCountAndReversesWhenPressedAgain()
        {
            // Seeds 9 kills with Pyreal Mote 1 and Mana Stone 3. Ancient Falatacot is then added
            // with 0.
            Seed("drudge skulker", 9, "Pyreal Mote", 1, "Mana Stone", 3);
            Play(LOGIN, "cell lstMonsters 2 0", "type edtManualName \"Ancient Falatacot\"", "click btnAddTrophy");

            // The first press of the name sort lists Pyreal, Mana, Ancient and the second reverses
            // that. The count sort first gives 0, 1, 3, then 3, 1, 0.
            string byName = Play("click btnTrophySortName", "show lstTrophies", "click btnTrophySortName", "show lstTrophies");
            string byCount = Play("click btnTrophySortCount", "show lstTrophies", "click btnTrophySortCount", "show lstTrophies");

            Assert.Equal("0: |I_CLOSED | Pyreal Mote | 1 | 0\n1: |I_CLOSED | Mana Stone | 3 | 0\n2: |I_CLOSED | Ancient Falatacot | 0 | 0\n"
                + "0: |I_CLOSED | Ancient Falatacot | 0 | 0\n1: |I_CLOSED | Mana Stone | 3 | 0\n2: |I_CLOSED | Pyreal Mote | 1 | 0\n", byName);
            Assert.Equal("0: |I_CLOSED | Ancient Falatacot | 0 | 0\n1: |I_CLOSED | Pyreal Mote | 1 | 0\n2: |I_CLOSED | Mana Stone | 3 | 0\n"
                + "0: |I_CLOSED | Mana Stone | 3 | 0\n1: |I_CLOSED | Pyreal Mote | 1 | 0\n2: |I_CLOSED | Ancient Falatacot | 0 | 0\n", byCount);
        }

        [Fact]
        public void AClickOnTheTreeColumnExpandsAndCollapsesATrophy()
        {
            Seed("mite", 2, "Pyreal Mote", 1);
            Play(DRUDGE_WITH_MOTE);

            // Expanding Pyreal Mote lists each monster holding it. The percentage is that
            // monster's share of the trophy's total: mite holds 1 of 1, so 100%, and Drudge
            // Skulker holds 0, so 0%.
            string expanded = Play("cell lstTrophies 0 0", "show lstTrophies");
            string collapsed = Play("cell lstTrophies 0 0", "show lstTrophies");

            Assert.Equal("0: |I_OPEN | Pyreal Mote | 1 | 0\n1: |I_LEAF | Drudge Skulker | 0 (0%) | 0\n"
                + "2: |X_BOTTOM | mite | 1 (100%) | 0\n", expanded);
            Assert.Equal("0: |I_CLOSED | Pyreal Mote | 1 | 0\n", collapsed);
        }
    }
}
