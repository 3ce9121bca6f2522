// Stand-in for Decal's Decal.Interop.Controls: the controls of a plugin's view.
using System;
using System.Collections.Generic;

namespace Decal.Interop.Controls
{
    public class List
    {
        private const string CHECK_COLUMN = "DecalControls.CheckColumn";

        private class Row
        {
            public object[,] Data;   // [column, 0 = text, 1 = icon or check value]
            public int[] Colors;
        }

        private readonly int m_id;
        private readonly string[] m_columns;
        private readonly List<Row> m_rows = new List<Row>();

        public List(int id, string[] columns)
        {
            m_id = id;
            m_columns = columns;
            Color = new ColorCells(this);
        }

        public event Action<int, int, int> Change;

        public int Count
        {
            get { return m_rows.Count; }
        }

        public int ColumnCount
        {
            get { return m_columns.Length; }
        }

        public object this[int col, int row, int sub]
        {
            get { return m_rows[row].Data[col, sub]; }
            set { m_rows[row].Data[col, sub] = value; }
        }

        public object get_Data(int col, int row, int sub)
        {
            return this[col, row, sub];
        }

        public void set_Data(int col, int row, int sub, ref object value)
        {
            this[col, row, sub] = value;
        }

        public class ColorCells
        {
            private readonly List m_list;

            public ColorCells(List list)
            {
                m_list = list;
            }

            public int this[int col, int row]
            {
                set { m_list.m_rows[row].Colors[col] = value; }
            }
        }

        public ColorCells Color { get; private set; }

        public void set_Color(int col, int row, int color)
        {
            Color[col, row] = color;
        }

        public int AddRow()
        {
            InsertRow(m_rows.Count);
            return m_rows.Count - 1;
        }

        public void InsertRow(int row)
        {
            m_rows.Insert(row, new Row { Data = new object[m_columns.Length, 2], Colors = new int[m_columns.Length] });
        }

        public void DeleteRow(int row)
        {
            m_rows.RemoveAt(row);
        }

        public void Clear()
        {
            m_rows.Clear();
        }

        // The player clicks a cell: a check column flips, then Change is raised.
        public void Click(int col, int row)
        {
            if (m_columns[col] == CHECK_COLUMN)
                this[col, row, 1] = !Convert.ToBoolean(this[col, row, 1]);
            if (Change != null)
                Change(m_id, col, row);
        }
    }

    public class Checkbox
    {
        public bool Checked { get; set; }
    }

    public class StaticText
    {
        public string Text { get; set; }
    }

    public class Edit
    {
        public string Text { get; set; }
    }

    public class Choice
    {
        private readonly List<string> m_texts = new List<string>();
        private readonly List<object> m_data = new List<object>();

        public Choice()
        {
            Selected = -1;
        }

        public int Selected { get; set; }

        public int ChoiceCount
        {
            get { return m_texts.Count; }
        }

        public void AddChoice(string text, object data)
        {
            m_texts.Add(text);
            m_data.Add(data);
        }

        public string get_Text(int index)
        {
            return m_texts[index];
        }

        public object get_Data(int index)
        {
            return m_data[index];
        }
    }

    public class PushButton
    {
        private readonly int m_id;

        public PushButton(int id)
        {
            m_id = id;
        }

        public event Action<int> Accepted;

        // The player presses the button.
        public void Click()
        {
            if (Accepted != null)
                Accepted(m_id);
        }
    }
}
