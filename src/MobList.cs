/*
 * Shows monsters and their trophies as a two-level tree in a Decal List control, backed by a
 * case-insensitive dictionary of Mob objects keyed by name, and saves kill and trophy counts under
 * the registry stats key from EntryPoint. A mob row can be followed by its trophy rows when
 * expanded. The tree icon column is what tells mob rows from trophy rows and open rows from closed
 * ones: it holds an image id when EntryPoint.hInstIcons is set and a text marker otherwise.
 * Expand, collapse, move and delete insert or remove rows, so they end with fixRowNumbers, which
 * rescans the list and refreshes the row cached on each Mob and Trophy. Clicks arrive in
 * listClicked, which selects the row and then toggles expansion, switches the session column
 * between count and experience, or reports a trophy's drop rate.
 */
using System;
using Decal.Adapter;
using Decal.Adapter.Wrappers;
using Microsoft.Win32;

namespace TrophyHunter2
{
	public class MobList
	{
		/// <summary>
		/// Resource ids of the tree images, used only in icon mode; REAL_ICON maps each ICON_*
		/// index to one of these.
		/// </summary>
		private const int IDI_ICON_TREE_BOTTOM = 102; 
		private const int IDI_ICON_TREE_CLOSED = 103; 
		private const int IDI_ICON_TREE_EMPTY  = 104; 
		private const int IDI_ICON_TREE_LEAF   = 105; 
		private const int IDI_ICON_TREE_OPEN   = 106; 
		private const int IDI_ICON_TREE_ROOT   = 107; 

		/// <summary>
		/// Indexes shared by REAL_ICON and TEXT_ICON, so a single iconNum selects either form of
		/// the same icon.
		/// </summary>
		private const int ICON_BOTTOM = 0;
		private const int ICON_CLOSED = 1;
		private const int ICON_EMPTY  = 2;
		private const int ICON_LEAF   = 3;
		private const int ICON_OPEN   = 4;
		private const int ICON_ROOT   = 5;

		/// <summary>
		/// Third index of m_list[col,row,sub]: sub 0 is the text, sub 1 the icon id. In icon mode
		/// sub 0 of the tree column holds the module handle instead.
		/// </summary>
		private const int LIST_TEXT = 0;		
		private const int LIST_ICON = 1;		

		public const int COLUMN_TREE_ICON   = 0;
		public const int COLUMN_NAME        = 1;
		public const int COLUMN_KILL_COUNT  = 2;
		public const int COLUMN_SESSION_COUNT = 3;		

		/// <summary>
		/// Chooses what the session column shows on mob rows: session kill count or accumulated xp.
		/// Clicking that column flips it.
		/// </summary>
		private const int SESSION_MODE_COUNT =1;
		private const int SESSION_MODE_XP=2;

		private int[] REAL_ICON;
		private string[] TEXT_ICON;

		/// <summary>
		/// Colors packed by RGB into 0x00BBGGRR form.
		/// </summary>
		private int LIST_SELECTED_COLOR; 
		private int LIST_UNSELECTED_COLOR;
		
		private Decal.Interop.Controls.List m_list;		
		private System.Collections.Generic.Dictionary <string,Mob> mobs;
		
		/// <summary>
		/// selectedRow is -1 when nothing is selected. lastSortCol and lastSortAscending let Sort
		/// reverse direction on a repeated click, and make expand order trophies the same way.
		/// </summary>
		private int sessionMode;
		private int selectedRow;
		private int lastSortCol;
		private bool lastSortAscending;

		/*
		 * MobList Constructor
		 * 
		 * theList	=	the List GUI object used to show the monsters and their trophies
		 */
		public MobList(Decal.Interop.Controls.List theList)
		{
			REAL_ICON = new int[] {
				IDI_ICON_TREE_BOTTOM,
				IDI_ICON_TREE_CLOSED,
				IDI_ICON_TREE_EMPTY,
				IDI_ICON_TREE_LEAF,
				IDI_ICON_TREE_OPEN,
				IDI_ICON_TREE_ROOT
			};
			TEXT_ICON = new string[] {
				"|X_BOTTOM",
				"|I_CLOSED",
				"|I_EMPTY",
				"|I_LEAF",
				"|I_OPEN",
				"|I_ROOT"
			};
			LIST_SELECTED_COLOR = RGB(69, 69, 69);
			LIST_UNSELECTED_COLOR = RGB(0, 0, 0);

			m_list = theList;
			// OrdinalIgnoreCase makes "Drudge" and "drudge" the same entry.
			mobs = new System.Collections.Generic.Dictionary<string,Mob>(StringComparer.OrdinalIgnoreCase);
			sessionMode = SESSION_MODE_COUNT;
			selectedRow = -1;
			lastSortCol = COLUMN_NAME;
			lastSortAscending = true;
			m_list.Change += listClicked;
		}

