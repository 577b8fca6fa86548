/*
 * The add-in's IHost over the VB6 environment. It holds the VBE and add-in objects, the COM service
 * that tracks every COM wrapper, and the solution, and answers the lookups the *Ex classes make
 * through it: types by name, colors, small images, resource strings and exception handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using CalsaFen.Utilities;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    public enum HostVersion { VB5, VB6, VBA }
    public enum IdeState { VisualBasic6 }
    public enum TestingKind { None, Automated, TestingSandbox }

    /// <summary>
    /// The constructor creates the COM service, the solution and the build-event hookup in that
    /// order. Dispose tears them down in reverse, cleaning up the COM service last.
    /// </summary>
    public class Host : IHost, IDisposable
    {
        private readonly IOperatingSystem m_operatingSystem;
        private readonly SolutionEx m_solution;
        private bool m_gettingAssemblies;
        private TraceableComObject<VBBuildEvents> m_traceableBuildEvents;

        public Host(IOperatingSystem operatingSystem, VBE vbe, AddIn addIn)
        {
            m_operatingSystem = operatingSystem;
            Vbe = vbe;
            AddIn = addIn;
            // ComService must exist before the solution and SetBuildEvents, since both fetch their
            // COM objects through it.
            ComService = new ComService();
            m_solution = new SolutionEx(operatingSystem, this);
            m_solution.SetEvents();
            SetBuildEvents();
        }

        /// <summary>
        /// Entering design, run or break mode in the IDE raises IdeStateChanged.
        /// </summary>
        private void SetBuildEvents()
        {
            // The Events wrapper is released as soon as the build events are taken from it. The
            // build events wrapper stays in m_traceableBuildEvents so the handlers remain attached
            // until Dispose.
            var traceableEvents = ComService.GetEventsFromVbe(Vbe);
            if (traceableEvents != null)
            {
                try
                {
                    m_traceableBuildEvents = ComService.GetBuildEventsFromEvents(traceableEvents.ComObject as Events2);
                }
                finally
                {
                    traceableEvents.Release();
                }
            }
            if (m_traceableBuildEvents != null)
            {
                // All three modes raise the same event with EventArgs.Empty, so subscribers learn
                // only that the state changed and must read the new state themselves.
                m_traceableBuildEvents.ComObject.EnterDesignMode += OnIdeStateChanged;
                m_traceableBuildEvents.ComObject.EnterRunMode += OnIdeStateChanged;
                m_traceableBuildEvents.ComObject.EnterBreakMode += OnIdeStateChanged;
            }
        }

        private void OnIdeStateChanged()
        {
            IdeStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The designer of an item that has one, such as a form; null for any other item.
        /// </summary>
        public IDesignerHost GetDesignerHost(IProjectItem projectItem, WithEventCapturing withEventCapturing)
        {
            // A new DesignerHostEx is created on every call, so two calls for the same item give
            // two separate designer objects.
            return projectItem.HasDesigner ? new DesignerHostEx(m_operatingSystem.Registry, this, projectItem, withEventCapturing) : null;
        }

        public event EventHandler IdeStateChanged;

        public VBE Vbe { get; }
        public AddIn AddIn { get; }
        internal ComService ComService { get; }
        public ISolution Solution => m_solution;
        /// <summary>
        /// These values are fixed: this host always reports VB6 and the VisualBasic6 state,
        /// supports only VisualBasic6 and has no hierarchical tab index.
        /// </summary>
        public HostVersion Version => HostVersion.VB6;
        public IdeState IdeState => IdeState.VisualBasic6;
        public TestingKind TestingKind { get; set; }
        public List<Languages> SupportedLanguages { get; } = new List<Languages> { Languages.VisualBasic6 };
        public bool UsesHierarchicalTabIndex => false;
        internal StringResourceService StringResourceService { get; } = new StringResourceService();

        public void HandleException(Exception exception, string message)
        {
            // The message is joined to the exception's text with no separator, then written as a
            // trace error.
            Trace.TraceError(message + exception);
        }

        /// <summary>
        /// The compiler leaves out calls to this method wherever the calling code is built without
        /// the DEBUG symbol, so it must not carry needed side effects.
        /// </summary>
        [Conditional("DEBUG")]
        public void HandleExceptionInDebugConfiguration(Exception exception, string message = "")
        {
            Trace.TraceWarning(message + exception);
        }

        public object GetPropertyValueInternalFromObject(object obj, string propertyName)
        {
            // Reads a public instance property by reflection. A null object or an unknown property
            // name yields null instead of an exception.
            return obj?.GetType().GetProperty(propertyName)?.GetValue(obj, null);
        }

        public object ConvertObjectEnumValue(object objectEnumValue)
        {
            // A string such as "3" is parsed with the invariant culture, and a non-numeric string
            // throws. Any other value goes through Convert.ToInt32. The result is always a boxed
            // int.
            return objectEnumValue is string text ? (object)int.Parse(text, CultureInfo.InvariantCulture) : Convert.ToInt32(objectEnumValue, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Ordered by the Windows system color index, from COLOR_SCROLLBAR at 0 to COLOR_INFOBK at
        /// 24, so the index in a color value selects its entry directly. Reordering the entries
        /// changes every system color.
        /// </summary>
        private static readonly KnownColor[] s_systemColors =
        {
            KnownColor.ScrollBar, KnownColor.Desktop, KnownColor.ActiveCaption, KnownColor.InactiveCaption, KnownColor.Menu, KnownColor.Window,
            KnownColor.WindowFrame, KnownColor.MenuText, KnownColor.WindowText, KnownColor.ActiveCaptionText, KnownColor.ActiveBorder,
            KnownColor.InactiveBorder, KnownColor.AppWorkspace, KnownColor.Highlight, KnownColor.HighlightText, KnownColor.Control,
            KnownColor.ControlDark, KnownColor.GrayText, KnownColor.ControlText, KnownColor.InactiveCaptionText, KnownColor.ControlLightLight,
            KnownColor.ControlDarkDark, KnownColor.ControlLight, KnownColor.InfoText, KnownColor.Info
        };

        public IColor GetColorFromName(string colorName)
        {
            // Colors are written as "&H00BBGGRR&"; a set high bit makes the low byte the index of a
            // system color, so "&H8000000F&" is the button face.
            if (colorName != null && colorName.StartsWith("&H", StringComparison.OrdinalIgnoreCase) && colorName.EndsWith("&", StringComparison.Ordinal)
                && int.TryParse(colorName.Substring(2, colorName.Length - 3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            {
                // The hex digits parse as a signed int, so a value with the high bit set becomes
                // negative. A non-negative value is a plain BGR color and is passed on as it is.
                if (value >= 0)
                    return new ColorEx(value);
                // Masking off the high bit leaves the system color index: 0x8000000F gives 15, the
                // Control entry. The table has 25 entries, so an index of 25 or more ends in null,
                // like a name that fails to parse.
                if ((value & 0x7FFFFFFF) < s_systemColors.Length)
                    return new ColorEx((uint)value, colorName, Color.FromKnownColor(s_systemColors[value & 0x7FFFFFFF]));
            }
            return null;
        }

        public Image GetSmallImage(SmallImageIndex smallImageIndex)
        {
            return Properties.Resources.BlankSmallImage;
        }

        public IType GetTypeFromFullName(string typeFullName)
        {
            // VB intrinsic names map to fixed type codes: Integer is 16-bit, Long is 32-bit and
            // Currency maps to Decimal. Variant shares TypeCode.Object with Object but is marked
            // primitive, not class. The match is exact and case-sensitive.
            switch (typeFullName)
            {
                case "Boolean": return new TypeEx(this, typeFullName, TypeCode.Boolean, TypeKind.TypeKindPrimitive);
                case "Byte": return new TypeEx(this, typeFullName, TypeCode.Byte, TypeKind.TypeKindPrimitive);
                case "Integer": return new TypeEx(this, typeFullName, TypeCode.Int16, TypeKind.TypeKindPrimitive);
                case "Long": return new TypeEx(this, typeFullName, TypeCode.Int32, TypeKind.TypeKindPrimitive);
                case "Single": return new TypeEx(this, typeFullName, TypeCode.Single, TypeKind.TypeKindPrimitive);
                case "Double": return new TypeEx(this, typeFullName, TypeCode.Double, TypeKind.TypeKindPrimitive);
                case "Currency": return new TypeEx(this, typeFullName, TypeCode.Decimal, TypeKind.TypeKindPrimitive);
                case "Date": return new TypeEx(this, typeFullName, TypeCode.DateTime, TypeKind.TypeKindPrimitive);
                case "String": return new TypeEx(this, typeFullName, TypeCode.String, TypeKind.TypeKindPrimitive);
                case "Object": return new TypeEx(this, typeFullName, TypeCode.Object, TypeKind.TypeKindClass);
                case "Variant": return new TypeEx(this, typeFullName, TypeCode.Object, TypeKind.TypeKindPrimitive);
            }
            // Any other name is looked up in each referenced type library in turn, and the first
            // match wins. During a reentrant GetAssemblies call no libraries are returned, so only
            // the intrinsic names resolve then.
            foreach (var assembly in GetAssemblies(AssemblyKind.ProjectorAssemblyCreatableClassic))
            {
                var type = assembly.GetTypeByFullName(typeFullName);
                if (type != null)
                    return type;
            }
            return null;
        }

        /// <summary>
        /// The type libraries referenced by the open projects, each loaded once.
        /// </summary>
        public List<IAssembly> GetAssemblies(AssemblyKind assemblyKind)
        {
            var assemblies = new List<IAssembly>();
            // The file name of a .oca reference asks for the assemblies again; that inner call gets none.
            if (m_gettingAssemblies)
                return assemblies;
            // The flag is cleared in finally, so an exception while loading does not leave later
            // calls returning empty lists.
            m_gettingAssemblies = true;
            try
            {
                // File names are compared ignoring case, so a library referenced by several
                // projects, or through paths that differ only in case, is loaded once. References
                // that are not compiled are skipped, and a load that gives null is dropped.
                var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var project in Solution.GetListOfSolutionProjectsToProcess(Languages.All))
                {
                    foreach (var reference in project.References)
                    {
                        if (!reference.IsCompiled || !fileNames.Add(reference.GetFileName(NameWithPath.WithPath)))
                            continue;
                        var assembly = reference.LoadAssembly();
                        if (assembly != null)
                            assemblies.Add(assembly);
                    }
                }
            }
            finally
            {
                m_gettingAssemblies = false;
            }
            return assemblies;
        }

        public void Dispose()
        {
            // Handlers are detached before the wrapper is released. The solution is disposed next,
            // and the COM service is cleaned up last, after every object that used it.
            if (m_traceableBuildEvents != null)
            {
                m_traceableBuildEvents.ComObject.EnterDesignMode -= OnIdeStateChanged;
                m_traceableBuildEvents.ComObject.EnterRunMode -= OnIdeStateChanged;
                m_traceableBuildEvents.ComObject.EnterBreakMode -= OnIdeStateChanged;
                m_traceableBuildEvents.Release();
                m_traceableBuildEvents = null;
            }
            m_solution.Dispose();
            ComService.Cleanup();
        }
    }
}
