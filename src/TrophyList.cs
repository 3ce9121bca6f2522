using System;
using System.Collections.Generic;
using Decal.Interop.Controls;

namespace TrophyHunter2
{
    /// <summary>
    /// Shows trophies as a two-level tree in a Decal list. Each trophy row is followed by its mob
    /// rows while expanded, and rows are matched to data by the text in COLUMN_NAME.
    /// </summary>
    public class TrophyList
    {
        // resource ids
        private const int IDI_ICON_TREE_BOTTOM = 102;
        private const int IDI_ICON_TREE_CLOSED = 103;
        private const int IDI_ICON_TREE_EMPTY = 104;
        private const int IDI_ICON_TREE_LEAF = 105;
        private const int IDI_ICON_TREE_OPEN = 106;
        private const int IDI_ICON_TREE_ROOT = 107;

        // position of items in icon REAL_ICON and text icon TEXT_ICON table representations
        private const int LIST_TEXT = 0;        // text column bit in list entry
        private const int LIST_ICON = 1;        // icon column bit in list entry
        /// <summary>
        /// These are indexes into both REAL_ICON and TEXT_ICON, so the two arrays must stay in the
        /// same order.
        /// </summary>
        private const int ICON_BOTTOM = 0;
        private const int ICON_CLOSED = 1;
        private const int ICON_EMPTY = 2;
        private const int ICON_LEAF = 3;
        private const int ICON_OPEN = 4;
        private const int ICON_ROOT = 5;

        // trophy list column indicies
        public const int COLUMN_TREE_ICON = 0;
        public const int COLUMN_NAME = 1;
        public const int COLUMN_KILL_COUNT = 2;
        public const int COLUMN_SESSION_COUNT = 3;

        // show skeleton/session? counts for current session or for when we started?
        private const int SESSION_MODE_COUNT = 1;
        private const int SESSION_MODE_XP = 2;

        // icon resource ids and their text equivalents
        private int[] REAL_ICON = {
            IDI_ICON_TREE_BOTTOM,
            IDI_ICON_TREE_CLOSED,
            IDI_ICON_TREE_EMPTY,
            IDI_ICON_TREE_LEAF,
            IDI_ICON_TREE_OPEN,
            IDI_ICON_TREE_ROOT
        };
        private string[] TEXT_ICON = {
            "|X_BOTTOM", 
            "|I_CLOSED",
            "|I_EMPTY",
            "|I_LEAF",
            "|I_OPEN",
            "|I_ROOT" 
        };

        // visuals
        private int LIST_SELECTED_COLOR = RGB(69, 69, 69);
        private int LIST_UNSELECTED_COLOR = RGB(0, 0, 0);

        // Decal List UI control
        private Decal.Interop.Controls.List m_list;

        // TreeList object states: 
        // Trophies objects
        private Dictionary<string, Trophy> trophies = null;  // dictionary of Trophies
        // the others 
        private int selectedRow = -1; // the selected row in the Decal List Control
        private int lastSortCol = COLUMN_NAME;        
        private bool lastSortAscending = true;

        /// <summary>
        /// TrophyList Constructor: theList is the List GUI object used to show the trophies.
        /// </summary>
        public TrophyList(List theList)
        {
            m_list = theList;
            trophies = new Dictionary<string, Trophy>();
            m_list.Change += listClicked;
        } // end TrophyList(List theList)

        // interface
        #region Public Performers

        /// <summary>
        /// Get a handle to the Trophy indexed by its name.
        /// </summary>
        public Trophy findTrophy(string name)
        {
            Trophy ret = null;
            try
            {
                // A missing name returns null. A null name throws ArgumentNullException, which the
                // catch below does not handle.
                ret = trophies[name];
            }
            catch (KeyNotFoundException)
            {
            }
            return ret;
        } // end findTrophy(string name)

        /// <summary>
        /// Find the member of a list indexed by name if that member exists.
        /// </summary>
        protected Mob findMob(Trophy trophy, string name)
        {
            Mob ret = null;
            try
            {
                // Any failure, including a null trophy or null name, yields null.
                ret = trophy.mobs[name];
            }
            catch (Exception)
            {
            }
            return ret;
        } // end findMob(Trophy trophy, string name)