		/// <summary>
		/// Adds count to the trophy's total and session count, refreshes the mob's row, stores the
		/// new total under &lt;stats&gt;\&lt;mob&gt;\Trophies and tells the trophy list. The mob
		/// must already be in the dictionary, since findMob returns null for unknown names. Returns
		/// the trophy's new total.
		/// </summary>
		public int addTrophy(string mob, string trophy, int count) 
		{
			Mob m = findMob(mob);
			Trophy t = m.addTrophy(trophy,count);
			// Mob.addTrophy is also used when loading from the registry; only this path raises the
			// session count.
			t.sessionCount += count;
			updateRowText(m.row,m);

			// CreateSubKey opens the key, creating it first if absent.
			RegistryKey mobKey = EntryPoint.getInstance().getStatsKey().CreateSubKey(m.name);
			RegistryKey trophyKey =mobKey.CreateSubKey("Trophies");
			EntryPoint.getInstance().getTrophyList().addTrophy(trophy, m.name, count, true);
			trophyKey.SetValue(trophy,t.count);

			trophyKey.Close();
			mobKey.Close();
			return t.count;
			
		}

		/// <summary>
		/// In both icon modes a row counts as expanded only if it is a mob row showing the open
		/// icon.
		/// </summary>
		public bool isExpanded(int row)
		{
		
			if (IntPtr.Zero != EntryPoint.hInstIcons) {
				int icon = Convert.ToInt32(m_list[COLUMN_TREE_ICON, row, MobList.LIST_ICON]);
				return isMob(row) &&
                  icon == IDI_ICON_TREE_OPEN;
            } else {
				object data = m_list[COLUMN_TREE_ICON, row, MobList.LIST_TEXT];
                return isMob(row) &&
				  data != null &&
                  (TEXT_ICON[ICON_OPEN].Equals(data.ToString()));
            }

		}

		/// <summary>
		/// Mob rows carry the open, closed or empty icon; trophy rows carry leaf or bottom.
		/// </summary>
		public bool isMob(int row)
        {
			if (IntPtr.Zero != EntryPoint.hInstIcons)
            {
                int icon = Convert.ToInt32(m_list[COLUMN_TREE_ICON, row, MobList.LIST_ICON]);
				return icon == IDI_ICON_TREE_OPEN    ||
					   icon == IDI_ICON_TREE_CLOSED  || 
					   icon == IDI_ICON_TREE_EMPTY;
            }
            else
            {
                object data = m_list[COLUMN_TREE_ICON, row, MobList.LIST_TEXT];
                return data != null &&
				  (TEXT_ICON[ICON_OPEN].Equals(data.ToString()) ||
                   TEXT_ICON[ICON_CLOSED].Equals(data.ToString()) ||
					TEXT_ICON[ICON_EMPTY].Equals(data.ToString()));
            }
		}

		/// <summary>
		/// Only the closed icon allows expansion; the empty icon marks a mob with no trophies.
		/// </summary>
		public bool canExpand(int row)
		{
            if (IntPtr.Zero != EntryPoint.hInstIcons)
            {
                int icon = Convert.ToInt32(m_list[COLUMN_TREE_ICON, row, MobList.LIST_ICON]);
                return icon == IDI_ICON_TREE_CLOSED;
            }
            else
            {
                object data = m_list[COLUMN_TREE_ICON, row, MobList.LIST_TEXT];
                return data != null  &&
                  TEXT_ICON[ICON_CLOSED].Equals(data.ToString());
            }
		}

