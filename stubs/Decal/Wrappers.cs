// Stand-in for Decal's Decal.Adapter.Wrappers: the game client's actions and a loaded view.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using Decal.Interop.Controls;

namespace Decal.Adapter.Wrappers
{
    public class HooksWrapper
    {
        // Raised for the host program, which shows the chat window and the selection.
        public event Action<string> ChatText;
        public event Action<int> ItemSelected;

        public int Landcell { get; set; }
        public int CurrentSelection { get; set; }

        /// <summary>
        /// The color argument is ignored in this stub, which only passes the text to the ChatText
        /// event; Decal's HooksWrapper writes the text into the game client's chat window in that
        /// color.
        /// </summary>
        public void AddChatText(string text, int color)
        {
            if (ChatText != null)
                ChatText(text);
        }

        public void SelectItem(int guid)
        {
            CurrentSelection = guid;
            if (ItemSelected != null)
                ItemSelected(guid);
        }
    }

    public class ViewWrapper
    {
        private readonly Dictionary<string, object> m_controls = new Dictionary<string, object>();

        // Builds one control object for each named <control progid=...> of the view XML.
        public ViewWrapper(XmlDocument document)
        {
            XmlElement view = document.DocumentElement;
            Position = new Rectangle(Number(view, "left"), Number(view, "top"), Number(view, "width"), Number(view, "height"));
            foreach (XmlElement element in view.GetElementsByTagName("control"))
            {
                object control = null;
                int id = Number(element, "id");
                switch (element.GetAttribute("progid"))
                {
                    case "DecalControls.List":
                        List<string> columns = new List<string>();
                        foreach (XmlElement column in element.GetElementsByTagName("column"))
                            columns.Add(column.GetAttribute("progid"));
                        control = new List(id, columns.ToArray());
                        break;
                    case "DecalControls.Checkbox":
                        control = new Checkbox();
                        break;
                    case "DecalControls.StaticText":
                        control = new StaticText { Text = element.GetAttribute("text") };
                        break;
                    case "DecalControls.Edit":
                        control = new Edit { Text = element.GetAttribute("text") };
                        break;
                    case "DecalControls.Choice":
                        control = new Choice();
                        break;
                    case "DecalControls.PushButton":
                        control = new PushButton(id);
                        break;
                }
                if (control != null && element.HasAttribute("name"))
                    m_controls.Add(element.GetAttribute("name"), control);
            }
        }

        public object this[string name]
        {
            get
            {
                object control;
                return m_controls.TryGetValue(name, out control) ? control : null;
            }
        }

        public Rectangle Position { get; set; }

        private static int Number(XmlElement element, string attribute)
        {
            return element.HasAttribute(attribute) ? int.Parse(element.GetAttribute(attribute)) : 0;
        }
    }
}
