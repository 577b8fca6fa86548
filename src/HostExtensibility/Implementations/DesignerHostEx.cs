/*
 * Wraps the designer of one Visual Basic 6 form or user control and lets callers list, find,
 * select, create, remove, copy, cut and paste its controls through COM objects held in
 * TraceableComObject wrappers. Nearly every operation starts from GetVBForm, which opens the
 * designer window if needed. The operation then reads the form's control or selection collections
 * and releases each wrapper in a finally block, unless the wrapper has been handed to a new
 * ComponentEx. The root component is cached and discarded when the host reports an IDE state
 * change. The m_controlsEvents_ and m_selectedControlsEvents_ handlers turn control add, rename
 * and remove notifications and selection changes into this class's events, and report their
 * exceptions to the host.
 */
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    using Properties = VBClassicExtensibility.Properties;

    /// <summary>
    /// Implementation of designer host. 
    /// </summary>
    internal partial class DesignerHostEx : IDesignerHost, IDisposable
    {
        // Fields
        private TraceableComObject<VBControlsEvents> m_traceableComObjectControlsEvents;
        /// <summary>
        /// Control-collection event source kept next to its traceable wrapper; the
        /// m_controlsEvents_ handlers below take a raw VBControl as their argument.
        /// </summary>
        private VBControlsEvents m_controlsEvents;
        private TraceableComObject<SelectedVBControlsEvents> m_traceableComObjectSelectedControlsEvents;
        /// <summary>
        /// Selection event source kept next to its traceable wrapper; the m_selectedControlsEvents_
        /// handlers only raise SelectionChanged.
        /// </summary>
        private SelectedVBControlsEvents m_selectedControlsEvents;
        private readonly IRegistry m_registry;
        private readonly Host m_host;
        /// <summary>
        /// The initializer is overwritten in the constructor, which sets Languages.VisualBasic6 for every
        /// instance.
        /// </summary>
        private readonly Languages m_language = default(Languages);
        private readonly DesignerHostKind m_kind;
        private readonly IProjectItem m_projectItem;
        /// <summary>
        /// Lazily built by RootComponent and disposed and cleared by m_host_IdeStateChanged, so the
        /// next read builds a fresh wrapper for the form.
        /// </summary>
        private ComponentEx m_rootComponentEx;
        #region Events
        /// <summary>
        /// Occurs when a new component has been added.
        /// Reference: IDesignerHost.ComponentAdded Event
        /// </summary>
        public event EventHandler<ComponentEventArgs> NewComponentAdded;

        /// <summary>
        /// Occurs when a new component has been renamed.
        /// Reference: IDesignerHost.ComponentRenamed Event
        /// </summary>
        public event EventHandler<ComponentRenamedEventArgs> ComponentRenamed;

        /// <summary>
        /// Occurs when a new component has been removed.
        /// Reference: IDesignerHost.ComponentRemoved Event
        /// </summary>
        public event EventHandler ComponentRemoved;

        /// <summary>
        /// Occurs when the component selection has been changed.
        /// </summary>
        public event EventHandler SelectionChanged;

        /// <summary>
        /// Occurs when a new component has been changed.
        /// Reference: IDesignerHost.ComponentChanged Event
        /// </summary>
        public event EventHandler<ComponentChangedEventArgs> ComponentChanged;
        #endregion

        #region Properties
        /// <summary>
        /// Gets the kind of designer.
        /// </summary>
        public DesignerHostKind Kind
        {
            get
            {
                return m_kind;
            }
        }

        /// <summary>
        /// Gets the programming language.
        /// </summary>
        public Languages ProgrammingLanguage
        {
            get
            {
                return m_language;
            }
        }

        /// <summary>
        /// Gets the project item for this designer host.
        /// </summary>
        public IProjectItem ProjectItem
        {
            get
            {
                return m_projectItem;
            }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Selects the given component.
        /// </summary>
        /// <returns>The selected component or null.</returns>
        /// <param name="componentName"></param>
        public IComponent SelectComponent(string componentName)
        {
            // The current selection is cleared before the lookup, so an unknown or empty name
            // still leaves nothing selected and the method returns null.
            DeselectComponents();

            // GetAllComponents builds a new ComponentEx for the form and for every control on each
            // call, and the name match ignores case: "command1" finds "Command1".
            IComponent component = GetComponentByName(GetAllComponents(), componentName);
            if (component != null)
            {
                List<IComponent> componentExs = new List<IComponent>();
                componentExs.Add(component);
                SelectComponentsInternal(componentExs);
            }

            return component;
        }

        /// <summary>
        /// Replaces the current selection with the named components. A null list only clears the
        /// selection, and names that match no component are skipped without error.
        /// </summary>
        public void SelectComponents(List<string> componentNames)
        {
            DeselectComponents();

            if (componentNames != null)
            {
                // The component list is built once and reused for every name in the loop.
                List<IComponent> componentExs = GetAllComponents();

                List<IComponent> selectedComponents = new List<IComponent>();
                IComponent component;

                foreach (string componentName in componentNames)
                {
                    component = GetComponentByName(componentExs, componentName);
                    if (component != null)
                    {
                        selectedComponents.Add(component);
                    }
                }

                SelectComponentsInternal(selectedComponents);
            }
        }

        /// <summary>
        /// Destroy the given component
        /// Reference: IDesignerHost.DestroyComponent
        /// </summary>
        /// <param name="component">Component to destroy.</param>
        public void DestroyComponent(IComponent component)
        {
            // Removes only components whose object is a VBControl. A null component, a missing
            // form or a non-control object leaves the designer unchanged. The form and
            // control-collection wrappers obtained here are always released in the finally blocks.
            if (component != null)
            {
                TraceableComObject<VBForm> gVBFormObj = GetVBForm();
                if (gVBFormObj != null)
                {
                    VBForm frm = gVBFormObj.ComObject;
                    try
                    {
                        VBControl vbControl = component.ComponentObject as VBControl;
                        if (vbControl != null)
                        {
                            TraceableComObject<VBControls> containedVBControlsObj = m_host.ComService.GetControlsFromForm(frm);
                            if (containedVBControlsObj != null)
                            {
                                VBControls containedControls = containedVBControlsObj.ComObject;
                                try
                                {
                                    // Removal goes through the form's Controls collection, which
                                    // takes the VBControl itself rather than its name.
                                    containedControls.Remove(vbControl);
                                }
                                finally
                                {
                                    containedVBControlsObj.Release();
                                    containedVBControlsObj = null;
                                    containedControls = null;
                                }
                            }
                        }
                    }
                    finally
                    {
                        gVBFormObj.Release();
                        gVBFormObj = null;
                        frm = null;
                    }
                }
            }
        }

        /// <summary>
        /// Selects a list of components.
        /// </summary>
        /// <param name="components">List of components.</param>
        private void SelectComponentsInternal(List<IComponent> components)
        {
            // Marks each listed control as selected by setting InSelection. A root entry instead
            // clears the whole selection, so for ["Form1", "Command1"] the form clears it and then
            // Command1 is selected, while controls marked before the root entry are deselected
            // again.
            if (components != null)
            {
                foreach (IComponent component in components)
                {
                    if (component.IsRootComponent())
                    {
                        DeselectComponents();
                    }
                    else
                    {
                        VBControl vbControl = component.ComponentObject as VBControl;
                        if (vbControl != null)
                        {
                            vbControl.InSelection = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets the list of the selected components.
        /// If MultiSelect = false, return the selected component exept if the selected component is the designer.
        /// In that case, the collection is empty.
        /// </summary>
        public List<IComponent> SelectedComponents
        {
            // Builds a new list on every read. With no selected controls, the list holds a single
            // ComponentEx for the form itself. With n selected controls, it holds n ComponentEx
            // objects with RootComponent as their parent. A negative Count, which
            // DeselectComponents notes can occur, falls into the else branch, skips the loop and
            // yields an empty list.
            get
            {
                List<IComponent> componentExs = new List<IComponent>();
                ComponentEx componentEx;
                TraceableComObject<VBForm> gVBFormObj = GetVBForm();
                if (gVBFormObj != null)
                {
                    VBForm vbForm = gVBFormObj.ComObject;
                    // Set to false only when the form wrapper has been passed to a ComponentEx, so
                    // the finally block leaves that wrapper alive for the returned component.
                    bool doRelease = true;
                    try
                    {
                        TraceableComObject<SelectedVBControls> gSelectedVBControlsObj = m_host.ComService.GetSelectedControlsFromForm(vbForm);
                        if (gSelectedVBControlsObj != null)
                        {
                            SelectedVBControls selectedVBControl = gSelectedVBControlsObj.ComObject;
                            try
                            {

                                if (selectedVBControl.Count == 0)
                                {
                                    componentEx = new ComponentEx(m_registry, m_host, gVBFormObj, this, null);
                                    componentExs.Add(componentEx);
                                    doRelease = false;
                                }
                                else
                                {
                                    int count = selectedVBControl.Count;
                                    // The selected-controls collection is read with indices 0 to
                                    // Count - 1, whereas GetAllComponents reads the Controls
                                    // collection with 1 to Count.
                                    for (int i = 0; i < count; i++)
                                    {
                                        // Each control wrapper is handed to its ComponentEx and is
                                        // not released here.
                                        TraceableComObject<VBControl> gSelectedControlObj = m_host.ComService.GetControlFromSelectedControls(selectedVBControl, i);
                                        componentEx = new ComponentEx(m_registry, m_host, gSelectedControlObj, this, RootComponent);
                                        componentExs.Add(componentEx);
                                    }
                                }
                            }
                            finally
                            {
                                gSelectedVBControlsObj.Release();
                                gSelectedVBControlsObj = null;
                                selectedVBControl = null;
                            }
                        }
                    }
                    finally
                    {
                        if (doRelease)
                        {
                            gVBFormObj.Release();
                            gVBFormObj = null;
                            vbForm = null;
                        }
                    }
                }

                return componentExs;
            }
        }

        /// <summary>
        /// Unselects all components.
        /// </summary>
        public void DeselectComponents()
        {
            // Clears InSelection on every currently selected control. It does nothing if the form
            // cannot be obtained, and every wrapper it acquires is released in a finally block.
            TraceableComObject<VBForm> gVBFormObj = GetVBForm();
            if (gVBFormObj != null)
            {
                VBForm vbForm = gVBFormObj.ComObject;
                try
                {
                    TraceableComObject<SelectedVBControls> gSelectedVBControlsObj = m_host.ComService.GetSelectedControlsFromForm(vbForm);
                    if (gSelectedVBControlsObj != null)
                    {
                        SelectedVBControls selectedVBControls = gSelectedVBControlsObj.ComObject;
                        try
                        {
                            int count = selectedVBControls.Count;
                            // Count will be < 0 in the IDE if no form window has been activiated since the IDE has been opened.
                            if (count > 0)
                            {
                                // The loop walks from the last index down, so if deselecting a
                                // control shrinks the selected collection, the indices still to be
                                // visited stay valid.
                                for (int i = count - 1; i >= 0; i--)
                                {
                                    TraceableComObject<VBControl> gVBControlObj = m_host.ComService.GetControlFromSelectedControls(selectedVBControls, i);
                                    VBControl vbControl = gVBControlObj.ComObject;
                                    try
                                    {
                                        vbControl.InSelection = false;
                                    }
                                    finally
                                    {
                                        gVBControlObj.Release();
                                        gVBControlObj = null;
                                        vbControl = null;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            gSelectedVBControlsObj.Release();
                            gSelectedVBControlsObj = null;
                            selectedVBControls = null;
                        }
                    }
                }
                finally
                {
                    gVBFormObj.Release();
                    gVBFormObj = null;
                    vbForm = null;
                }
            }
        }

        /// <summary>
        /// Copies all selected components.
        /// </summary>
        public void CopySelectedComponents()
        {
            // Copies the selection to the clipboard only when at least one control is selected.
            // Wrappers for the selected controls are captured before Copy so that each control can
            // be marked selected again afterwards.
            TraceableComObject<VBForm> gVBFormObj = GetVBForm();
            if (gVBFormObj != null)
            {
                VBForm vbForm = gVBFormObj.ComObject;
                try
                {
                    TraceableComObject<SelectedVBControls> gSelectedVBControlsObj = m_host.ComService.GetSelectedControlsFromForm(vbForm);
                    if (gSelectedVBControlsObj != null)
                    {
                        SelectedVBControls selectedVBControls = gSelectedVBControlsObj.ComObject;
                        try
                        {
                            if (selectedVBControls.Count > 0)
                            {
                                // The list must be taken before Copy runs, because
                                // RestoreSelectedControls works only from these saved wrappers,
                                // not from the collection.
                                List<TraceableComObject<VBControl>> selectedControls = GetSelectedControlsList(selectedVBControls);
                                selectedVBControls.Copy();
                                RestoreSelectedControls(selectedControls);
                                // The saved wrappers are released only after the selection has
                                // been restored from them.
                                foreach (TraceableComObject<VBControl> gSelectedControlObj in selectedControls)
                                {
                                    gSelectedControlObj.Release();
                                }
                            }
                        }
                        finally
                        {
                            gSelectedVBControlsObj.Release();
                            gSelectedVBControlsObj = null;
                            selectedVBControls = null;
                        }
                    }
                }
                finally
                {
                    gVBFormObj.Release();
                    gVBFormObj = null;
                    vbForm = null;
                }
            }
        }

        /// <summary>
        /// Cuts all selected components.
        /// </summary>
        public void CutSelectedComponents()
        {
            // Cuts whatever the designer's selected-controls collection holds. There is no Count
            // check here, and the selection is not restored afterwards.
            TraceableComObject<VBForm> gVBFormObj = GetVBForm();
            if (gVBFormObj != null)
            {
                VBForm vbForm = gVBFormObj.ComObject;
                try
                {
                    TraceableComObject<SelectedVBControls> gSelectedVBControlsObj = m_host.ComService.GetSelectedControlsFromForm(vbForm);
                    if (gSelectedVBControlsObj != null)
                    {
                        SelectedVBControls selectedVBControls = gSelectedVBControlsObj.ComObject;
                        try
                        {
                            selectedVBControls.Cut();
                        }
                        finally
                        {
                            gSelectedVBControlsObj.Release();
                            gSelectedVBControlsObj = null;
                            selectedVBControls = null;
                        }
                    }
                }
                finally
                {
                    gVBFormObj.Release();
                    gVBFormObj = null;
                    vbForm = null;
                }
            }
        }

        /// <summary>
        /// Returns a new wrapper for each selected control, indexed from 0. The caller owns the
        /// wrappers and must release each one.
        /// </summary>
        private List<TraceableComObject<VBControl>> GetSelectedControlsList(SelectedVBControls selectedVBControls)
        {
            TraceableComObject<VBControl> gSelectedControlObj = null;
            List<TraceableComObject<VBControl>> selectedControls = new List<TraceableComObject<VBControl>>();
            int count = selectedVBControls.Count;
            for (int i = 0; i < count; i++)
            {
                gSelectedControlObj = m_host.ComService.GetControlFromSelectedControls(selectedVBControls, i);
                selectedControls.Add(gSelectedControlObj);
            }

            return selectedControls;
        }

        /// <summary>
        /// Sets InSelection to true on each saved control. It does not release the wrappers, which
        /// stays the caller's job.
        /// </summary>
        private static void RestoreSelectedControls(List<TraceableComObject<VBControl>> selectedControls)
        {
            TraceableComObject<VBControl> gSelectedControlObj;
            VBControl selectedControl;

            int count = selectedControls.Count;
            for (int i = 0; i < count; i++)
            {
                gSelectedControlObj = selectedControls[i];
                selectedControl = gSelectedControlObj.ComObject;
                selectedControl.InSelection = true;
            }
        }

        /// <summary>
        /// Pastes the components.
        /// </summary>
        public void Paste()
        {
            // Pastes into the form itself through VBForm.Paste; nothing happens if the form cannot
            // be obtained.
            TraceableComObject<VBForm> gVBFormObj = GetVBForm();
            if (gVBFormObj != null)
            {
                VBForm vbForm = gVBFormObj.ComObject;
                try
                {
                    vbForm.Paste();
                }
                finally
                {
                    gVBFormObj.Release();
                    gVBFormObj = null;
                    vbForm = null;
                }
            }
        }

        /// <summary>
        /// Gets a list of all components.
        /// </summary>
        /// <returns>List of all components.</returns>
        internal List<IComponent> GetAllComponents()
        {
            // Returns the form as the first entry, followed by one ComponentEx per control, each
            // built with a null parent. For a form holding three controls, the list has four
            // entries. If the form cannot be obtained, the list is empty.
            List<IComponent> componentExs = new List<IComponent>();

            ComponentEx componentEx;

            TraceableComObject<VBForm> gVBFormObj = GetVBForm();
            if (gVBFormObj != null)
            {
                VBForm vbForm = gVBFormObj.ComObject;
                try
                {
                    // The form wrapper now belongs to this root ComponentEx, which is why the
                    // finally block below only drops the local references instead of releasing it.
                    componentEx = new ComponentEx(m_registry, m_host, gVBFormObj, this, null);
                    componentExs.Add(componentEx);

                    TraceableComObject<VBControls> gContainedVBControlsObj = m_host.ComService.GetControlsFromForm(vbForm);
                    if (gContainedVBControlsObj != null)
                    {
                        VBControls containedVBControls = gContainedVBControlsObj.ComObject;
                        try
                        {
                            int count = containedVBControls.Count;
                            if (count > 0)
                            {
                                // The Controls collection is read from index 1 to Count, and each
                                // control wrapper passes to its new ComponentEx.
                                for (int i = 1; i <= count; i++)
                                {
                                    TraceableComObject<VBControl> gContainedControlObj = m_host.ComService.GetControlFromControls(containedVBControls, i);
                                    componentEx = new ComponentEx(m_registry, m_host, gContainedControlObj, this, null);
                                    componentExs.Add(componentEx);
                                }
                            }
                        }
                        finally
                        {
                            gContainedVBControlsObj.Release();
                            gContainedVBControlsObj = null;
                            containedVBControls = null;
                        }
                    }
                }
                finally
                {
                    gVBFormObj = null;
                    vbForm = null;
                }
            }

            return componentExs;
        }

        /// <summary>
        /// Gets a list of all components.
        /// </summary>
        /// <param name="componentViewKind">List or tree.</param>
        /// <param name="componentsToInclude">To include in the list.</param>
        /// <param name="excludeComponentsOptions">Which component to exclude.</param>
        /// <param name="controlSortOrder">The sort order of the controls.</param>
        /// <returns>List of all components.</returns>
        public List<IComponent> GetComponents(ComponentViewKind componentViewKind, ComponentsToInclude componentsToInclude, ExcludeComponentsOptions excludeComponentsOptions, ControlSortOrder controlSortOrder)
        {
            // Controls are appended to result first and non-control components after them, in one
            // shared list. A flag value with neither Controls nor Components set returns an empty
            // list.
            List<IComponent> result = new List<IComponent>();
            List<IComponent> allComponents = GetAllComponents();
            // GetValidComponents currently returns the same list instance, so both arguments
            // passed on below refer to one list.
            List<IComponent> validComponents = GetValidComponents(allComponents);

            if ((componentsToInclude & ComponentsToInclude.Controls) == ComponentsToInclude.Controls)
            {
                GetControls(allComponents, validComponents, componentViewKind, excludeComponentsOptions, controlSortOrder, result);
            }

            if ((componentsToInclude & ComponentsToInclude.Components) == ComponentsToInclude.Components)
            {
                GetNonControls(allComponents, validComponents, componentViewKind, excludeComponentsOptions, result);
            }

            return result;
        }

        /// <summary>
        /// Gets all controls without desing-time or invisible controls.
        /// </summary>
        /// <param name="allComponents">All components.</param>
        /// <param name="validComponents">All components without desing-time or invisible controls.</param>
        /// <param name="componentViewKind">List or tree.</param>
        /// <param name="excludeComponentsOptions">Which components to exclude.</param>
        /// <param name="controlSortOrder">The sort order of the controls.</param>
        /// <param name="result">List of components to return.</param>
        private void GetControls(List<IComponent> allComponents, List<IComponent> validComponents, ComponentViewKind componentViewKind, ExcludeComponentsOptions excludeComponentsOptions, ControlSortOrder controlSortOrder, List<IComponent> result)
        {
            // Fills result with the form's controls. numberOfChildren is 0 when the root is
            // excluded and 1 when the root has already been added. parentControlIndex starts at -1
            // and is updated through the ref argument.
            int numberOfChildren = 0;
            int parentControlIndex = -1;
            List<IComponent> currentResult = null;

            // Nothing is added if RootComponent is null, which happens when the form cannot be
            // obtained.
            ComponentEx form = (ComponentEx)this.RootComponent;
            if (form != null)
            {
                // We have a clean start. Some controls may have been removed.
                form.Children.Clear();

                // Select all comnponents but without the root component.
                if ((excludeComponentsOptions & ExcludeComponentsOptions.RootComponent) == ExcludeComponentsOptions.RootComponent)
                {
                    numberOfChildren = 0;
                    currentResult = result;
                }
                // Select the root component with all children.
                else
                {
                    result.Add(form);
                    numberOfChildren = 1;
                    // If ComponentViewKind is list, set result collection.
                    // If ComponentViewKind is tree, set Children collection to the root component.
                    currentResult = GetNewResultCollection(form, componentViewKind, result);
                }

                // Get the control's children.
                form.GetChildrenControls(allComponents, validComponents, componentViewKind, excludeComponentsOptions, controlSortOrder, Recursive.Yes, "", numberOfChildren, currentResult, ref parentControlIndex);
            }
        }

        /// <summary>
        /// Gets all components without controls.
        /// </summary>
        /// <param name="allComponents">All components.</param>
        /// <param name="validComponents">All components without desing-time or invisible controls.</param>
        /// <param name="componentViewKind">The component view kind.</param>
        /// <param name="excludeComponentsOptions">Which component to exclude.</param>
        /// <param name="result">List of components to return.</param>
        private static void GetNonControls(List<IComponent> allComponents, List<IComponent> validComponents, ComponentViewKind componentViewKind, ExcludeComponentsOptions excludeComponentsOptions, List<IComponent> result)
        {
            // Adds each component that is neither the root, nor a control, nor a workflow
            // activity, and that is design-time visible. Each one is followed by its children,
            // which are gathered unsorted. parentControlIndex is passed by reference and is not
            // reset between components, so each call starts from the value the previous call left.
            List<IComponent> currentResult = null;
            int numberOfChildren = 0;
            int parentControlIndex = -1;

            if (allComponents != null)
            {
                // The foreach casts every entry to ComponentEx; lists from GetAllComponents hold
                // only ComponentEx objects.
                foreach (ComponentEx c in allComponents)
                {
                    if (c.IsRootComponent()) continue;

                    // In VB6 a control is also a VBComponent.
                    if (c.IsControl()) continue;

                    if (c.IsWorkflowActivity()) continue;

                    if (!c.IsDesignTimeVisible()) continue;

                    result.Add(c);
                    numberOfChildren = 1;
                    currentResult = GetNewResultCollection(c, componentViewKind, result);
                    c.GetChildrenControls(allComponents, validComponents, componentViewKind, excludeComponentsOptions, ControlSortOrder.SortByNone,
                                                                               Recursive.Yes, "", numberOfChildren, currentResult, ref parentControlIndex);
                }
            }
        }

        /// <summary>
        /// Chooses where children are collected. List mode returns the caller's list unchanged,
        /// Tree mode returns the component's own Children list, and any other enum value returns
        /// null.
        /// </summary>
        private static List<IComponent> GetNewResultCollection(IComponent component, ComponentViewKind componentViewKind, List<IComponent> currentResultCollection)
        {
            List<IComponent> newResultCollection = null;

            switch (componentViewKind)
            {
                case ComponentViewKind.List:
                    newResultCollection = currentResultCollection;
                    break;
                case ComponentViewKind.Tree:
                    newResultCollection = component.Children;
                    break;
            }

            return newResultCollection;
        }

        /// <summary>
        /// Gets a component by the component name.
        /// </summary>
        /// <param name="componentExs">List of componentsnames.</param>
        /// <param name="componentName">Name of the component to search.</param>
        /// <returns>ComponentEx or null.</returns>
        private ComponentEx GetComponentByName(List<IComponent> componentExs, string componentName)
        {
            // Returns null for a null or empty name or a null list; otherwise the first
            // case-insensitive match wins.
            ComponentEx componentEx = null;

            if (!string.IsNullOrEmpty(componentName))
            {
                if (componentExs != null)
                {
                    componentEx = GetComponentExByNameInternal(componentExs, componentName);
                }
            }

            return componentEx;
        }

        /// <summary>
        /// Compares names with OrdinalIgnoreCase and stops at the first hit. Because
        /// GetAllComponents puts the form first, a control sharing the form's name, in any casing,
        /// is never found.
        /// </summary>
        private static ComponentEx GetComponentExByNameInternal(List<IComponent> componentExs, string componentName)
        {
            ComponentEx componentEx = null;

            if (!string.IsNullOrEmpty(componentName))
            {
                if (componentExs != null)
                {
                    foreach (ComponentEx c in componentExs)
                    {
                        if (string.Compare(c.Name, componentName, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            componentEx = c;
                            break;
                        }
                    }
                }
            }

            return componentEx;
        }

        /// <summary>
        /// Gets the root component (form or usercontrol).
        /// </summary>
        public IComponent RootComponent
        {
            // The form component is created on first read and then reused until
            // m_host_IdeStateChanged disposes it. It stays null, and is retried on the next read,
            // while the form cannot be obtained.
            get
            {
                if (m_rootComponentEx == null)
                {
                    m_rootComponentEx = GetRootComponentEx();
                }

                return m_rootComponentEx;
            }
        }

        /// <summary>
        /// Gets the root component.
        /// </summary>
        /// <returns>Root component.</returns>
        private ComponentEx GetRootComponentEx()
        {
            // The form wrapper from GetVBForm becomes owned by the new ComponentEx and is not
            // released here.
            ComponentEx rootComponentEx = null;
            
            TraceableComObject<VBForm> vbFormObj = GetVBForm();
            if (vbFormObj != null)
            {
                rootComponentEx = new ComponentEx(m_registry, m_host, vbFormObj, this, null);
            }

            return rootComponentEx;
        }

        /// <summary>
        /// Gets the culture of the root component.
        /// </summary>
        public CultureInfo RootComponentCultureInfo
        {
            // Always the invariant culture, whatever the form or the IDE uses.
            get
            {
                return CultureInfo.InvariantCulture;
            }
        }

        /// <summary>
        /// Creates a new component.
        /// </summary>
        /// <param name="componentTypeFullName">Full name (progid) to create controls.</param>
        /// <param name="componentName">The name to set in the designer.</param>
        /// <param name="parentComponentName">The name of the parent component.</param>
        /// <returns>Created component.</returns>
        public IComponent CreateComponent(string componentTypeFullName, string componentName, string parentComponentName)
        {
            // Creates a control inside the named parent, or directly on the form when
            // parentComponentName is null or empty. It throws ArgumentException when a parent name
            // matches nothing, and InvalidOperationException when no control comes back.
            ComponentEx newComponentEx = null;
            ITraceableComObject newControlObj;
            IComponent parentComponent = null;

            if (!string.IsNullOrEmpty(parentComponentName))
            {
                parentComponent = GetComponentByName(GetAllComponents(), parentComponentName);
                if (parentComponent == null)
                {
                    throw new ArgumentException("Parent component " + parentComponentName + " not found creating component " + componentName);
                }
            }

            newControlObj = CreateComponentInternal(parentComponent, componentTypeFullName, componentName);
            if (newControlObj == null)
            {
                throw new InvalidOperationException("Control of type " + componentTypeFullName + " could not be created.");
            }

            // Set parent if root control.
            if (parentComponent == null)
            {
                // Controls created directly on the form get RootComponent as the parent of their
                // ComponentEx.
                parentComponent = this.RootComponent;
            }

            newComponentEx = new ComponentEx(m_registry, m_host,  newControlObj, this, parentComponent);

            return newComponentEx;
        }

        /// <summary>
        /// Adds a control of the given type to the contained-controls collection of the parent or
        /// of the form, then sets its Name and, for control-array names, its Index. It returns null
        /// when no contained-controls collection could be obtained.
        /// </summary>
        private TraceableComObject<VBControl> CreateComponentInternal(IComponent parentComponent, string componentTypeFullName, string componentName)
        {
            TraceableComObject<VBControl> newControlObj = null;
            int componentArrayIndex = -1;
            TraceableComObject<ContainedVBControls> gContainedControlsObj = null;

            if (parentComponent != null)
            {
                // The parent's object is cast directly to VBControl, so a parent whose object is
                // not a VBControl throws InvalidCastException here.
                VBControl parentControl = (VBControl)parentComponent.ComponentObject;
                gContainedControlsObj = m_host.ComService.GetContainedControlsFromControl(parentControl);
            }
            else
            {
                TraceableComObject<VBForm> gVBFormObj = GetVBForm();
                if (gVBFormObj != null)
                {
                    VBForm vbForm = gVBFormObj.ComObject;
                    try
                    {
                        gContainedControlsObj = m_host.ComService.GetContainedControlsFromForm(vbForm);
                    }
                    finally
                    {
                        gVBFormObj.Release();
                        gVBFormObj = null;
                        vbForm = null;
                    }
                }
            }

            if (gContainedControlsObj != null)
            {
                ContainedVBControls containedVBControls = gContainedControlsObj.ComObject;
                try
                {
                    newControlObj = m_host.ComService.AddControlToContainedControls(containedVBControls, componentTypeFullName);

                    TraceableComObject<Properties> gPropertiesObj = m_host.ComService.GetPropertiesFromControl(newControlObj.ComObject);
                    if (gPropertiesObj != null)
                    {
                        Properties properties = gPropertiesObj.ComObject;
                        try
                        {
                            // A control-array name is split into its base name and index. For
                            // index 3, Name receives the base name and Index receives 3. Otherwise
                            // componentArrayIndex stays -1 and the Index property is left
                            // untouched.
                            if (ComponentEx.IsComponentArray(componentName))
                            {
                                ComponentEx.GetComponentNameWithoutIndexAndIndex(componentName, out componentName, out componentArrayIndex);
                            }

                            TraceableComObject<Property> gPropertyObj = m_host.ComService.GetPropertyFromProperties(properties, "Name");
                            if (gPropertyObj != null)
                            {
                                Property newNameProperty = gPropertyObj.ComObject;
                                try
                                {
                                    // The name is set before the index, so the Index step below
                                    // applies to a control that already carries its array's base
                                    // name.
                                    newNameProperty.Value = componentName;
                                }
                                finally
                                {
                                    gPropertyObj.Release();
                                    gPropertyObj = null;
                                    newNameProperty = null;
                                }
                            }

                            // Index property.
                            if (componentArrayIndex >= 0)
                            {
                                gPropertyObj = m_host.ComService.GetPropertyFromProperties(properties, "Index");
                                if (gPropertyObj != null)
                                {
                                    Property newIndexProperty = gPropertyObj.ComObject;
                                    try
                                    {
                                        newIndexProperty.Value = componentArrayIndex;
                                    }
                                    finally
                                    {
                                        gPropertyObj.Release();
                                        gPropertyObj = null;
                                        newIndexProperty = null;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            gPropertiesObj.Release();
                            gPropertiesObj = null;
                            properties = null;
                        }
                    }
                }
                finally
                {
                    gContainedControlsObj.Release();
                    gContainedControlsObj = null;
                    containedVBControls = null;
                }
            }

            return newControlObj;
        }


        public void ShowEventBindingCode()
        {
        }

        /// <summary>
        /// Get's the event handlers.
        /// </summary>
        /// <param name="componentName">Component's name.</param>
        /// <param name="component"></param>
        /// <returns>Dictionary [EventName, EventHandlerName] or empty dictionary.</returns>
        public Dictionary<string, string> GetEventHandlers(string componentName, IComponent component)
        {
            List<ICodeElement> classCodeElements, memberCodeElements;
            Dictionary<string, string> handlers = new Dictionary<string, string>();
            // Collects handlers by naming convention. Only the first-level members of the first
            // root code element are examined, and the component argument is not used. For
            // componentName "Command1", a member "Command1_Click" yields the pair ["Click",
            // "Command1_Click"].
            if (!string.IsNullOrEmpty(componentName))
            {
                string memberElementName;
                string eventHandlerName = componentName + "_";
                classCodeElements = m_projectItem.RootCodeElements;
                if (classCodeElements != null && classCodeElements.Count > 0)
                {
                    ICodeElement classCodeElement = classCodeElements[0];
                    // Only first level.
                    memberCodeElements = classCodeElement.GetMembers(MemberOptions.FirstLevel);
                    if (memberCodeElements != null)
                    {
                        foreach (ICodeElement memberCodeElement in memberCodeElements)
                        {
                            memberElementName = memberCodeElement.Name;
                            // The prefix test is case-sensitive (ordinal), while the extraction
                            // below ignores case; a member must match the component name's exact
                            // casing to be considered.
                            if (memberElementName.StartsWith(eventHandlerName, StringComparison.Ordinal))
                            {
                                string eventName = StringLibrary.GetStringAfterFirstOccurrenceOfString(memberElementName, eventHandlerName, ReturnExpressionIfDelimiterNotFound.No, IgnoreCase.Yes);
                                if (!string.IsNullOrEmpty(eventName))
                                {
                                    // Invalid e.g. Command1_Click_MouseDown. Must be rejected.
                                    if (eventName.Contains("_")) continue;

                                    // Dictionary.Add throws ArgumentException if two members
                                    // produce the same event name.
                                    handlers.Add(eventName, memberElementName);
                                }
                            }
                        }
                    }
                }
            }

            return handlers;
        }

        /// <summary>
        /// Bind an event handler.
        /// </summary>
        /// <param name="component">Component.</param>
        /// <param name="eventName">Event name.</param>
        /// <param name="eventHandlerName">Event handler name.</param>
        public void BindEventHandler(IComponent component, string eventName, string eventHandlerName)
        {
        }

        /// <summary>
        /// Just some empty implementation. Not required in VB6.
        /// Reference: IDesignerHost.CreateTransaction
        /// </summary>
        public IDesignerTransaction CreateTransaction(string description)
        {
            // Always returns null, so callers must cope with a missing transaction.
            return null;
        }
        #endregion


        #region Organize
        internal List<IComponent> GetValidComponents(List<IComponent> allComponents)
        {
            return allComponents;
        }

        #endregion

        #region IDisposable Support
        public void Dispose()
        {
            DisposeInternal();
        }
        #endregion
        #region Helper: Code might later be move to other project/assembly

        /// <summary>
        /// Fields are set before InitializeInternal subscribes to IdeStateChanged. Event capturing
        /// is started only when WithEventCapturing.Yes is passed, so without it none of the
        /// component or selection events are raised.
        /// </summary>
        public DesignerHostEx(IRegistry registry, Host host, IProjectItem projectItem, WithEventCapturing withEventCapturing)
        {
            m_registry = registry;
            m_host = host;
            m_projectItem = projectItem;
            m_language = Languages.VisualBasic6;
            m_kind = DesignerHostKind.DesignerWindow;

            InitializeInternal();

            if (withEventCapturing == WithEventCapturing.Yes) InitializeEvents();
        }

        private void InitializeInternal()
        {
            m_host.IdeStateChanged += m_host_IdeStateChanged;
        }


        /// <summary>
        /// Wraps the added control, then releases it immediately when nothing is subscribed to
        /// NewComponentAdded. Otherwise it raises the event only if the ComponentEx reports a new
        /// component. The using block disposes the ComponentEx on both paths, and exceptions go to
        /// the host instead of back to the COM caller.
        /// </summary>
        private void m_controlsEvents_ItemAdded(VBControl control)
        {
            TraceableComObject<VBControl> vbControlObj;
            if (control != null)
            {
                vbControlObj = m_host.ComService.RegisterTraceableComObjectControl(control);
                try
                {
                    if (NewComponentAdded == null)
                    {
                        vbControlObj.Release();
                        vbControlObj = null;
                        control = null;
                    }
                    else
                    {
                        using (ComponentEx componentEx = new ComponentEx(m_registry, m_host, vbControlObj, this, null))
                        {
                            if (!componentEx.IsNewComponent()) return;

                            NewComponentAdded(this, new CalsaFen.HostExtensibility.Abstractions.ComponentEventArgs(componentEx));
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_host.HandleException(ex, "");
                }
            }
        }

        /// <summary>
        /// Raises ComponentRemoved with empty arguments, so subscribers learn that a removal
        /// happened but not which control was removed. The wrapper is released in finally, whatever
        /// the handlers do.
        /// </summary>
        private void m_controlsEvents_ItemRemoved(VBControl control)
        {
            if (control != null)
            {
                TraceableComObject<VBControl> vbControlObj = m_host.ComService.RegisterTraceableComObjectControl(control);
                try
                {
                    ComponentRemoved?.Invoke(this, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    m_host.HandleException(ex, "");
                }
                finally
                {
                    vbControlObj.Release();
                }
            }
        }

        /// <summary>
        /// The old name and old index are combined into one name, so a renamed control-array member
        /// reports its former indexed name. With no subscribers, the wrapper is released at once
        /// and no ComponentEx is built.
        /// </summary>
        private void m_controlsEvents_ItemRenamed(VBControl control, string oldName, int oldIndex)
        {
            TraceableComObject<VBControl> vbControlObj;
            if (control != null)
            {
                vbControlObj = m_host.ComService.RegisterTraceableComObjectControl(control);
                try
                {
                    if (ComponentRenamed == null)
                    {
                        vbControlObj.Release();
                        vbControlObj = null;
                        control = null;
                    }
                    else
                    {
                        using (ComponentEx componentEx = new ComponentEx(m_registry, m_host, vbControlObj, this, null))
                        {
                            string oldNameWithIndex = ComponentEx.GetComponentNameWithIndex(oldName, oldIndex);
                            ComponentRenamed(this, new CalsaFen.HostExtensibility.Abstractions.ComponentRenamedEventArgs(componentEx, oldNameWithIndex));
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_host.HandleException(ex, "");
                }
            }
        }

        /// <summary>
        /// A control leaving the selection raises SelectionChanged with a null sender; exceptions
        /// from handlers are passed to the host.
        /// </summary>
        private void m_selectedControlsEvents_ItemRemoved(VBControl control)
        {
            if (control != null)
            {
                TraceableComObject<VBControl> vbControlObj = m_host.ComService.RegisterTraceableComObjectControl(control);
                try
                {
                    SelectionChanged?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    m_host.HandleException(ex, "");
                }
                finally
                {
                    vbControlObj.Release();
                }
            }
        }

        /// <summary>
        /// A control joining the selection raises the same SelectionChanged event as a removal, so
        /// handlers cannot tell the two apart from the arguments.
        /// </summary>
        private void m_selectedControlsEvents_ItemAdded(VBControl control)
        {
            if (control != null)
            {
                TraceableComObject<VBControl> vbControlObj = m_host.ComService.RegisterTraceableComObjectControl(control);
                try
                {
                    SelectionChanged?.Invoke(null, EventArgs.Empty);
                }
                catch (Exception ex)
                {
                    m_host.HandleException(ex, "");
                }
                finally
                {
                    vbControlObj.Release();
                }
            }
        }

        /// <summary>
        /// Returns a new form wrapper that the caller must release unless it passes the wrapper on.
        /// It returns null when the project item's Object is not a VBComponent. The cast to
        /// ProjectItemEx throws InvalidCastException for any other IProjectItem implementation.
        /// </summary>
        private TraceableComObject<VBForm> GetVBForm()
        {
            TraceableComObject<VBForm> gVBFormObj = null;

            ProjectItemEx projectItemEx = (ProjectItemEx)m_projectItem;
            VBComponent vbComponent = projectItemEx.Object as VBComponent;
            if (vbComponent != null)
            {
                // When the designer is not open, its window is made visible first, so that
                // GetDesignerFormFromFile has an open designer to read the form from.
                if (!vbComponent.HasOpenDesigner)
                {
                    TraceableComObject<Window> gWindowObj = m_host.ComService.GetDesignerWindowFromFile(vbComponent);
                    if (gWindowObj != null)
                    {
                        Window window = gWindowObj.ComObject;
                        try
                        {
                            window.Visible = true;
                        }
                        finally
                        {
                            gWindowObj.Release();
                            gWindowObj = null;
                            window = null;
                        }
                    }
                }

                gVBFormObj = m_host.ComService.GetDesignerFormFromFile(vbComponent);
            }

            return gVBFormObj;
        }

        /// <summary>
        /// Invoked via IdeStateChanged event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void m_host_IdeStateChanged(object sender, EventArgs e)
        {
            // The cached root component is disposed and cleared on every IDE state change, so the
            // next RootComponent read wraps the form again.
            if (m_rootComponentEx != null)
            {
                m_rootComponentEx.Dispose();
                m_rootComponentEx = null;
            }
        }
        #endregion
    }
}
