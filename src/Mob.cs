using System;
using System.Collections.Generic;
using System.Drawing;

namespace TrophyHunter2
{
    public class Mob
    {
        public string name = "Unknown";		// combat target name
        public int kills = 0;				// the number of times this target was killed
        public int trophyCount = 0;			// number of trophies taken from this target
        public int row = -1;							// index of row in the Decal List Control
        public int xp = 0;			// experience points
        public int sessionCount = 0; // trophies taken during current session; seeded at login
        public Dictionary<string, Trophy> trophies = new Dictionary<string, Trophy>();		// dictionary of Trophies dropped by this target
        public Dictionary<PointF, int> locations = new Dictionary<PointF, int>();		// dictionary of locations killed

        public Mob(string s)
        {
            name = s;
        }		// ctor

        public Trophy addTrophy(string trophy, int count)
        {
            Trophy t = null;
            if (!trophies.ContainsKey(trophy))
            {
                t = new Trophy(trophy, count);
                trophies.Add(trophy, t);
            }
            else
            {
                t = trophies[trophy];
                t.count += count;
            }
            trophyCount += count;
            return t;
        }	// end addTrophy

        public int addLocation(double coordNS, double coordEW)
        {
            int n = 0;
            PointF p = new PointF((float)Math.Round(coordNS, 1), (float)Math.Round(coordEW, 1));
            if (!locations.ContainsKey(p))
            {
                n = 1;
                locations.Add(p, n);
            }
            else
            {
                n = locations[p] + 1;
                locations[p] = n;
            }
            return n;
        }	// end addLocation

    } // end class Mob
}
