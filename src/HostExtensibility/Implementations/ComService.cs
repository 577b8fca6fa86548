/*
 * Wraps each automation object the add-in fetches from the host IDE in a TraceableComObject that
 * is tied to a per-interface list, so the object can be released later and, when leak tracing is
 * on, counted at shutdown. Most Get and Add methods return null for a null input or when the COM
 * call throws. Otherwise they pass the result to the matching Register method, which binds a new
 * wrapper to this service and to one of the lists below. A release goes through
 * ReleaseTraceableComObject: while tracing, it first drops the wrapper from its list, then it
 * releases the runtime-callable wrapper. Cleanup runs CheckList over every list and, while
 * tracing, throws on the first list that still holds wrappers. A few helpers chain these steps,
 * such as finding a code pane's window by caption when the pane refuses direct access.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using VBClassicExtensibility;
using CalsaFen.Interop.Stdole;
using CalsaFen.Utilities;
using OfficeCore = Microsoft.Office.Core;

namespace CalsaFen.HostExtensibility.Implementations
{
    using Properties = VBClassicExtensibility.Properties;

    /// <summary>
    /// Callers own every wrapper this class returns and must test it for null, since failures come
    /// back as null rather than exceptions. Each successful call creates a new wrapper, so each one
    /// needs its own release.
    /// </summary>
    internal class ComService
    {
        /// <summary>
        /// Gates all bookkeeping checks. While it is false, RemoveFromList and CheckList do
        /// nothing: COM releases still happen, but double releases and leaks go unreported.
        /// </summary>
        private bool m_traceLeaks;
        /// <summary>
        /// There is one list per interface type. Each Register method hands the new wrapper the
        /// list for its type, and RemoveFromList and CheckList treat that list as the set of
        /// wrappers not yet released.
        /// </summary>
        private List<TraceableComObject<IPictureDisp>> m_listOfIPictureDisp = new List<TraceableComObject<IPictureDisp>>();
        /// <summary>
        /// Holds wrappers for results typed only as object, such as a command bar's parent or a
        /// control's container.
        /// </summary>
        private List<TraceableComObject<object>> m_listOfObject = new List<TraceableComObject<object>>();
        private List<TraceableComObject<VBE>> m_listOfVbe = new List<TraceableComObject<VBE>>();
        private List<TraceableComObject<OfficeCore.CommandBars>> m_listOfCommandBars = new List<TraceableComObject<OfficeCore.CommandBars>>();
        private List<TraceableComObject<OfficeCore.CommandBar>> m_listOfCommandBar = new List<TraceableComObject<OfficeCore.CommandBar>>();
        private List<TraceableComObject<OfficeCore.CommandBarControls>> m_listOfCommandBarControls = new List<TraceableComObject<OfficeCore.CommandBarControls>>();
        private List<TraceableComObject<OfficeCore.CommandBarControl>> m_listOfCommandBarControl = new List<TraceableComObject<OfficeCore.CommandBarControl>>();
        private List<TraceableComObject<Events>> m_listOfEvents = new List<TraceableComObject<Events>>();
        private List<TraceableComObject<CommandBarEvents>> m_listOfCommandBarEvents = new List<TraceableComObject<CommandBarEvents>>();
        private List<TraceableComObject<CodeModule>> m_listOfCodeModule = new List<TraceableComObject<CodeModule>>();
        private List<TraceableComObject<CodePanes>> m_listOfCodePanes = new List<TraceableComObject<CodePanes>>();
        private List<TraceableComObject<CodePane>> m_listOfCodePane = new List<TraceableComObject<CodePane>>();
        private List<TraceableComObject<Windows>> m_listOfWindows = new List<TraceableComObject<Windows>>();
        private List<TraceableComObject<Window>> m_listOfWindow = new List<TraceableComObject<Window>>();
        private List<TraceableComObject<VBProjects>> m_listOfProjects = new List<TraceableComObject<VBProjects>>();
        private List<TraceableComObject<VBProject>> m_listOfProject = new List<TraceableComObject<VBProject>>();
        /// <summary>
        /// Holds VBComponents collections. Throughout this class, components are called files, so
        /// the Files and File methods use this list and the next.
        /// </summary>
        private List<TraceableComObject<VBComponents>> m_listOfFiles = new List<TraceableComObject<VBComponents>>();
        private List<TraceableComObject<VBComponent>> m_listOfFile = new List<TraceableComObject<VBComponent>>();
        private List<TraceableComObject<Addins>> m_listOfAddins = new List<TraceableComObject<Addins>>();
        private List<TraceableComObject<AddIn>> m_listOfAddin = new List<TraceableComObject<AddIn>>();
        private List<TraceableComObject<Properties>> m_listOfProperties = new List<TraceableComObject<Properties>>();
        private List<TraceableComObject<VBClassicExtensibility.Property>> m_listOfProperty = new List<TraceableComObject<VBClassicExtensibility.Property>>();
        private List<TraceableComObject<References>> m_listOfReferences = new List<TraceableComObject<References>>();
        private List<TraceableComObject<Reference>> m_listOfReference = new List<TraceableComObject<Reference>>();
        /// <summary>
        /// Holds type libraries loaded from disk or reached from a type's info, both of which are
        /// registered through RegisterTraceableComObjectTypeLib.
        /// </summary>
        private List<TraceableComObject<ITypeLib>> m_listOfTypeLib = new List<TraceableComObject<ITypeLib>>();
        /// <summary>
        /// Holds the collections returned by AddFromFile, which are kept apart from single
        /// projects.
        /// </summary>
        private List<TraceableComObject<VBNewProjects>> m_listOfNewProjects = new List<TraceableComObject<VBNewProjects>>();
        private List<TraceableComObject<VBForm>> m_listOfForm = new List<TraceableComObject<VBForm>>();
        private List<TraceableComObject<VBControls>> m_listOfControls = new List<TraceableComObject<VBControls>>();
        private List<TraceableComObject<VBControl>> m_listOfControl = new List<TraceableComObject<VBControl>>();
        private List<TraceableComObject<SelectedVBControls>> m_listOfSelectedControls = new List<TraceableComObject<SelectedVBControls>>();
        private List<TraceableComObject<ContainedVBControls>> m_listOfContainedControls = new List<TraceableComObject<ContainedVBControls>>();
        private List<TraceableComObject<VBProjectsEvents>> m_listOfProjectsEvents = new List<TraceableComObject<VBProjectsEvents>>();
        private List<TraceableComObject<VBControlsEvents>> m_listOfControlsEvents = new List<TraceableComObject<VBControlsEvents>>();
        private List<TraceableComObject<SelectedVBControlsEvents>> m_listOfSelectedControlsEvents = new List<TraceableComObject<SelectedVBControlsEvents>>();
        private List<TraceableComObject<VBComponentsEvents>> m_listOfFilesEvents = new List<TraceableComObject<VBComponentsEvents>>();
        private List<TraceableComObject<Members>> m_listOfMembers = new List<TraceableComObject<Members>>();
        private List<TraceableComObject<Member>> m_listOfMember = new List<TraceableComObject<Member>>();
        private List<TraceableComObject<VBBuildEvents>> m_listOfBuildEvents = new List<TraceableComObject<VBBuildEvents>>();

        /// <summary>
        /// All lists are created by their field initializers, so the constructor has nothing to
        /// set.
        /// </summary>
        internal ComService()
        {
        }

        /// <summary>
        /// Decrements the runtime-callable wrapper's reference count once. Marshal.ReleaseComObject
        /// throws ArgumentException for an object that is not a COM object, so the IsComObject test
        /// lets callers pass any managed object without harm.
        /// </summary>
        internal static void ReleaseComObject(object comObject)
        {
            if (Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }

        /// <summary>
        /// The order matters. The list entry is removed first, so with tracing on, a wrapper that
        /// was already released makes RemoveFromList throw before its COM object could be released
        /// a second time. With tracing off, only the COM release runs.
        /// </summary>
        internal void ReleaseTraceableComObject(IList list, ITraceableComObject traceableComObject)
        {
            RemoveFromList(list, traceableComObject);
            ReleaseComObject(traceableComObject.ComObject);
        }

        /// <summary>
        /// With tracing on, a wrapper missing from the list means it was released before or was
        /// registered against another list. The exception names the runtime type of the wrapped COM
        /// object to help find the caller.
        /// </summary>
        private void RemoveFromList(IList list, ITraceableComObject traceableComObject)
        {
            if (m_traceLeaks)
            {
                if (!list.Contains(traceableComObject))
                {
                    throw new InvalidOperationException("List doesn't contain object: " + traceableComObject.ComObject.GetType().Name + ". Likely it was already released previously.");
                }

                list.Remove(traceableComObject);
            }
        }

        /// <summary>
        /// Exposes the tracing flag read-only, so callers can tell whether releases and leaks are
        /// being checked.
        /// </summary>
        internal bool TraceLeaks
        {
            get
            {
                return m_traceLeaks;
            }
        }

        /// <summary>
        /// Reports leaks for one list: with tracing on and at least one entry left, it throws with
        /// the count and the interface type. A null list or an empty list passes silently.
        /// </summary>
        private void CheckList(IList list)
        {
            if (m_traceLeaks)
            {
                if (list != null)
                {
                    if (list.Count > 0)
                    {
                        // The list's type is List<TraceableComObject<T>>. Its first generic
                        // argument is TraceableComObject<T>, and that type's first argument is T.
                        // For m_listOfCodePane this yields the full name of the CodePane
                        // interface.
                        string name = list.GetType().GetGenericArguments()[0].GetGenericArguments()[0].FullName;
                        // For example, three unreleased code panes give "There are instances (3)
                        // of …CodePane not released." The count is formatted with the invariant
                        // culture so the text does not vary by locale.
                        throw new InvalidOperationException(
                            "There are instances (" + list.Count.ToString(CultureInfo.InvariantCulture) + ") of " +
                            name + " not released.");
                    }
                }
            }
        }

        // **************************************************************** \
        // Functions to obtain a new instance and track the object
        // **************************************************************** /

        // IPictureDisp

        internal TraceableComObject<IPictureDisp> GetIPictureDispFromImage(Image image)
        {
            // Make using this function more tolerative
            IPictureDisp pictureDisp = null;
            // Converts a Windows Forms image into an OLE picture and registers it in
            // m_listOfIPictureDisp. A null image skips the conversion. The empty catch means a
            // conversion failure also ends as a null result rather than an exception.
            TraceableComObject<IPictureDisp> traceablePictureDisp = null;
            if (image != null)
            {
                try
                {
                    pictureDisp = ImageToPictureDispConverter.GetIPictureDispFromImage(image);
                }
                catch
                {
                }
                // Only a successful conversion is registered, so a null return leaves nothing in
                // the list to release.
                if (pictureDisp != null)
                {
                    traceablePictureDisp = RegisterTraceableComObjectIPictureDisp(pictureDisp);
                }
            }
            return traceablePictureDisp;
        }

        /// <summary>
        /// GetIPictureDispFromPicture is a protected static member of AxHost, so this nested
        /// subclass is where it can be called. The static helper below uses it without creating an
        /// instance.
        /// </summary>
        private class ImageToPictureDispConverter : AxHost
        {
            // Class that lets us invoke methods exposed by the AxHost class with a protected constructor.
            internal ImageToPictureDispConverter() : base("{63109182-966B-4e3c-A8B2-8BC4A88D221C}") { }

            /// <summary>
            /// Returns null when the conversion throws an exception that
            /// MiscellaneaLibrary.IsCriticalException does not classify as critical. Critical ones
            /// are rethrown with their original stack by the bare throw.
            /// </summary>
            internal static IPictureDisp GetIPictureDispFromImage(Image image)
            {
                IPictureDisp pictureDisp = null;
                try
                {
                    // AxHost.GetIPictureDispFromPicture returns object, so the result is cast to
                    // this library's IPictureDisp interface. A failed cast lands in the same catch
                    // as any other error.
                    pictureDisp = (IPictureDisp)AxHost.GetIPictureDispFromPicture(image);
                }
                catch (Exception ex)
                {
                    // avoid addin crashing if exception arises
                    if (MiscellaneaLibrary.IsCriticalException(ex))
                    {
                        throw;
                    }
                }
                return pictureDisp;
            }
        }

        /// <summary>
        /// Wraps a picture the caller already holds without converting anything, using the same
        /// list as GetIPictureDispFromImage.
        /// </summary>
        internal TraceableComObject<IPictureDisp> RegisterTraceableComObjectIPictureDisp(IPictureDisp pictureDisp)
        {
            return new TraceableComObject<IPictureDisp>(pictureDisp, this, m_listOfIPictureDisp);
        }

        // CommandBarControl

        internal TraceableComObject<OfficeCore.CommandBarControl> GetParentCommandBarPopupFromCommandBar(OfficeCore.CommandBar commandBar)
        {
            // Finds the popup control that shows a command bar as a submenu. The bar's parent is
            // fetched as an untyped wrapper. When that parent is a CommandBarPopup, the same COM
            // object is registered again as a CommandBarControl and returned; otherwise null comes
            // back.
            TraceableComObject<object> parent = null;
            TraceableComObject<OfficeCore.CommandBarControl> traceableCommandBarControl = null;
            OfficeCore.CommandBarPopup commandBarPopup = null;

            if (commandBar != null)
            {
                try
                {
                    parent = GetParentFromCommandBar(commandBar);
                    if (parent != null)
                    {
                        // The as-cast separates the popup case from a parent of any other type
                        // without throwing.
                        commandBarPopup = parent.ComObject as OfficeCore.CommandBarPopup;
                        if (commandBarPopup == null)
                        {
                            // A parent that is not a popup is not returned, so its wrapper is
                            // released here rather than left for the caller.
                            parent.Release();
                        }
                        // The local is cleared in both cases so that later code cannot reach the
                        // parent wrapper again.
                        parent = null;
                    }
                }
                catch
                {
                }
            }

            // Registration happens outside the try block, as in the other getters, so an exception
            // from creating the wrapper is not swallowed.
            if (commandBarPopup != null)
            {
                traceableCommandBarControl = RegisterTraceableComObjectCommandBarControl(commandBarPopup);
            }
            return traceableCommandBarControl;
        }

        /// <summary>
        /// Adds a control of controlType before the control at position, since position is the
        /// Before argument of CommandBarControls.Add, and registers it. Id, Parameter and Temporary
        /// are passed as Type.Missing, the interop way to omit optional COM arguments. A null
        /// collection or a failing Add gives null.
        /// </summary>
        internal TraceableComObject<OfficeCore.CommandBarControl> AddCommandBarControlToCommandBarControls(OfficeCore.CommandBarControls commandBarControls, OfficeCore.MsoControlType controlType, int position)
        {
            OfficeCore.CommandBarControl commandBarControl = null;
            TraceableComObject<OfficeCore.CommandBarControl> traceableCommandBarControl = null;
            if (commandBarControls != null)
            {
                try
                {
                    commandBarControl = commandBarControls.Add(controlType, Type.Missing, Type.Missing, position, Type.Missing);
                }
                catch
                {
                }
            }
            if (commandBarControl != null)
            {
                traceableCommandBarControl = RegisterTraceableComObjectCommandBarControl(commandBarControl);
            }
            return traceableCommandBarControl;
        }

        /// <summary>
        /// Creates a named command bar at the given docking position. MenuBar is omitted through
        /// Type.Missing, and Temporary is passed as true, so Office does not keep the bar once its
        /// host closes. A null collection or a failing Add gives null.
        /// </summary>
        internal TraceableComObject<OfficeCore.CommandBar> AddCommandBarToCommandBars(OfficeCore.CommandBars commandBars, string name, OfficeCore.MsoBarPosition position)
        {
            OfficeCore.CommandBar commandBar = null;
            TraceableComObject<OfficeCore.CommandBar> traceableCommandBar = null;
            if (commandBars != null)
            {
                try
                {
                    commandBar = commandBars.Add(name, position, Type.Missing, true);
                }
                catch
                {
                }
            }
            if (commandBar != null)
            {
                traceableCommandBar = RegisterTraceableComObjectCommandBar(commandBar);
            }
            return traceableCommandBar;
        }

        // CommandBar

        internal TraceableComObject<OfficeCore.CommandBar> GetCommandBarFromCommandBars(OfficeCore.CommandBars commandBars, string name)
        {
            // Looks up a bar by name through the CommandBars indexer. A lookup that throws ends in
            // the empty catch, so callers see null rather than an error.
            OfficeCore.CommandBar commandBar = null;
            TraceableComObject<OfficeCore.CommandBar> traceableCommandBar = null;
            if (commandBars != null)
            {
                try
                {
                    commandBar = commandBars[name];
                }
                catch
                {
                }
            }
            if (commandBar != null)
            {
                traceableCommandBar = RegisterTraceableComObjectCommandBar(commandBar);
            }
            return traceableCommandBar;
        }

        /// <summary>
        /// Returns the bar's control collection, registered in m_listOfCommandBarControls. It is a
        /// wrapper of its own and must be released separately from the bar it came from.
        /// </summary>
        internal TraceableComObject<OfficeCore.CommandBarControls> GetControlsFromCommandBar(OfficeCore.CommandBar commandBar)
        {
            OfficeCore.CommandBarControls commandBarControls = null;
            TraceableComObject<OfficeCore.CommandBarControls> traceableCommandBarControls = null;
            if (commandBar != null)
            {
                try
                {
                    commandBarControls = commandBar.Controls;
                }
                catch
                {
                }
            }
            if (commandBarControls != null)
            {
                traceableCommandBarControls = RegisterTraceableComObjectCommandBarControls(commandBarControls);
            }
            return traceableCommandBarControls;
        }

        /// <summary>
        /// Reads the submenu bar behind a popup control. Together with
        /// GetParentCommandBarPopupFromCommandBar, it lets callers move between a popup and its bar
        /// in either direction.
        /// </summary>
        internal TraceableComObject<OfficeCore.CommandBar> GetCommandBarFromCommandBarPopup(OfficeCore.CommandBarPopup commandBarPopup)
        {
            OfficeCore.CommandBar commandBar = null;
            TraceableComObject<OfficeCore.CommandBar> traceableCommandBar = null;
            if (commandBarPopup != null)
            {
                try
                {
                    commandBar = commandBarPopup.CommandBar;
                }
                catch
                {
                }
            }
            if (commandBar != null)
            {
                traceableCommandBar = RegisterTraceableComObjectCommandBar(commandBar);
            }
            return traceableCommandBar;
        }

        /// <summary>
        /// Passes index straight to the Office indexer. Office command bar collections count from
        /// 1, so 0 or a value past Count throws and yields null.
        /// </summary>
        internal TraceableComObject<OfficeCore.CommandBarControl> GetControlFromCommandBarControls(OfficeCore.CommandBarControls commandBarControls, int index)
        {
            OfficeCore.CommandBarControl commandBarControl = null;
            TraceableComObject<OfficeCore.CommandBarControl> traceableCommandBarControl = null;
            if (commandBarControls != null)
            {
                try
                {
                    commandBarControl = commandBarControls[index];
                }
                catch
                {
                }
            }
            if (commandBarControl != null)
            {
                traceableCommandBarControl = RegisterTraceableComObjectCommandBarControl(commandBarControl);
            }
            return traceableCommandBarControl;
        }

        // CommandBars

        internal TraceableComObject<OfficeCore.CommandBars> GetCommandBarsFromVbe(VBE vbe)
        {
            // Entry point for the menu and toolbar tree: the host's CommandBars collection, from
            // which the bar, control and popup helpers above descend.
            OfficeCore.CommandBars commandBars = null;
            TraceableComObject<OfficeCore.CommandBars> traceableCommandBars = null;
            if (vbe != null)
            {
                try
                {
                    commandBars = vbe.CommandBars;
                }
                catch
                {
                }
            }
            if (commandBars != null)
            {
                traceableCommandBars = RegisterTraceableComObjectCommandBars(commandBars);
            }
            return traceableCommandBars;
        }

        /// <summary>
        /// Positional overload of the name lookup above. It is counted from 1 like the other Office
        /// collections, and a failed lookup gives null.
        /// </summary>
        internal TraceableComObject<OfficeCore.CommandBar> GetCommandBarFromCommandBars(OfficeCore.CommandBars commandBars, int index)
        {
            OfficeCore.CommandBar commandBar = null;
            TraceableComObject<OfficeCore.CommandBar> traceableCommandBar = null;
            if (commandBars != null)
            {
                try
                {
                    commandBar = commandBars[index];
                }
                catch
                {
                }
            }
            if (commandBar != null)
            {
                traceableCommandBar = RegisterTraceableComObjectCommandBar(commandBar);
            }
            return traceableCommandBar;
        }

        // Addin

        internal TraceableComObject<AddIn> GetAddinFromAddins(Addins addins, int index)
        {
            // Returns the add-in at index, registered in m_listOfAddin. An index outside the
            // collection throws inside Item and ends as null.
            AddIn addin = null;
            TraceableComObject<AddIn> traceableAddin = null;
            if (addins != null)
            {
                try
                {
                    addin = addins.Item(index);
                }
                catch
                {
                }
            }
            if (addin != null)
            {
                traceableAddin = RegisterTraceableComObjectAddin(addin);
            }
            return traceableAddin;
        }

        // Projects

        internal TraceableComObject<Addins> GetAddinsFromVbe(VBE vbe)
        {
            // Returns the host's add-in collection, from which GetAddinFromAddins picks single
            // entries.
            Addins addins = null;
            TraceableComObject<Addins> traceableAddins = null;
            if (vbe != null)
            {
                try
                {
                    addins = vbe.Addins;
                }
                catch
                {
                }
            }
            if (addins != null)
            {
                traceableAddins = RegisterTraceableComObjectAddins(addins);
            }
            return traceableAddins;
        }

        /// <summary>
        /// ActiveVBProject is the project currently active in the host. If the property throws or
        /// returns nothing, the result is null and nothing is registered.
        /// </summary>
        internal TraceableComObject<VBProject> GetActiveProjectFromVbe(VBE vbe)
        {
            TraceableComObject<VBProject> traceableVbProject = null;
            VBProject vbProject = null;
            if (vbe != null)
            {
                try
                {
                    vbProject = vbe.ActiveVBProject;
                }
                catch
                {
                }
            }
            if (vbProject != null)
            {
                traceableVbProject = RegisterTraceableComObjectProject(vbProject);
            }
            return traceableVbProject;
        }

        /// <summary>
        /// Returns the component currently selected in the host, registered as a file in
        /// m_listOfFile. The attributes silence the dispose analyzer, which cannot see that the
        /// returned wrapper is tracked and checked by Cleanup.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectFile(System.Object)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release."),
SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.ComService.GetSelectedFileFromVbe(VBE):CalsaFen.HostExtensibility.Implementations.TraceableComObject`1<VBClassicExtensibility.VBComponent>", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBComponent> GetSelectedFileFromVbe(VBE vbe)
        {
            TraceableComObject<VBComponent> traceableVBComponent = null;
            VBComponent vbComponent = null;
            if (vbe != null)
            {
                try
                {
                    vbComponent = vbe.SelectedVBComponent;
                }
                catch
                {
                }
            }
            if (vbComponent != null)
            {
                traceableVBComponent = RegisterTraceableComObjectFile(vbComponent);
            }
            return traceableVBComponent;
        }

        /// <summary>
        /// Reads the code module shown in a pane. GetModuleNameFromCodePane uses this for a
        /// short-lived wrapper that it releases immediately.
        /// </summary>
        internal TraceableComObject<CodeModule> GetCodeModuleFromCodePane(CodePane codePane)
        {
            TraceableComObject<CodeModule> traceableCodeModule = null;
            CodeModule codeModule = null;
            if (codePane != null)
            {
                try
                {
                    codeModule = codePane.CodeModule;
                }
                catch
                {
                }
            }
            if (codeModule != null)
            {
                traceableCodeModule = RegisterTraceableComObjectCodeModule(codeModule);
            }
            return traceableCodeModule;
        }

        /// <summary>
        /// Reads a component's code module, which leads on to its members and code pane.
        /// </summary>
        internal TraceableComObject<CodeModule> GetCodeModuleFromFile(VBComponent file)
        {
            TraceableComObject<CodeModule> traceableCodeModule = null;
            CodeModule codeModule = null;
            if (file != null)
            {
                try
                {
                    codeModule = file.CodeModule;
                }
                catch
                {
                }
            }
            if (codeModule != null)
            {
                traceableCodeModule = RegisterTraceableComObjectCodeModule(codeModule);
            }
            return traceableCodeModule;
        }

        /// <summary>
        /// Returns the collection of all open code panes, registered in m_listOfCodePanes.
        /// </summary>
        internal TraceableComObject<CodePanes> GetCodePanesFromVbe(VBE vbe)
        {
            CodePanes codePanes = null;
            TraceableComObject<CodePanes> traceableCodePanes = null;
            if (vbe != null)
            {
                try
                {
                    codePanes = vbe.CodePanes;
                }
                catch
                {
                }
            }
            if (codePanes != null)
            {
                traceableCodePanes = RegisterTraceableComObjectCodePanes(codePanes);
            }
            return traceableCodePanes;
        }

        /// <summary>
        /// Returns the pane that currently has focus in the host. When there is none, or the
        /// property throws, the result is null.
        /// </summary>
        internal TraceableComObject<CodePane> GetActiveCodePaneFromVbe(VBE vbe)
        {
            CodePane codePane = null;
            TraceableComObject<CodePane> traceableCodePane = null;
            if (vbe != null)
            {
                try
                {
                    codePane = vbe.ActiveCodePane;
                }
                catch
                {
                }
            }
            if (codePane != null)
            {
                traceableCodePane = RegisterTraceableComObjectCodePane(codePane);
            }
            return traceableCodePane;
        }

        /// <summary>
        /// Returns the pane at index. VBE collections count from 1, as the window scan in
        /// GetWindowFromCodePaneAtRuntime shows with its loop from 1 to Count.
        /// </summary>
        internal TraceableComObject<CodePane> GetCodePaneFromCodePanes(CodePanes codePanes, int index)
        {
            CodePane codePane = null;
            TraceableComObject<CodePane> traceableCodePane = null;
            if (codePanes != null)
            {
                try
                {
                    codePane = codePanes.Item(index);
                }
                catch
                {
                }
            }
            if (codePane != null)
            {
                traceableCodePane = RegisterTraceableComObjectCodePane(codePane);
            }
            return traceableCodePane;
        }

        /// <summary>
        /// Goes from a module back to the pane that displays it, the reverse of
        /// GetCodeModuleFromCodePane.
        /// </summary>
        internal TraceableComObject<CodePane> GetCodePaneFromCodeModule(CodeModule codeModule)
        {
            CodePane codePane = null;
            TraceableComObject<CodePane> traceableCodePane = null;
            if (codeModule != null)
            {
                try
                {
                    codePane = codeModule.CodePane;
                }
                catch
                {
                }
            }
            if (codePane != null)
            {
                traceableCodePane = RegisterTraceableComObjectCodePane(codePane);
            }
            return traceableCodePane;
        }

        /// <summary>
        /// Returns the host's window collection. GetWindowFromCodePaneAtRuntime scans it when a
        /// pane's window cannot be read directly.
        /// </summary>
        internal TraceableComObject<Windows> GetWindowsFromVbe(VBE vbe)
        {
            Windows windows = null;
            TraceableComObject<Windows> traceableWindows = null;
            if (vbe != null)
            {
                try
                {
                    windows = vbe.Windows;
                }
                catch
                {
                }
            }
            if (windows != null)
            {
                traceableWindows = RegisterTraceableComObjectWindows(windows);
            }
            return traceableWindows;
        }

        /// <summary>
        /// Returns the window at index, counting from 1. A failed lookup gives null, which the
        /// caption scan treats as a window to skip.
        /// </summary>
        internal TraceableComObject<Window> GetWindowFromWindows(Windows windows, int index)
        {
            Window window = null;
            TraceableComObject<Window> traceableWindow = null;
            if (windows != null)
            {
                try
                {
                    window = windows.Item(index);
                }
                catch
                {
                }
            }
            if (window != null)
            {
                traceableWindow = RegisterTraceableComObjectWindow(window);
            }
            return traceableWindow;
        }

        /// <summary>
        /// Returns the host's main frame window, registered in the same m_listOfWindow as every
        /// other window wrapper.
        /// </summary>
        internal TraceableComObject<Window> GetMainWindowFromVbe(VBE vbe)
        {
            Window window = null;
            TraceableComObject<Window> traceableWindow = null;
            if (vbe != null)
            {
                try
                {
                    window = vbe.MainWindow;
                }
                catch
                {
                }
            }
            if (window != null)
            {
                traceableWindow = RegisterTraceableComObjectWindow(window);
            }
            return traceableWindow;
        }

        /// <summary>
        /// Returns a component's designer window. A SecurityException or any other failure leaves
        /// the result null, because both catch clauses end the same way.
        /// </summary>
        internal TraceableComObject<Window> GetDesignerWindowFromFile(VBComponent file)
        {
            TraceableComObject<Window> traceableWindow = null;
            Window window = null;
            if (file != null)
            {
                try
                {
                    window = file.DesignerWindow();
                }
                catch (System.Security.SecurityException)
                {
                }
                catch
                {
                }
            }
            if (window != null)
            {
                traceableWindow = RegisterTraceableComObjectWindow(window);
            }
            return traceableWindow;
        }

        /// <summary>
        /// Reads the name of the module behind a pane through a short-lived code-module wrapper.
        /// The finally block releases that wrapper even when reading Name throws. That exception is
        /// not caught here, so it travels up through GetWindowFromCodePaneAtRuntime. A null pane,
        /// or a pane whose module cannot be fetched, gives null.
        /// </summary>
        private string GetModuleNameFromCodePane(CodePane codePane)
        {
            TraceableComObject<CodeModule> traceableCodeModule = null;
            CodeModule codeModule = null;
            string name = null;
            if (codePane != null)
            {
                traceableCodeModule = GetCodeModuleFromCodePane(codePane);
                if (traceableCodeModule != null)
                {
                    codeModule = traceableCodeModule.ComObject;
                    try
                    {
                        name = codeModule.Name;
                    }
                    finally
                    {
                        traceableCodeModule.Release();
                        traceableCodeModule = null;
                        codeModule = null;
                    }
                }
            }
            return name;
        }

        /// <summary>
        /// Finds a pane's window by matching captions instead of reading CodePane.Window. It first
        /// needs the module name; a null or empty name skips the search and returns null. Otherwise
        /// it reaches Windows through the pane's VBE and scans code and designer windows in
        /// collection order. It returns the first window whose caption holds " - " and " (" around
        /// the module name as a raw Window, which GetWindowFromCodePane then registers.
        /// </summary>
        private Window GetWindowFromCodePaneAtRuntime(CodePane codePane)
        {
            VBE vbe;
            TraceableComObject<VBE> traceableVbe;
            string name = null;
            Window window = null;
            TraceableComObject<Windows> traceableWindows = null;
            Windows windows;
            TraceableComObject<Window> traceableWindow;
            Window w;

            // The module name is the only key the scan has, so everything below depends on it.
            string moduleName = GetModuleNameFromCodePane(codePane);
            if (!String.IsNullOrEmpty(moduleName))
            {
                // The VBE wrapper is needed only to reach Windows, so the finally block releases
                // it right away, whether or not GetWindowsFromVbe succeeds.
                traceableVbe = GetVbeFromCodePane(codePane);
                if (traceableVbe != null)
                {
                    vbe = traceableVbe.ComObject;
                    try
                    {
                        traceableWindows = GetWindowsFromVbe(vbe);
                    }
                    finally
                    {
                        traceableVbe.Release();
                        traceableVbe = null;
                        vbe = null;
                    }
                }
            }
            // traceableWindows stays null when the module name was empty or the VBE or Windows
            // could not be obtained, which skips the scan and returns null.
            if (traceableWindows != null)
            {
                windows = traceableWindows.ComObject;
                try
                {
                    // Indexes run from 1 to Count, matching the 1-based collection. Count is read
                    // again on every pass.
                    for (int i = 1; i <= windows.Count; i++)
                    {
                        // A window that cannot be fetched is skipped, and the scan moves on to the
                        // next index.
                        traceableWindow = GetWindowFromWindows(windows, i);
                        if (traceableWindow != null)
                        {
                            w = traceableWindow.ComObject;
                            try
                            {
                                // Only code windows and designer windows are compared; any other
                                // window type falls through the switch untouched.
                                switch (w.Type)
                                {
                                    case vbext_WindowType.vbext_wt_CodeWindow:
                                    case vbext_WindowType.vbext_wt_Designer:
                                        name = w.Caption;
                                        if (!String.IsNullOrEmpty(name))
                                        {
                                            // The module name must stand between " - " and " (".
                                            // With the module name "Form1", a caption such as
                                            // "Proj - Form1 (Code)" matches, while one holding
                                            // "Form12" does not. The first such window in
                                            // collection order wins.
                                            if (name.Contains(" - " + moduleName + " ("))
                                            {
                                                window = w;
                                            }
                                        }
                                        break;
                                }
                            }
                            finally
                            {
                                // Wrappers of windows that did not match are released at once. The
                                // matching wrapper is kept unreleased so that its COM object stays
                                // usable after the loop returns it.
                                if (window == null)
                                {
                                    traceableWindow.Release();
                                    traceableWindow = null;
                                    w = null;
                                }
                            }
                        }
                        // Stops at the first match. window is set only when a caption matched.
                        if (window != null)
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    // The Windows collection wrapper is released whatever the outcome, including
                    // when a window call inside the loop throws.
                    traceableWindows.Release();
                    traceableWindows = null;
                    w = null;
                }
            }
            return window;
        }

        /// <summary>
        /// Reads the pane's window directly and falls back to the caption search only when that
        /// read raises UnauthorizedAccessException. Any other failure gives null. A window found
        /// either way is registered in m_listOfWindow.
        /// </summary>
        internal TraceableComObject<Window> GetWindowFromCodePane(CodePane codePane)
        {
            TraceableComObject<Window> traceableWindow = null;
            Window window = null;
            if (codePane != null)
            {
                try
                {
                    window = codePane.Window;
                }
                catch (UnauthorizedAccessException)
                {
                    // An exception thrown by the fallback leaves this catch block and reaches the
                    // caller, because the catch-all below covers only the try block.
                    window = GetWindowFromCodePaneAtRuntime(codePane);
                }
                catch
                {
                }
                if (window != null)
                {
                    traceableWindow = RegisterTraceableComObjectWindow(window);
                }
            }
            return traceableWindow;
        }

        /// <summary>
        /// Gets the root automation object from a pane. GetWindowFromCodePaneAtRuntime uses it to
        /// reach the Windows collection and releases it straight after.
        /// </summary>
        internal TraceableComObject<VBE> GetVbeFromCodePane(CodePane codePane)
        {
            VBE vbe = null;
            TraceableComObject<VBE> traceableVbe = null;
            if (codePane != null)
            {
                try
                {
                    vbe = codePane.VBE;
                }
                catch
                {
                }
            }
            if (vbe != null)
            {
                traceableVbe = RegisterTraceableComObjectVbe(vbe);
            }
            return traceableVbe;
        }

        /// <summary>
        /// Unlike the getters, this method has no null check and no catch, so a null windows or a
        /// failing CreateToolWindow call throws to the caller. The control object the host fills in
        /// is handed back through the out parameter without being registered, so tracking and
        /// releasing it is up to the caller.
        /// </summary>
        internal TraceableComObject<Window> CreateToolWindow(Windows windows, AddIn addIn, string progId, string caption, string toolWindowGuid, out object toolwindowControlObject)
        {
            TraceableComObject<Window> traceableWindow = null;
            Window window = null;
            // An out parameter must be definitely assigned before it can be passed by ref, so it
            // starts as null.
            toolwindowControlObject = null;
            window = windows.CreateToolWindow(addIn, progId, caption, toolWindowGuid, ref toolwindowControlObject);
            if (window != null)
            {
                traceableWindow = RegisterTraceableComObjectWindow(window);
            }
            return traceableWindow;
        }

        /// <summary>
        /// Returns the window that is active in the host, which can be any window type, unlike
        /// GetActiveCodePaneFromVbe.
        /// </summary>
        internal TraceableComObject<Window> GetActiveWindowFromVbe(VBE vbe)
        {
            Window window = null;
            TraceableComObject<Window> traceableWindow = null;
            if (vbe != null)
            {
                try
                {
                    window = vbe.ActiveWindow;
                }
                catch
                {
                }
            }
            if (window != null)
            {
                traceableWindow = RegisterTraceableComObjectWindow(window);
            }
            return traceableWindow;
        }

        /// <summary>
        /// Returns the host's project collection. It feeds GetProjectFromProjects,
        /// AddProjectToProjects and AddProjectToProjectsFromFile.
        /// </summary>
        internal TraceableComObject<VBProjects> GetProjectsFromVbe(VBE vbe)
        {
            VBProjects projects = null;
            TraceableComObject<VBProjects> traceableProjects = null;
            if (vbe != null)
            {
                try
                {
                    projects = vbe.VBProjects;
                }
                catch
                {
                }
            }
            if (projects != null)
            {
                traceableProjects = RegisterTraceableComObjectProjects(projects);
            }
            return traceableProjects;
        }

        /// <summary>
        /// Returns the project at index, counting from 1. A failed lookup gives null.
        /// </summary>
        internal TraceableComObject<VBProject> GetProjectFromProjects(VBProjects projects, int index)
        {
            VBProject project = null;
            TraceableComObject<VBProject> traceableProject = null;
            if (projects != null)
            {
                try
                {
                    project = projects.Item(index);
                }
                catch
                {
                }
            }
            if (project != null)
            {
                traceableProject = RegisterTraceableComObjectProject(project);
            }
            return traceableProject;
        }

        // Files

        internal TraceableComObject<VBProject> GetParentFromFiles(VBComponents files)
        {
            // Climbs from a component collection to the project that owns it. The project gets its
            // own wrapper in m_listOfProject, separate from any wrapper the caller already holds
            // for the same project.
            TraceableComObject<VBProject> traceableProject = null;
            VBProject project = null;
            if (files != null)
            {
                try
                {
                    project = files.Parent;
                }
                catch
                {
                }
            }
            if (project != null)
            {
                traceableProject = RegisterTraceableComObjectProject(project);
            }
            return traceableProject;
        }

        /// <summary>
        /// Returns a project's components, which this class calls files, registered in
        /// m_listOfFiles.
        /// </summary>
        internal TraceableComObject<VBComponents> GetFilesFromProject(VBProject project)
        {
            VBComponents files = null;
            TraceableComObject<VBComponents> traceableFiles = null;
            if (project != null)
            {
                try
                {
                    files = project.VBComponents;
                }
                catch
                {
                }
            }
            if (files != null)
            {
                traceableFiles = RegisterTraceableComObjectFiles(files);
            }
            return traceableFiles;
        }

        /// <summary>
        /// Collection returns the component collection that contains the file, the reverse of
        /// GetFileFromFiles.
        /// </summary>
        internal TraceableComObject<VBComponents> GetFilesFromFile(VBComponent file)
        {
            TraceableComObject<VBComponents> traceableFiles = null;
            VBComponents files = null;
            if (file != null)
            {
                try
                {
                    files = file.Collection;
                }
                catch
                {
                }
            }
            if (files != null)
            {
                traceableFiles = RegisterTraceableComObjectFiles(files);
            }
            return traceableFiles;
        }

        /// <summary>
        /// Creates a new component of componentType in the collection and registers it. A null
        /// collection or a failing Add gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectFile(System.Object)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBComponent> AddFileFromFiles(VBComponents files, vbext_ComponentType componentType)
        {
            TraceableComObject<VBComponent> traceableFile = null;
            VBComponent file = null;
            if (files != null)
            {
                try
                {
                    file = files.Add(componentType);
                }
                catch
                {
                }
            }
            if (file != null)
            {
                traceableFile = RegisterTraceableComObjectFile(file);
            }
            return traceableFile;
        }

        /// <summary>
        /// Returns the component at index, counting from 1, registered in m_listOfFile.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectFile(System.Object)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBComponent> GetFileFromFiles(VBComponents files, int index)
        {
            TraceableComObject<VBComponent> traceableFile = null;
            VBComponent file = null;
            if (files != null)
            {
                try
                {
                    file = files.Item(index);
                }
                catch
                {
                }
            }
            if (file != null)
            {
                traceableFile = RegisterTraceableComObjectFile(file);
            }
            return traceableFile;
        }

        /// <summary>
        /// A code module's Parent is its component, so this goes from code back to the file. The
        /// result is a new wrapper even if the caller already holds one for that file.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectFile(System.Object)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBComponent> GetFileFromCodeModule(CodeModule codeModule)
        {
            TraceableComObject<VBComponent> traceableFile = null;
            VBComponent file = null;
            if (codeModule != null)
            {
                try
                {
                    file = codeModule.Parent;
                }
                catch
                {
                }
            }
            if (file != null)
            {
                traceableFile = RegisterTraceableComObjectFile(file);
            }
            return traceableFile;
        }

        /// <summary>
        /// Looks up a property by name. The typed catch clauses and the final catch-all all leave
        /// property null, so any lookup failure returns null and nothing is registered.
        /// </summary>
        internal TraceableComObject<VBClassicExtensibility.Property> GetPropertyFromProperties(Properties properties, string name)
        {
            TraceableComObject<VBClassicExtensibility.Property> traceableProperty = null;
            VBClassicExtensibility.Property property = null;
            if (properties != null)
            {
                try
                {
                    property = properties.Item(name);
                }
                catch (IndexOutOfRangeException)
                {
                }
                catch (NotSupportedException)
                {
                }
                catch (NullReferenceException)
                {
                }
                catch
                {
                }
            }
            if (property != null)
            {
                traceableProperty = RegisterTraceableComObjectProperty(property);
            }
            return traceableProperty;
        }

        /// <summary>
        /// Positional overload of the name lookup. A failed Item call gives null.
        /// </summary>
        internal TraceableComObject<VBClassicExtensibility.Property> GetPropertyFromProperties(Properties properties, int index)
        {
            TraceableComObject<VBClassicExtensibility.Property> traceableProperty = null;
            VBClassicExtensibility.Property property = null;
            if (properties != null)
            {
                try
                {
                    property = properties.Item(index);
                }
                catch
                {
                }
            }
            if (property != null)
            {
                traceableProperty = RegisterTraceableComObjectProperty(property);
            }
            return traceableProperty;
        }

        /// <summary>
        /// Loads a type library from a file through NativeMethods.LoadTypeLibrary, passing the
        /// resource id along, and registers it in m_listOfTypeLib. The arguments are not checked;
        /// whatever the loader throws for a bad path or id ends as null.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectTypeLib(System.Object)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<ITypeLib> GetTypeLibrary(string typeLibFileFullName, int typeLibResourceId)
        {
            ITypeLib typeLib = null;
            TraceableComObject<ITypeLib> traceableTypeLib = null;
            try
            {
                typeLib = NativeMethods.LoadTypeLibrary(typeLibFileFullName, typeLibResourceId);
            }
            catch
            {
            }
            if (typeLib != null)
            {
                traceableTypeLib = RegisterTraceableComObjectTypeLib(typeLib);
            }
            return traceableTypeLib;
        }

        /// <summary>
        /// ITypeInfo.GetContainingTypeLib returns both the library and the type's index inside it.
        /// Only the library is kept; index is discarded.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectTypeLib(System.Object)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<ITypeLib> GetContainingTypeLibFromTypeInfo(ITypeInfo typeInfo)
        {
            ITypeLib typeLib = null;
            TraceableComObject<ITypeLib> traceableTypeLib = null;
            int index = -1;
            if (typeInfo != null)
            {
                try
                {
                    typeInfo.GetContainingTypeLib(out typeLib, out index);
                }
                catch
                {
                }
            }
            if (typeLib != null)
            {
                traceableTypeLib = RegisterTraceableComObjectTypeLib(typeLib);
            }
            return traceableTypeLib;
        }

        /// <summary>
        /// Reads a component's property collection. A COMException goes through a switch on its
        /// HRESULT, but the listed case and the default both just break. Every COMException
        /// therefore leaves properties null, as every other exception does.
        /// </summary>
        internal TraceableComObject<Properties> GetPropertiesFromFile(VBComponent file)
        {
            TraceableComObject<Properties> traceableProperties = null;
            Properties properties = null;
            if (file != null)
            {
                try
                {
                    properties = file.Properties;
                }
                catch (COMException ex)
                {
                    // ErrorCode is an int. Casting it to uint lets the switch compare it with a
                    // hex constant above int.MaxValue without writing a negative literal.
                    uint errorCode = (uint)ex.ErrorCode;
                    switch (errorCode)
                    {
                        case 0x800A0005U:
                            break;

                        default:
                            break;
                    }
                }
                catch
                {
                }
            }

            if (properties != null)
            {
                traceableProperties = RegisterTraceableComObjectProperties(properties);
            }
            return traceableProperties;
        }

        /// <summary>
        /// Returns a project's reference collection, registered in m_listOfReferences.
        /// </summary>
        internal TraceableComObject<References> GetReferencesFromProject(VBProject project)
        {
            References references = null;
            TraceableComObject<References> traceableReferences = null;
            if (project != null)
            {
                try
                {
                    references = project.References;
                }
                catch
                {
                }
            }
            if (references != null)
            {
                traceableReferences = RegisterTraceableComObjectReferences(references);
            }
            return traceableReferences;
        }

        /// <summary>
        /// Returns the reference at index, counting from 1. A failed lookup gives null.
        /// </summary>
        internal TraceableComObject<Reference> GetReferenceFromReferences(References references, int index)
        {
            TraceableComObject<Reference> traceableReference = null;
            Reference reference = null;
            if (references != null)
            {
                try
                {
                    reference = references.Item(index);
                }
                catch
                {
                }
            }
            if (reference != null)
            {
                traceableReference = RegisterTraceableComObjectReference(reference);
            }
            return traceableReference;
        }

        /// <summary>
        /// CommandBar.Parent is typed object, so the result goes into m_listOfObject.
        /// GetParentCommandBarPopupFromCommandBar narrows it further.
        /// </summary>
        internal TraceableComObject<object> GetParentFromCommandBar(OfficeCore.CommandBar commandBar)
        {
            TraceableComObject<object> traceableObject = null;
            object obj = null;
            if (commandBar != null)
            {
                try
                {
                    obj = commandBar.Parent;
                }
                catch
                {
                }
            }
            if (obj != null)
            {
                traceableObject = RegisterTraceableComObjectObject(obj);
            }
            return traceableObject;
        }

        /// <summary>
        /// Adds a control by ProgID to a container's controls, passing null and false as the
        /// remaining two arguments. A null container or a failing Add gives null.
        /// </summary>
        internal TraceableComObject<VBControl> AddControlToContainedControls(ContainedVBControls containedControls, string progId)
        {
            TraceableComObject<VBControl> traceableControl = null;
            VBControl control = null;
            if (containedControls != null)
            {
                try
                {
                    control = containedControls.Add(progId, null, false);
                }
                catch
                {
                }
            }
            if (control != null)
            {
                traceableControl = RegisterTraceableComObjectControl(control);
            }
            return traceableControl;
        }

        /// <summary>
        /// Overload that adds an existing file through AddFile instead of creating an empty
        /// component. relatedDocument is passed on unchanged, and a failure gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectFile(System.Object)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBComponent> AddFileFromFiles(VBComponents files, string fileName, bool relatedDocument)
        {
            TraceableComObject<VBComponent> traceableFile = null;
            VBComponent file = null;
            if (files != null)
            {
                try
                {
                    file = files.AddFile(fileName, relatedDocument);
                }
                catch
                {
                }
            }
            if (file != null)
            {
                traceableFile = RegisterTraceableComObjectFile(file);
            }
            return traceableFile;
        }

        /// <summary>
        /// Returns a module's member collection, from which GetMemberFromMembers picks single
        /// entries.
        /// </summary>
        internal TraceableComObject<Members> GetMembersFromCodeModule(CodeModule codeModule)
        {
            Members members = null;
            TraceableComObject<Members> traceableMembers = null;
            if (codeModule != null)
            {
                try
                {
                    members = codeModule.Members;
                }
                catch
                {
                }
            }
            if (members != null)
            {
                traceableMembers = RegisterTraceableComObjectMembers(members);
            }
            return traceableMembers;
        }

        /// <summary>
        /// Returns the member at index, counting from 1, registered in m_listOfMember.
        /// </summary>
        internal TraceableComObject<Member> GetMemberFromMembers(Members members, int index)
        {
            Member member = null;
            TraceableComObject<Member> traceableMember = null;
            if (members != null)
            {
                try
                {
                    member = members.Item(index);
                }
                catch
                {
                }
            }
            if (member != null)
            {
                traceableMember = RegisterTraceableComObjectMember(member);
            }
            return traceableMember;
        }

        /// <summary>
        /// Reads a component's designer, which is typed object. Only a designer that is a VBForm is
        /// registered and returned. Both catch clauses leave designer null.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectForm(VBClassicExtensibility.VBForm)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBForm> GetDesignerFormFromFile(VBComponent file)
        {
            object designer = null;
            TraceableComObject<VBForm> traceableForm = null;
            VBForm form = null;
            if (file != null)
            {
                try
                {
                    designer = file.Designer;
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
                catch
                {
                }
            }
            if (designer != null)
            {
                form = designer as VBForm;
                if (form != null)
                {
                    traceableForm = RegisterTraceableComObjectForm(form);
                }
                else
                {
                    // A designer that is not a form is not wrapped or added to any list, so this
                    // call is its only release.
                    Marshal.ReleaseComObject(designer);
                }
            }
            return traceableForm;
        }

        /// <summary>
        /// A form's Parent is the component that owns it, so this goes from the designer back to
        /// the file.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectFile(System.Object)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBComponent> GetFileFromForm(VBForm form)
        {
            TraceableComObject<VBComponent> traceableFile = null;
            VBComponent file = null;
            if (form != null)
            {
                try
                {
                    file = form.Parent;
                }
                catch
                {
                }
            }
            if (file != null)
            {
                traceableFile = RegisterTraceableComObjectFile(file);
            }
            return traceableFile;
        }

        /// <summary>
        /// Returns the collection of the form's controls, registered in m_listOfControls.
        /// </summary>
        internal TraceableComObject<VBControls> GetControlsFromForm(VBForm form)
        {
            TraceableComObject<VBControls> traceableControls = null;
            VBControls controls = null;
            if (form != null)
            {
                try
                {
                    controls = form.VBControls;
                }
                catch
                {
                }
            }
            if (controls != null)
            {
                traceableControls = RegisterTraceableComObjectControls(controls);
            }
            return traceableControls;
        }

        /// <summary>
        /// Returns the controls held directly by the form, which AddControlToContainedControls and
        /// GetControlFromContainedControls work on.
        /// </summary>
        internal TraceableComObject<ContainedVBControls> GetContainedControlsFromForm(VBForm form)
        {
            TraceableComObject<ContainedVBControls> traceableContainedControls = null;
            ContainedVBControls containedControls = null;
            if (form != null)
            {
                try
                {
                    containedControls = form.ContainedVBControls;
                }
                catch
                {
                }
            }
            if (containedControls != null)
            {
                traceableContainedControls = RegisterTraceableComObjectContainedControls(containedControls);
            }
            return traceableContainedControls;
        }

        /// <summary>
        /// A control that holds others exposes its own ContainedVBControls, which lets callers walk
        /// nested containers one level at a time.
        /// </summary>
        internal TraceableComObject<ContainedVBControls> GetContainedControlsFromControl(VBControl control)
        {
            TraceableComObject<ContainedVBControls> traceableContainedControls = null;
            ContainedVBControls containedControls = null;
            if (control != null)
            {
                try
                {
                    containedControls = control.ContainedVBControls;
                }
                catch
                {
                }
            }
            if (containedControls != null)
            {
                traceableContainedControls = RegisterTraceableComObjectContainedControls(containedControls);
            }
            return traceableContainedControls;
        }

        /// <summary>
        /// Container is typed object, since it can be the form or another control, so the result
        /// goes into m_listOfObject.
        /// </summary>
        internal TraceableComObject<object> GetContainerFromControl(VBControl control)
        {
            TraceableComObject<object> traceableObject = null;
            object obj = null;
            if (control != null)
            {
                try
                {
                    obj = control.Container;
                }
                catch
                {
                }
            }
            if (obj != null)
            {
                traceableObject = RegisterTraceableComObjectObject(obj);
            }
            return traceableObject;
        }

        /// <summary>
        /// Returns a control's property collection. Unlike GetPropertiesFromFile, it has a single
        /// catch-all, with the same null result.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectProperties(VBClassicExtensibility.Properties)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<Properties> GetPropertiesFromControl(VBControl control)
        {
            TraceableComObject<Properties> traceableProperties = null;
            Properties properties = null;
            if (control != null)
            {
                try
                {
                    properties = control.Properties;
                }
                catch
                {
                }
            }
            if (properties != null)
            {
                traceableProperties = RegisterTraceableComObjectProperties(properties);
            }
            return traceableProperties;
        }

        /// <summary>
        /// Adds a new project of projectType and registers it. exclusive is passed on unchanged,
        /// and a failing Add gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectProject(VBClassicExtensibility.VBProject)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBProject> AddProjectToProjects(VBProjects projects, vbext_ProjectType projectType, bool exclusive)
        {
            TraceableComObject<VBProject> traceableProject = null;
            VBProject project = null;
            if (projects != null)
            {
                try
                {
                    project = projects.Add(projectType, exclusive);
                }
                catch
                {
                }
            }
            if (project != null)
            {
                traceableProject = RegisterTraceableComObjectProject(project);
            }
            return traceableProject;
        }

        /// <summary>
        /// AddFromFile returns a VBNewProjects collection rather than a single project, so the
        /// result goes to m_listOfNewProjects.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectNewProjects(CalsaFen.Interop.VB6Extensibility.VBNewProjects)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBNewProjects> AddProjectToProjectsFromFile(VBProjects projects, string path, bool exclusive)
        {
            TraceableComObject<VBNewProjects> traceableProject = null;
            VBNewProjects project = null;
            if (projects != null)
            {
                try
                {
                    project = projects.AddFromFile(path, exclusive);
                }
                catch
                {
                }
            }
            if (project != null)
            {
                traceableProject = RegisterTraceableComObjectNewProjects(project);
            }
            return traceableProject;
        }

        // Events

        internal TraceableComObject<Events> GetEventsFromVbe(VBE vbe)
        {
            // Returns the host's event source. The command bar, project, component, control and
            // selection event objects fetched below all come from it.
            TraceableComObject<Events> traceableEvents = null;
            Events events = null;
            if (vbe != null)
            {
                try
                {
                    events = vbe.Events;
                }
                catch
                {
                }
            }
            if (events != null)
            {
                traceableEvents = RegisterTraceableComObjectEvents(events);
            }
            return traceableEvents;
        }

        /// <summary>
        /// Only events is null-checked. A null commandBarButton is passed to the host as it is, and
        /// if that call throws the result is null.
        /// </summary>
        internal TraceableComObject<CommandBarEvents> GetCommandBarEventsFromCommandBarButton(Events events, OfficeCore.CommandBarButton commandBarButton)
        {
            TraceableComObject<CommandBarEvents> traceableCommandBarEvents = null;
            CommandBarEvents commandBarEvents = null;
            if (events != null)
            {
                try
                {
                    commandBarEvents = events.get_CommandBarEvents(commandBarButton);
                }
                catch
                {
                }
            }
            if (commandBarEvents != null)
            {
                traceableCommandBarEvents = RegisterTraceableComObjectCommandBarEvents(commandBarEvents);
            }
            return traceableCommandBarEvents;
        }

        /// <summary>
        /// Reads the project event source from Events and registers it in m_listOfProjectsEvents.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectProjectsEvents(VBClassicExtensibility.VBProjectsEvents)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBProjectsEvents> GetProjectsEventsFromEvents(Events events)
        {
            TraceableComObject<VBProjectsEvents> traceableProjectsEvents = null;
            VBProjectsEvents projectsEvents = null;
            if (events != null)
            {
                try
                {
                    projectsEvents = events.VBProjectsEvents;
                }
                catch
                {
                }
            }
            if (projectsEvents != null)
            {
                traceableProjectsEvents = RegisterTraceableComObjectProjectsEvents(projectsEvents);
            }
            return traceableProjectsEvents;
        }

        /// <summary>
        /// get_VBComponentsEvents is the interop accessor for an indexed property; null is passed
        /// as its only argument.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectFilesEvents(VBClassicExtensibility.VBComponentsEvents)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBComponentsEvents> GetFilesEventsFromEvents(Events events)
        {
            TraceableComObject<VBComponentsEvents> traceableFilesEvents = null;
            VBComponentsEvents filesEvents = null;
            if (events != null)
            {
                try
                {
                    filesEvents = events.get_VBComponentsEvents(null);
                }
                catch
                {
                }
            }
            if (filesEvents != null)
            {
                traceableFilesEvents = RegisterTraceableComObjectFilesEvents(filesEvents);
            }
            return traceableFilesEvents;
        }

        /// <summary>
        /// get_VBControlsEvents takes two arguments, and both are passed as null.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectControlsEvents(VBClassicExtensibility.VBControlsEvents)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBControlsEvents> GetControlsEventsFromEvents(Events events)
        {
            TraceableComObject<VBControlsEvents> traceableControlsEvents = null;
            VBControlsEvents controlsEvents = null;
            if (events != null)
            {
                try
                {
                    controlsEvents = events.get_VBControlsEvents(null, null);
                }
                catch
                {
                }
            }
            if (controlsEvents != null)
            {
                traceableControlsEvents = RegisterTraceableComObjectControlsEvents(controlsEvents);
            }
            return traceableControlsEvents;
        }

        /// <summary>
        /// Returns the controls currently selected on the form, registered in
        /// m_listOfSelectedControls.
        /// </summary>
        internal TraceableComObject<SelectedVBControls> GetSelectedControlsFromForm(VBForm form)
        {
            TraceableComObject<SelectedVBControls> traceableSelectedControls = null;
            SelectedVBControls selectedControls = null;
            if (form != null)
            {
                try
                {
                    selectedControls = form.SelectedVBControls;
                }
                catch
                {
                }
            }
            if (selectedControls != null)
            {
                traceableSelectedControls = RegisterTraceableComObjectSelectedControls(selectedControls);
            }
            return traceableSelectedControls;
        }

        /// <summary>
        /// get_SelectedVBControlsEvents takes two arguments, and both are passed as null, as for
        /// the controls event source above.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectSelectedControlsEvents(VBClassicExtensibility.SelectedVBControlsEvents)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<SelectedVBControlsEvents> GetSelectedControlsEventsFromEvents(Events events)
        {
            TraceableComObject<SelectedVBControlsEvents> traceableSelectedControlsEvents = null;
            SelectedVBControlsEvents selectedControlsEvents = null;
            if (events != null)
            {
                try
                {
                    selectedControlsEvents = events.get_SelectedVBControlsEvents(null, null);
                }
                catch
                {
                }
            }
            if (selectedControlsEvents != null)
            {
                traceableSelectedControlsEvents = RegisterTraceableComObjectSelectedControlsEvents(selectedControlsEvents);
            }
            return traceableSelectedControlsEvents;
        }

        /// <summary>
        /// Returns the selected control at index, counting from 1, registered in m_listOfControl.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectControl(VBClassicExtensibility.VBControl)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBControl> GetControlFromSelectedControls(SelectedVBControls selectedControls, int index)
        {
            TraceableComObject<VBControl> traceableControl = null;
            VBControl control = null;
            if (selectedControls != null)
            {
                try
                {
                    control = selectedControls.Item(index);
                }
                catch
                {
                }
            }
            if (control != null)
            {
                traceableControl = RegisterTraceableComObjectControl(control);
            }
            return traceableControl;
        }

        /// <summary>
        /// Returns the form control at index, counting from 1. It shares m_listOfControl with the
        /// selected and contained lookups.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectControl(VBClassicExtensibility.VBControl)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBControl> GetControlFromControls(VBControls controls, int index)
        {
            TraceableComObject<VBControl> traceableControl = null;
            VBControl control = null;
            if (controls != null)
            {
                try
                {
                    control = controls.Item(index);
                }
                catch
                {
                }
            }
            if (control != null)
            {
                traceableControl = RegisterTraceableComObjectControl(control);
            }
            return traceableControl;
        }

        /// <summary>
        /// Returns the contained control at index, counting from 1. A failed lookup gives null.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectControl(VBClassicExtensibility.VBControl)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBControl> GetControlFromContainedControls(ContainedVBControls containedControls, int index)
        {
            TraceableComObject<VBControl> traceableControl = null;
            VBControl control = null;
            if (containedControls != null)
            {
                try
                {
                    control = containedControls.Item(index);
                }
                catch
                {
                }
            }
            if (control != null)
            {
                traceableControl = RegisterTraceableComObjectControl(control);
            }
            return traceableControl;
        }

        /// <summary>
        /// Takes Events2 rather than Events, because VBBuildEvents is read from that interface.
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", MessageId = "CalsaFen.HostExtensibility.Implementations.IComService.RegisterTraceableComObjectBuildEvents(VBClassicExtensibility.VBBuildEvents)", Justification = "It's registered. Release code at Cleanup() function checks if there are some pending objects to release.")]
        internal TraceableComObject<VBBuildEvents> GetBuildEventsFromEvents(Events2 events)
        {
            VBBuildEvents buildEvents = null;
            TraceableComObject<VBBuildEvents> traceableBuildEvents = null;
            if (events != null)
            {
                try
                {
                    buildEvents = events.VBBuildEvents;
                }
                catch
                {
                }
            }
            if (buildEvents != null)
            {
                traceableBuildEvents = RegisterTraceableComObjectBuildEvents(buildEvents);
            }
            return traceableBuildEvents;
        }

        // **************************************************************** \
        // Functions to track the object
        // **************************************************************** /

        // Object

        internal TraceableComObject<object> RegisterTraceableComObjectObject(object obj)
        {
            // Each Register method creates a new wrapper, so fetching the same COM object twice
            // gives two wrappers, and each needs its own release.
            return new TraceableComObject<object>(obj, this, m_listOfObject);
        }

        // VBE

        internal TraceableComObject<VBE> RegisterTraceableComObjectVbe(VBE vbe)
        {
            // m_listOfVbe receives the VBE reached from a code pane in GetVbeFromCodePane.
            return new TraceableComObject<VBE>(vbe, this, m_listOfVbe);
        }

        // Office.CommandBarControls 
        
        internal TraceableComObject<OfficeCore.CommandBarControls> RegisterTraceableComObjectCommandBarControls(OfficeCore.CommandBarControls commandBarControls)
        {
            // Used for the control collections returned by GetControlsFromCommandBar.
            return new TraceableComObject<OfficeCore.CommandBarControls>(commandBarControls, this, m_listOfCommandBarControls);
        }

        // Office.CommandBarControl 
        
        internal TraceableComObject<OfficeCore.CommandBarControl> RegisterTraceableComObjectCommandBarControl(OfficeCore.CommandBarControl commandBarControl)
        {
            // Also used for popups found by GetParentCommandBarPopupFromCommandBar, so popups and
            // plain controls share m_listOfCommandBarControl.
            return new TraceableComObject<OfficeCore.CommandBarControl>(commandBarControl, this, m_listOfCommandBarControl);
        }

        // Office.CommandBar 
        
        internal TraceableComObject<OfficeCore.CommandBar> RegisterTraceableComObjectCommandBar(OfficeCore.CommandBar commandBar)
        {
            // Bars from name lookups, index lookups, Add and popups all share m_listOfCommandBar.
            return new TraceableComObject<OfficeCore.CommandBar>(commandBar, this, m_listOfCommandBar);
        }

        // Office.CommandBars

        internal TraceableComObject<OfficeCore.CommandBars> RegisterTraceableComObjectCommandBars(OfficeCore.CommandBars commandBars)
        {
            // Used only for the collection returned by GetCommandBarsFromVbe.
            return new TraceableComObject<OfficeCore.CommandBars>(commandBars, this, m_listOfCommandBars);
        }

        // CodeModule

        internal TraceableComObject<CodeModule> RegisterTraceableComObjectCodeModule(CodeModule codeModule)
        {
            // Modules reached from panes and from components share this list.
            return new TraceableComObject<CodeModule>(codeModule, this, m_listOfCodeModule);
        }

        // CodePanes

        internal TraceableComObject<CodePanes> RegisterTraceableComObjectCodePanes(CodePanes codePanes)
        {
            return new TraceableComObject<CodePanes>(codePanes, this, m_listOfCodePanes);
        }

        // CodePane

        internal TraceableComObject<CodePane> RegisterTraceableComObjectCodePane(CodePane codePane)
        {
            // Panes that are active, fetched by index or reached from a module all share
            // m_listOfCodePane.
            return new TraceableComObject<CodePane>(codePane, this, m_listOfCodePane);
        }

        // Windows

        internal TraceableComObject<Windows> RegisterTraceableComObjectWindows(Windows windows)
        {
            return new TraceableComObject<Windows>(windows, this, m_listOfWindows);
        }

        // Window

        internal TraceableComObject<Window> RegisterTraceableComObjectWindow(Window window)
        {
            // Window wrappers from main, active, designer, tool and code-pane lookups all share
            // m_listOfWindow.
            return new TraceableComObject<Window>(window, this, m_listOfWindow);
        }

        // Projects

        internal TraceableComObject<VBProjects> RegisterTraceableComObjectProjects(VBProjects projects)
        {
            return new TraceableComObject<VBProjects>(projects, this, m_listOfProjects);
        }

        // Project

        internal TraceableComObject<VBProject> RegisterTraceableComObjectProject(VBProject project)
        {
            // Projects from the active-project lookup, index lookups, Add and a collection's
            // Parent all land here.
            return new TraceableComObject<VBProject>(project, this, m_listOfProject);
        }

        // References

        internal TraceableComObject<References> RegisterTraceableComObjectReferences(References references)
        {
            return new TraceableComObject<References>(references, this, m_listOfReferences);
        }

        // Reference

        internal TraceableComObject<Reference> RegisterTraceableComObjectReference(Reference reference)
        {
            return new TraceableComObject<Reference>(reference, this, m_listOfReference);
        }

        // Files

        internal TraceableComObject<VBComponents> RegisterTraceableComObjectFiles(VBComponents files)
        {
            return new TraceableComObject<VBComponents>(files, this, m_listOfFiles);
        }

        // File

        internal TraceableComObject<VBComponent> RegisterTraceableComObjectFile(VBComponent file)
        {
            // File is this class's name for a component. Components that are selected, added,
            // indexed, or the parent of a module or form all share m_listOfFile.
            return new TraceableComObject<VBComponent>(file, this, m_listOfFile);
        }

        // TypeLib

        internal TraceableComObject<ITypeLib> RegisterTraceableComObjectTypeLib(ITypeLib typeLib)
        {
            // Used for libraries both loaded from a file and reached through ITypeInfo.
            return new TraceableComObject<ITypeLib>(typeLib, this, m_listOfTypeLib);
        }

        // Addins

        internal TraceableComObject<Addins> RegisterTraceableComObjectAddins(Addins addins)
        {
            return new TraceableComObject<Addins>(addins, this, m_listOfAddins);
        }

        // Addin

        internal TraceableComObject<AddIn> RegisterTraceableComObjectAddin(AddIn addin)
        {
            return new TraceableComObject<AddIn>(addin, this, m_listOfAddin);
        }

        // Properties

        internal TraceableComObject<Properties> RegisterTraceableComObjectProperties(Properties properties)
        {
            // Collections from both files and controls share m_listOfProperties.
            return new TraceableComObject<Properties>(properties, this, m_listOfProperties);
        }

        // Property

        internal TraceableComObject<VBClassicExtensibility.Property> RegisterTraceableComObjectProperty(VBClassicExtensibility.Property property)
        {
            // Properties found by name or by index share this list.
            return new TraceableComObject<VBClassicExtensibility.Property>(property, this, m_listOfProperty);
        }

        // Events

        internal TraceableComObject<Events> RegisterTraceableComObjectEvents(Events events)
        {
            // Holds the event source from GetEventsFromVbe. The individual event objects fetched
            // from it go to their own lists.
            return new TraceableComObject<Events>(events, this, m_listOfEvents);
        }

        /// <summary>
        /// Wraps the per-button event object from GetCommandBarEventsFromCommandBarButton.
        /// </summary>
        internal TraceableComObject<CommandBarEvents> RegisterTraceableComObjectCommandBarEvents(CommandBarEvents commandBarEvents)
        {
            return new TraceableComObject<CommandBarEvents>(commandBarEvents, this, m_listOfCommandBarEvents);
        }

        internal TraceableComObject<VBProjectsEvents> RegisterTraceableComObjectProjectsEvents(VBProjectsEvents projectsEvents)
        {
            return new TraceableComObject<VBProjectsEvents>(projectsEvents, this, m_listOfProjectsEvents);
        }

        // Form

        internal TraceableComObject<VBForm> RegisterTraceableComObjectForm(VBForm form)
        {
            // Only designers that are forms reach this list; other designers are released in
            // GetDesignerFormFromFile.
            return new TraceableComObject<VBForm>(form, this, m_listOfForm);
        }

        // Controls

        internal TraceableComObject<VBControls> RegisterTraceableComObjectControls(VBControls controls)
        {
            return new TraceableComObject<VBControls>(controls, this, m_listOfControls);
        }

        // Control

        internal TraceableComObject<VBControl> RegisterTraceableComObjectControl(VBControl control)
        {
            // Controls reached through Add, the selected set, the form's controls or a container
            // all share m_listOfControl.
            return new TraceableComObject<VBControl>(control, this, m_listOfControl);
        }

        // ContainedControls

        internal TraceableComObject<ContainedVBControls> RegisterTraceableComObjectContainedControls(ContainedVBControls containedControls)
        {
            return new TraceableComObject<ContainedVBControls>(containedControls, this, m_listOfContainedControls);
        }

        // VBFilesEvents

        internal TraceableComObject<VBComponentsEvents> RegisterTraceableComObjectFilesEvents(VBComponentsEvents filesEvents)
        {
            // Holds the component event source fetched with a null argument in
            // GetFilesEventsFromEvents.
            return new TraceableComObject<VBComponentsEvents>(filesEvents, this, m_listOfFilesEvents);
        }

        // VBControlsEvents

        internal TraceableComObject<VBControlsEvents> RegisterTraceableComObjectControlsEvents(VBControlsEvents controlsEvents)
        {
            return new TraceableComObject<VBControlsEvents>(controlsEvents, this, m_listOfControlsEvents);
        }

        // SelectedControls

        internal TraceableComObject<SelectedVBControls> RegisterTraceableComObjectSelectedControls(SelectedVBControls selectedControls)
        {
            return new TraceableComObject<SelectedVBControls>(selectedControls, this, m_listOfSelectedControls);
        }

        // SelectedControlsEvents

        internal TraceableComObject<SelectedVBControlsEvents> RegisterTraceableComObjectSelectedControlsEvents(SelectedVBControlsEvents selectedControlsEvents)
        {
            return new TraceableComObject<SelectedVBControlsEvents>(selectedControlsEvents, this, m_listOfSelectedControlsEvents);
        }

        // Members

        internal TraceableComObject<Members> RegisterTraceableComObjectMembers(Members members)
        {
            // Holds member collections from GetMembersFromCodeModule.
            return new TraceableComObject<Members>(members, this, m_listOfMembers);
        }

        // Member

        internal TraceableComObject<Member> RegisterTraceableComObjectMember(Member member)
        {
            return new TraceableComObject<Member>(member, this, m_listOfMember);
        }

        // NewProjects

        internal TraceableComObject<VBNewProjects> RegisterTraceableComObjectNewProjects(VBNewProjects newProjects)
        {
            // Holds the collections returned by AddProjectToProjectsFromFile, separate from single
            // projects.
            return new TraceableComObject<VBNewProjects>(newProjects, this, m_listOfNewProjects);
        }

        // VBBuildEvents

        internal TraceableComObject<VBBuildEvents> RegisterTraceableComObjectBuildEvents(VBBuildEvents buildEvents)
        {
            // Holds the build event source, which is read through Events2.
            return new TraceableComObject<VBBuildEvents>(buildEvents, this, m_listOfBuildEvents);
        }

        // **************************************************************** \
        // Dispose
        // **************************************************************** /

        internal void Cleanup()
        {
            // Checks every list declared above, each one once. With tracing on, the first
            // non-empty list throws, so a call reports only one leaking type, and the lists after
            // it are not checked. It releases nothing itself, and with tracing off it does
            // nothing.
            CheckList(m_listOfObject);
            CheckList(m_listOfVbe);
            CheckList(m_listOfCommandBars);
            CheckList(m_listOfCommandBar);
            CheckList(m_listOfCommandBarControls);
            CheckList(m_listOfCommandBarControl);
            CheckList(m_listOfEvents);
            CheckList(m_listOfCommandBarEvents);
            CheckList(m_listOfCodeModule);
            CheckList(m_listOfCodePanes);
            CheckList(m_listOfCodePane);
            CheckList(m_listOfWindows);
            CheckList(m_listOfWindow);
            CheckList(m_listOfProjects);
            CheckList(m_listOfProject);
            CheckList(m_listOfFiles);
            CheckList(m_listOfFile);
            CheckList(m_listOfAddins);
            CheckList(m_listOfAddin);
            CheckList(m_listOfProperties);
            CheckList(m_listOfProperty);
            CheckList(m_listOfReferences);
            CheckList(m_listOfReference);
            CheckList(m_listOfTypeLib);
            CheckList(m_listOfIPictureDisp);
            CheckList(m_listOfNewProjects);
            CheckList(m_listOfForm);
            CheckList(m_listOfControls);
            CheckList(m_listOfControl);
            CheckList(m_listOfSelectedControls);
            CheckList(m_listOfContainedControls);
            CheckList(m_listOfProjectsEvents);
            CheckList(m_listOfControlsEvents);
            CheckList(m_listOfSelectedControlsEvents);
            CheckList(m_listOfFilesEvents);
            CheckList(m_listOfMembers);
            CheckList(m_listOfMember);
            CheckList(m_listOfBuildEvents);
        }
    }
}