        /// <summary>
        /// Add a trophy to the trophy list.
        /// </summary>
        public void addTrophy(string trophy, string mobName, int count, bool session = false)
        {
            Trophy t = findTrophy(trophy);
            if (t == null)
            {
                t = new Trophy(trophy, 0);
                trophies.Add(trophy, t);
                // A new trophy is appended at the bottom, and its row is recorded for later moves.
                t.row = m_list.AddRow();
            }
            // Mob rows are removed before the counts change or the row moves, so move only ever
            // shifts the trophy row. They are rebuilt, in sort order, by expand below.
            int shownMobs = collapse(t.row); // its monsters are shown again below, counted
            if (mobName != null)
            {
                t.addFromMob(mobName, count);
                if (session) // taken this session, not restored at login
                {
                    // Session counts grow only for kills taken now, while totals also include
                    // counts restored at login.
                    t.sessionCount += count;
                    // This relies on addFromMob having created an entry for mobName; otherwise the
                    // dictionary indexer throws.
                    t.mobs[mobName].sessionCount += count;
                }
            }
            else
            {
                // With no mob name, the count goes straight to the trophy total and no mob entry
                // is made.
                t.count += count;
            }
            updateRowText(t.row, t);
            // Row 0 is skipped because the trophy is already on top.
            if (EntryPoint.getInstance().isMoveTrophyToTop() && t.row != 0)
            {
                move(t.row, 0);
            }
            if (shownMobs > 0)
            {
                expand(t.row);
            }
        } // end addTrophy(string trophy, string mobName, int count)

        /// <summary>
        /// Check whether row has been expanded to show its sub-list
        /// </summary>
        /// <returns>true or false</returns>
        public bool isExpanded(int row)
        {
            if (IntPtr.Zero != EntryPoint.hInstIcons)
            {
                // When an icon module is loaded, the icon slot holds a resource id. Without one,
                // the text slot holds a TEXT_ICON marker string. Both branches must agree with
                // setRowIcon.
                int icon = System.Convert.ToInt32(m_list.get_Data(COLUMN_TREE_ICON, row, LIST_ICON));
                // Only a trophy row showing the open icon counts as expanded, so mob rows never
                // do.
                return (isTrophy(row) && icon == IDI_ICON_TREE_OPEN);
            }
            else
            {
                Object o = m_list.get_Data(COLUMN_TREE_ICON, row, LIST_TEXT);
                return (isTrophy(row) && (null != o &&
                    TEXT_ICON[ICON_OPEN].Equals(o.ToString())));
            }
        } // end isExpanded(int row)

        /// <summary>
        /// Check whether row is a trophy row (i.e., it has sub-list entries).
        /// </summary>
        /// <returns>true or false</returns>
        public bool isTrophy(int row)
        {
            if (IntPtr.Zero != EntryPoint.hInstIcons)
            {
                int icon = System.Convert.ToInt32(m_list.get_Data(COLUMN_TREE_ICON, row, LIST_ICON));
                switch (icon)
                {
                    case IDI_ICON_TREE_OPEN:
                    case IDI_ICON_TREE_CLOSED:
                    // A trophy with no mobs still counts as a trophy row. canExpand accepts only
                    // the closed icon, though, so such a row is never expanded.
                    case IDI_ICON_TREE_EMPTY:
                        return (true);
                    default:
                        return (false);
                }
            }
            else
            {
                Object o = m_list.get_Data(COLUMN_TREE_ICON, row, LIST_TEXT);
                return (null != o &&
                            (TEXT_ICON[ICON_OPEN].Equals(o.ToString()) ||
                            TEXT_ICON[ICON_CLOSED].Equals(o.ToString()) ||
                            TEXT_ICON[ICON_EMPTY].Equals(o.ToString()))
                            );
            }
        } // end isTrophy

