/*
 * The small classes the *Ex classes build: component property and default property descriptions,
 * the type-library assembly, the tab-order comparers, the site of a component, the string
 * resources, the exceptions and the Windows calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using Microsoft.Win32;
using ComTypes = System.Runtime.InteropServices.ComTypes;
using IComponent = CalsaFen.HostExtensibility.Abstractions.IComponent;

namespace CalsaFen.HostExtensibility.Implementations
{
    /// <summary>
    /// Names each small image the host can be asked for through GetSmallImage.
    /// </summary>
    public enum SmallImageIndex
    {
        ProjectGroup, ProjectStandardExe, ProjectActiveXExe, ProjectActiveXDll, ProjectActiveXControl, FolderProjectOpen, FolderProjectClosed,
        FileClass, FileModule, FileDesigner, FileForm, FileMDIForm, FileMDIFormChild, FilePropertyPage, FileUserControl, FileUserDocument,
        DesignerForm, DesignerUserControl, DesignerUserDocument, DesignerPropertyPage,
        ControlGeneric, ControlCheckBox, ControlComboBox, ControlCommandButton, ControlData, ControlDirListBox, ControlDriveListBox, ControlFileListBox, ControlFrame,
        ControlHScrollBar, ControlImage, ControlLabel, ControlLine, ControlListBox, ControlOle, ControlOptionButton, ControlPictureBox, ControlShape, ControlTabPage,
        ControlTextBox, ControlTimer, ControlVScrollBar
    }

    internal class ComponentProperty : IComponentProperty
    {
        internal ComponentProperty(string displayName, IType type)
        {
            DisplayName = displayName;
            Type = type;
        }

        public string DisplayName { get; }
        public IType Type { get; }
    }

    internal class TypeInformation
    {
        internal TypeInformation(IType type) { Type = type; }
        public IType Type { get; }
    }

    internal class DefaultPropertyInformation : ITypeMemberInformation
    {
        internal DefaultPropertyInformation(string name, TypeInformation typeInformation, int parameterCount)
        {
            Name = name;
            TypeInformation = typeInformation;
            ParameterCount = parameterCount;
        }

        public string Name { get; }
        public TypeInformation TypeInformation { get; }
        public int ParameterCount { get; }
    }

    /// <summary>
    /// A type library seen as an assembly: its types are the library's type infos.
    /// </summary>
    internal class AssemblyEx : IAssembly
    {
        private readonly IOperatingSystem m_operatingSystem;
        private readonly Host m_host;
        private readonly int m_resourceId;

        private AssemblyEx(IOperatingSystem operatingSystem, Host host, string guid, string version, string location, int resourceId)
        {
            m_operatingSystem = operatingSystem;
            m_host = host;
            Guid = guid;
            Version = version;
            Location = location;
            m_resourceId = resourceId;
        }

        public string Guid { get; }
        public string Version { get; }
        public string Location { get; }
        /// <summary>
        /// Joins the library GUID and version with '#': GUID g and version 2.0 give "g#2.0".
        /// </summary>
        public string FullName => Guid + "#" + Version;

        internal static IAssembly LoadAssemblyByFileFullName(IOperatingSystem operatingSystem, Host host, string guid, string version, string fileFullName)
        {
            // The path is split into file and resource id here, and GetTypes later reloads the
            // library from those two values.
            GetTypeLibFileFullNameAndResourceId(fileFullName, out var typeLibFileFullName, out var resourceId);
            return new AssemblyEx(operatingSystem, host, guid, version, typeLibFileFullName, resourceId);
        }

        /// <summary>
        /// A reference such as "C:\x\msvbvm60.dll\3" names resource 3 of the file; without the
        /// suffix the id is 0.
        /// </summary>
        internal static void GetTypeLibFileFullNameAndResourceId(string fileFullName, out string typeLibFileFullName, out int resourceId)
        {
            var separator = fileFullName.LastIndexOf('\\');
            // NumberStyles.None accepts only digits. A last segment with a sign, spaces, letters
            // or too many digits for an int keeps the whole string as the file, so "C:\x\lib.dll"
            // gives itself and id 0. Requiring separator > 0 means a backslash at index 0 never
            // splits.
            if (separator > 0 && int.TryParse(fileFullName.Substring(separator + 1), NumberStyles.None, CultureInfo.InvariantCulture, out resourceId))
            {
                typeLibFileFullName = fileFullName.Substring(0, separator);
            }
            else
            {
                typeLibFileFullName = fileFullName;
                resourceId = 0;
            }
        }

        public List<IType> GetTypes(AssemblyTypeKind assemblyTypeKind)
        {
            var types = new List<IType>();
            // Each call loads the type library again through the COM service and builds a fresh
            // TypeEx for every type info, then releases the library wrapper.
            var traceableTypeLib = m_host.ComService.GetTypeLibrary(Location, m_resourceId);
            if (traceableTypeLib != null)
            {
                try
                {
                    var typeLib = traceableTypeLib.ComObject;
                    for (int index = 0; index < typeLib.GetTypeInfoCount(); index++)
                    {
                        typeLib.GetTypeInfo(index, out ComTypes.ITypeInfo typeInfo);
                        var type = new TypeEx(m_operatingSystem.Registry, m_host, typeInfo);
                        // AssemblyTypeKind.All keeps every type; any other kind keeps only class
                        // types.
                        if (assemblyTypeKind == AssemblyTypeKind.All || type.Kind == TypeKind.TypeKindClass)
                            types.Add(type);
                    }
                }
                finally
                {
                    traceableTypeLib.Release();
                }
            }
            return types;
        }

        public IType GetTypeByFullName(string typeFullName)
        {
            // Builds the whole type list on every lookup and returns the first type whose FullName
            // matches exactly, or null.
            return GetTypes(AssemblyTypeKind.All).Find(type => type.FullName == typeFullName);
        }
    }

    internal class ActualTabIndexComparer : IComparer<IComponent>
    {
        /// <summary>
        /// Sorts ascending by the TabIndex the components carry.
        /// </summary>
        public int Compare(IComponent x, IComponent y) => x.TabIndex.CompareTo(y.TabIndex);
    }

    /// <summary>
    /// Orders by position as a reader goes: top to bottom, then left to right, or right to left.
    /// </summary>
    internal class TheoreticalTabIndexComparer : IComparer<IComponent>
    {
        private readonly RightToLeft m_rightToLeft;

        internal TheoreticalTabIndexComparer(Host host, RightToLeft rightToLeft)
        {
            m_rightToLeft = rightToLeft;
        }

        public int Compare(IComponent x, IComponent y)
        {
            // Both arguments must be ComponentEx, or the casts throw.
            var componentX = (ComponentEx)x;
            var componentY = (ComponentEx)y;
            var result = componentX.Top.CompareTo(componentY.Top);
            // Ties on Top are broken by Left. With A at Left 50 and B at Left 200 on the same row,
            // A comes first normally, and B comes first when RightToLeft is Yes because the
            // operands are swapped.
            if (result == 0)
                result = m_rightToLeft == RightToLeft.Yes ? componentY.Left.CompareTo(componentX.Left) : componentX.Left.CompareTo(componentY.Left);
            return result;
        }
    }

    /// <summary>
    /// Reports design mode but has no component, container or services; only Name can be set.
    /// </summary>
    internal class DummySite : ISite
    {
        public System.ComponentModel.IComponent Component => null;
        public IContainer Container => null;
        public bool DesignMode => true;
        public string Name { get; set; }
        public object GetService(Type serviceType) => null;
    }

    internal class StringResourceService
    {
        /// <summary>
        /// Reads the named string from the add-in's resources.
        /// </summary>
        public string GetResourceString(string name) => Properties.Resources.GetString(name);
    }

    public class SolutionBuildOperationException : Exception
    {
        public SolutionBuildOperationException(string message) : base(message) { }
    }

    public class ShellCommandExecutionException : Exception
    {
        public ShellCommandExecutionException(string message, string command) : base(message) { Command = command; }
        public string Command { get; }
    }

    /// <summary>
    /// Besides the message, keeps the object name, property name, value and cause as separate
    /// properties.
    /// </summary>
    public class PropertyValueAssignationException : Exception
    {
        public PropertyValueAssignationException(string message, string objectName, string propertyName, object value, string cause) : base(message)
        {
            ObjectName = objectName;
            PropertyName = propertyName;
            Value = value;
            Cause = cause;
        }

        public string ObjectName { get; }
        public string PropertyName { get; }
        public object Value { get; }
        public string Cause { get; }
    }

    public class ControlNameDuplicatedException : Exception
    {
        public ControlNameDuplicatedException(string message, string controlName) : base(message) { ControlName = controlName; }
        public string ControlName { get; }
    }

    internal static class NativeMethods
    {
        /// <summary>
        /// With PreserveSig false, a failing HRESULT from LoadTypeLibEx is thrown as an exception
        /// instead of returned.
        /// </summary>
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern ComTypes.ITypeLib LoadTypeLibEx(string fileName, int regKind);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr file, uint flags);

        [DllImport("kernel32.dll")]
        private static extern bool FreeLibrary(IntPtr module);

        [DllImport("user32.dll")]
        private static extern IntPtr LoadBitmap(IntPtr instance, IntPtr bitmapName);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr handle);

        /// <summary>
        /// REGKIND_NONE loads a type library without registering it. LOAD_LIBRARY_AS_DATAFILE maps
        /// a module for its resources without running its code.
        /// </summary>
        private const int REGKIND_NONE = 2;
        private const uint LOAD_LIBRARY_AS_DATAFILE = 2;

        internal static ComTypes.ITypeLib LoadTypeLibrary(string typeLibFileFullName, int typeLibResourceId)
        {
            // Rebuilds the "file\id" form that GetTypeLibFileFullNameAndResourceId splits:
            // ("C:\x\lib.dll", 3) becomes "C:\x\lib.dll\3", while id 0 passes the file name alone.
            return LoadTypeLibEx(typeLibResourceId > 0 ? typeLibFileFullName + "\\" + typeLibResourceId.ToString(CultureInfo.InvariantCulture) : typeLibFileFullName, REGKIND_NONE);
        }

        internal static string GetSyswow64FolderFullName()
        {
            // SystemX86 is the 32-bit system folder: SysWOW64 on 64-bit Windows and System32 on
            // 32-bit Windows.
            return Environment.GetFolderPath(Environment.SpecialFolder.SystemX86);
        }

        /// <summary>
        /// The ToolboxBitmap32 key holds "file, resource id" of the control's toolbox bitmap.
        /// </summary>
        internal static Bitmap GetToolboxBitmap16(IRegistry registry, string typeGuid)
        {
            var value = registry.GetValue<string>(RegistryHive.ClassesRoot, @"CLSID\{" + typeGuid + @"}\ToolboxBitmap32", "", null);
            // A missing key gives a null value and a separator of -1. With no comma, or a
            // non-digit id after it, the method returns null before loading anything.
            // "C:\x\ctl.ocx, 2" gives file "C:\x\ctl.ocx" and id 2.
            var separator = value?.LastIndexOf(',') ?? -1;
            if (separator < 0 || !int.TryParse(value.Substring(separator + 1).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var resourceId))
                return null;
            // The module is loaded as a data file only to read its bitmap resource. FreeLibrary in
            // the outer finally unloads it on every path after a successful load.
            var module = LoadLibraryEx(value.Substring(0, separator).Trim(), IntPtr.Zero, LOAD_LIBRARY_AS_DATAFILE);
            if (module == IntPtr.Zero)
                return null;
            try
            {
                // The integer id is passed as the resource name pointer, the Win32 form for a
                // numeric resource id.
                var handle = LoadBitmap(module, new IntPtr(resourceId));
                if (handle == IntPtr.Zero)
                    return null;
                try
                {
                    // The bitmap is drawn into a new 16x16 Bitmap before the finally deletes the
                    // GDI handle, so the returned image does not depend on that handle.
                    return new Bitmap(Image.FromHbitmap(handle), 16, 16);
                }
                finally
                {
                    DeleteObject(handle);
                }
            }
            finally
            {
                FreeLibrary(module);
            }
        }
    }
}