		/// <summary>
		/// Loads one mob from its registry key: the Kills value, then each value under Trophies as
		/// a trophy name with its count, each also registered with the trophy list. A duplicate
		/// name makes Dictionary.Add throw.
		/// </summary>
		public Mob addMob(Microsoft.Win32.RegistryKey key, string name)
		{
			Mob m = new Mob(name);
			m.name = name;
			m.kills = Convert.ToInt32(key.GetValue("Kills"));
			mobs.Add(m.name,m);
			int totalTrophies = 0, trophiesTaken = 0;
			Microsoft.Win32.RegistryKey trophyKey = key.OpenSubKey("Trophies");

			if (trophyKey != null)
			{
				string[] trophyNames = trophyKey.GetValueNames();
				
				foreach (string tn in trophyNames)
				{
					int tc = Convert.ToInt32(trophyKey.GetValue(tn));
					m.addTrophy(tn,tc);
					EntryPoint.getInstance().getTrophyList().addTrophy(tn, m.name, tc);
					totalTrophies+=m.kills;
					trophiesTaken+=m.trophyCount;				
				}
				trophyKey.Close();
			}
			// A kill count above 32767 is treated as corrupt; for example 40000 is replaced by
			// trophiesTaken, or 1 if that is zero, and written back.
			if  (m.kills > Int16.MaxValue)
			{
				EntryPoint.DEBUG("Bad kill count detected for \"" + m.name
					+ "\" (" + m.kills + " > " + (Int16.MaxValue) + ") resetting to trophy count");
				m.kills = ((trophiesTaken>0)?trophiesTaken:1);
				Microsoft.Win32.RegistryKey mKey =EntryPoint.getInstance().getStatsKey().CreateSubKey(name);
				mKey.SetValue("Kills",m.kills);				
				mKey.Close();
			}

			// The new row goes at the bottom; updateRowText records it in m.row.
			int row = m_list.AddRow();
			updateRowText(row,m);
			return m;
		}


		/// <summary>
		/// With a mob, writes its icon, name, kills and session value at row and caches row in
		/// mob.row. With null, it reads the name shown at row. If that names a mob, the row is
		/// handled as above. Otherwise it is a trophy row, and the columns are filled from the
		/// owning mob found above it. Exceptions are only logged.
		/// </summary>
		public void updateRowText(int row, Mob mob)
		{
			try  
			{
				string mobName;
				bool rowExpanded = false;
				
				if (mob == null)
				{
					mobName = m_list[MobList.COLUMN_NAME, row, LIST_TEXT].ToString();
					mob = findMob(mobName);
					if (mob !=null)
						rowExpanded = isExpanded(mob.row);					
				}
				else
				{
					mobName = mob.name;
					rowExpanded = isExpanded(row);
				}
				
				object updateVal;

				if (mob != null)
				{
					mob.row = row;
					setRowIcon(row,mob,rowExpanded);

					updateVal = mob.name;
					m_list[MobList.COLUMN_NAME, row, MobList.LIST_TEXT] = updateVal;

					updateVal = String.Format("{0:d}",mob.kills);
					m_list[MobList.COLUMN_KILL_COUNT, row, MobList.LIST_TEXT] = updateVal;

					int xp = mob.xp;				
					switch (sessionMode)
					{
						// XP shortening: 2,500,000 gives "2.50M"; 250,000 gives "250K" by integer
						// division; 100,000 and below are shown in full.
						case SESSION_MODE_XP:
							if (xp >1000000 )
							{
								updateVal=String.Format("{0:F2}M",xp/1000000.0F);
							}
							else if (xp > 100000)
							{
								updateVal = String.Format("{0:d}K",xp/1000);
							}
							else
							{
								updateVal = String.Format("{0:d}",xp);
							}
							break;
						case SESSION_MODE_COUNT:
							updateVal = String.Format("{0:d}",mob.sessionCount);
							break;						
					}
					m_list[MobList.COLUMN_SESSION_COUNT, row, MobList.LIST_TEXT] = updateVal;
				}
				else // handle trophy status report
				{									
					// get our parent monster then our trophy
					int j = row;
					// Walks upward and stops at the first mob row that owns a trophy of this name.
					while (--j >= 0)
					{
						string name = m_list[MobList.COLUMN_NAME, j, LIST_TEXT].ToString();						
						mob = findMob(name);
						if (mob != null)
						{
							Trophy t = findTrophy(mob, mobName);
							if (t != null)
							{
								// 3 drops from 400 kills is 0.75%, shown as "3 (0.8%)"; 30 from
								// 400 is 7.5%, truncated to "30 (7%)".
								float percentage = (mob.kills ==0)?0:(t.count*100.0f)/mob.kills;
								if (percentage > 0 && percentage < 1)
								{
									updateVal = String.Format("{0:d} ({1:F1}%)",t.count,percentage);
								}
								else
								{
									updateVal = String.Format("{0:d} ({1:d}%)",t.count,(int)percentage);
								}

								m_list[MobList.COLUMN_KILL_COUNT, row, MobList.LIST_TEXT] = updateVal;

								switch (sessionMode )
								{
									case SESSION_MODE_COUNT:
										updateVal = String.Format("{0:d}",t.sessionCount);											
										break;
									case SESSION_MODE_XP:
										// In xp mode trophy rows show an empty session cell.
										updateVal = "";
										break;
								}										
								m_list[MobList.COLUMN_SESSION_COUNT, row, MobList.LIST_TEXT] = updateVal;
								break;
							}
						}
					}

					// j only drops below zero when no owning mob was found above the row.
					if (j < 0 ) // didn't find the mob? report it!
					{
						EntryPoint.DEBUG(String.Format("Mob_UpdateRowText: found no matching Mob or Trophy for row {0:d}", row));
					}					
				}
			}
			catch (System.Exception ex)
			{
				EntryPoint.DEBUG(ex);
			}

		}