        /// <summary>
        /// Check whether row can be expanded to show its sub-list
        /// </summary>
        /// <returns>true or false</returns>
        public bool canExpand(int row)
        {
            if (IntPtr.Zero != EntryPoint.hInstIcons)
            {
                int icon = System.Convert.ToInt32(m_list.get_Data(COLUMN_TREE_ICON, row, LIST_ICON));
                return (icon == IDI_ICON_TREE_CLOSED);
            }
            else
            {
                Object o = m_list.get_Data(COLUMN_TREE_ICON, row, LIST_TEXT);
                return (null != o &&
                            TEXT_ICON[ICON_CLOSED].Equals(o.ToString())
                            );
            }
        } // end canExpand(int row)

        /// <summary>
        /// Updates the contents of the trophies list for specified row. Can be called from 
        /// either a trophy or mob; finds a member of the backing list, and updates the 
        /// row in the UI to reflect it, and its state.
        /// </summary>
        public void updateRowText(int row, Trophy trophy)
        {
            try
            {
                string text;
                bool bExpanded = false;
                object value;
                // seek and expanded flag
                if (null == trophy)
                {
                    // With no trophy given, the row is identified by its name. A name that is not
                    // a trophy key is handled as a mob row below.
                    text = m_list.get_Data(COLUMN_NAME, row, LIST_TEXT).ToString();
                    trophy = findTrophy(text);
                    if (null != trophy)
                    {
                        bExpanded = isExpanded(trophy.row);
                    }
                }
                else
                {
                    bExpanded = isExpanded(row);
                    text = trophy.name;
                }
                // trophy node/leaf
                if (null != trophy)
                {
                    // This keeps the backing trophy's row in step with the row it is drawn on.
                    trophy.row = row;
                    setRowIcon(row, trophy, bExpanded);
                    value = trophy.name;
                    m_list.set_Data(COLUMN_NAME, row, LIST_TEXT, ref value);
                    value = String.Format("{0:d}",
                           trophy.count);
                    m_list.set_Data(COLUMN_KILL_COUNT, row, LIST_TEXT, ref value);
                    value = String.Format("{0:d}",
                                trophy.sessionCount);
                    m_list.set_Data(COLUMN_SESSION_COUNT, row, LIST_TEXT, ref value);
                }
                else // seek parent trophy, build Mob text from its data
                {
                    int i = row;
                    // Walks upward from a mob row to the nearest trophy row whose trophy holds a
                    // mob of this name. i only drops below zero if no such row is found.
                    while (--i >= 0)
                    {
                        string trophyKey = m_list.get_Data(COLUMN_NAME, i, LIST_TEXT).ToString();
                        trophy = findTrophy(trophyKey);
                        if (null != trophy)
                        {
                            Mob mob = findMob(trophy, text);
                            if (null != mob)
                            {
                                // A zero trophy count gives 0% instead of dividing by zero. For
                                // example, 3 kills out of 400 is 0.75%, shown as "3 (0.8%)", and
                                // 50 out of 200 is shown as "50 (25%)".
                                float percent = trophy.count == 0
                                    ? 0 : mob.kills * 100f / trophy.count;
                                // Shares strictly between 0 and 1 keep one decimal so they don't
                                // read as 0%. Other shares are truncated, so 99.9 is shown as 99.
                                if (percent > 0 && percent < 1)
                                {
                                    value = String.Format(
                                               "{0:d} ({1:F1}%)", mob.kills, percent);
                                }
                                else
                                {
                                    value = String.Format(
                                        "{0:d} ({1:d}%)", mob.kills, (int)(percent));
                                }
                                m_list.set_Data(COLUMN_KILL_COUNT, row, LIST_TEXT, ref value);
                                value = String.Format(
                                    "{0:d}", trophy.sessionCount);
                                m_list.set_Data(COLUMN_SESSION_COUNT, row, LIST_TEXT, ref value);
                                break;
                            }
                        }
                    }
                    if (i < 0)
                    {
                        EntryPoint.DEBUG(
                                    String.Format("trophy_UpdateRowText: found no matching trophy or Trophy for row {0:d}",
                                        row
                                    )
                                    );
                    } // end if
                } // end seek and build if
            }
            catch (Exception ex)
            {
                EntryPoint.DEBUG(ex);
            }
        } // end updateRowText(int row, Tropy trophy)

        #endregion

        #region Interface 

