// A stand-in for the host program's plug-in API, SMath.Manager: the plug-in interfaces, the menus
// and the block storage, with only what the plug-in calls and what a host needs to drive it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using SMath.Controls;
using SMath.Math;

namespace SMath.Manager
{
    public interface IPlugin : IDisposable
    {
        void Initialize();

        Type RegionType { get; }
    }

    public interface IPluginCustomRegion
    {
        RegionBase CreateNew(SessionProfile sessionProfile);

        DragAndDropFileType[] DragAndDropFileTypes { get; }

        MenuButton[] GetContextMenuItems(MenuContext context);

        string TagName { get; }

        MenuButton[] GetMenuItems(SessionProfile sessionProfile);

        string[] SupportedClipboardFormats { get; }
    }

    /// <summary>
    /// The worksheet's session: its store and its history of changes.
    /// </summary>
    public class SessionProfile
    {
        public Store Store = new Store();
        public List<string> History = new List<string>();
    }

    public class FileParsingContext
    {
    }

    public class DragAndDropFileType
    {
    }

    public enum MenuButtonBehavior
    {
        Normal,
        Popup
    }

    public class MenuButton
    {
        public string Text;
        public Action<MenuButtonArgs> Action;
        public object Data;
        public bool Checked;
        public bool Enabled = true;
        public MenuButtonBehavior Behavior;
        public List<MenuButton> Children = new List<MenuButton>();

        public MenuButton(string text)
        {
            Text = text;
        }

        public MenuButton(string text, Action<MenuButtonArgs> action)
            : this(text)
        {
            Action = action;
        }

        public void AppendChild(string text, Action<MenuButtonArgs> action)
        {
            Children.Add(new MenuButton(text, action));
        }
    }

    /// <summary>
    /// What a menu action works on. The action of an insert item sets CurrentRegion to the new block.
    /// </summary>
    public class MenuButtonArgs
    {
        public RegionBase CurrentRegion;
        public MenuButton MenuButton;
        public SessionProfile SessionProfile;
    }

    public class MenuContext
    {
        public List<RegionBase> CurrentRegions = new List<RegionBase>();
    }

    /// <summary>
    /// Writes one block into the worksheet: the host has started the block's element on the writer.
    /// </summary>
    public class StorageWriter
    {
        readonly XmlWriter writer;
        public readonly StorageProperties Properties;

        public StorageWriter(XmlWriter writer)
        {
            this.writer = writer;
            Properties = new StorageProperties(writer, null);
        }

        public XmlWriter GetXmlWriter()
        {
            return writer;
        }
    }

    /// <summary>
    /// Reads one block of the worksheet: its element, and the element's attributes as Properties.
    /// </summary>
    public class StorageReader
    {
        readonly XmlElement element;
        public readonly StorageProperties Properties;

        public StorageReader(XmlElement element)
        {
            this.element = element;
            Properties = new StorageProperties(null, element);
        }

        public XmlReader GetXmlReader()
        {
            return new XmlNodeReader(element);
        }
    }

    /// <summary>
    /// The attributes of a block's element. They are written before anything else of the block.
    /// </summary>
    public class StorageProperties
    {
        readonly XmlWriter writer;
        readonly XmlElement element;

        public StorageProperties(XmlWriter writer, XmlElement element)
        {
            this.writer = writer;
            this.element = element;
        }

        public void SetInt32(string name, int value)
        {
            writer.WriteAttributeString(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public int GetInt32(string name)
        {
            return int.Parse(element.GetAttribute(name), CultureInfo.InvariantCulture);
        }

        public bool ContainsKey(string name)
        {
            return element.HasAttribute(name);
        }
    }
}
