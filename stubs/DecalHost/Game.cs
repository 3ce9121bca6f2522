// Stand-in for Decal and the Asheron's Call client: loads TrophyHunter2 as Decal would, plays
// the game's events and the player's use of the view from one command a line, and prints each
// chat line the plugin writes and each item it selects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Decal.Interop.Controls;
using Decal.Interop.Filters;
using Decal.Interop.Net;

namespace DecalHost
{
    public class Game
    {
        private readonly TextWriter m_out;
        private readonly World m_world = new World();
        private readonly CharacterStats m_character = new CharacterStats();
        private readonly EchoFilter m_echo = new EchoFilter();
        private readonly HooksWrapper m_actions = new HooksWrapper();
        private readonly PluginHost m_host;
        public readonly TrophyHunter2.EntryPoint Plugin = new TrophyHunter2.EntryPoint();

        public Game(TextWriter output)
        {
            m_out = output;
            m_actions.ChatText += text => m_out.WriteLine(text);
            m_actions.ItemSelected += guid => m_out.WriteLine("[selected {0}]", guid);
            m_host = new PluginHost(m_actions, m_world, m_character, m_echo);
        }

        public void Start()
        {
            Plugin.Start(m_host);
        }

        public void Stop()
        {
            Plugin.Stop();
        }

        // Runs one command line; false once the game closes.
        public bool Run(string line)
        {
            List<string> args = new List<string>();
            foreach (Match match in Regex.Matches(line, "\"([^\"]*)\"|(#.*)|([^\\s\"#]+)"))
            {
                if (match.Groups[2].Success)
                    break;
                args.Add(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[3].Value);
            }
            try
            {
                return args.Count == 0 || Command(args);
            }
            catch (Exception ex)
            {
                m_out.WriteLine("[error] " + ex.Message);
                return true;
            }
        }

        private bool Command(List<string> args)
        {
            switch (args[0])
            {
                case "login":
                    m_character.Character = Number(args[1]);
                    m_character.Name = args[2];
                    m_character.Server = args[3];
                    m_character.Level = int.Parse(args[4]);
                    m_character.TotalXP_64 = long.Parse(args[5]);
                    m_character.Monarch = args.Count > 6 ? new AllegianceInfo { Name = args[6] } : null;
                    m_world.Add(new WorldObject(m_character.Character, m_character.Name, 0));
                    m_character.CompleteLogin();
                    break;
                case "spawn":
                    m_world.Add(new WorldObject(Number(args[1]), args[2], args.Count > 3 ? Number(args[3]) : 0));
                    break;
                case "release":
                    m_world.Release(Number(args[1]));
                    break;
                case "kill":
                    m_echo.Receive(new Message(0xF760, "event", 0x1AD, "text", args[1]));
                    break;
                case "loot":
                    m_echo.Receive(new Message(0xF760, "event", 0x22));
                    break;
                case "logoff":
                    m_echo.Receive(new Message(0xF760, "event", 0x62));
                    break;
                case "xp":
                    m_echo.Receive(new Message(0x02CF, "key", 1, "value", long.Parse(args[1])));
                    break;
                case "select":
                    m_actions.CurrentSelection = Number(args[1]);
                    break;
                case "pos":
                    m_world[m_character.Character].MoveTo(double.Parse(args[1], CultureInfo.InvariantCulture),
                        double.Parse(args[2], CultureInfo.InvariantCulture));
                    m_actions.Landcell = Convert.ToInt32(args[3], 16);
                    break;
                case "click":
                    ((PushButton)Control(args[1])).Click();
                    break;
                case "check":
                    ((Checkbox)Control(args[1])).Checked = args[2] == "on";
                    break;
                case "type":
                    ((Edit)Control(args[1])).Text = args[2];
                    break;
                case "choose":
                    ((Choice)Control(args[1])).Selected = int.Parse(args[2]);
                    break;
                case "cell":
                    ((List)Control(args[1])).Click(int.Parse(args[2]), int.Parse(args[3]));
                    break;
                case "show":
                    Show(Control(args[1]));
                    break;
                case "wait":
                    Pump(int.Parse(args[1]));
                    break;
                case "quit":
                    return false;
                default:
                    throw new ArgumentException("unknown command " + args[0]);
            }
            return true;
        }

        // Lets the message loop run: timers fire and web replies arrive.
        public void Pump(int milliseconds)
        {
            DateTime until = DateTime.Now.AddMilliseconds(milliseconds);
            do
            {
                Application.DoEvents();
                if (milliseconds > 0)
                    Thread.Sleep(10);
            } while (DateTime.Now < until);
        }

        private object Control(string name)
        {
            object control = m_host.View[name];
            if (control == null)
                throw new ArgumentException("no control " + name);
            return control;
        }

        private void Show(object control)
        {
            if (control is List)
            {
                List list = (List)control;
                for (int row = 0; row < list.Count; row++)
                {
                    string[] cells = new string[list.ColumnCount];
                    for (int col = 0; col < cells.Length; col++)
                        cells[col] = Convert.ToString(list[col, row, 0] ?? list[col, row, 1]);
                    m_out.WriteLine("{0}: {1}", row, string.Join(" | ", cells));
                }
            }
            else if (control is Choice)
            {
                Choice choice = (Choice)control;
                for (int i = 0; i < choice.ChoiceCount; i++)
                    m_out.WriteLine("{0}{1}: {2}", i == choice.Selected ? "*" : " ", i, choice.get_Text(i));
            }
            else if (control is Checkbox)
                m_out.WriteLine(((Checkbox)control).Checked ? "on" : "off");
            else if (control is StaticText)
                m_out.WriteLine(((StaticText)control).Text);
            else
                m_out.WriteLine(((Edit)control).Text);
        }

        // A GUID in decimal, or in hex after 0x.
        private static int Number(string text)
        {
            return text.StartsWith("0x") ? Convert.ToInt32(text.Substring(2), 16) : int.Parse(text);
        }

        // A message from the server: its type and its named values.
        private class Message : IMessage
        {
            private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

            public Message(int type, params object[] values)
            {
                Type = type;
                for (int i = 0; i < values.Length; i += 2)
                    m_values.Add((string)values[i], values[i + 1]);
            }

            public int Type { get; private set; }

            public object get_Value(string name)
            {
                return m_values[name];
            }
        }
    }
}