        /// <summary>
        /// Set the trophy forest node/leaf icons
        /// </summary>
        protected void setRowIcon(int row, Trophy t, bool expanded)
        {
            // An expanded row shows the open icon. Otherwise a trophy with no mobs shows the empty
            // icon and any other trophy shows the closed icon.
            int iconNum = expanded ? ICON_OPEN :
                                t.mobs.Count == 0 ? ICON_EMPTY : ICON_CLOSED;
            setRowIcon(row, iconNum);
        } // end setRowIcon(int row, Trophy t, bool expanded)

        /// <summary>
        /// Set the icon for a given row to a forest element
        /// </summary>
        protected void setRowIcon(int row, int iconNum)
        {
            if (IntPtr.Zero != EntryPoint.hInstIcons)
            {
                // In icon mode, the text slot carries the icon module handle and the icon slot
                // carries the resource id. isTrophy and friends read only the icon slot back.
                Object obj = EntryPoint.hInstIcons;
                m_list.set_Data(COLUMN_TREE_ICON, row, LIST_TEXT, ref obj);
                Object icon = REAL_ICON[iconNum];
                m_list.set_Data(COLUMN_TREE_ICON, row, LIST_ICON, ref icon);
            }
            else
            {
                Object icon = TEXT_ICON[iconNum];
                m_list.set_Data(COLUMN_TREE_ICON, row, LIST_TEXT, ref icon);
            }
        } // end setRowIcon(int row, int iconNum)

        /// <summary>
        /// let the Trophy and its constituent Mobs know which row they now occupy
        /// Slow seek.
        /// </summary>
        protected void fixRowNumbers()
        {
            int i;
            string text;
            Trophy currentTrophy;
            Trophy prevTrophy = null;
            for (i = 0; i < m_list.Count; i++)
            {
                // A row whose name is a trophy key is taken as that trophy. Any other row is taken
                // as a mob of the nearest trophy row above it. This must be re-run after rows are
                // inserted or deleted, because indices shift.
                text = m_list.get_Data(COLUMN_NAME, i, LIST_TEXT).ToString();
                currentTrophy = findTrophy(text);
                if (null != currentTrophy)
                {
                    currentTrophy.row = i;
                    prevTrophy = currentTrophy;
                }
                else
                { // is a leaf
                    if (null != prevTrophy)
                    {
                        Mob aMob = findMob(prevTrophy, text);
                        if (null != aMob)
                        {
                            aMob.row = i;
                        }
                        else
                        {
                            EntryPoint.DEBUG(
                                String.Format("FixRowNumbers: found no matching Mob or Trophy for {0}",
                                    text
                                )
                            );
                        }
                    }
                    else
                    {
                        EntryPoint.DEBUG(
                                String.Format("FixRowNumbers: found no matching Mob or Trophy for {0}",
                                    text
                                )
                            );
                    } // end if
                } // end if
            } // end for
        } // end fixRowNumbers()

        /// <summary>
        /// Relocate a trophy/mob in the treeview from one row to another.
        /// </summary>
        protected void move(int rowFrom, int rowTo)
        {
            try
            {
                // A target equal to Count is allowed and means append.
                if (rowTo < 0 || rowTo > m_list.Count ||
                    rowFrom < 0 || rowFrom > m_list.Count)
                {
                    return;
                }
                // Moving a row onto itself only redraws it.
                if (rowFrom == rowTo)
                {
                    updateRowText(rowTo, null);
                    return;
                }
                // rip out row
                string name = m_list.get_Data(COLUMN_NAME, rowFrom, LIST_TEXT).ToString();
                Trophy t = findTrophy(name);
                bool bExpanded = isExpanded(rowFrom);
                // Rows whose name is not a trophy key, such as mob rows, are left where they are.
                if (null != t)
                {
                    if (bExpanded)
                    {
                        // Shown mob rows are removed before the trophy row is deleted. When the
                        // target lies below, it shifts up by that many rows. For example, a trophy
                        // at row 2 with 3 shown mobs moving to row 9 ends up aiming at row 6.
                        int removedRows = collapse(rowFrom);
                        if (rowTo > rowFrom) rowTo -= removedRows;
                    }
                    m_list.DeleteRow(rowFrom);

                    // insert at dst
                    if (rowTo < m_list.Count)
                    {
                        m_list.InsertRow(rowTo);
                    }
                    else
                    {
                        rowTo = m_list.AddRow();
                    }

                    // re-set text
                    updateRowText(rowTo, t);
                    fixRowNumbers();
                    if (bExpanded)
                    {
                        expand(rowTo);
                    }
                }
            }
            catch (Exception ex)
            {
                EntryPoint.DEBUG("An Exception happened in trophy_Move(" + rowFrom + ", " + rowTo + ")");
                EntryPoint.DEBUG(ex);
            }
        } // end move(int rowFrom, int rowTo)

