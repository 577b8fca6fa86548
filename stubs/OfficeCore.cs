// Stand-in for the Office command bars (Microsoft.Office.Core) that the classic VB6 IDE hosts: plain in-memory objects.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoControlType { msoControlButton = 1, msoControlPopup = 10 }
    public enum MsoBarPosition { msoBarLeft = 0, msoBarTop = 1, msoBarRight = 2, msoBarBottom = 3, msoBarFloating = 4, msoBarPopup = 5 }

    public class CommandBars
    {
        private readonly List<CommandBar> m_items = new List<CommandBar>();
        public CommandBar this[object index] => index is string name ? m_items.Find(bar => bar.Name == name) ?? throw new ArgumentException(name) : m_items[Convert.ToInt32(index) - 1];
        public CommandBar Add(object name, object position, object menuBar, object temporary)
        {
            var commandBar = new CommandBar { Name = (string)name, Parent = this };
            m_items.Add(commandBar);
            return commandBar;
        }
    }

    public class CommandBar
    {
        public CommandBar() { Controls = new CommandBarControls(this); }
        public string Name { get; set; }
        public object Parent { get; set; }
        public CommandBarControls Controls { get; }
    }

    public class CommandBarControls
    {
        private readonly CommandBar m_parent;
        private readonly List<CommandBarControl> m_items = new List<CommandBarControl>();
        public CommandBarControls(CommandBar parent) { m_parent = parent; }
        public int Count => m_items.Count;
        public CommandBarControl this[object index] => index is string caption ? m_items.Find(control => control.Caption == caption) ?? throw new ArgumentException(caption) : m_items[Convert.ToInt32(index) - 1];
        /// <summary>
        /// Only msoControlPopup gives a popup and every other type a button in this stub, and id,
        /// parameter and temporary are ignored, unlike Office, where Id adds a built-in control and
        /// other types give edit boxes and combo boxes.
        /// </summary>
        public CommandBarControl Add(object type, object id, object parameter, object before, object temporary)
        {
            CommandBarControl control;
            if (type is MsoControlType controlType && controlType == MsoControlType.msoControlPopup)
            {
                var popup = new CommandBarPopup();
                popup.CommandBar.Parent = popup;
                control = popup;
            }
            else
            {
                control = new CommandBarButton();
            }
            var position = before is int index && index >= 1 && index <= m_items.Count ? index - 1 : m_items.Count;
            m_items.Insert(position, control);
            return control;
        }
    }

    public class CommandBarControl
    {
        public string Caption { get; set; }
    }

    public class CommandBarButton : CommandBarControl { }

    public class CommandBarPopup : CommandBarControl
    {
        public CommandBar CommandBar { get; } = new CommandBar();
    }
}