		/// <summary>
		/// Open when expanded, otherwise empty if the mob has no trophies, else closed.
		/// </summary>
		protected void setRowIcon(int row,Mob m, bool expanded)
		{
			int iconNum = expanded?ICON_OPEN:(m.trophies.Count ==0)?ICON_EMPTY:ICON_CLOSED;

			setRowIcon(row,iconNum);
		}

		protected void setRowIcon(int row,  int iconNum)
		{
            // Icon mode stores the module handle in sub 0 and the resource id in sub 1; text mode
            // stores only the marker string.
            if (IntPtr.Zero != EntryPoint.hInstIcons)
            {
                m_list[MobList.COLUMN_TREE_ICON, row, MobList.LIST_TEXT] = EntryPoint.hInstIcons;
                m_list[MobList.COLUMN_TREE_ICON, row, MobList.LIST_ICON] = REAL_ICON[iconNum];
            }
            else
            {
                m_list[MobList.COLUMN_TREE_ICON, row, MobList.LIST_TEXT] = TEXT_ICON[iconNum];
            }
		}
		/* AFTER THIS POINT DON'T DON'T USE row, row Index WILL CHANGE */

		protected void fixRowNumbers()
		{
			// Rescans top to bottom. A row naming a mob updates m.row and becomes the current
			// parent. Any other row is looked up among that parent's trophies and updates t.row.
			// It must run after every insert or delete, or the cached rows point to the wrong
			// lines.
			string mobName;
			Mob lastMob=null;
			for (int i=0; i<m_list.Count;i++)
			{
				mobName = m_list[MobList.COLUMN_NAME,i,MobList.LIST_TEXT].ToString();			
                Mob m = findMob(mobName);
								
				if (m != null) 
				{
					m.row = i;
					lastMob=m;
				}				
				else if (lastMob != null) 
				{
					// its a trophy, so set our row when found
					Trophy t = findTrophy(lastMob,mobName);
					if (t != null) 
					{
						t.row = i;
					}
					else
					{
						EntryPoint.DEBUG(String.Format("FixRowNumbers: found no matching Mob or Trophy for {0}", mobName));
					}
				}
				else
				{
					EntryPoint.DEBUG(String.Format("FixRowNumbers: found no matching Mob or Trophy for {0}", mobName));
				}
			}			
		}

		/// <summary>
		/// Returns null instead of throwing for an unknown name.
		/// </summary>
		public Mob findMob(string name)
		{
			Mob m = null;
			try {
				m = mobs[name];
			}
			catch (System.Collections.Generic.KeyNotFoundException) {}
			return m;
		}

		/// <summary>
		/// Null when mob is null or has no such trophy; lookup exceptions are swallowed.
		/// </summary>
		protected Trophy findTrophy(Mob mob, string name)
		{
			Trophy t= null;
			if (mob != null)
			{
				try {
					t = mob.trophies[name];
				}
				catch (System.Exception) 
				{
				}				
			}
			return t;			
		}

		/// <summary>
		/// Moves a mob row to rowTo, together with its expansion state; trophy rows are left where
		/// they are.
		/// </summary>
		protected void move(int rowFrom, int rowTo)
		{		
            try
            {
				if (rowTo < 0 || rowTo > m_list.Count || rowFrom < 0 || rowFrom > m_list.Count)
					return;

                // Same position: only refresh the row.
                if (rowFrom == rowTo)
                {
                    updateRowText(rowTo, null); // find monster
                    return;
                }

                string name = m_list[COLUMN_NAME, rowFrom, MobList.LIST_TEXT].ToString();
                Mob mob = findMob(name);

				bool wasOpen = isExpanded(rowFrom);
				if (mob != null)
                {
					if (wasOpen)
					{
						// Trophy rows must go before the mob row is deleted. When moving down, the
						// target shifts up by the rows removed: a mob at row 2 with 3 open
						// trophies moving to 10 lands at 7.
						int diff = collapse(rowFrom);
						if (rowTo > rowFrom) rowTo-=diff;
					}
					m_list.DeleteRow(rowFrom);                		
					if (rowTo < m_list.Count)					
						m_list.InsertRow(rowTo);
					else
						rowTo = m_list.AddRow();
			
					updateRowText(rowTo, mob);
                    fixRowNumbers();
                    
					if (wasOpen) 
					{
						expand(rowTo);
					}
				}

           }
		   catch (System.Exception ex)
		   {
				EntryPoint.DEBUG("An Exception happened in Mob_Move(" + rowFrom + ", " + rowTo + ")");
				EntryPoint.DEBUG(ex);
		   }
		}