        /// <summary>
        /// Remove all mobs under this trophy from the treeview display.
        /// </summary>
        protected int collapse(int row)
        {
            try
            {
                if (!isExpanded(row))
                {
                    return 0;
                }
                int removedRows = 0;
                // Trophy backing list must be live
                string text = m_list.get_Data(COLUMN_NAME, row, LIST_TEXT).ToString();
                Trophy trophy = findTrophy(text);
                if (null != trophy)
                {
                    // restore to closed node
                    int mobCount = trophy.mobs.Count;
                    if (mobCount > 0)
                    {
                        setRowIcon(row, ICON_CLOSED);
                        // delete rows for mobs
                        for (int i = 0; i < mobCount; ++i)
                        {
                            // Deleting row+1 repeatedly removes the rows directly below, one at a
                            // time, since each delete shifts the next row up. This relies on
                            // expand having put all of the trophy's mobs there.
                            m_list.DeleteRow(row + 1);
                        }
                        fixRowNumbers();

                        // The count lets move adjust its target row and lets addTrophy decide
                        // whether to re-expand.
                        removedRows = mobCount;
                    }
                }
                return removedRows;
            }
            catch (Exception ex)
            {
                EntryPoint.DEBUG("An Exception happened in trophy_collapse(" + row + ")");
                EntryPoint.DEBUG(ex);
                return 0;
            }
        } // end collapse(int row)

        /// <summary>
        /// Show all mobs belonging to a trophy.
        /// </summary>
        protected int expand(int row)
        {
            try
            {
                if (isExpanded(row))
                {
                    return 0;
                }
                int countAdded = 0;
                // Trophy backing list must be live
                string text = m_list.get_Data(COLUMN_NAME, row, LIST_TEXT).ToString();
                Trophy t = findTrophy(text);
                if (null != t)
                {
                    // expand node to open indicate collapse image
                    int mobCount = t.mobs.Count;
                    if (mobCount > 0)
                    {
                        // Mob rows go directly beneath the trophy row.
                        int i = row + 1;
                        setRowIcon(row, t, /* expanded */true);

                        // populate in sort order
                        string[] mobNames = new string[mobCount];
                        // indexer starts as 0..n-1, and Array.Sort(keys, indexer) permutes it in
                        // step with the keys, so it ends up listing dictionary positions in sort
                        // order.
                        int[] indexer = new int[mobCount];
                        int j = 0;
                        foreach (string k in t.mobs.Keys)
                        {
                            mobNames[j] = k;
                            indexer[j] = j;
                            j++;
                        }
                        // Any other lastSortCol leaves the mobs in dictionary order.
                        switch (lastSortCol)
                        {
                            case COLUMN_NAME:
                                // Sorting a clone keeps mobNames in dictionary order, which the
                                // indices in indexer refer to; sorting mobNames itself would pair
                                // sorted names with permuted indices.
                                Array.Sort((string[])mobNames.Clone(), indexer);
                                break;
                            case COLUMN_KILL_COUNT:
                                int[] mobValues = new int[mobCount];
                                for (j = 0; j < mobCount; ++j)
                                {
                                    Mob mob = t.mobs[mobNames[j]];
                                    mobValues[j] = mob.kills;
                                }
                                Array.Sort(mobValues, indexer);
                                break;
                            case COLUMN_SESSION_COUNT:
                                mobValues = new int[mobCount];
                                for (j = 0; j < mobCount; ++j)
                                {
                                    Mob mob = t.mobs[mobNames[j]];
                                    mobValues[j] = mob.sessionCount;
                                }
                                Array.Sort(mobValues, indexer);
                                break;
                        }
                        if (!lastSortAscending)
                        {
                            // Reversing the ascending order gives descending, and equal keys come
                            // out reversed as well.
                            Array.Reverse(indexer);
                        }
                        object value;
                        for (j = 0; j < mobCount; j++)
                        {
                            Mob mob = findMob(t, mobNames[indexer[j]]);
                            m_list.InsertRow(i);
                            
                            // The last child row gets the bottom icon and the others get the leaf
                            // icon.
                            setRowIcon(i, j == mobCount - 1 ? ICON_BOTTOM : ICON_LEAF);
                            value = mob.name;
                            m_list.set_Data(COLUMN_NAME, i, LIST_TEXT, ref value);
                            value = String.Format(
                                "{0:d}", mob.sessionCount
                                );
                            m_list.set_Data(COLUMN_SESSION_COUNT, i, LIST_TEXT, ref value);
                            // compute kill percentage
                            float percent = t.count == 0 ? 0 : mob.kills * 100f / t.count;

                            if (percent > 0 && percent < 1)
                            {
                                value = String.Format(
                                    "{0:d} ({1:F1}%)", mob.kills, percent
                                    );
                            }
                            else
                            {
                                value = String.Format(
                                    "{0:d} ({1:d}%)", mob.kills, (int)percent
                                    );
                            }
                            m_list.set_Data(COLUMN_KILL_COUNT, i, LIST_TEXT, ref value);
                            ++i;
                        }
                        // The rows inserted above shift every later row down, so stored row
                        // numbers are re-derived.
                        fixRowNumbers();
                        countAdded = mobCount;
                    }
                }
                return countAdded;
            }
            catch (Exception ex)
            {
                EntryPoint.DEBUG("An Exception happened in trophy_expand(" + row + ")");
                EntryPoint.DEBUG(ex);
                return 0;
            }
        } // end expand(int row)

