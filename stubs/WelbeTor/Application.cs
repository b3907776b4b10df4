// Stand-in for the CAD host (not the host itself): see the README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using WelbeTor.Model;

namespace WelbeTor
{
    // Key and mouse codes sent to a running command; each mouse button has several spellings.
    public enum KeyCode
    {
        LeftButtonDown = 0x01,
        LeftMouse = LeftButtonDown,
        MouseLeft = LeftButtonDown,
        MOUSE_LEFT = LeftButtonDown,
        RightMouse = 0x02,
        MOUSE_RIGHT = RightMouse,
        IK_Return = 0x0D
    }

    public static class Application
    {
        private static readonly List<Document> _documents = new List<Document>();
        private static readonly List<int> _customLicenses = new List<int>();

        public static Document ActiveDocument { get; internal set; }
        public static MainWindow ActiveMainWindow { get; private set; } = new MainWindow();
        public static IReadOnlyList<Document> Documents => _documents.AsReadOnly();

        // Licence ids a plug-in asked to initialise; no licence is made for them.
        public static IReadOnlyList<int> InitializedCustomLicenses => _customLicenses.AsReadOnly();

        public static void InitializeCustomLicense(int id)
        {
            if (!_customLicenses.Contains(id))
                _customLicenses.Add(id);
        }

        // The stand-in holds no licences: every custom licence check fails.
        public static bool GetCustomLicenseStatus(int id) => false;

        internal static void AddDocument(Document document)
        {
            _documents.Add(document);
            ActiveDocument = document;
        }

        internal static void RemoveDocument(Document document)
        {
            _documents.Remove(document);
            if (ActiveDocument == document)
                ActiveDocument = _documents.LastOrDefault();
        }

        internal static void Reset()
        {
            _documents.Clear();
            _customLicenses.Clear();
            ActiveDocument = null;
            ActiveMainWindow = new MainWindow();
        }
    }

    public class MainWindow
    {
        internal MainWindow()
        {
        }

        public RibbonBar RibbonBar { get; } = new RibbonBar();
        public StatusBar StatusBar { get; } = new StatusBar();

        // The stand-in shows no cursor.
        public void StartWaitCursor()
        {
        }

        public void EndWaitCursor()
        {
        }
    }

    public class StatusBar
    {
        internal StatusBar()
        {
        }

        public string Prompt { get; set; }

        // The stand-in shows no progress bar.
        public void StartProgress(int range, int step)
        {
        }

        public void StepProgress()
        {
        }

        public void LockProgress()
        {
        }

        public void UnlockProgress()
        {
        }

        public void EndProgress()
        {
        }
    }

    public class RibbonBar
    {
        private readonly List<RibbonTab> _tabs = new List<RibbonTab>();

        internal RibbonBar()
        {
        }

        public IEnumerable<RibbonTab> Tabs => _tabs.AsReadOnly();

        // Rebuilds the main window's tabs named in a ribbon state file:
        //   <ribbon xmlns:i18n="urn:x-tfcad:i18n">
        //     <tab guid="..." caption="...">
        //       <group title="File" commands="1,2,3"/>      (or i18n:title; commands optional)
        //     </tab>
        //   </ribbon>
        // Tab and group elements are in no XML namespace. Each tab element's groups replace that
        // tab's groups (the tab is made when missing); groups with no title are left out. A missing
        // or unreadable file changes nothing.
        public static void LoadTabsFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return;
            XDocument file;
            try
            {
                file = XDocument.Load(path);
            }
            catch (Exception ex) when (ex is XmlException || ex is IOException || ex is UnauthorizedAccessException)
            {
                return;
            }

            RibbonBar ribbon = Application.ActiveMainWindow.RibbonBar;
            XName i18nTitle = XName.Get("title", "urn:x-tfcad:i18n");
            foreach (var tabElement in file.Descendants("tab"))
            {
                if (!Guid.TryParse((string)tabElement.Attribute("guid"), out Guid guid))
                    continue;
                RibbonTab tab = ribbon.GetOrAddTab(guid, (string)tabElement.Attribute("caption"));
                tab.ClearGroups();
                foreach (var groupElement in tabElement.Descendants("group"))
                {
                    string title = (string)groupElement.Attribute("title") ?? (string)groupElement.Attribute(i18nTitle);
                    if (string.IsNullOrEmpty(title))
                        continue;
                    var commands = new List<int>();
                    foreach (string item in ((string)groupElement.Attribute("commands") ?? string.Empty).Split(','))
                    {
                        if (int.TryParse(item.Trim(), out int id))
                            commands.Add(id);
                    }
                    tab.AddGroup(title, commands.ToArray());
                }
            }
        }

        internal RibbonTab GetOrAddTab(Guid guid, string caption)
        {
            RibbonTab tab = _tabs.FirstOrDefault(t => t.GUID == guid);
            if (tab == null)
            {
                tab = new RibbonTab(guid, caption);
                _tabs.Add(tab);
            }
            return tab;
        }
    }

    public class RibbonTab
    {
        private readonly List<RibbonGroup> _groups = new List<RibbonGroup>();

        internal RibbonTab(Guid guid, string caption)
        {
            GUID = guid;
            Caption = caption;
        }

        public Guid GUID { get; }
        public string Caption { get; }
        public IEnumerable<RibbonGroup> Groups => _groups.AsReadOnly();
        public int GroupCount => _groups.Count;

        internal void AddGroup(string caption, int[] commandIds)
        {
            _groups.Add(new RibbonGroup(this, caption, commandIds));
        }

        internal void RemoveGroup(RibbonGroup group) => _groups.Remove(group);

        internal void ClearGroups() => _groups.Clear();
    }

    public class RibbonGroup
    {
        internal RibbonGroup(RibbonTab tab, string caption, int[] commandIds)
        {
            Tab = tab;
            Caption = caption;
            CommandIds = (commandIds ?? new int[0]).ToList().AsReadOnly();
        }

        public RibbonTab Tab { get; private set; }
        public string Caption { get; }
        public IReadOnlyList<int> CommandIds { get; }

        public void Remove()
        {
            Tab?.RemoveGroup(this);
            Tab = null;
        }
    }
}