		/// <summary>
		/// Deletes the rows directly below, one per trophy of the mob, and sets the closed icon. It
		/// returns how many rows were removed, so callers can adjust indexes. It returns 0 if the
		/// row is not open or on error.
		/// </summary>
		protected int collapse(int row)
		{
			
			try {
				if (!isExpanded(row))
				{
                    return 0;
				}
				int offset = 0;
				string name = m_list[COLUMN_NAME,row,MobList.LIST_TEXT].ToString();
				Mob mob = findMob(name);

				if (mob != null)
				{
					int trophyCount = mob.trophies.Count;
					if (trophyCount > 0)
					{
						setRowIcon(row,ICON_CLOSED);
						for (int count=0;count<trophyCount;count++) 
						{
							m_list.DeleteRow(row+1);	 
						}
						fixRowNumbers();
						offset = trophyCount;
					}
				}                                
						
				return offset;				
			}
			catch (System.Exception ex)
			{
				EntryPoint.DEBUG("An Exception happened in Mob_collapse(" + row + ")");
				EntryPoint.DEBUG(ex);
				return 0;
			}					
		}

		/// <summary>
		/// Inserts one row per trophy under the mob, ordered by lastSortCol and lastSortAscending,
		/// with the bottom icon on the last row. Returns the number of rows added, or 0 if already
		/// open, empty or on error.
		/// </summary>
		protected int expand(int row)
		{
			try {
				if (isExpanded(row))
				{
					return 0;
				}
				int offset = 0;
				string name = m_list[COLUMN_NAME,row,MobList.LIST_TEXT].ToString();
				Mob mob = findMob(name);

				if (mob != null)
				{
					int trophyCount = mob.trophies.Count;
					if (trophyCount > 0)
					{
						int newRow = row + 1;
						setRowIcon(row,mob,true);		

						string[] names = new string[trophyCount];				
						int[] array = new int[trophyCount];

						int i=0;
						// names keeps the dictionary order and array starts as 0..n-1.
						// Array.Sort(keys, items) reorders array along with the keys, so array[i]
						// becomes the index of the i-th trophy in sorted order. Example: names
						// {"Tusk","Hide"} sorted by name gives array {1,0}.
						foreach( string n in mob.trophies.Keys)
						{
							names[i]=n;
							array[i]=i;
							i++;
						}
						int[] iArray;
		
						// Any other sort column keeps dictionary order.
						switch (lastSortCol)
						{
							case COLUMN_NAME:
								// The names are sorted through a clone so that names itself stays
								// aligned with the original indexes.
								Array.Sort((string[])names.Clone(),array);
								break;
							case COLUMN_KILL_COUNT:
								iArray = new int[trophyCount];
								for (i =0 ; i< trophyCount; i++)
								{	
									Trophy t = mob.trophies[names[i]];
									iArray[i] = t.count;
								}
								Array.Sort(iArray,array);
								break;
							case COLUMN_SESSION_COUNT:
								iArray = new int[trophyCount];
								for (i =0 ; i< trophyCount; i++)
								{	
									Trophy t = mob.trophies[names[i]];
									iArray[i] = t.sessionCount;
								}
								Array.Sort(iArray,array);
								break;
						}
						if (!lastSortAscending)
						{
							Array.Reverse(array);
						}

						object val;
						for (i=0;i<trophyCount;i++) 
						{
							Trophy t = findTrophy(mob,names[array[i]]);

							m_list.InsertRow(newRow);
							setRowIcon(newRow,(i==trophyCount-1)?ICON_BOTTOM:ICON_LEAF);

							m_list[MobList.COLUMN_NAME,newRow,MobList.LIST_TEXT]=t.name;

							switch (sessionMode)
							{
								case SESSION_MODE_COUNT:
									val=String.Format("{0:d}",t.sessionCount);									
									break;
								case SESSION_MODE_XP:
								default:
									val="";
									break;
							}
							m_list[MobList.COLUMN_SESSION_COUNT,newRow,MobList.LIST_TEXT] = val;

							float percentage = (mob.kills ==0)?0:(t.count*100.0f)/mob.kills;
							if (percentage > 0 && percentage < 1)
							{
								val = String.Format("{0:d} ({1:F1}%)",t.count,percentage);
							}
							else
							{
								val =String.Format("{0:d} ({1:d}%)",t.count,(int)percentage);
							}
							m_list[MobList.COLUMN_KILL_COUNT,newRow,MobList.LIST_TEXT] = val;
							newRow++;
						}

						fixRowNumbers();
						offset = trophyCount;
					}
				}                                
						
				return offset;
			}
			catch (System.Exception ex)
			{
				EntryPoint.DEBUG("An Exception happened in Mob_expand(" + row + ")");
				EntryPoint.DEBUG(ex);
				return 0;
			}					
		}

