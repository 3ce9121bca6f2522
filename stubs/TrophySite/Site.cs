// Stand-in for the Trophy Hunter website (www.trophies.example): answers the four pages that
// TrophyHunter2's Online tab posts to, by path, from the version, players and trophy names it
// was started with and the updates it is sent, and keeps and prints the totals of those updates.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;

namespace TrophySite
{
    public class Site
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_version;
        private readonly List<string> m_players;
        private readonly string[] m_trophies;
        private readonly Dictionary<string, string> m_keys = new Dictionary<string, string>();
        private readonly Random m_random = new Random();

        // Kills, trophies and kill locations received, by "kills MOB", "trophy MOB: TROPHY" and "location MOB: NS EW",
        // and the updates received from each plugin version, by "version VERSION".
        public readonly SortedDictionary<string, int> Totals = new SortedDictionary<string, int>();

        // players: "Name@Server" of each player the site authorizes.
        public Site(int port, string version, string[] players, string[] trophies)
        {
            // Any host name: the plugin reaches the site through a proxy, asking for www.trophies.example.
            m_listener.Prefixes.Add(string.Format("http://*:{0}/", port));
            m_version = version;
            m_players = new List<string>(players);
            m_trophies = trophies;
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Close();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                NameValueCollection form;
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
                byte[] answer = Encoding.ASCII.GetBytes(Answer(context.Request.Url.AbsolutePath, form, context.Response));
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private string Answer(string page, NameValueCollection form, HttpListenerResponse response)
        {
            string player = form["player"] + "@" + form["server"];
            switch (page)
            {
                case "/isenabled.php":
                    return m_players.Contains(player) ? NewKey(player) : "0";
                case "/trophy_list.php":
                    return m_trophies.Length + ":" + string.Join("~", m_trophies);
                case "/update.php":
                    string key;
                    if (!m_keys.TryGetValue(player, out key) || key != form["rand"])
                    {
                        response.StatusCode = 403;
                        return "Forbidden";
                    }
                    Add("version " + form["version"], "1");
                    Record(form["update"]);
                    return NewKey(player);
                case "/version.php":
                    return m_version;
            }
            response.StatusCode = 404;
            return "Not Found";
        }

        private string NewKey(string player)
        {
            m_keys[player] = m_random.Next(100000000, int.MaxValue).ToString();
            return m_keys[player];
        }

        // Adds an update's <mobs> to the totals and prints them.
        private void Record(string update)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(update);
            foreach (XmlElement mob in document.DocumentElement.ChildNodes)
            {
                string name = mob.GetAttribute("name");
                Add("kills " + name, mob.GetAttribute("count"));
                foreach (XmlElement item in mob.ChildNodes)
                {
                    if (item.Name == "trophy")
                        Add("trophy " + name + ": " + item.GetAttribute("name"), item.GetAttribute("count"));
                    else
                        Add("location " + name + ": " + item.GetAttribute("ns") + " " + item.GetAttribute("ew"),
                            item.HasAttribute("count") ? item.GetAttribute("count") : "1");
                }
            }
            lock (Totals)
            {
                foreach (KeyValuePair<string, int> total in Totals)
                    Console.WriteLine("{0}: {1}", total.Key, total.Value);
            }
        }

        private void Add(string total, string count)
        {
            lock (Totals)
            {
                int sum;
                Totals.TryGetValue(total, out sum);
                Totals[total] = sum + int.Parse(count, CultureInfo.InvariantCulture);
            }
        }
    }
}