        /// <summary>
        /// Re-draw the session count values for each row
        /// </summary>
        protected void rebuildSessionColumn(int columnType)
        {
            try
            {
                for (int row = 0; row < m_list.Count; ++row)
                {
                    // columnType is used only in the log message; every row is refreshed the same
                    // way.
                    updateRowText(row, null);
                }
            }
            catch (Exception ex)
            {
                EntryPoint.DEBUG("An Exception happened in trophy_rebuildSessionColumn(" + columnType + ")");
                EntryPoint.DEBUG(ex);
            }
        } // end rebuildSessionColumn

        /// <summary>
        /// calculate the color integer for a format string "RGB(49,77,121)"
        /// </summary>
        private static int RGB(int r, int g, int b)
        {
            // Packs the color as 0x00BBGGRR with red in the low byte. For example, RGB(69,69,69)
            // is 0x454545. The byte casts keep only the low 8 bits, so 256 becomes 0.
            return ((byte)r | (byte)g << 8 | (byte)b << 16);
        } // end RGB(int r, int g, int b)

        /// <summary>
        /// Remove selection from row (colors 4 columns)
        /// </summary>
        protected void clearSelection()
        {
            // -1 means no row is selected, so there is nothing to recolor.
            if (selectedRow != -1)
            {
                int color = LIST_UNSELECTED_COLOR;
                m_list.set_Color(COLUMN_TREE_ICON, selectedRow, color);
                m_list.set_Color(COLUMN_KILL_COUNT, selectedRow, color);
                m_list.set_Color(COLUMN_NAME, selectedRow, color);
                m_list.set_Color(COLUMN_SESSION_COUNT, selectedRow, color);
            }
            selectedRow = -1;
        } // end clearSelection

        /// <summary>
        /// Select a row, marking the row and clearing last selection (colors 4 columns)
        /// </summary>
        protected void selectRow(int row)
        {
            clearSelection();
            selectedRow = row;
            int color = LIST_SELECTED_COLOR;
            m_list.set_Color(COLUMN_TREE_ICON, selectedRow, color);
            m_list.set_Color(COLUMN_KILL_COUNT, selectedRow, color);
            m_list.set_Color(COLUMN_NAME, selectedRow, color);
            m_list.set_Color(COLUMN_SESSION_COUNT, selectedRow, color);
        } // end selectRow(int row)