		/// <summary>
		/// Re-runs updateRowText on every row, so all columns are recomputed, not only the session
		/// one. columnType appears only in the log message.
		/// </summary>
		protected void rebuildSessionColumn(int columnType)
		{
			try 
            {
			    
                for (int i=0;i< m_list.Count; i++) 
                {					
					updateRowText(i,null);
				}
            }
			catch (System.Exception ex)
			{
				EntryPoint.DEBUG("An Exception happened in Mob_rebuildSessionColumn(" + columnType + ")");
				EntryPoint.DEBUG(ex);
			}		
		}

		/// <summary>
		/// Restores the four column colors of the selected row, then marks nothing as selected.
		/// </summary>
		protected void clearSelection()
		{
			if (selectedRow != -1)
			{
				int color = LIST_UNSELECTED_COLOR;
				m_list.Color[MobList.COLUMN_TREE_ICON,selectedRow]   = color;
				m_list.Color[MobList.COLUMN_KILL_COUNT,selectedRow]  = color;
				m_list.Color[MobList.COLUMN_NAME,selectedRow]        = color;
				m_list.Color[MobList.COLUMN_SESSION_COUNT,selectedRow] = color;				
			}                             
			selectedRow =-1;
		}

		/// <summary>
		/// Clears the previous highlight first, so only one row is ever colored.
		/// </summary>
		protected void selectRow(int row)
		{
			clearSelection();
			selectedRow = row;

			int color = LIST_SELECTED_COLOR;
			m_list.Color[MobList.COLUMN_TREE_ICON,selectedRow]   = color;
			m_list.Color[MobList.COLUMN_KILL_COUNT,selectedRow]  = color;
			m_list.Color[MobList.COLUMN_NAME,selectedRow]        = color;
			m_list.Color[MobList.COLUMN_SESSION_COUNT,selectedRow] = color;							
		}

		/// <summary>
		/// Returns the mob on the selected row or, for a trophy row, the nearest mob row above it.
		/// Returns null when nothing is selected.
		/// </summary>
		public Mob GetSelectedMob() 
		{
			Mob m=null;
			if (selectedRow!=-1)
			{
				if (isMob(selectedRow))
				{
					string mobName = m_list[MobList.COLUMN_NAME,selectedRow,MobList.LIST_TEXT].ToString();
					m = findMob(mobName);
				}
				else
				{
					// find last monster
					int j = selectedRow -1;
					while (j >=0 && !isMob(j))
						j--;

					string mobName = m_list[MobList.COLUMN_NAME,j,MobList.LIST_TEXT].ToString();
					m = findMob(mobName);
				}
			}
			return m;
		
		}

		/// <summary>
		/// Null unless the selected row is a trophy row whose owning mob above it has that trophy.
		/// </summary>
		protected Trophy GetSelectedTrophy()
		{
			Trophy t=null;				
			if (selectedRow != -1)
			{
				if (!isMob(selectedRow))
				{
					string name = m_list[MobList.COLUMN_NAME,selectedRow,MobList.LIST_TEXT].ToString();

					// find last monster
					int j = selectedRow -1;
					while (j >=0 && !isMob(j))
						j--;

					string mobName = m_list[MobList.COLUMN_NAME,j,MobList.LIST_TEXT].ToString();
					Mob m = findMob(mobName);
					if (m !=null)
					{
						t = findTrophy(m,name);
					}
				}
			}
			return t;
		}

