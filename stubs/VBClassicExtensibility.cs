// Stand-in for the classic VB6 IDE's extensibility interop (VBClassicExtensibility): a plain in-memory host, not the IDE.
// Collections are 1-based and take an index or a name, as the IDE's do; the state is what the callers put in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace VBClassicExtensibility
{
    public enum vbext_ComponentType { vbext_ct_StdModule = 1, vbext_ct_ClassModule = 2, vbext_ct_MSForm = 3, vbext_ct_ResFile = 4, vbext_ct_VBForm = 5, vbext_ct_VBMDIForm = 6, vbext_ct_PropPage = 7, vbext_ct_UserControl = 8, vbext_ct_DocObject = 9, vbext_ct_RelatedDocument = 10, vbext_ct_ActiveXDesigner = 11 }
    public enum vbext_RefKind { vbext_rk_TypeLib = 0, vbext_rk_Project = 1 }
    public enum vbext_ProjectType { vbext_pt_StandardExe = 0, vbext_pt_ActiveXExe = 1, vbext_pt_ActiveXDll = 2, vbext_pt_ActiveXControl = 3 }
    public enum vbext_WindowType { vbext_wt_CodeWindow = 0, vbext_wt_Designer = 1, vbext_wt_ToolWindow = 15 }

    public class StandInCollection<T> : IEnumerable where T : class
    {
        private readonly Func<T, string> m_nameOf;
        internal readonly List<T> Items = new List<T>();
        public StandInCollection(Func<T, string> nameOf) { m_nameOf = nameOf; }
        public int Count => Items.Count;
        public T Item(object index) => index is string name ? Items.Find(item => m_nameOf(item) == name) ?? throw new ArgumentException(name) : Items[Convert.ToInt32(index) - 1];
        public void Remove(T item) => Items.Remove(item);
        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class VBE
    {
        public VBE()
        {
            VBProjects = new VBProjects(this);
            Events = new Events2();
        }
        public VBProjects VBProjects { get; }
        public Events Events { get; }
        public Addins Addins { get; } = new Addins();
        public Windows Windows { get; } = new Windows();
        public CodePanes CodePanes { get; } = new CodePanes();
        public Microsoft.Office.Core.CommandBars CommandBars { get; } = new Microsoft.Office.Core.CommandBars();
        public Window MainWindow { get; } = new Window("Microsoft Visual Basic", vbext_WindowType.vbext_wt_ToolWindow);
        public Window ActiveWindow { get; set; }
        public CodePane ActiveCodePane { get; set; }
        private VBProject m_activeVBProject;
        public VBProject ActiveVBProject
        {
            get => m_activeVBProject;
            set { m_activeVBProject = value; Events.VBProjectsEvents.RaiseItemActivated(value); }
        }
        public VBComponent SelectedVBComponent { get; set; }
    }

    public class AddIn
    {
        public object Object { get; set; }
    }

    public class Addins : StandInCollection<AddIn>
    {
        public Addins() : base(addIn => null) { }
    }

    public class VBNewProjects : StandInCollection<VBProject>
    {
        public VBNewProjects() : base(project => project.Name) { }
    }

    public class VBProjects : StandInCollection<VBProject>
    {
        private readonly VBE m_vbe;
        private string m_fileName = "";
        public VBProjects(VBE vbe) : base(project => project.Name) { m_vbe = vbe; }
        public string FileName() => m_fileName;
        public VBProject Add(vbext_ProjectType type, bool exclusive = false)
        {
            if (exclusive) Clear();
            return Added(new VBProject(m_vbe) { Name = "Project" + (Count + 1), Type = type });
        }
        private VBProject Added(VBProject project)
        {
            Items.Add(project);
            m_vbe.Events.VBProjectsEvents.RaiseItemAdded(project);
            m_vbe.ActiveVBProject = project;
            return project;
        }
        private void Clear()
        {
            while (Count > 0) Remove(Item(1));
            m_fileName = "";
        }
        // A group file (.vbg) lists its project files; a project file (.vbp) is read by VBProject.Load.
        public VBNewProjects AddFromFile(string fileName, bool exclusive = false)
        {
            var newProjects = new VBNewProjects();
            if (exclusive) Clear();
            var lines = File.ReadAllLines(fileName);
            if (string.Equals(Path.GetExtension(fileName), ".vbg", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var line in lines)
                    if (line.StartsWith("Project=") || line.StartsWith("StartupProject="))
                        newProjects.Items.AddRange(AddFromFile(Path.Combine(Path.GetDirectoryName(fileName), line.Substring(line.IndexOf('=') + 1))).Items);
                m_fileName = fileName;
                return newProjects;
            }
            var project = new VBProject(m_vbe);
            project.Load(fileName, lines);
            newProjects.Items.Add(Added(project));
            return newProjects;
        }
        public new void Remove(VBProject project)
        {
            base.Remove(project);
            m_vbe.Events.VBProjectsEvents.RaiseItemRemoved(project);
        }
        public void SaveAs(string fileName)
        {
            m_fileName = fileName;
            var lines = new List<string> { "VBGROUP 5.0" };
            // Every project is written as a Project= line in this stub, unlike a VB6 group file,
            // which writes the startup project as a StartupProject= line.
            foreach (var project in Items) lines.Add("Project=" + project.FileName);
            File.WriteAllLines(fileName, lines);
        }
    }

    public class VBProject
    {
        private readonly Dictionary<string, string> m_properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public VBProject(VBE vbe)
        {
            VBE = vbe;
            VBComponents = new VBComponents(this);
            References = new References(this);
        }
        public VBE VBE { get; }
        public string Name { get; set; }
        public vbext_ProjectType Type { get; set; }
        public VBComponents VBComponents { get; }
        public References References { get; }
        public string FileName { get; private set; } = "";
        private string m_buildFileName;
        public string BuildFileName
        {
            get => m_buildFileName ?? Name + (Type == vbext_ProjectType.vbext_pt_StandardExe || Type == vbext_ProjectType.vbext_pt_ActiveXExe ? ".exe" : Type == vbext_ProjectType.vbext_pt_ActiveXDll ? ".dll" : ".ocx");
            set => m_buildFileName = value;
        }
        public string CompatibleOleServer { get; set; }
        public string Description { get; set; } = "";
        public string HelpFile { get; set; } = "";
        public int HelpContextID { get; set; }
        public int StartMode { get; set; }
        public bool Saved { get; set; } = true;
        public List<string> ToolboxProgIds { get; } = new List<string>();
        public void SetProperty(string section, string name, string value) => m_properties[section + "." + name] = value;
        public string ReadProperty(string section, string name) => m_properties.TryGetValue(section + "." + name, out var value) ? value : throw new ArgumentException(name);
        public void AddToolboxProgID(string progId, object fileName) => ToolboxProgIds.Add(progId);
        /// <summary>
        /// Writes only the project's name as text to BuildFileName in this stub, unlike VB6, which
        /// compiles the project into that file.
        /// </summary>
        public void MakeCompiledFile() => File.WriteAllText(BuildFileName, Name);
        public void SaveAs(string fileName)
        {
            // A project that has no file name yet has nowhere to be written and stays unsaved.
            if (fileName == "") return;
            FileName = fileName;
            // Lines use the enum names here, as Type=vbext_pt_StandardExe and
            // vbext_ct_StdModule=Module1; Module1.bas, which Load reads back, unlike a VB6 project
            // file, whose lines read Type=Exe and Module=Module1; Module1.bas.
            var lines = new List<string> { "Type=" + Type, "Name=\"" + Name + "\"" };
            foreach (var component in VBComponents.Items) lines.Add(component.Type + "=" + component.Name + "; " + (component.FileCount > 0 ? component.get_FileNames(1) : ""));
            foreach (Reference reference in References) lines.Add("Reference=" + (reference.Guid != "" ? reference.Guid + "#" + reference.Major + "#" + reference.Minor : reference.FullPath));
            string section = null;
            foreach (var property in m_properties)
            {
                var dot = property.Key.IndexOf('.');
                if (property.Key.Substring(0, dot) != section) lines.Add("[" + (section = property.Key.Substring(0, dot)) + "]");
                lines.Add(property.Key.Substring(dot + 1) + "=" + property.Value);
            }
            File.WriteAllLines(fileName, lines);
            Saved = true;
        }
        // Reads the lines that SaveAs writes: type, name, components, references and the [section] properties.
        internal void Load(string fileName, string[] lines)
        {
            FileName = fileName;
            string section = null;
            foreach (var line in lines)
            {
                var equals = line.IndexOf('=');
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (equals < 0) continue;
                else if (section != null) SetProperty(section, line.Substring(0, equals), line.Substring(equals + 1));
                else ReadLine(line.Substring(0, equals), line.Substring(equals + 1));
            }
        }
        private void ReadLine(string key, string value)
        {
            var parts = value.Split('#');
            if (key == "Type") Type = (vbext_ProjectType)Enum.Parse(typeof(vbext_ProjectType), value);
            else if (key == "Name") Name = value.Trim('"');
            else if (key == "Reference" && parts.Length == 3) References.AddFromGuid(parts[0], int.Parse(parts[1]), int.Parse(parts[2]));
            else if (key == "Reference") References.AddFromFile(value);
            else if (Enum.TryParse(key, out vbext_ComponentType type)) VBComponents.Load(type, value.Substring(0, value.IndexOf(';')), value.Substring(value.IndexOf(';') + 2));
        }
    }

    public class VBComponents : StandInCollection<VBComponent>
    {
        public VBComponents(VBProject parent) : base(component => component.Name) { Parent = parent; }
        public VBProject Parent { get; }
        public VBComponent Add(vbext_ComponentType type)
        {
            // The name is the enum name after its vbext_ct_ prefix plus the count plus one, so a
            // first standard module is StdModule1 in this stub, unlike VB6, which names it
            // Module1.
            var component = new VBComponent(this, type, type.ToString().Substring(9) + (Count + 1));
            Items.Add(component);
            Parent.Saved = false;
            return component;
        }
        // Reads the file once: its VB_Name line names the component when no name is given, and the
        // rest of its text is the component's code.
        internal VBComponent Load(vbext_ComponentType type, string name, string fileName)
        {
            var text = File.Exists(fileName) ? File.ReadAllText(fileName) : "";
            var vbNameLine = Regex.Match(text, "^Attribute VB_Name = \"(.*)\"\r?\n?", RegexOptions.Multiline);
            var component = new VBComponent(this, type, name ?? (vbNameLine.Success ? vbNameLine.Groups[1].Value : Path.GetFileNameWithoutExtension(fileName)));
            // All text but the VB_Name line becomes code here, so a form's Begin to End
            // description and its other Attribute lines appear as code lines, unlike the VB6 IDE,
            // which keeps them out of the code module.
            if (text.Length > 0) component.CodeModule.AddFromString(text.Remove(vbNameLine.Index, vbNameLine.Length));
            if (fileName != "") component.SetFileName(fileName);
            Items.Add(component);
            return component;
        }
        // The file's extension gives the component's type and its VB_Name line, or else its name,
        // the component's name. A file that does not exist is an error and adds nothing.
        public VBComponent AddFile(string fileName, bool relatedDocument = false)
        {
            if (!File.Exists(fileName)) throw new FileNotFoundException("File not found: '" + fileName + "'", fileName);
            var extension = Path.GetExtension(fileName).ToLowerInvariant();
            // Only .cls, .frm and .ctl get their own types, and every other extension gives a
            // standard module in this stub, unlike VB6, which also reads .pag, .dob and .dsr files
            // as property pages, user documents and designers.
            var type = relatedDocument ? vbext_ComponentType.vbext_ct_RelatedDocument : extension == ".cls" ? vbext_ComponentType.vbext_ct_ClassModule : extension == ".frm" ? vbext_ComponentType.vbext_ct_VBForm : extension == ".ctl" ? vbext_ComponentType.vbext_ct_UserControl : vbext_ComponentType.vbext_ct_StdModule;
            Parent.Saved = false;
            return Load(type, null, fileName);
        }
    }

    public class VBComponent
    {
        private readonly List<string> m_fileNames = new List<string>();
        public VBComponent(VBComponents collection, vbext_ComponentType type, string name)
        {
            Collection = collection;
            Type = type;
            CodeModule = new CodeModule(this);
            Properties = new Properties();
            Properties.Set("Name", name);
            switch (type)
            {
                case vbext_ComponentType.vbext_ct_VBForm:
                case vbext_ComponentType.vbext_ct_VBMDIForm:
                case vbext_ComponentType.vbext_ct_UserControl:
                case vbext_ComponentType.vbext_ct_PropPage:
                case vbext_ComponentType.vbext_ct_DocObject:
                    Designer = new VBForm(this);
                    break;
            }
        }
        public VBComponents Collection { get; }
        public vbext_ComponentType Type { get; }
        public string Name { get => (string)Properties.Item("Name").Value; set => Properties.Set("Name", value); }
        public CodeModule CodeModule { get; }
        public Properties Properties { get; }
        public object Designer { get; }
        public bool HasOpenDesigner { get; set; }
        public bool IsDirty { get; set; }
        public short FileCount => (short)m_fileNames.Count;
        public string get_FileNames(short index) => m_fileNames[index - 1];
        // Showing the designer window opens the designer and closing it closes the designer.
        public Window DesignerWindow() => Designer == null ? null : new Window(Collection.Parent.Name + " - " + Name + " (Form)", vbext_WindowType.vbext_wt_Designer) { Visible = HasOpenDesigner, VisibleChanged = visible => HasOpenDesigner = visible };
        /// <summary>
        /// Only clears IsDirty in this stub, unlike VB6, which reads the component's file again and
        /// replaces its contents.
        /// </summary>
        public void Reload() => IsDirty = false;
        internal void SetFileName(string fileName)
        {
            if (m_fileNames.Count == 0) m_fileNames.Add(fileName); else m_fileNames[0] = fileName;
        }
        public void SaveAs(string fileName)
        {
            SetFileName(fileName);
            // Writes only the VB_Name attribute and the code in this stub, unlike VB6, which also
            // writes a form's description and a class's header.
            File.WriteAllText(fileName, "Attribute VB_Name = \"" + Name + "\"\r\n" + (CodeModule.CountOfLines > 0 ? CodeModule.get_Lines(1, CodeModule.CountOfLines) : ""));
            IsDirty = false;
        }
    }

    public class CodeModule
    {
        public CodeModule(VBComponent parent) { Parent = parent; }
        public VBComponent Parent { get; }
        public string Name => Parent.Name;
        private readonly List<string> m_lines = new List<string>();
        public int CountOfLines => m_lines.Count;
        public string get_Lines(int startLine, int count) => string.Join("\r\n", m_lines.GetRange(startLine - 1, count));
        private readonly Members m_members = new Members();
        // The procedures that the code lines declare, each keeping the attributes set on it before.
        public Members Members
        {
            get
            {
                var declared = new List<Member>();
                foreach (var line in m_lines)
                {
                    // Only Sub, Function and Property procedures count as members in this stub,
                    // unlike VB6, whose Members also lists module-level variables, constants and
                    // events.
                    var match = Regex.Match(line, @"^\s*(?:(?:Public|Private|Friend|Static)\s+)*(?:Sub|Function|Property\s+(?:Get|Let|Set))\s+(\w+)", RegexOptions.IgnoreCase);
                    if (match.Success && !declared.Exists(member => member.Name == match.Groups[1].Value))
                        declared.Add(m_members.Items.Find(member => member.Name == match.Groups[1].Value) ?? new Member { Name = match.Groups[1].Value });
                }
                m_members.Items.Clear();
                m_members.Items.AddRange(declared);
                return m_members;
            }
        }
        private CodePane m_codePane;
        public CodePane CodePane => m_codePane ?? (m_codePane = new CodePane(this));
        /// <summary>
        /// Appends the lines at the end in this stub, unlike the IDE, which inserts the text before
        /// the first procedure when the module has one.
        /// </summary>
        public void AddFromString(string code) => m_lines.AddRange(code.Replace("\r\n", "\n").Split('\n'));
    }

    public class CodePane
    {
        public CodePane(CodeModule codeModule) { CodeModule = codeModule; }
        public CodeModule CodeModule { get; }
        public VBE VBE => CodeModule.Parent.Collection.Parent.VBE;
        public Window Window => new Window(CodeModule.Parent.Collection.Parent.Name + " - " + CodeModule.Name + " (Code)", vbext_WindowType.vbext_wt_CodeWindow);
        public void Show()
        {
            if (!VBE.CodePanes.Items.Contains(this)) VBE.CodePanes.Items.Add(this);
            VBE.ActiveCodePane = this;
        }
    }

    public class CodePanes : StandInCollection<CodePane>
    {
        public CodePanes() : base(codePane => codePane.CodeModule.Name) { }
    }

    public class Member
    {
        public string Name { get; set; }
        public bool Bindable { get; set; }
        public bool Browsable { get; set; } = true;
        public string Category { get; set; } = "";
        public bool DefaultBind { get; set; }
        public string Description { get; set; } = "";
        public bool DisplayBind { get; set; }
        public int HelpContextID { get; set; }
        public bool Hidden { get; set; }
        public string PropertyPage { get; set; } = "";
        public bool RequestEdit { get; set; }
        public int StandardMethod { get; set; }
        public bool UIDefault { get; set; }
    }

    public class Members : StandInCollection<Member>
    {
        public Members() : base(member => member.Name) { }
    }

    public class Property
    {
        internal Properties Collection;
        private object m_value;
        public string Name { get; set; }
        public object Value
        {
            get => m_value;
            set
            {
                var oldValue = m_value;
                m_value = value;
                Collection.Changed?.Invoke(Name, oldValue);
            }
        }
    }

    public class Properties : StandInCollection<Property>
    {
        internal Action<string, object> Changed;
        public Properties() : base(property => property.Name) { }
        public void Set(string name, object value)
        {
            var property = Items.Find(item => item.Name == name);
            if (property == null) Items.Add(property = new Property { Name = name, Collection = this });
            property.Value = value;
        }
    }

    public class Reference
    {
        public References Collection { get; set; }
        public string Name { get; set; }
        public string Description { get; set; } = "";
        public string FullPath { get; set; }
        public string Guid { get; set; } = "";
        /// <summary>
        /// A reference added by GUID has an empty path, so it always counts as broken in this stub,
        /// unlike VB6, where a reference whose type library is registered is not broken.
        /// </summary>
        public bool IsBroken => !File.Exists(FullPath);
        public int Major { get; set; } = 1;
        public int Minor { get; set; }
        public vbext_RefKind Type { get; set; }
    }

    public class References : StandInCollection<Reference>
    {
        public References(VBProject parent) : base(reference => reference.Name) { Parent = parent; }
        public VBProject Parent { get; }
        public Reference AddFromFile(string fileName)
        {
            var isProject = string.Equals(Path.GetExtension(fileName), ".vbp", StringComparison.OrdinalIgnoreCase);
            var reference = new Reference { Collection = this, Name = Path.GetFileNameWithoutExtension(fileName), FullPath = fileName, Type = isProject ? vbext_RefKind.vbext_rk_Project : vbext_RefKind.vbext_rk_TypeLib };
            Items.Add(reference);
            return reference;
        }
        /// <summary>
        /// Accepts any GUID in this stub, unlike VB6, which raises an error when no type library
        /// with that GUID and version is registered.
        /// </summary>
        public Reference AddFromGuid(string guid, int major, int minor)
        {
            var reference = new Reference { Collection = this, Name = guid, FullPath = "", Guid = guid, Major = major, Minor = minor, Type = vbext_RefKind.vbext_rk_TypeLib };
            Items.Add(reference);
            return reference;
        }
    }

    // A form's designer. Its controls carry the properties that the IDE gives a new control, and
    // their changes are reported through the designer's control and selection events.
    public class VBForm
    {
        public VBForm(VBComponent parent)
        {
            Parent = parent;
            VBControls = new VBControls(this);
        }
        public VBComponent Parent { get; }
        public VBControls VBControls { get; }
        public ContainedVBControls ContainedVBControls => new ContainedVBControls(VBControls, this);
        public SelectedVBControls SelectedVBControls => new SelectedVBControls(VBControls);
        internal Events Events => Parent.Collection.Parent.VBE.Events;
        public void Paste()
        {
            foreach (var control in SelectedVBControls.Items) control.InSelection = false;
            foreach (var control in SelectedVBControls.Clipboard) ContainedVBControls.Add(control.ProgId, null, false).InSelection = true;
        }
    }

    public class VBControl
    {
        internal VBControls AllControls;
        private bool m_inSelection;
        public VBControl()
        {
            Properties.Changed = (name, oldValue) =>
            {
                if (name == "Name" && oldValue != null && AllControls != null) AllControls.Form.Events.ControlsEvents(AllControls.Form, events => events.RaiseItemRenamed(this, (string)oldValue, (int)Properties.Item("Index").Value));
                if (name == "TabIndex" && oldValue != null && AllControls != null && !AllControls.Renumbering) AllControls.MoveTabIndex(this);
            };
        }
        public string ProgId { get; set; }
        public object Container { get; set; }
        public bool InSelection
        {
            get => m_inSelection;
            set
            {
                if (m_inSelection == value) return;
                m_inSelection = value;
                AllControls.Form.Events.SelectedControlsEvents(AllControls.Form, events => events.Raise(this, value));
            }
        }
        public Properties Properties { get; } = new Properties();
        public ContainedVBControls ContainedVBControls => new ContainedVBControls(AllControls, this);
        public void ZOrder(int position)
        {
            AllControls.Items.Remove(this);
            if (position == 0) AllControls.Items.Add(this); else AllControls.Items.Insert(0, this);
        }
    }

    // The font that the IDE gives a new control.
    public class StdFont
    {
        public string Name { get; set; } = "MS Sans Serif";
        public decimal Size { get; set; } = 8.25m;
        public bool Bold { get; set; }
    }

    public class VBControls : StandInCollection<VBControl>
    {
        public VBControls(VBForm form) : base(control => (string)control.Properties.Item("Name").Value) { Form = form; }
        internal VBForm Form { get; }
        internal bool Renumbering;
        public new void Remove(VBControl control) => Delete(control);
        // The controls that have a tab index: the IDE gives none to a timer, menu, line, shape or image.
        internal List<VBControl> Tabbed => Items.FindAll(item => item.Properties.Items.Exists(property => property.Name == "TabIndex"));
        // Keeps the form's tab indexes unique and numbered from 0: a moved control takes its new
        // place and the others move to make room; with no control moved, the gaps close.
        internal void MoveTabIndex(VBControl moved)
        {
            var order = Tabbed.FindAll(item => item != moved);
            order.Sort((first, second) => Convert.ToInt32(first.Properties.Item("TabIndex").Value).CompareTo(Convert.ToInt32(second.Properties.Item("TabIndex").Value)));
            if (moved != null) order.Insert(Math.Min(Convert.ToInt32(moved.Properties.Item("TabIndex").Value), order.Count), moved);
            Renumbering = true;
            for (var index = 0; index < order.Count; index++) order[index].Properties.Set("TabIndex", index);
            Renumbering = false;
        }
        // Removes a control with the controls it contains; the rest close the gap in the tab order.
        internal void Delete(VBControl control)
        {
            foreach (var child in Items.FindAll(item => item.Container == control)) Delete(child);
            control.InSelection = false;
            Items.Remove(control);
            MoveTabIndex(null);
            Form.Events.ControlsEvents(Form, events => events.RaiseItemRemoved(control));
        }
    }

    public class ContainedVBControls : StandInCollection<VBControl>
    {
        private static readonly Dictionary<string, string> s_namePrefixes = new Dictionary<string, string> { { "CommandButton", "Command" }, { "TextBox", "Text" }, { "CheckBox", "Check" }, { "OptionButton", "Option" }, { "ComboBox", "Combo" }, { "ListBox", "List" }, { "PictureBox", "Picture" } };
        private static readonly string[] s_withoutTabIndex = { "VB.Timer", "VB.Menu", "VB.Line", "VB.Shape", "VB.Image" };
        private readonly VBControls m_all;
        private readonly object m_container;
        public ContainedVBControls(VBControls all, object container) : base(control => (string)control.Properties.Item("Name").Value)
        {
            m_all = all;
            m_container = container;
            Items.AddRange(all.Items.FindAll(control => control.Container == container));
        }
        public VBControl Add(string progId, object relativeVBControl, bool before)
        {
            var control = new VBControl { ProgId = progId, Container = m_container, AllControls = m_all };
            var typeName = progId.Substring(progId.LastIndexOf('.') + 1);
            var baseName = s_namePrefixes.TryGetValue(typeName, out var prefix) ? prefix : typeName;
            var number = 1;
            while (m_all.Items.Exists(item => (string)item.Properties.Item("Name").Value == baseName + number)) number++;
            control.Properties.Set("Name", baseName + number);
            control.Properties.Set("Index", -1);
            if (Array.IndexOf(s_withoutTabIndex, progId) < 0) control.Properties.Set("TabIndex", m_all.Tabbed.Count);
            control.Properties.Set("Left", 120);
            control.Properties.Set("Top", 120 + 600 * Count);
            control.Properties.Set("Width", 1215);
            control.Properties.Set("Height", 495);
            control.Properties.Set("Tag", "");
            control.Properties.Set("Font", new StdFont());
            control.Properties.Set(typeName == "TextBox" || typeName == "ComboBox" ? "Text" : "Caption", baseName + number);
            if (typeName == "CommandButton")
            {
                control.Properties.Set("Default", false);
                control.Properties.Set("Cancel", false);
            }
            m_all.Items.Add(control);
            Items.Add(control);
            m_all.Form.Events.ControlsEvents(m_all.Form, events => events.RaiseItemAdded(control));
            return control;
        }
        public new void Remove(VBControl control)
        {
            base.Remove(control);
            m_all.Delete(control);
        }
    }

    public class SelectedVBControls : StandInCollection<VBControl>
    {
        private readonly VBControls m_all;
        public SelectedVBControls(VBControls all) : base(control => (string)control.Properties.Item("Name").Value)
        {
            m_all = all;
            Items.AddRange(all.Items.FindAll(control => control.InSelection));
        }
        // Unlike the other collections, the selection counts from 0.
        public new VBControl Item(object index) => index is string ? base.Item(index) : Items[Convert.ToInt32(index)];
        internal static List<VBControl> Clipboard = new List<VBControl>();
        public void Copy() => Clipboard = new List<VBControl>(Items);
        public void Cut()
        {
            Copy();
            foreach (var control in Items) m_all.Delete(control);
        }
    }

    public class Window
    {
        public Window(string caption, vbext_WindowType type)
        {
            Caption = caption;
            Type = type;
        }
        public string Caption { get; set; }
        public vbext_WindowType Type { get; }
        private bool m_visible;
        internal Action<bool> VisibleChanged;
        public bool Visible
        {
            get => m_visible;
            set
            {
                m_visible = value;
                VisibleChanged?.Invoke(value);
            }
        }
        public void Close() => Visible = false;
    }

    public class Windows : StandInCollection<Window>
    {
        public Windows() : base(window => window.Caption) { }
        public Window CreateToolWindow(AddIn addInInst, string progId, string caption, string guidPosition, ref object docObj)
        {
            var window = new Window(caption, vbext_WindowType.vbext_wt_ToolWindow);
            docObj = Activator.CreateInstance(System.Type.GetTypeFromProgID(progId));
            Items.Add(window);
            return window;
        }
    }

    public delegate void VBProjectsEventHandler(VBProject vbProject);

    public class VBProjectsEvents
    {
        public event VBProjectsEventHandler ItemAdded;
        public event VBProjectsEventHandler ItemRemoved;
        public event VBProjectsEventHandler ItemActivated;
        public void RaiseItemAdded(VBProject project) => ItemAdded?.Invoke(project);
        public void RaiseItemRemoved(VBProject project) => ItemRemoved?.Invoke(project);
        public void RaiseItemActivated(VBProject project) => ItemActivated?.Invoke(project);
    }

    public delegate void CommandBarEventsClickHandler(object commandBarControl, ref bool handled, ref bool cancelDefault);

    public class CommandBarEvents
    {
        public event CommandBarEventsClickHandler Click;
        public bool RaiseClick(object commandBarControl)
        {
            bool handled = false, cancelDefault = false;
            Click?.Invoke(commandBarControl, ref handled, ref cancelDefault);
            return cancelDefault;
        }
    }

    public delegate void VBControlEventHandler(VBControl vbControl);
    public delegate void VBControlRenamedEventHandler(VBControl vbControl, string oldName, int oldIndex);

    public class VBControlsEvents
    {
        public event VBControlEventHandler ItemAdded;
        public event VBControlEventHandler ItemRemoved;
        public event VBControlRenamedEventHandler ItemRenamed;
        internal void RaiseItemAdded(VBControl control) => ItemAdded?.Invoke(control);
        internal void RaiseItemRemoved(VBControl control) => ItemRemoved?.Invoke(control);
        internal void RaiseItemRenamed(VBControl control, string oldName, int oldIndex) => ItemRenamed?.Invoke(control, oldName, oldIndex);
    }

    public class SelectedVBControlsEvents
    {
        public event VBControlEventHandler ItemAdded;
        public event VBControlEventHandler ItemRemoved;
        internal void Raise(VBControl control, bool added) => (added ? ItemAdded : ItemRemoved)?.Invoke(control);
    }

    public class VBComponentsEvents { }
    public delegate void VBBuildEventHandler();

    public class VBBuildEvents
    {
        public event VBBuildEventHandler EnterDesignMode;
        public event VBBuildEventHandler EnterRunMode;
        public event VBBuildEventHandler EnterBreakMode;
        public void RaiseEnterDesignMode() => EnterDesignMode?.Invoke();
        public void RaiseEnterRunMode() => EnterRunMode?.Invoke();
        public void RaiseEnterBreakMode() => EnterBreakMode?.Invoke();
    }

    public class Events
    {
        private readonly Dictionary<object, CommandBarEvents> m_commandBarEvents = new Dictionary<object, CommandBarEvents>();
        public VBProjectsEvents VBProjectsEvents { get; } = new VBProjectsEvents();
        public CommandBarEvents get_CommandBarEvents(object commandBarControl)
        {
            if (!m_commandBarEvents.TryGetValue(commandBarControl, out var events)) m_commandBarEvents[commandBarControl] = events = new CommandBarEvents();
            return events;
        }
        /// <summary>
        /// Returns a new source with no events on each call in this stub, so nothing reports added,
        /// removed or renamed components, unlike VB6, whose VBComponentsEvents does.
        /// </summary>
        public VBComponentsEvents get_VBComponentsEvents(VBProject vbProject) => new VBComponentsEvents();
        // One source per designer; a null designer gives the source of every designer.
        private readonly Dictionary<object, VBControlsEvents> m_controlsEvents = new Dictionary<object, VBControlsEvents>();
        private readonly Dictionary<object, SelectedVBControlsEvents> m_selectedControlsEvents = new Dictionary<object, SelectedVBControlsEvents>();
        public VBControlsEvents get_VBControlsEvents(VBProject vbProject, object vbDesigner) => Source(m_controlsEvents, vbDesigner ?? this);
        public SelectedVBControlsEvents get_SelectedVBControlsEvents(VBProject vbProject, object vbDesigner) => Source(m_selectedControlsEvents, vbDesigner ?? this);
        private static T Source<T>(Dictionary<object, T> sources, object key) where T : new()
        {
            if (!sources.TryGetValue(key, out var source)) sources[key] = source = new T();
            return source;
        }
        internal void ControlsEvents(VBForm designer, Action<VBControlsEvents> raise) => Raise(m_controlsEvents, designer, raise);
        internal void SelectedControlsEvents(VBForm designer, Action<SelectedVBControlsEvents> raise) => Raise(m_selectedControlsEvents, designer, raise);
        private void Raise<T>(Dictionary<object, T> sources, VBForm designer, Action<T> raise)
        {
            if (sources.TryGetValue(designer, out var source)) raise(source);
            if (sources.TryGetValue(this, out source)) raise(source);
        }
    }

    public class Events2 : Events
    {
        public VBBuildEvents VBBuildEvents { get; } = new VBBuildEvents();
    }
}
