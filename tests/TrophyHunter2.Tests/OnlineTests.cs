/*
 * Drives the plugin's Online tab through DecalHost while a TrophySite.Site, started by each test
 * on a free loopback port, answers the plugin's web requests, because the constructor points
 * WebRequest.DefaultWebProxy at that port. Session's constructor runs first, wiping the registry
 * and starting the game. This constructor then logs in the LOGIN character with online enabled.
 * Each test must call StartSite before Dispose stops the site. Await polls the host until expected
 * text appears, so the site's later replies can be asserted on, and m_site.Totals shows which
 * updates actually arrived.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;
using Xunit;

namespace TrophyHunter2.Tests
{
    // The Online tab against the website stand-in, reached through a proxy on a free loopback port.
    public class OnlineTests : Session, IDisposable
    {
        private const string CONNECT = "click btnConnect";
        /// <summary>
        /// The Online list as "show lstOnline" prints it: the row index, then the columns separated
        /// by " | ". The last column is the Notify flag, which is "1" for both trophies right after
        /// connecting.
        /// </summary>
        private const string LIST = "0: 1 | Pyreal Mote | 1\n1: 2 | Ancient Falatacot | 1\n";
        private readonly int m_port;
        private TrophySite.Site m_site;

        public OnlineTests()
        {
            // Binding port 0 lets the OS choose an unused port. The listener is stopped at once so
            // that StartSite can bind the same port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            m_port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Every WebRequest made after this in the process, including the plugin's own, goes to
            // this proxy address whatever host it names, so the site on m_port receives it.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + m_port);
            Play(LOGIN, "check chkOnlineEnabled on");
        }

        public void Dispose()
        {
            // xUnit creates a new instance for each test and calls Dispose after it, so each
            // test's site is stopped before the next test picks its own port.
            m_site.Stop();
        }

        private void StartSite(string version)
        {
            m_site = new TrophySite.Site(m_port, version, new[] { "Bob Smith@Frostfell" }, new[] { "Pyreal Mote", "Ancient Falatacot" });
            m_site.Start();
        }

        // Lets the message loop run, showing the control, until the host has printed the text (ten seconds at most).
        private string Await(string text, string control = null)
        {
            // Output is appended on every round, so the result holds everything printed while
            // waiting, including each showing of the control. If the text never appears, the loop
            // stops after 100 rounds and returns what it has, and the assertion then fails.
            string output = "";
            for (int i = 0; i < 100 && !output.Contains(text); i++)
                output += Play("wait 100", control == null ? "" : "show " + control);
            return output;
        }

        [Fact]
        public void ConnectWelcomesAnAuthorizedCharacterAndListsTheOnlineTrophies()
        {
            StartSite("1.0");

            // Connecting prints the welcome at once, but the list rows come later from the site,
            // so Await keeps showing lstOnline until LIST appears.
            string output = Play(CONNECT) + Await(LIST, "lstOnline");

            Assert.StartsWith("Welcome to Trophy Hunter Online!\n", output);
            Assert.Equal("on\n", Play("show chkOnlineEnabled"));
        }

        [Fact]
        public void ConnectTellsAnUnauthorizedCharacterSoAndTurnsOnlineOff()
        {
            StartSite("1.0");
            // Restart reloads the plugin without clearing the registry. The site authorizes only
            // the LOGIN character on Frostfell, so the character logged in next is refused.
            Restart();
            Play("login 0x50000002 Alice Frostfell 20 1000", "check chkOnlineEnabled on");

            string output = Play(CONNECT) + Await("more information");

            Assert.Equal("TrophyHunter2: This version of Trophy Hunter is Online enabled, but this character, \"Alice\",\n"
                + "TrophyHunter2: is not authorized to use it.  None of the online features will be enabled.\n"
                + "TrophyHunter2: Please see the Trophy Hunter website at http://www.trophies.example for more information.\n", output);
            Assert.Equal("off\n", Play("show chkOnlineEnabled"));
        }

        [Fact]
        public void ANotifyCellIsKeptAndReloadedWithTheOnlineStateAndChoosesWhichTrophiesAreNoted()
        {
            StartSite("1.0");
            Play(CONNECT);
            Await(LIST, "lstOnline");
            // Clicking column 2 of row 1 changes that trophy's Notify flag from 1 to False.
            Play("cell lstOnline 2 1");
            Game.Stop();
            // Stopping the game saves the online state under BOB\Online Trophies. After Restart,
            // LOGIN alone reconnects because online was saved as on, and the reloaded row shows
            // False.
            Restart();

            string list = Play(LOGIN) + Await("Falatacot | False", "lstOnline");
            // With notify on, only Pyreal Mote is announced from the corpse, even though Ancient
            // Falatacot lies in the same corpse, because its Notify flag is False.
            string notes = Play("check chkTrophyNotify on", "spawn 200 \"Corpse of Drudge Skulker\"",
                "spawn 201 \"Ancient Falatacot\" 200", "spawn 202 \"Pyreal Mote\" 200");

            Assert.Equal("False", Value(BOB + "\\Online Trophies\\Ancient Falatacot", "Notify"));
            Assert.Contains("Welcome to Trophy Hunter Online!\n", list);
            Assert.Contains("0: 1 | Pyreal Mote | 1\n1: 2 | Ancient Falatacot | False\n", list);
            Assert.Equal("TrophyHunter2: Trophy item \"Pyreal Mote\" is in Corpse of Drudge Skulker!\n", notes);
        }

        [Fact]
        public void KillsAndOnlineTrophiesQueueUpAndAreSentBySendByMoreThan25WaitingAndOnLogOff()
        {
            StartSite("1.0");
            Play(CONNECT);
            Await(LIST, "lstOnline");
            CultureInfo culture = CultureInfo.CurrentCulture;
            // Positions must reach the site with a dot as the decimal separator whatever the
            // current culture. The culture is put back before the asserts.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma decimal separator

            // Two Mite kills and one corpse holding Pyreal Mote (an online trophy) and Mana Stone
            // (not one) leave three updates waiting.
            string waiting = Play("pos 12.34 -45.67 A9B40021", "spawn 100 Mite", "kill \"You killed the Mite!\"", "release 100",
                "pos 0 0 A9B40121", "spawn 101 Mite", "kill \"You killed the Mite!\"", "release 101",
                "spawn 200 \"Corpse of Mite\"", "spawn 201 \"Pyreal Mote\" 200", "spawn 202 \"Mana Stone\" 200", "show txtWaitingUpdates");
            Play("click btnSend");
            Await("Waiting: 0", "txtWaitingUpdates");
            CultureInfo.CurrentCulture = culture;

            Assert.Equal("Waiting: 3\n", waiting);
            Assert.Equal(2, m_site.Totals["kills Mite"]);
            // 12.34 and -45.67 arrive rounded to one decimal, as 12.30 and -45.70. The kill at 0 0
            // adds no location entry, so Totals ends with exactly four keys.
            Assert.Equal(1, m_site.Totals["location Mite: 12.30 -45.70"]);
            Assert.Equal(1, m_site.Totals["trophy Mite: Pyreal Mote"]);
            Assert.Equal(1, m_site.Totals["version 1.0.0.0"]);
            Assert.Equal(4, m_site.Totals.Count);

            // 26 more kills push the queue past 25, which sends it without btnSend: 2 + 26 = 28
            // kills on the site.
            for (int i = 0; i < 26; i++)
                Play("spawn " + (300 + i) + " Mite", "kill \"You killed the Mite!\"", "release " + (300 + i));
            Await("Waiting: 0", "txtWaitingUpdates");
            Assert.Equal(28, m_site.Totals["kills Mite"]);
            // This extra kill stays queued until logoff sends it, which makes 29.
            Play("spawn 400 Mite", "kill \"You killed the Mite!\"", "release 400", "logoff");
            Await("Waiting: 0", "txtWaitingUpdates");

            Assert.Equal(29, m_site.Totals["kills Mite"]);
        }

        [Fact]
        public void KillsMadeOrAVersionCheckAskedWhileAnUpdateIsOnItsWayLeaveItAloneAndAllKillsReachTheSite()
        {
            StartSite("1.0");
            Play(CONNECT);
            Await(LIST, "lstOnline");

            string output = "";
            // The 28 kills start an automatic send. The version check and the logoff come while
            // that send may still be in flight. The asserts check that no error is printed, no
            // kill is lost and online stays on.
            for (int i = 0; i < 28; i++)
                output += Play("spawn " + (300 + i) + " Mite", "kill \"You killed the Mite!\"", "release " + (300 + i));
            output += Play("click btnCheckVersion", "wait 1000", "logoff") + Await("Waiting: 0", "txtWaitingUpdates");

            Assert.DoesNotContain("error", output);
            Assert.Equal(28, m_site.Totals["kills Mite"]);
            Assert.Equal("on\n", Play("show chkOnlineEnabled"));
        }

        [Theory]
        [InlineData("1.0.0.0", "You are running the current version of Trophy Hunter 1.0.0.0\n")]
        [InlineData("1.2.0.0", "A newer version of Trophy Hunter is available!  Upgrade to 1.2.0.0 at http://www.trophies.example/\n")]
        public void CheckVersionTellsWhetherTheSitesVersionIsNewer(string version, string told)
        {
            StartSite(version);

            Assert.Equal(told, Play("click btnCheckVersion") + Await("version"));
        }

        [Fact]
        public void AnUpdateTheSiteRefusesOrASiteThatIsDownShowsTheErrorAndTurnsOnlineOff()
        {
            StartSite("1.0");
            Play(CONNECT);
            Await(LIST, "lstOnline");
            // Bob connects from elsewhere: the site gives a new key, and the plugin's is refused.
            new WebClient().UploadValues("http://www.trophies.example/isenabled.php",
                new NameValueCollection { { "player", "Bob Smith" }, { "server", "Frostfell" } });

            // The site now refuses the plugin's old key with a 403, and that error disables
            // further automatic attempts.
            string refused = Play("spawn 200 \"Corpse of Mite\"", "spawn 201 \"Pyreal Mote\" 200", "click btnSend") + Await("reconnect");
            // After the refusal the list holds three message rows, online is off and the waiting
            // text is empty.
            string shown = Play("show lstOnline", "show chkOnlineEnabled", "show txtWaitingUpdates");
            m_site.Stop();
            // With the site stopped, the connect attempt still goes to the same proxy port. It
            // ends in the 400 error asserted below, which is again shown in the list.
            string down = Play("check chkOnlineEnabled on", CONNECT) + Await("reconnect");

            Assert.EndsWith("A 403 error occurred during a Trophy Hunter Online request.\n"
                + "Further automatic online attempts disabled.  Press 'connect' on the 'Online' tab to try to reconnect\n", refused);
            Assert.Equal("0:  | Could not connect to website | \n1:  | Error was: 403 | \n2:  | Please try again later. | \noff\n\n", shown);
            Assert.StartsWith("A 400 error occurred", down);
            Assert.Contains("1:  | Error was: 400 | \n", Play("show lstOnline"));
        }
    }
}
