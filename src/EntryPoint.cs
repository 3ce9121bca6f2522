/*
 * Counts monster kills and trophy items for a Decal plugin and shows them in a view loaded from an
 * embedded XML resource. Startup wires world, echo-filter, login, timer and button events. Corpses
 * are remembered when they appear, and objects created inside them are mapped back to the corpse.
 * Kill messages from game events are queued and credited when an object whose name appears in one
 * is released, together with the latest experience gain read from property updates. Picking up a
 * mapped object credits a trophy to the corpse's mob. Options and per-mob statistics live in the
 * registry under a per-character key; they are loaded once after login and saved at shutdown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using Microsoft.Win32;

using Decal.Adapter;
using Decal.Interop.Filters;
using Decal.Interop.Net;
using Decal.Interop.Controls;
using Decal.Interop.Input;

namespace TrophyHunter2
{
    /// <summary>
    /// Startup stores this object in the static instance, so other classes can reach the plugin
    /// through getInstance.
    /// </summary>
    public class EntryPoint : PluginBase
    {
        public static IntPtr hInstIcons = IntPtr.Zero;

        // Control IDs
        internal const string PLUGIN_NAME = "TrophyHunter2";

        /// <summary>
        /// Button IDs that Button_Pressed compares against the nID its Accepted handler receives;
        /// each value must equal the ID the matching control reports, or the click falls through
        /// the switch and does nothing.
        /// </summary>
        internal const int BUTTON_ADD_MONSTER = 1003;
        internal const int BUTTON_ADD_TROPHY = 1004;
        internal const int BUTTON_INCREMENT = 1005;
        internal const int BUTTON_DECREMENT = 1006;
        internal const int BUTTON_DELETE = 1007;
        internal const int BUTTON_SORT_NAME = 1008;
        internal const int BUTTON_SORT_COUNT = 1009;
        internal const int BUTTON_SORT_SESSION = 1010;
        internal const int BUTTON_TROPHY_SORT_NAME = 1102;
        internal const int BUTTON_TROPHY_SORT_COUNT = 1103;
        internal const int BUTTON_TROPHY_SORT_SESSION = 1104;

        internal const int BUTTON_ONLINE_SEND = 1405;
        internal const int BUTTON_ONLINE_CONNECT = 1406;

        internal const int BUTTON_CHECK_VERSION = 1500;

        // Statistics
        internal const int STAT_TOTAL_EXPERIENCE = 0x0001;

        // Plugin object
        private RegistryKey m_hkeyTrophyStats = null;
        private MobList m_mobList = null;
        private TrophyList m_trophyList = null;
        private Online m_online = null;
        /// <summary>
        /// Used one selection at a time: started when a trophy item appears in a corpse, and
        /// stopped again in SelectionTimer_Fired.
        /// </summary>
        private Decal.Interop.Input.Timer m_timer = null;
        /// <summary>
        /// Null until Startup runs, so getInstance returns null before then.
        /// </summary>
        private static EntryPoint instance = null;
        /// <summary>
        /// Set in LoadSettings' finally block, so settings and statistics load only once per plugin
        /// run, even if LoadSettings throws or login completes again.
        /// </summary>
        private bool m_settingsLoaded = false;

        // UI stuff
        private Decal.Adapter.Wrappers.ViewWrapper m_View = null;

        private Decal.Interop.Controls.List m_listOnlineTrophies;
        private Decal.Interop.Controls.Checkbox m_checkOnlineEnabled;
        private Decal.Interop.Controls.StaticText m_textWaitingUpdates;
        private Decal.Interop.Controls.PushButton m_sendButton;
        private Decal.Interop.Controls.PushButton m_connectButton;
        
        private Decal.Interop.Controls.Checkbox m_checkboxMoveToTop;
        private Decal.Interop.Controls.Checkbox m_checkboxTrackTrophies;
        private Decal.Interop.Controls.Checkbox m_checkboxAddTrophyMobs;
        private Decal.Interop.Controls.Checkbox m_checkboxMoveTrophyToTop;
        private Decal.Interop.Controls.Checkbox m_checkboxSelectTrophy;
        private Decal.Interop.Controls.Checkbox m_checkboxTrophyNotify;

        private Decal.Interop.Controls.Choice m_comboSaveAs;

        private Decal.Interop.Controls.Checkbox m_checkboxTrackKills;
        private Decal.Interop.Controls.Checkbox m_checkboxAddMobs;
        private Decal.Interop.Controls.PushButton m_buttonAddMonster;
        private Decal.Interop.Controls.PushButton m_buttonAddTrophy;
        private Decal.Interop.Controls.PushButton m_buttonIncrement;
        private Decal.Interop.Controls.PushButton m_buttonDecrement;
        private Decal.Interop.Controls.PushButton m_buttonDelete;
        private Decal.Interop.Controls.PushButton m_buttonCheckVersion;

        private Decal.Interop.Controls.PushButton m_buttonMobSortName;
        private Decal.Interop.Controls.PushButton m_buttonMobSortCount;
        private Decal.Interop.Controls.PushButton m_buttonMobSortSession;
        private Decal.Interop.Controls.PushButton m_buttonTrophySortName;
        private Decal.Interop.Controls.PushButton m_buttonTrophySortCount;
        private Decal.Interop.Controls.PushButton m_buttonTrophySortSession;

        private Decal.Interop.Controls.Edit m_editManualName;

        // Decal IDs
        private World m_WorldFilter = null;
        private CharacterStats m_Character = null;
        private EchoFilter m_EchoFilter = null;

        /// <summary>
        /// Character GUID, 0 until CharacterStats_LoginComplete. Used as the hex registry subkey
        /// name and to look up the player's own object for coordinates.
        /// </summary>
        private int m_Me = 0;

        /// <summary>
        /// Kill-message texts queued by KilledMob and consumed by WorldFilter_ReleaseObject when an
        /// object whose name occurs in one of them is released.
        /// </summary>
        private List<string> m_unprocessedKillMessages = new List<string>();
        /// <summary>
        /// Size of the most recent positive experience change. It is passed along as the XP of
        /// whichever kill is credited next.
        /// </summary>
        private int m_lastXP = 0;
        private long m_currentXP = 0;
        /// <summary>
        /// GUID of the item waiting for the timer to select it; -1 means none is pending, so only
        /// one selection can be queued at a time.
        /// </summary>
        private int m_selectItem = -1;
        /// <summary>
        /// Corpse GUID to the corpse name with the "Corpse of " prefix removed, for example "Corpse
        /// of Rat" becomes "Rat". The entry is dropped when the corpse is released.
        /// </summary>
        private Dictionary<int, string> m_corpses = new Dictionary<int, string>();
        /// <summary>
        /// Item GUID to the GUID of the tracked corpse that contains it. PickUpObject consumes
        /// entries, and WorldFilter_ReleaseObject clears any that are left.
        /// </summary>
        private Dictionary<int, int> m_objectToCorpse = new Dictionary<int, int>();
        
        public static EntryPoint getInstance()
        {
            return instance;
        }

        /// <summary>
        /// Puts 0x06 in the top byte and adds the number, for example 0x1234 gives 0x06001234.
        /// </summary>
        public static int ToIconID(int number)
        {
            return ((0x06 << 24) + number);
        }

        public string getVersion()
        {
            // Get the file version of this assembly and return it in string representation.
            return this.GetType().Module.Assembly.GetName().Version.ToString();
        }

        /// <summary>
        /// Order matters here: the view is loaded first because every getControl call reads m_View,
        /// the list wrappers are built from controls fetched from it, and handlers are attached
        /// last, after all fields they touch are assigned.
        /// </summary>
        protected override void Startup()
        {
            instance = this;
            m_View = base.Host.LoadViewResource("TrophyHunter2.mainView.xml", GetType().Assembly);

            m_listOnlineTrophies = (List)getControl("lstOnline");
            m_checkOnlineEnabled = (Checkbox)getControl("chkOnlineEnabled");
            m_textWaitingUpdates = (StaticText)getControl("txtWaitingUpdates");
            m_sendButton = (PushButton)getControl("btnSend");
            m_connectButton = (PushButton)getControl("btnConnect");

            m_checkboxMoveToTop = (Checkbox)getControl("chkMoveToTop");
            m_checkboxTrackTrophies = (Checkbox)getControl("chkTrackTrophies");
            m_checkboxAddTrophyMobs = (Checkbox)getControl("chkAddTrophyMobs");
            m_checkboxMoveTrophyToTop = (Checkbox)getControl("chkMoveTrophyToTop");
            m_checkboxSelectTrophy = (Checkbox)getControl("chkSelectTrophy");
            m_checkboxTrophyNotify = (Checkbox)getControl("chkTrophyNotify");

            m_comboSaveAs = (Choice)getControl("cboSaveAs");

            m_checkboxTrackKills = (Checkbox)getControl("chkTrackKills");
            m_checkboxAddMobs = (Checkbox)getControl("chkAddMobs");
            m_buttonAddMonster = (PushButton)getControl("btnAddMonster");
            m_buttonAddTrophy = (PushButton)getControl("btnAddTrophy");
            m_buttonIncrement = (PushButton)getControl("btnIncrement");
            m_buttonDecrement = (PushButton)getControl("btnDecrement");
            m_buttonDelete = (PushButton)getControl("btnDelete");
            m_buttonCheckVersion = (PushButton)getControl("btnCheckVersion");

            m_buttonMobSortName = (PushButton)getControl("btnMobSortName");
            m_buttonMobSortCount = (PushButton)getControl("btnMobSortCount");
            m_buttonMobSortSession = (PushButton)getControl("btnMobSortSession");
            m_buttonTrophySortName = (PushButton)getControl("btnTrophySortName");
            m_buttonTrophySortCount = (PushButton)getControl("btnTrophySortCount");
            m_buttonTrophySortSession = (PushButton)getControl("btnTrophySortSession");

            m_editManualName = (Edit)getControl("edtManualName");

            // MobList and TrophyList wrap the list controls looked up here. Online receives the
            // same list control held in m_listOnlineTrophies.
            m_mobList = new MobList((List)getControl("lstMonsters"));
            m_trophyList = new TrophyList((List)getControl("lstTrophies"));
            m_online = new Online(m_listOnlineTrophies);
            m_timer = new Decal.Interop.Input.Timer();

            m_WorldFilter = base.Host.World;
            m_Character = base.Host.CharacterStats;
            m_EchoFilter = base.Host.EchoFilter;

            m_WorldFilter.CreateObject += WorldFilter_CreateObject;
            m_WorldFilter.ReleaseObject += WorldFilter_ReleaseObject;
            m_EchoFilter.EchoMessage += m_EchoFilter_EchoMessage;
            // Settings are not loaded in Startup, because LoadSettings needs the character GUID,
            // which is only read when login completes.
            m_Character.LoginComplete += CharacterStats_LoginComplete;
            m_timer.Timeout += SelectionTimer_Fired;
            foreach (PushButton button in getButtons())
                button.Accepted += Button_Pressed;
        }

        /// <summary>
        /// Settings are saved before handlers are detached. Every subscription made in Startup is
        /// undone here with the same handler references.
        /// </summary>
        protected override void Shutdown()
        {
            SaveSettings();

            m_WorldFilter.CreateObject -= WorldFilter_CreateObject;
            m_WorldFilter.ReleaseObject -= WorldFilter_ReleaseObject;
            m_EchoFilter.EchoMessage -= m_EchoFilter_EchoMessage;
            m_Character.LoginComplete -= CharacterStats_LoginComplete;
            m_timer.Timeout -= SelectionTimer_Fired;
            foreach (PushButton button in getButtons())
                button.Accepted -= Button_Pressed;
        }

        /// <summary>
        /// Shared by Startup and Shutdown, so the Accepted subscribe and unsubscribe cover the same
        /// buttons. A new button must be added here to receive clicks.
        /// </summary>
        private PushButton[] getButtons()
        {
            return new PushButton[] {
                m_buttonAddMonster, m_buttonAddTrophy, m_buttonIncrement, m_buttonDecrement, m_buttonDelete,
                m_buttonMobSortName, m_buttonMobSortCount, m_buttonMobSortSession,
                m_buttonTrophySortName, m_buttonTrophySortCount, m_buttonTrophySortSession,
                m_sendButton, m_connectButton, m_buttonCheckVersion
            };
        }
        
        private void WorldFilter_CreateObject(WorldObject item)
        {
            int itemId = item.GUID;
            string name = item.Strings(StringValueKey.keyName, "");
            // Corpses are recorded by GUID with the prefix stripped. A corpse whose name ends with
            // the character's own name is not recorded and falls into the else branch instead.
            if (name.StartsWith("Corpse of ") && !name.EndsWith(m_Character.Name))
            {
                m_corpses.Add(itemId, name.Replace("Corpse of ", ""));
            }
            else
            {
                // Any other object is linked to a corpse only when its container GUID is a corpse
                // recorded above. Objects outside corpses are ignored.
                int container = item.Longs(LongValueKey.keyContainer, 0);
                if (m_corpses.ContainsKey(container))
                {
                    m_objectToCorpse.Add(itemId, container);
                    
                    if (m_checkboxTrophyNotify.Checked)
                    {
                        String corpse = m_corpses[container];
                        // The notice fires for names on the local trophy list or names that Online
                        // marks for notification.
                        if (m_trophyList.findTrophy(name) != null || m_online.IsNotifyTrophy(name))
                            TrophyOut(String.Format("Trophy item \"{0}\" is in Corpse of {1}!", name, corpse));
                    }

                    // Online counting is separate from the notify checkbox and happens whenever
                    // Online reports the name as a trophy.
                    if (m_online.IsTrophy(name))
                    {
                        String corpse = m_corpses[container];
                        m_online.IncrementTrophyCount(corpse, name);
                    }

                    // Only the first matching item is queued. Later matches are ignored until the
                    // timer fires and resets m_selectItem to -1.
                    if (m_checkboxSelectTrophy.Checked && m_selectItem == -1)
                    {
                        if (m_trophyList.findTrophy(name) != null || m_online.IsNotifyTrophy(name))
                        {
                            m_selectItem = itemId;
                            // The selection itself happens in SelectionTimer_Fired once the timer
                            // elapses, not inside this event.
                            m_timer.Start(250);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when bits 8–15 are non-zero. For example, 0x12340105 masks to 0x0100 and returns
        /// true, while 0x12340001 masks to 0 and returns false.
        /// </summary>
        private bool IsInside(long landblock)
        {
            return ((landblock & 0x0000FF00) != 0x0000);
        }

        private void WorldFilter_ReleaseObject(WorldObject pObject)
        {
            // "***" is the default passed in case the object has no name.
            string name = pObject.Strings(StringValueKey.keyName, "***");
            foreach (string message in m_unprocessedKillMessages)
            {
                // This is a substring match: the released object's name only has to occur
                // somewhere in the queued message text.
                if (message.Contains(name))
                {
                    // Removing from the list inside the foreach is safe only because break
                    // follows. It also means at most one queued message is consumed per release.
                    m_unprocessedKillMessages.Remove(message);
                    DEBUG(String.Format("Processing removal of \"{0}\", crediting kill.  Have {1} unprocessed messages left.", name, m_unprocessedKillMessages.Count));
                    if (m_checkboxTrackKills.Checked)
                        m_mobList.IncrementKillCount(name, 1, m_lastXP);

                    if (m_online.IsEnabled())
                    {
                        // Coordinates stay NaN when IsInside reports true. Otherwise they are read
                        // from the player's own object, m_Me.
                        double NS = double.NaN, EW = double.NaN;
                        if (!IsInside(base.Host.Actions.Landcell))
                            m_WorldFilter[m_Me].Coordinates(ref NS, ref EW);
                        m_online.IncrementKillCount(name, NS, EW);
                    }
                    break;
                }
            }

            // Corpse and item mappings are removed on every release, whether or not a kill was
            // credited.
            if (m_corpses.ContainsKey(pObject.GUID))
                m_corpses.Remove(pObject.GUID);

            if (m_objectToCorpse.ContainsKey(pObject.GUID))
                m_objectToCorpse.Remove(pObject.GUID);
        }

        /// <summary>
        /// Stops the timer first so it fires only once, then selects the queued item and clears
        /// m_selectItem so WorldFilter_CreateObject can queue another.
        /// </summary>
        private void SelectionTimer_Fired(Decal.Interop.Input.Timer Source)
        {
            m_timer.Stop();
            base.Host.Actions.SelectItem(m_selectItem);
            m_selectItem = -1;
        }

        /// <summary>
        /// Only these two message types are handled; all other echoed messages are ignored.
        /// </summary>
        private void m_EchoFilter_EchoMessage(IMessage pMsg)
        {
            switch (pMsg.Type)
            {
                case 0xF760: // GameEvent
                    HandleGameEvent(pMsg);
                    break;
                case 0x02CF: // PrivateUpdateProperty
                    UpdateStatistic(pMsg);
                    break;
            }
        }

        private void HandleGameEvent(IMessage e)
        {
            // The "event" field picks the handler, and event numbers not listed here are ignored.
            switch (Convert.ToInt32(e.get_Value("event")))
            {
                case 0x1AD:
                    KilledMob(e);
                    break;

                case 0x22:
                    PickUpObject(e);
                    break;

                case 0x62:
                    m_online.SendUpdate(true);   // "logged off" in case they were auto-updating.
                    break;
            }
        }

        /// <summary>
        /// Tracks experience from property updates. For example, with m_currentXP at 1000 and a
        /// value of 1250, the delta is 250, so m_lastXP becomes 250 and m_currentXP becomes 1250. A
        /// value at or below 1000 changes neither field.
        /// </summary>
        private void UpdateStatistic(IMessage e)
        {
            // key 1 = XP
            try
            {
                int key = Convert.ToInt32(e.get_Value("key"));
                if (key == STAT_TOTAL_EXPERIENCE)
                {
                    Int64 xp = Convert.ToInt64(e.get_Value("value"));
                    Int64 delta = xp - m_currentXP;

                    if (delta > 0)
                    {
                        m_lastXP = (int)delta;
                        m_currentXP = xp;
                    }
                }
            }
            catch (Exception ex)
            {
                DEBUG(ex);
            }
        }

        /// <summary>
        /// Captures the character GUID and XP baseline before LoadSettings, which builds registry
        /// paths from m_Me.
        /// </summary>
        private void CharacterStats_LoginComplete()
        {
            m_Me = m_Character.Character;
            // Sets the baseline for the first delta, so the first experience update after login
            // does not count the character's whole total.
            m_currentXP = m_Character.TotalXP_64;
            LoadSettings();
        }

        /// <summary>
        /// Only queues the message text, and only when kills are tracked locally or online. The
        /// kill is credited later in WorldFilter_ReleaseObject.
        /// </summary>
        protected void KilledMob(IMessage e)
        {
            if (m_checkboxTrackKills.Checked || m_online.IsEnabled())
            {
                m_unprocessedKillMessages.Add(Convert.ToString(e.get_Value("text")));
            }
        }

        protected void PickUpObject(IMessage e)
        {
            if (m_checkboxTrackTrophies.Checked || m_online.IsEnabled())
            {
                // The picked-up object is taken to be the current selection; no field of the event
                // itself is read.
                int id = base.Host.Actions.CurrentSelection;
                if (m_objectToCorpse.ContainsKey(id))
                {
                    WorldObject obj = m_WorldFilter[id];
                    string name = obj.Strings(StringValueKey.keyName, null);
                    string corpse = m_corpses[m_objectToCorpse[id]];
                    bool known = m_mobList.findMob(corpse) != null;
                    // A trophy is credited only when the item name is on the trophy list and the
                    // mob is either already known or the auto-add option is checked.
                    if (m_trophyList.findTrophy(name) != null && (known || m_checkboxAddTrophyMobs.Checked))
                    {
                        if (!known)
                        {
                            // m_hkeyTrophyStats is assigned only in LoadSettings, so this branch
                            // relies on settings having been loaded after login.
                            RegistryKey data = m_hkeyTrophyStats.CreateSubKey(corpse);
                            m_mobList.addMob(data, corpse);
                            data.Close();
                        }
                        int trophyCount = m_mobList.addTrophy(corpse, name, 1);
                        int mobKills = m_mobList.findMob(corpse).kills;
                        // Integer percentage: 3 trophies from 40 kills gives 300 / 40 = 7. Zero
                        // kills gives 0 instead of dividing by zero.
                        int perc = mobKills > 0 ? (trophyCount * 100) / mobKills : 0;
                        TrophyOut(String.Format(
                            "{0:d} {1} recieved from {2:d} {3} ({4:d}% of kills)",
                            trophyCount, name, mobKills, corpse, perc)
                        );
                    }
                    // Removed even when no trophy was credited, so each object from a corpse is
                    // evaluated only once.
                    m_objectToCorpse.Remove(id);
                }
            }
        }

        private void Button_Pressed(int nID)
        {
            switch (nID)
            {
                case BUTTON_ADD_MONSTER:
                    {
                        // Increment kill count for a manually added Monster/Mob
                        string name = m_editManualName.Text;
                        // Null, empty and whitespace-only names are rejected with a chat message.
                        if (name == null || name.Trim().Length == 0)
                        {
                            TrophyOut("Cannot add new Monster.  Please enter a name.");
                        }
                        else
                        {
                            // Passes 0 for both the count and the XP.
                            m_mobList.IncrementKillCount(name, 0, 0);
                            TrophyOut(String.Format("Mob \"{0}\" added manually.", name));
                        }
                    }
                    return;

                case BUTTON_ADD_TROPHY:
                    {
                        // Increment trophy count for a manually added Trophy
                        string name = m_editManualName.Text;
                        if (name == null || name.Trim().Length == 0)
                        {
                            TrophyOut("Cannot add new Trophy.  Please enter a name.");
                        }
                        else
                        {
                            // With no mob selected, nothing is added and no message is shown.
                            Mob selectedMob = m_mobList.GetSelectedMob();
                            if (selectedMob != null)
                            {
                                m_mobList.addTrophy(selectedMob.name, name, 0);
                                TrophyOut(String.Format("Trophy item \"{0}\" added manually to {1}.", name, selectedMob.name));
                            }
                        }
                    }
                    return;

                case BUTTON_INCREMENT:
                    m_mobList.IncrementSelectedRow(1);
                    return;

                case BUTTON_DECREMENT:
                    m_mobList.IncrementSelectedRow(-1);
                    return;

                case BUTTON_DELETE:
                    m_mobList.DeleteSelectedRow();
                    return;

                case BUTTON_SORT_NAME:
                    m_mobList.Sort(MobList.COLUMN_NAME);
                    return;

                case BUTTON_SORT_COUNT:
                    m_mobList.Sort(MobList.COLUMN_KILL_COUNT);
                    return;

                case BUTTON_SORT_SESSION:
                    m_mobList.Sort(MobList.COLUMN_SESSION_COUNT);
                    return;

                case BUTTON_TROPHY_SORT_NAME:
                    m_trophyList.Sort(TrophyList.COLUMN_NAME);
                    return;

                case BUTTON_TROPHY_SORT_COUNT:
                    m_trophyList.Sort(TrophyList.COLUMN_KILL_COUNT);
                    return;

                case BUTTON_TROPHY_SORT_SESSION:
                    m_trophyList.Sort(TrophyList.COLUMN_SESSION_COUNT);
                    return;

                case BUTTON_ONLINE_SEND:
                    m_online.SendUpdate(true);
                    return;

                case BUTTON_ONLINE_CONNECT:
                    // Connect reloads Online settings only while the online checkbox is ticked.
                    if (m_checkOnlineEnabled.Checked)
                        m_online.LoadSettings();
                    return;

                case BUTTON_CHECK_VERSION:
                    m_online.CheckVersion();
                    return;
            }
        }

        /// <summary>
        /// Returns the named control from m_View, or null when it is missing. Callers cast the
        /// result straight into fields, so a missing control leaves that field null.
        /// </summary>
        internal object getControl(string name)
        {
            object control = m_View[name];
            if (control == null)
                DEBUG("Warning: control " + name + " was null.");
            return control;
        }

        private void Core_ChatBoxMessage(object sender, ChatTextInterceptEventArgs e)
        {
        }

        /// <summary>
        /// Prefixes the plugin name, so "hi" is shown as "TrophyHunter2: hi". ChatOut below writes
        /// the text unchanged.
        /// </summary>
        public void TrophyOut(string message)
        {
            base.Host.Actions.AddChatText(string.Format("{0}: {1}", PLUGIN_NAME, message), 0);
        }

        public void ChatOut(string message)
        {
            base.Host.Actions.AddChatText(message, 0);
        }

        public static void USER_DEBUG(string message)
        {
        }

        public static void USER_DEBUG(Exception ex)
        {
        }

        public static void DEBUG(string message)
        {
        }

        public static void DEBUG(Exception ex)
        {
        }

        internal void internalDebug(string message)
        {
        }

        /// <summary>
        /// Writes four chat lines: a separator, the exception message, the stack trace, and another
        /// separator.
        /// </summary>
        internal void internalDebug(Exception ex)
        {
            base.Host.Actions.AddChatText(string.Format("---------------------------------------------------"), 0);
            base.Host.Actions.AddChatText(string.Format("[Error ]: {0}", ex.Message), 0);
            base.Host.Actions.AddChatText(string.Format("[Stack ]: {0}", ex.StackTrace), 0);
            base.Host.Actions.AddChatText(string.Format("---------------------------------------------------"), 0);
        }

        /// <summary>
        /// Writes this character's options under HKLM. Any exception is passed to WriteError
        /// instead of propagating out of Shutdown.
        /// </summary>
        internal void SaveSettings()
        {
            try
            {
                // The GUID is formatted as uppercase hex, so 0x5000ABCD gives the subkey
                // "Players\5000ABCD".
                string keyname = string.Format("Software\\Decal Plugins\\Trophy Hunter\\Players\\{0:X}", m_Me);
                RegistryKey key = Registry.LocalMachine.CreateSubKey(keyname);
                key.SetValue("Name", m_Character.Name);
                key.SetValue("Server", m_Character.Server);
                // Checkbox states are stored as 1 or 0. LoadSettings reads each name back into the
                // same checkbox using Convert.ToBoolean.
                key.SetValue("Auto Track Kills", (m_checkboxAddMobs.Checked ? 1 : 0));
                key.SetValue("Auto Add Monsters", (m_checkboxTrackKills.Checked ? 1 : 0));
                key.SetValue("Move To Top", (m_checkboxMoveToTop.Checked ? 1 : 0));
                key.SetValue("Auto Track Trophies", (m_checkboxTrackTrophies.Checked ? 1 : 0));
                key.SetValue("Auto Add Trophy Monsters", (m_checkboxAddTrophyMobs.Checked ? 1 : 0));
                key.SetValue("Move Trophy To Top", (m_checkboxMoveTrophyToTop.Checked ? 1 : 0));
                key.SetValue("Select Trophy", (m_checkboxSelectTrophy.Checked ? 1 : 0));
                key.SetValue("Trophy Notify", (m_checkboxTrophyNotify.Checked ? 1 : 0));
                // Only the left and top edges are stored. LoadSettings keeps the view's current
                // width and height.
                System.Drawing.Rectangle loc = m_View.Position;
                key.SetValue("LocationX", loc.Left);
                key.SetValue("LocationY", loc.Top);

                key.SetValue("Online Enabled", (m_checkOnlineEnabled.Checked ? 1 : 0));

                // Stores the data of the selected choice, which is the character name passed to
                // AddChoice in LoadSettings, not the "name (server)" display text.
                key.SetValue("Save As", m_comboSaveAs.get_Data(m_comboSaveAs.Selected));

                key.Close();
            }
            catch (Exception ex)
            {
                WriteError(ex);
            }
        }

        /// <summary>
        /// Runs once, after login. It restores the options, fills the Save As list from every
        /// stored character, opens the chosen character's stats key, and loads one mob per subkey.
        /// </summary>
        internal void LoadSettings()
        {
            if (m_settingsLoaded)
                return;

            try
            {
                #region My Stuff
                string keyname = string.Format("Software\\Decal Plugins\\Trophy Hunter\\Players\\{0:X}", m_Me);
                // CreateSubKey opens or creates the key. Name and Server are written first so this
                // character appears in the Save As list built below.
                RegistryKey key = Registry.LocalMachine.CreateSubKey(keyname);
                key.SetValue("Name", m_Character.Name);
                key.SetValue("Server", m_Character.Server);

                // Missing values come back as null, and Convert.ToBoolean(null) is false, so a
                // character with no saved options starts with every box unchecked.
                m_checkboxAddMobs.Checked = Convert.ToBoolean(key.GetValue("Auto Track Kills"));
                m_checkboxTrackKills.Checked = Convert.ToBoolean(key.GetValue("Auto Add Monsters"));
                m_checkboxMoveToTop.Checked = Convert.ToBoolean(key.GetValue("Move To Top"));
                m_checkboxTrackTrophies.Checked = Convert.ToBoolean(key.GetValue("Auto Track Trophies"));
                m_checkboxAddTrophyMobs.Checked = Convert.ToBoolean(key.GetValue("Auto Add Trophy Monsters"));
                m_checkboxMoveTrophyToTop.Checked = Convert.ToBoolean(key.GetValue("Move Trophy To Top"));
                m_checkboxSelectTrophy.Checked = Convert.ToBoolean(key.GetValue("Select Trophy"));
                m_checkboxTrophyNotify.Checked = Convert.ToBoolean(key.GetValue("Trophy Notify"));
                int locationX = Convert.ToInt32(key.GetValue("LocationX"));
                int locationY = Convert.ToInt32(key.GetValue("LocationY"));
                // A position of (0,0) is treated as "not saved", and the view is left where it
                // loaded.
                if (locationX != 0 || locationY != 0)
                    m_View.Position = new Rectangle(locationX, locationY, m_View.Position.Width, m_View.Position.Height);

                object save_as = key.GetValue("Save As");
                // Without a stored choice, the character's own name is used.
                string save_name = save_as == null ? m_Character.Name : save_as.ToString();
                // Defaults to this character's own subkey, and is replaced when a listed
                // character's Name equals save_name.
                string save_key = string.Format("{0:X}", m_Me);

                // read before the loop below: under Mono, closing its key for this character closes this one too
                bool enabled = Convert.ToBoolean(key.GetValue("Online Enabled"));

                // add as many known characters as we can
                String[] keys = Registry.LocalMachine.CreateSubKey("Software\\Decal Plugins\\Trophy Hunter\\Players").GetSubKeyNames();
                // Each stored character becomes a choice labelled "name (server)" with the name as
                // its data. If two subkeys carry the saved name, the later one in enumeration
                // order wins both the selection and save_key.
                foreach(String subkey in keys){
                    RegistryKey subData = Registry.LocalMachine.CreateSubKey("Software\\Decal Plugins\\Trophy Hunter\\Players\\" + subkey);
                    String name = Convert.ToString(subData.GetValue("Name"));
                    String server = Convert.ToString(subData.GetValue("Server"));
                    m_comboSaveAs.AddChoice(name + " (" + server + ")", name);
                    if (name == save_name)
                    {
                        // The choice just added is the last one, so ChoiceCount - 1 is its index.
                        m_comboSaveAs.Selected = (m_comboSaveAs.ChoiceCount - 1);
                        save_key = subkey;
                    }
                    subData.Close();
                }

                key.Close();
                #endregion

                // Statistics come from the chosen character's subkey, which need not be the
                // logged-in character's.
                keyname = "Software\\Decal Plugins\\Trophy Hunter\\Players\\" + save_key;
                
                // Kept open as the parent of the mob subkeys. PickUpObject creates new mobs under
                // it, and getStatsKey hands it out.
                m_hkeyTrophyStats = Registry.LocalMachine.CreateSubKey(keyname);
                keys = m_hkeyTrophyStats.GetSubKeyNames();

                DEBUG("loading kills from key " + keyname);
                DEBUG("" + keys.Length + " mobs for this player");

                int totalKills = 0;
                int totalTrophies = 0;

                foreach (string mobName in keys)
                {
                    // "Online Trophies" is skipped here, compared without regard to case, and
                    // every other subkey is loaded as a mob.
                    if (mobName.Equals("Online Trophies", StringComparison.OrdinalIgnoreCase))
                        continue;
                    RegistryKey data = m_hkeyTrophyStats.OpenSubKey(mobName);
                    
                    // addMob returns the Mob it built from the subkey, whose kills and trophyCount
                    // feed the totals below.
                    Mob m = m_mobList.addMob(data, mobName);

                    totalKills += m.kills;
                    totalTrophies += m.trophyCount;

                    data.Close();
                }

                // Online settings are loaded before the checkbox is set to match the stored flag.
                if (enabled)
                {
                    m_online.LoadSettings();
                }
                m_checkOnlineEnabled.Checked = enabled;
            }
            catch (Exception ex) {
                DEBUG(ex);
            }
            finally
            {
                // Set even when loading throws, so a failed load is not retried on a later call.
                m_settingsLoaded = true;
            }
        }

        // Access to mob and trophy lists from screens
        public MobList getMobList()
        {
            return m_mobList;
        }

        public TrophyList getTrophyList()
        {
            return m_trophyList;
        }

        public RegistryKey getStatsKey()
        {
            return m_hkeyTrophyStats;
        }

        public bool isAddMobs()
        {
            return m_checkboxAddMobs.Checked;
        }

        public bool isMoveMobToTop()
        {
            return m_checkboxMoveToTop.Checked;
        }

        public bool isMoveTrophyToTop()
        {
            return m_checkboxMoveTrophyToTop.Checked;
        }

        public void setOnlineEnabled(bool enabled)
        {
            m_checkOnlineEnabled.Checked = enabled;
        }

        // Access to character info
        public string getCharacterName()
        {
            return m_Character.Name;
        }

        public string getCharacterLevel()
        {
            return m_Character.Level.ToString();
        }

        /// <summary>
        /// Returns an empty string when the character has no monarch.
        /// </summary>
        public string getMonarch()
        {
            return m_Character.Monarch == null ? "" : m_Character.Monarch.Name;
        }

        public string getServerName()
        {
            return m_Character.Server;
        }

        public void setUpdateText(string text)
        {
            m_textWaitingUpdates.Text = text;
        }

        internal static void WriteError(Exception ex)
        {
        }

        internal static void WriteLogMessage(string message)
        {
        }
    }


    /** A collection of mobs in one trophy set */
    public class Trophy
    {
        public int row = 0;
        public String name = "Unknown";
        public int count = 0;
        public int sessionCount = 0;

        /// <summary>
        /// Per-mob breakdown keyed by mob name. Each Mob's kills field holds how many of this
        /// trophy came from that mob.
        /// </summary>
        public Dictionary<String, Mob> mobs = new Dictionary<String, Mob>();

        public Trophy(String name, int count)
        {
            this.name = name;
            this.count = count;
        }

        /// <summary>
        /// Creates the mob entry on first use and adds count both to that mob and to the trophy
        /// total. For example, on a new Trophy("T", 0), calling addFromMob("A", 2) then
        /// addFromMob("A", 1) leaves mobs["A"].kills at 3 and count at 3.
        /// </summary>
        public void addFromMob(String mob, int count)
        {
            Mob m;
            if (!mobs.ContainsKey(mob))
            {
                m = new Mob(mob);
                mobs.Add(mob, m);
            }
            else
            {
                m = mobs[mob];
            }
            m.kills += count;
            this.count += count;
        }
    }
}