		/// <summary>
		/// For a mob row, adds count to its kills with no xp. For a trophy row, adds count to that
		/// trophy. Then redraws every row. DecrementSelectedRow passes -1.
		/// </summary>
		public void IncrementSelectedRow (int count)
		{
			if (selectedRow != -1)
			{		
				if (isMob(selectedRow))
				{
					Mob m = GetSelectedMob();
					if (m !=null)
						IncrementKillCount(m.name,count,0);
				}
				else // trophy
				{
					Trophy t = GetSelectedTrophy();
					Mob m = GetSelectedMob();
					if (m != null && t !=null)
					{
						addTrophy(m.name,t.name,count);
					}
				}
				rebuildSessionColumn(sessionMode);
			}
		}
		/// <summary>
		/// Deleting a mob collapses it first so its trophy rows go too, then removes its row, its
		/// dictionary entry and its whole registry subtree.
		/// </summary>
		public void DeleteSelectedRow()
		{
			if (selectedRow != -1)
			{		
				if (isMob(selectedRow))
				{
					Mob m = GetSelectedMob();
					if (m != null)
					{
						if (isExpanded(selectedRow))
							collapse(selectedRow);
						
						m_list.DeleteRow(selectedRow);						
						mobs.Remove(m.name);
						EntryPoint.getInstance().getStatsKey().DeleteSubKeyTree(m.name);
						EntryPoint.getInstance().TrophyOut("Monster " +m.name + " deleted.");
					}
					selectedRow = -1;
					fixRowNumbers();
				}
				else // trophy
				{
					Trophy t = GetSelectedTrophy();
					Mob m = GetSelectedMob();
					if (t != null && m != null)
					{
						// Collapsing the parent removes all its trophy rows before the trophy
						// itself is removed, so the list never shows a stale row; the mob stays
						// collapsed afterwards.
						collapse(m.row);
						m.trophies.Remove(t.name);
						Microsoft.Win32.RegistryKey mkey =EntryPoint.getInstance().getStatsKey().OpenSubKey(m.name + "\\Trophies",true);
						if (mkey != null)
						{
							// false means no exception if the value is already gone.
							mkey.DeleteValue(t.name, false);
							mkey.Close();
						}
						EntryPoint.getInstance().TrophyOut("Trophy " +t.name + " deleted from Monster " + m.name);
						selectedRow = -1;
						fixRowNumbers();
					}
				}
			}
		}
		public void DecrementSelectedRow()
		{
			IncrementSelectedRow(-1);
		}

		/// <summary>
		/// Collapses everything and remembers which mobs were open. It then orders the mob names,
		/// rewrites only the name column, renumbers and redraws each row from the mob now named
		/// there, and finally re-expands the mobs that were open. Sorting the same column twice
		/// reverses the order.
		/// </summary>
		public void Sort(int sortColumn) 
		{
			try {
				int i;
				int l = mobs.Count;

				clearSelection();

				string[] expandedMobNames = new string[l];
				int expandedMobCount=0;

				// build a list of expanded mobs and collapse any rows

				for (i=0;i<m_list.Count;i++)
				{					
					if (isExpanded(i)) {
						expandedMobNames[expandedMobCount++]=Convert.ToString(m_list[COLUMN_NAME,i,MobList.LIST_TEXT]);
					}
					// After a collapse the following rows move up, so i + 1 is the next mob row.
					// Once the loop ends the list holds one row per mob, matching the arrays sized
					// by mobs.Count.
					collapse(i);					
				}

				string[] names = new string[l];			
				int[] array = new int[l];			

				for (i=0;i<l;i++)
					array[i]=i;

				i=0;
				foreach (Mob m in mobs.Values)
				{
					names[i++]=m.name;
				}

				if (lastSortCol == sortColumn)
				{
					lastSortAscending = !lastSortAscending;
				}
				else
				{
					lastSortAscending = true;
				}				
				int[] iArray;
				Mob mob;
				switch(sortColumn) 
				{
					case COLUMN_NAME:
						Array.Sort((string[])names.Clone(),array);
						break;
					case COLUMN_KILL_COUNT:
						iArray = new int[l];
						for (i =0 ; i< l; i++)
						{	
							mob = findMob(names[i]);
							iArray[i] = mob.kills;
						}
						Array.Sort(iArray,array);
						break;
					case COLUMN_SESSION_COUNT:
						iArray = new int[l];
						for (i =0 ; i< l; i++)
						{	
							mob = findMob(names[i]);
							// In any other mode the index is used as the key, keeping dictionary
							// order.
							iArray[i] = (sessionMode==SESSION_MODE_COUNT)?mob.sessionCount:
									    (sessionMode==SESSION_MODE_XP)   ?mob.xp
										:i;
						}
						Array.Sort(iArray,array);
						break;
				}
				if (!lastSortAscending)
				{
					Array.Reverse(array);
				}
				// Only names are written here. fixRowNumbers then points each mob at its new row,
				// and rebuildSessionColumn redraws kills, icon and session from that mob.
				for (i=0;i<l;i++)
				{
					m_list[MobList.COLUMN_NAME,i,MobList.LIST_TEXT]=names[array[i]];
				}

				fixRowNumbers();

				rebuildSessionColumn(sessionMode);

				// Stored after sorting so that the re-expansion below orders trophies by the new
				// column.
				lastSortCol = sortColumn;

				// expand what was expanded
				for (i=0;i<expandedMobCount;i++)
				{
					mob = findMob(expandedMobNames[i]);
					expand(mob.row);
				}
			}
			catch (System.Exception ex)
			{
				EntryPoint.DEBUG(ex);
			}			
		}
		