        /// <summary>
        /// Sort the trophy list.
        /// </summary>
        public void Sort(int sortColumn)
        {
            try
            {
                int i;
                // After the collapse loop, the list is expected to hold exactly one row per
                // trophy.
                int nt = trophies.Count;
                clearSelection();

                // above row bookkeeping
                string[] expandedKeys = new string[nt];
                int j = 0;
                // Every expanded trophy is collapsed first and its name recorded, so that rows
                // 0..nt-1 hold exactly the trophy rows before only their names are rewritten.
                // m_list.Count is re-read on each pass because collapse deletes rows.
                for (i = 0; i < m_list.Count; ++i)
                {
                    if (isExpanded(i)) expandedKeys[j++] = Convert.ToString(m_list.get_Data(COLUMN_NAME, i, LIST_TEXT));
                    collapse(i);
                }

                // Get row indexer
                string[] trophyNames = new string[nt];
                int[] indexer = new int[nt];
                for (i = 0; i < nt; i++) indexer[i] = i;
                i = 0;
                foreach (Trophy t in trophies.Values)
                {
                    trophyNames[i++] = t.name;
                }
                // Sorting on the same column again flips the direction, and a new column starts
                // ascending. lastSortCol starts as COLUMN_NAME with ascending true, so the first
                // Sort(COLUMN_NAME) gives descending order.
                if (lastSortCol == sortColumn)
                {
                    lastSortAscending = !lastSortAscending;
                }
                else
                {
                    lastSortAscending = true; 
                }
                switch (sortColumn)
                {
                    case COLUMN_NAME:
                        // The clone leaves trophyNames in dictionary order so that
                        // trophyNames[indexer[i]] picks the i-th trophy in sort order.
                        Array.Sort((string[])trophyNames.Clone(), indexer);
                        break;
                    case COLUMN_KILL_COUNT:
                        int[] trophyValues = new int[nt];
                        for (int j2 = 0; j2 < nt; ++j2)
                        {
                            Trophy t = findTrophy(trophyNames[j2]);
                            trophyValues[j2] = t.count;
                        }
                        Array.Sort(trophyValues, indexer);
                        break;
                    case COLUMN_SESSION_COUNT:
                        trophyValues = new int[nt];
                        for (int j2 = 0; j2 < nt; ++j2)
                        {
                            Trophy t = findTrophy(trophyNames[j2]);
                            trophyValues[j2] = t.sessionCount;
                        }
                        Array.Sort(trophyValues, indexer);
                        break;
                }
                if (!lastSortAscending)
                {
                    Array.Reverse(indexer);
                }
                
                // update names 
                for (i = 0; i < nt; i++)
                {
                    Object obj = trophyNames[indexer[i]];
                    m_list.set_Data(COLUMN_NAME, i, LIST_TEXT, ref obj);
                }
                fixRowNumbers();
                // Only names were rewritten above. Refreshing every row redraws icons and counts
                // from the trophy now named on that row.
                rebuildSessionColumn(COLUMN_NAME);
                // save sort
                lastSortCol = sortColumn;

                // re-expand previously expanded trophies
                for (i = 0; i < j; ++i)
                {
                    Trophy t = findTrophy(expandedKeys[i]);
                    expand(t.row);
                }

            } // end sort
            catch (Exception ex)
            {
                EntryPoint.DEBUG(ex);
            }
        } // end sort(int sortColumn)

        /// <summary>
        /// Toggle expanded view for given row
        /// </summary>
        private void listClicked(int list, int col, int row)
        {
            clearSelection();
            selectRow(row);
            // Only a click on the tree icon column toggles the row, and expand runs only on a
            // closed trophy.
            if (col == COLUMN_TREE_ICON)
            {
                if (isExpanded(row))
                {
                    collapse(row);
                }
                else if (canExpand(row))
                {
                    expand(row);
                }
            }
            else if (COLUMN_SESSION_COUNT == col)
            {
            }
        } // end listClicked(int list, int col, int row)
        #endregion

    } // end TrophyList
}