		/// <summary>
		/// Decal Change handler: selects the clicked row, then acts by column.
		/// </summary>
		private void listClicked (int list, int col, int row)
		{
			selectRow(row);
			if (col == COLUMN_TREE_ICON)
			{
				if (isExpanded(row))
				{
					collapse(row);
				}
				else if(canExpand(row))
				{
					expand(row);
				}				
			}
			else if (col == COLUMN_SESSION_COUNT)
			{
				if (sessionMode == SESSION_MODE_XP) 
					sessionMode=SESSION_MODE_COUNT;
				else
					sessionMode = SESSION_MODE_XP;

				EntryPoint.getInstance().TrophyOut("List now showing " + (sessionMode==SESSION_MODE_COUNT?"session count": "session experience"));

				rebuildSessionColumn(sessionMode);
			}
			else if (col == COLUMN_NAME && !isMob(row))
			{
				// selectedRow equals row here, because selectRow was just called.
				string trophyName = m_list[MobList.COLUMN_NAME,selectedRow,MobList.LIST_TEXT].ToString();

				// find last monster
				row--;				
				while (row >= 0 && !isMob(row))
					row--;
				string mobName = m_list[MobList.COLUMN_NAME,row,MobList.LIST_TEXT].ToString();
				Mob mob = findMob(mobName);
				if (mob !=null)
				{
					Trophy trophy = findTrophy(mob,trophyName);
					if (trophy != null)
					{
						int trophyCount = trophy.count;
						int kills = mob.kills;
						// Integer percent: 3 from 400 kills reports 0%, 30 from 400 reports 7%.
						int percent = (kills >0)?(trophyCount*100)/kills:0;
						EntryPoint.getInstance().TrophyOut(String.Format("{0:d} {1} recieved from {2:d} {3} ({4:d}% of kills)", 
							trophyCount, trophyName, kills, mobName, percent 
							)
							);
					}
				}
			}
		}

		/// <summary>
		/// Adds kills, session kills and xp to the named mob and saves Kills. An unknown mob is
		/// inserted at the top only when isAddMobs allows it; otherwise the call does nothing.
		/// </summary>
		public void IncrementKillCount(string name, int count, int xp)
		{
			Mob m = findMob(name);
			if (m== null && EntryPoint.getInstance().isAddMobs())
			{
				m = new Mob(name);
				clearSelection();
				m_list.InsertRow(0);
				m.row = 0;
				mobs.Add(name,m);
				updateRowText(m.row,m);
				selectRow(m.row);				
				fixRowNumbers();
			}
			if (m!=null)
			{
				m.kills+=count;
				m.sessionCount+=count;
				m.xp+=xp;				
				clearSelection();
				updateRowText(m.row,m);

				Microsoft.Win32.RegistryKey mKey =EntryPoint.getInstance().getStatsKey().CreateSubKey(name);
				mKey.SetValue("Kills",m.kills);				
				mKey.Close();

				// Either moves the mob to the top, or collapses and re-expands it so its trophy
				// rows show percentages against the new kill count.
				if (EntryPoint.getInstance().isMoveMobToTop() && m.row !=0)					
					move(m.row,0);
				else
				{
					if (isExpanded(m.row))
					{
						collapse(m.row);
						expand(m.row);
					}
				}				
				selectRow(m.row);
			}
		}
		/// <summary>
		/// Packs into 0x00BBGGRR; RGB(69,69,69) gives 0x454545.
		/// </summary>
		static int RGB(int r, int g, int b)
		{
			return (Byte)(r) | ((Byte)(g) << 8) | ((Byte)(b) << 16);
		}
	}
}
