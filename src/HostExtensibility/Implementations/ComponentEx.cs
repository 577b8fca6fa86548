/*
 * Wraps one object from the classic VB designer, either a control on a form or the form itself,
 * behind the add-in's IComponent interface. Every property read or write goes through the object's
 * Properties collection, fetched through the host's ComService, and each COM wrapper is released
 * in a finally block. Child lists are built from the control's contained controls or the form's
 * controls. GetChildrenControls walks that tree to give each child a level, a tab-index path and
 * an optional theoretical tab index. Type names, the type library found through the project's
 * references and values that are costly to get are computed on first use and then cached on the
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using CalsaFen.HostExtensibility.Abstractions;
using VBClassicExtensibility;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using CalsaFen.Properties;
using CalsaFen.Utilities;
using AnchorStyles = System.Windows.Forms.AnchorStyles;
using IComponent = CalsaFen.HostExtensibility.Abstractions.IComponent;

namespace CalsaFen.HostExtensibility.Implementations
{
    /// <summary>
    /// Two instances are equal when they wrap the same COM object reference, so a fresh wrapper
    /// made for the same control during enumeration still matches an existing one. The hash code is
    /// taken from that same object.
    /// </summary>
    internal class ComponentEx : IComponent, IDisposable, IEquatable<IComponent>
    {
        #region Private expressions

        /// <summary>
        /// Set by Initialize when the wrapped object is a designer control. Later code checks it
        /// before m_form, so the control path wins whenever it is set.
        /// </summary>
        private VBControl m_control;

        /// <summary>
        /// Set by Initialize when the wrapped object is a designer form. Dispose does not release
        /// the COM object when this is set.
        /// </summary>
        private VBForm m_form;

        private readonly IRegistry m_registry;

        private readonly Host m_host;

        readonly DesignerHostEx m_designerHost;

        /// <summary>
        /// The raw COM object taken from the traceable wrapper. Equality, the hash code and the
        /// root-component check all compare this reference.
        /// </summary>
        private object m_componentObject;

        /// <summary>
        /// Created empty on first access to Children. In code view, GetChildrenControls fills it
        /// with this component's descendants instead of adding them to the flat result.
        /// </summary>
        private List<IComponent> m_children;

        /// <summary>
        /// Either passed in by the creator or computed lazily by the Parent getter from the
        /// control's container. A form has no container, so for a form it stays null.
        /// </summary>
        private IComponent m_parentComponent;

        /// <summary>
        /// The container's wrapper when GetParent made the parent. This instance owns it, so
        /// Dispose releases it, whether the container is a form or a control.
        /// </summary>
        private ITraceableComObject m_ownedParentTraceableComObject;

        /// <summary>
        /// The nullable flags mean "not computed yet". Once a flag holds a value, the matching
        /// check is never run again for this instance.
        /// </summary>
        private bool? m_cachedIsComponentWithWritableNameProperty;

        private bool? m_cachedIsComponentWithTabIndexProperty;

        private bool? m_cachedIsComponentWithWritableTabIndexProperty;

        private string m_cachedAssemblyFullName;

        private string m_cachedTypeFullName;

        /// <summary>
        /// A null value is not cached as a result, so when the type cannot be resolved the lookup
        /// is tried again on each access to Type.
        /// </summary>
        private IType m_cachedType;

        /// <summary>
        /// Control arrays in VB share one Name and are told apart by this property. GetNameInternal
        /// and IsTabPage both read it.
        /// </summary>
        private const string PROPERTY_NAME_INDEX = "Index";

        private const string PROPERTY_NAME_SCALE_WIDTH = "ScaleWidth";

        private const string PROPERTY_NAME_SCALE_HEIGHT = "ScaleHeight";

        private const string PROPERTY_NAME_NAME = "Name";

        private const string PROPERTY_NAME_CAPTION = "Caption";

        private const string PROPERTY_NAME_TEXT = "Text";

        private const string PROPERTY_NAME_LEFT = "Left";

        private const string PROPERTY_NAME_TOP = "Top";

        private const string PROPERTY_NAME_WIDTH = "Width";

        private const string PROPERTY_NAME_HEIGHT = "Height";

        private const string PROPERTY_NAME_RIGHT_TO_LEFT = "RightToLeft";

        /// <summary>
        /// Owns the COM reference for a control. Dispose releases it only when the wrapped object
        /// is not a form.
        /// </summary>
        private ITraceableComObject m_traceableComObject;

        /// <summary>
        /// Filled only when a compiled project reference matches the type's library name. While it
        /// stays null, GetAssembly searches the references again on each call.
        /// </summary>
        private IAssembly m_assembly;

        #endregion

        #region Ctor

        /// <summary>
        /// The parent argument may be null. The Parent getter then resolves the parent on demand.
        /// Initialize must run last because it reads m_componentObject.
        /// </summary>
        public ComponentEx(IRegistry registry, Host host, ITraceableComObject traceableComObject, DesignerHostEx designerHost, IComponent parentComponentIfKnown)
        {
            m_registry = registry;
            m_host = host;
            m_traceableComObject = traceableComObject;
            m_componentObject = traceableComObject.ComObject;
            m_designerHost = designerHost;
            m_parentComponent = parentComponentIfKnown;
            // Decides whether this wraps a control or a form. Every later property access depends
            // on these two fields.
            Initialize();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Safe to call more than once: after the first call the traceable object is null and the
        /// reference fields are already cleared. After disposal, property reads find neither a
        /// control nor a form and return their defaults. GetHashCode would throw on the null
        /// object.
        /// </summary>
        public void Dispose()
        {
            // Note: the form is owned by the host and must not be released

            if (m_form != null)
            {
            }
            else
            {
                // For a control, releasing the traceable wrapper frees the COM reference that
                // GetComponentsFromControl, GetComponentsFromForm or GetParent obtained when they
                // built this instance.
                if (m_traceableComObject != null)
                {
                    m_traceableComObject.Release();
                    m_traceableComObject = null;
                }
                if (m_ownedParentTraceableComObject != null)
                {
                    m_ownedParentTraceableComObject.Release();
                    m_ownedParentTraceableComObject = null;
                    m_parentComponent = null;
                }
            }
            m_form = null;
            m_control = null;
            m_componentObject = null;
        }

        #endregion

        #region ToString

        /// <summary>
        /// Returns the display name, which includes the array index for control-array members, for
        /// example Command1(2).
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        #endregion

        #region Initialize

        /// <summary>
        /// The two as-casts pick the access path for all property reads. When neither cast
        /// succeeds, reads return defaults and Components is empty.
        /// </summary>
        private void Initialize()
        {
            m_control = m_componentObject as VBControl;
            m_form = m_componentObject as VBForm;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Caches the first non-null result. For a control whose container cannot be obtained the
        /// lookup is repeated on each access.
        /// </summary>
        public IComponent Parent
        {
            get
            {
                if (m_parentComponent == null)
                {
                    m_parentComponent = GetParent();
                }
                return m_parentComponent;
            }
        }

        public IType Type
        {
            get
            {
                if (m_cachedType == null)
                {
                    m_cachedType = GetTypeInternal();
                }
                return m_cachedType;
            }
        }

        public object ComponentObject => m_componentObject;

        /// <summary>
        /// Builds a new list of fresh wrappers on every access, so callers that read it repeatedly
        /// get distinct instances. Those instances still compare equal through Equals.
        /// </summary>
        public List<IComponent> Components
        {
            get
            {
                List<IComponent> components = new List<IComponent>();
                if (m_componentObject != null)
                {
                    if (m_control != null)
                    {
                        components = GetComponentsFromControl();
                    }
                    else if (m_form != null)
                    {
                        components = GetComponentsFromForm();
                    }
                }
                return components;
            }
        }

        /// <summary>
        /// Stays -1 until GetChildrenControls assigns it during a theoretical-tab-index sort. That
        /// method also sets it back to -1 for children without a TabIndex.
        /// </summary>
        public int TheoreticalTabIndex { get; set; } = -1;

        /// <summary>
        /// Reads always go back to the designer, so a rename made in the IDE shows up on the next
        /// access without any cache being cleared.
        /// </summary>
        public string Name
        {
            get
            {
                return GetNameInternal();
            }
            // Returns without doing anything when there is no designer host, no wrapped object, or
            // no component list. An empty name throws, and the message is built from the current
            // Name.
            set
            {
                if (m_designerHost == null)
                {
                    return;
                }
                if (m_componentObject == null)
                {
                    return;
                }

                if (string.IsNullOrEmpty(value))
                {
                    throw new PropertyValueAssignationException("There was a problem assigning the value '" + value +
                                                                "' to property 'Name of component '" + Name + "'.", Name,
                        PROPERTY_NAME_NAME, value, "");
                }

                List<IComponent> allComponents = m_designerHost.GetAllComponents();
                if (allComponents == null)
                {
                    return;
                }

                bool setComponentNameFlag = false;

                IComponent existingNewComponent;
                // When the host supports VB6 the duplicate lookup is skipped and the designer
                // itself is left to accept or reject the name. For other languages a clash with
                // another component throws ControlNameDuplicatedException.
                if (m_host.SupportedLanguages.Contains(Languages.VisualBasic6))
                {
                    existingNewComponent = null;
                }
                else
                {
                    // Avoid VBA warning: The control name is used by another element in its container.
                    existingNewComponent = allComponents.Find(c => c.Name == value);
                }

                if (existingNewComponent == null)
                {
                    setComponentNameFlag = true;
                }
                else
                {
                    // Renaming a component to the name it already has finds itself in the list.
                    // Equals matches it, so the assignment goes ahead instead of being reported as
                    // a duplicate.
                    if (((IEquatable<IComponent>)existingNewComponent).Equals(this))
                    {
                        setComponentNameFlag = true;
                    }
                    else
                    {
                        throw new ControlNameDuplicatedException("Control name duplicated.", value);
                    }
                }

                if (setComponentNameFlag)
                {
                    SetNameInternal(value);
                }
            }
        }

        /// <summary>
        /// Turns a null value into an empty string for both the message and the exception payload,
        /// so the exception never carries a null value text.
        /// </summary>
        private static void ThrowAssignationFailedError(string objectName, string propertyName, object value, string cause)
        {
            string valueAsString = value == null ? "" : value.ToString();
            throw new PropertyValueAssignationException(
                "There was a problem assigning the value '" + valueAsString + "' to property '" + propertyName +
                " of component '" + objectName + "' due to cause: " + cause, objectName, propertyName, valueAsString, cause);
        }

        /// <summary>
        /// Caches the result after the first call. GetNamePropertyName always returns Name, so the
        /// cache is always filled before Value is read.
        /// </summary>
        public bool IsComponentWithWritableNameProperty()
        {
            if (m_cachedIsComponentWithWritableNameProperty == null)
            {
                string propertyName = GetNamePropertyName();
                if (!string.IsNullOrEmpty(propertyName))
                {
                    m_cachedIsComponentWithWritableNameProperty = IsComponentWithWritableProperty(propertyName);
                }
            }
            return m_cachedIsComponentWithWritableNameProperty.Value;
        }

        public bool IsComponentWithWritableTabIndexProperty()
        {
            if (m_cachedIsComponentWithWritableTabIndexProperty == null)
            {
                m_cachedIsComponentWithWritableTabIndexProperty = IsComponentWithWritableProperty("TabIndex");
            }
            return (bool)m_cachedIsComponentWithWritableTabIndexProperty;
        }

        public bool IsComponentWithTabIndexProperty()
        {
            if (m_cachedIsComponentWithTabIndexProperty == null)
            {
                m_cachedIsComponentWithTabIndexProperty = GetIsComponentWithTabIndexProperty();
            }
            return m_cachedIsComponentWithTabIndexProperty.Value;
        }

        /// <summary>
        /// A Caption is reported as usable only when the component exposes it as a browsable
        /// readable member and the writable check also passes.
        /// </summary>
        public bool IsComponentWithBrowsableAndWritableTextProperty()
        {
            string propertyName = GetTextPropertyName();
            return IsComponentWithBrowsableAndWritableProperty(propertyName);
        }

        /// <summary>
        /// Returns false when the wrapped object has been cleared, before any type or Properties
        /// lookup is tried.
        /// </summary>
        private bool IsComponentWithBrowsableAndWritableProperty(string propertyName)
        {
            bool isComponentWithBrowsableAndWritableProperty = false;
            if (m_componentObject != null)
            {
                if (IsComponentWithBrowsableProperty(propertyName))
                {
                    if (IsComponentWithWritableProperty(propertyName))
                    {
                        isComponentWithBrowsableAndWritableProperty = true;
                    }
                }
            }
            return isComponentWithBrowsableAndWritableProperty;
        }

        /// <summary>
        /// A comma-separated path of actual TabIndex values when the host uses hierarchical tab
        /// indexes, for example "2,3", or a single value such as "3" otherwise. Set by
        /// GetChildrenControls.
        /// </summary>
        public string FullTabIndex { get; set; }

        public string AssemblyFullName
        {
            get
            {
                if (m_cachedAssemblyFullName == null)
                {
                    m_cachedAssemblyFullName = GetAssemblyFullNameInternal();
                }
                return m_cachedAssemblyFullName;
            }
        }

        public string TypeFullName
        {
            get
            {
                if (m_cachedTypeFullName == null)
                {
                    m_cachedTypeFullName = GetTypeFullNameInternal();
                }
                return m_cachedTypeFullName;
            }
        }

        /// <summary>
        /// Takes the character after the first ampersand in the Caption. For example "&amp;Save"
        /// gives "S", "Sa&amp;ve" gives "v", and "Save&amp;" gives "" because nothing follows the
        /// ampersand.
        /// </summary>
        public string AccessKey
        {
            get
            {
                string accessKey = "";
                string controlText = null;
                controlText = Text;
                accessKey = GetAccessKeyFromText(controlText);
                return accessKey;
            }
        }

        public IDesignerHost DesignerHost 
        {
            get { return m_designerHost; }
        }

        /// <summary>
        /// Compares the wrapped COM reference with the designer's root component by reference. So a
        /// separate wrapper made for the form still counts as the root.
        /// </summary>
        public bool IsRootComponent()
        {
            bool isRootComponent = false;
            if (m_designerHost != null)
            {
                IComponent rootComponent = m_designerHost.RootComponent;
                if (rootComponent != null)
                {
                    if (m_componentObject != null)
                    {
                        if (m_componentObject == rootComponent.ComponentObject)
                        {
                            isRootComponent = true;
                        }
                    }
                }
            }
            return isRootComponent;
        }

        /// <summary>
        /// Depth in the tree built by GetChildrenControls. Children of the starting component get
        /// level 0, and each added child that recurses raises its descendants by one.
        /// </summary>
        public int Level { get; set; }

        public List<IComponent> Children
        {
            get
            {
                if (m_children == null)
                {
                    m_children = new List<IComponent>();
                }
                return m_children;
            }
        }

        /// <summary>
        /// Entry point for the recursive walk. It always uses design view, starts the full tab
        /// index path empty and level at 0, and starts the linear counter at -1 so the first
        /// numbered control gets 0.
        /// </summary>
        public List<IComponent> GetChildrenControls(ExcludeComponentsOptions excludeComponentsOptions, ControlSortOrder controlSortOrder, Recursive recursive)
        {
            List<IComponent> result = new List<IComponent>();
            List<IComponent> allComponents = m_designerHost.GetAllComponents();
            List<IComponent> validComponents = m_designerHost.GetValidComponents(allComponents);
            int linearTheoreticalTabIndex = -1;
            GetChildrenControls(allComponents, validComponents, ComponentViewKind.Design, excludeComponentsOptions, controlSortOrder, recursive, "", 0, result, ref linearTheoreticalTabIndex);
            return result;
        }

        /// <summary>
        /// Fills result in depth-first order: each accepted child is added right before its own
        /// descendants. Children are found only when this component counts as a control, and they
        /// are sorted before numbering. linearTheoreticalTabIndex is passed by ref so flat
        /// numbering continues across the whole tree. Hierarchical numbering restarts at 0 for each
        /// parent.
        /// </summary>
        internal void GetChildrenControls(List<IComponent> allComponents, List<IComponent> validComponents, ComponentViewKind componentViewKind, ExcludeComponentsOptions excludeComponentsOptions, ControlSortOrder controlSortOrder, Recursive recursive, string parentActualFullTabIndex, int level, List<IComponent> result, ref int linearTheoreticalTabIndex)
        {
            string actualFullTabIndex = null;
            int theoreticalTabIndex = 0;

            // A null result list makes the whole walk a no-op, including the recursive calls that
            // would fill it.
            if (result == null)
            {
                return;
            }

            bool useHierarchicalTabIndex = m_host.UsesHierarchicalTabIndex;
            // Kept so that a SortByNone override chosen below for associated components applies
            // only to this level and is not passed down in the recursion.
            ControlSortOrder originalControlSortOrder = controlSortOrder;

            List<IComponent> childrenComponentExs = new List<IComponent>();

            // Note: when a command button is selected r.RightToLeft is False but desirable property value is True 
            // although command buttons' parent return RightToLeft = True.

            RightToLeft rightToLeft = RightToLeft.No;
            // Right-to-left ordering is used only when this component is itself a control whose
            // RightToLeft property reads as true. It is then handed to the theoretical tab index
            // comparer.
            if (IsControl() && RightToLeft == RightToLeft.Yes)
            {
                rightToLeft = RightToLeft.Yes;
            }

            if (IsControl())
            {
                List<IComponent> controlComponents = Components;
                AddChildrenComponentExsToCollection(controlComponents, childrenComponentExs, validComponents);
            }
            
            if (childrenComponentExs.Count == 0)
            {
                // Associated components are used only when no contained controls were found and
                // the caller did not exclude them. Their declaration order is kept by switching to
                // SortByNone.
                if ((excludeComponentsOptions & ExcludeComponentsOptions.ExcludeComponentExAssociatedComponents) == 0)
                {
                    // for patterns like:
                    // Private WithEvents cmdCommand1 As VB.CommandButton
                    // Private WithEvents mnuContextMenu1 As VB.Menu
                    // These are children of standalone components not containers or controls

                    List<IComponent> associatedComponentExs = GetAssociatedComponentExs();
                    AddChildrenComponentExsToCollection(associatedComponentExs, childrenComponentExs, validComponents);

                    if (childrenComponentExs.Count > 0)
                    {
                        controlSortOrder = ControlSortOrder.SortByNone;
                    }
                }
            }

            if (childrenComponentExs.Count > 0)
            {
                // Sort children
                SortChildrenComponentExs(childrenComponentExs, controlSortOrder, rightToLeft);

                // With hierarchical tab indexes the theoretical indexes start at zero for each level.
                if (controlSortOrder == ControlSortOrder.SortByTheoreticalTabIndex)
                {
                    if (useHierarchicalTabIndex)
                    {
                        theoreticalTabIndex = 0;
                    }
                }

                // Process each item in the sorted collection and its children.
                foreach (ComponentEx childComponentEx in childrenComponentExs)
                {
                    // Children without a name, or filtered out by the exclude options, are not
                    // numbered or added. They are still recursed into, so their own children can
                    // appear.
                    bool isControlToAdd = IsControlToAdd(childComponentEx, excludeComponentsOptions);

                    if (isControlToAdd)
                    {
                        childComponentEx.Level = level;

                        // Assign a theoretical index to each item if sort was by theoretical index.
                        if (controlSortOrder == ControlSortOrder.SortByTheoreticalTabIndex)
                        {
                            // Controls without a browsable TabIndex get -1 and do not use up a
                            // number. Example with linear numbering and a counter at 4: a TextBox
                            // gets 5, a Label gets -1, and the next CommandButton gets 6.
                            if (childComponentEx.IsComponentWithTabIndexProperty())
                            {
                                if (useHierarchicalTabIndex)
                                {
                                    childComponentEx.TheoreticalTabIndex = theoreticalTabIndex;
                                    theoreticalTabIndex++;
                                }
                                else
                                {
                                    linearTheoreticalTabIndex = linearTheoreticalTabIndex + 1;
                                    childComponentEx.TheoreticalTabIndex = linearTheoreticalTabIndex;
                                }
                            }
                            else
                            {
                                childComponentEx.TheoreticalTabIndex = -1;
                            }
                        }

                        // Set Full Tab Index
                        actualFullTabIndex = GetActualFullTabIndex(parentActualFullTabIndex, childComponentEx.TabIndex, useHierarchicalTabIndex);
                        childComponentEx.FullTabIndex = actualFullTabIndex;

                        result.Add(childComponentEx);
                    }

                    // Recurse

                    if (recursive == Recursive.Yes)
                    {
                        // Design view flattens every descendant into the one result list. Code
                        // view instead nests each added child's descendants in that child's
                        // Children list.
                        List<IComponent> collectionToUse = result;
                        if (componentViewKind == ComponentViewKind.Code && isControlToAdd)
                        {
                            collectionToUse = childComponentEx.Children;
                        }

                        int childLevel;
                        string actualFullTabIndexForChild;
                        // A child that was skipped passes its parent's level and path on to its
                        // own children, so they attach to the nearest added ancestor. An added
                        // child moves them one level deeper under its own path.
                        if (isControlToAdd)
                        {
                            childLevel = level + 1;
                            actualFullTabIndexForChild = actualFullTabIndex;
                        }
                        else
                        {
                            childLevel = level;
                            actualFullTabIndexForChild = parentActualFullTabIndex;
                        }

                        childComponentEx.GetChildrenControls(allComponents, validComponents,
                            componentViewKind, excludeComponentsOptions, originalControlSortOrder,
                            recursive, actualFullTabIndexForChild, childLevel, collectionToUse, ref linearTheoreticalTabIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Needs a non-empty Name first. Each exclude flag then removes children without a
        /// browsable TabIndex or those that IsCopyable rejects, for example VB.Menu items.
        /// </summary>
        private static bool IsControlToAdd(IComponent childComponentEx, ExcludeComponentsOptions excludeComponentsOptions)
        {
            bool isControlToAdd = false;
            string name = childComponentEx.Name;
            if (!string.IsNullOrEmpty(name))
            {
                isControlToAdd = true;
                if ((excludeComponentsOptions & ExcludeComponentsOptions.ExcludeComponentExWithoutTabIndexProperty) != 0)
                {
                    if (!childComponentEx.IsComponentWithTabIndexProperty())
                    {
                        isControlToAdd = false;
                    }
                }
                if ((excludeComponentsOptions & ExcludeComponentsOptions.ExcludeComponentExNotCopyable) != 0)
                {
                    if (!childComponentEx.IsCopyable())
                    {
                        isControlToAdd = false;
                    }
                }
            }
            return isControlToAdd;
        }

        /// <summary>
        /// Uses the invariant culture so the path never picks up locale digit grouping. The comma
        /// is added only when there is a parent path, so a top-level child with TabIndex 0 gives
        /// "0", not ",0".
        /// </summary>
        private static string GetActualFullTabIndex(string parentActualFullTabIndex, int actualTabIndex, bool useHierarchicalTabIndex)
        {
            string actualFullTabIndex = actualTabIndex.ToString(CultureInfo.InvariantCulture);

            if (useHierarchicalTabIndex)
            {
                if (!string.IsNullOrEmpty(parentActualFullTabIndex))
                {
                    actualFullTabIndex = "," + actualFullTabIndex;
                }
                actualFullTabIndex = parentActualFullTabIndex + actualFullTabIndex;
            }
            return actualFullTabIndex;
        }

        /// <summary>
        /// SortByNone leaves the list in the order it was gathered. For contained controls that is
        /// from the highest collection index down to the lowest.
        /// </summary>
        private void SortChildrenComponentExs(List<IComponent> childrenComponentExs, ControlSortOrder controlSortOrder, RightToLeft rightToLeft)
        {
            switch (controlSortOrder)
            {
                case ControlSortOrder.SortByNone:
                    break;
                case ControlSortOrder.SortByActualTabIndex:
                    childrenComponentExs.Sort(new ActualTabIndexComparer());
                    break;
                case ControlSortOrder.SortByTheoreticalTabIndex:
                    childrenComponentExs.Sort(new TheoreticalTabIndexComparer(m_host, rightToLeft));
                    break;
            }
        }

        /// <summary>
        /// Skips candidates already present. Contains relies on Equals, so two wrappers of the same
        /// COM object count as one entry. A null candidate list adds nothing.
        /// </summary>
        private static void AddChildrenComponentExsToCollection(List<IComponent> candidateComponentExs, List<IComponent> childrenComponentExs, List<IComponent> validComponentExs)
        {
            if (candidateComponentExs != null)
            {
                foreach (ComponentEx candidateComponentEx in candidateComponentExs)
                {
                    if (childrenComponentExs.Contains(candidateComponentEx))
                    {
                        continue; // it is already added
                    }

                    childrenComponentExs.Add(candidateComponentEx);
                }
            }
        }

        /// <summary>
        /// Returns an empty string when there is no wrapped object or the Tag value is null.
        /// Otherwise it returns the value's ToString.
        /// </summary>
        public string Tag
        {
            get
            {
                string tag = "";
                if (m_componentObject != null)
                {
                    object tagAsObject = null;
                    
                    tagAsObject = this.GetPropertyValue<object>("Tag");

                    if (tagAsObject != null)
                    {
                        tag = tagAsObject.ToString();
                    }
                }
                return tag;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Reads only the first path segment from the designer's Properties. Every later segment is
        /// resolved by the host on the returned object. A null first value stops the lookup and
        /// returns null. A name without a dot uses the whole name as the first segment with no
        /// remainder.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            object result;
            // The property name can be a path such as MyButton.Font.Name, so the remainder after the first
            // dot is resolved on the object returned for the first part.
            string propertyNameRemainder = StringLibrary.GetStringAfterFirstOccurrenceOfString(propertyName, ".", ReturnExpressionIfDelimiterNotFound.No, IgnoreCase.No);
            string component = StringLibrary.GetStringBeforeFirstOccurrenceOfString(propertyName, ".", ReturnExpressionIfDelimiterNotFound.Yes, IgnoreCase.No);
            result = this.GetPropertyValue<object>(component);
            if (result != null)
            {
                if (!string.IsNullOrEmpty(propertyNameRemainder))
                {
                    result = m_host.GetPropertyValueInternalFromObject(result, propertyNameRemainder);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks the composed display name, so a control-array member such as Text1(0) counts as
        /// an array and a plain Text1 does not.
        /// </summary>
        public bool IsComponentArray()
        {
            return IsComponentArray(Name);
        }

        public bool IsForm()
        {
            return IsOfType("VB.Form");
        }

        public bool IsButton()
        {
            return IsOfType("VB.CommandButton");
        }

        public bool IsLabel()
        {
            return IsOfType("VB.Label");
        }

        public bool IsTextBox()
        {
            return IsOfType("VB.TextBox");
        }

        public bool IsCheckBox()
        {
            return IsOfType("VB.CheckBox");
        }

        public bool IsRadioButton()
        {
            return IsOfType("VB.OptionButton");
        }

        public bool IsGroupBox()
        {
            return IsOfType("VB.Frame");
        }

        public bool IsListBox()
        {
            return IsOfType("VB.ListBox");
        }

        public bool IsVerticalScrollBar()
        {
            return IsOfType("VB.VScrollBar");
        }

        /// <summary>
        /// Accepts either of the two UpDown ProgIDs, so both common-controls library versions are
        /// recognised.
        /// </summary>
        public bool IsUpDown()
        {
            bool isUpDown = false;
            if (IsOfType("MSComctl2.UpDown"))
            {
                isUpDown = true;
            }
            else if (IsOfType("Comctl2.UpDown"))
            {
                isUpDown = true;
            }
            return isUpDown;
        }

        public bool IsComboBox()
        {
            return IsOfType("VB.ComboBox");
        }

        public bool IsPictureBoxOrImage()
        {
            bool isPictureBoxOrImage = false;
            if (IsOfType("VB.PictureBox"))
            {
                isPictureBoxOrImage = true;
            }
            else if (IsOfType("VB.Image"))
            {
                isPictureBoxOrImage = true;
            }
            return isPictureBoxOrImage;
        }

        public bool IsTabControl()
        {
            return IsOfType("MSComctlLib.TabStrip");
        }

        /// <summary>
        /// Counts a Frame as a tab page when its Index reads as zero or more. A Frame with any
        /// other type name is never a tab page.
        /// </summary>
        public bool IsTabPage()
        {
            bool isTabPage = false;
            if (IsOfType("VB.Frame"))
            {
                int index = this.GetPropertyValue<int>(PROPERTY_NAME_INDEX);
                if (index >= 0)
                {
                    isTabPage = true;
                }
            }
            return isTabPage;
        }

        /// <summary>
        /// Only the menu type is refused. Every other type, including an empty type name, counts as
        /// copyable.
        /// </summary>
        public bool IsCopyable()
        {
            bool isCopyable = false;
            if (TypeFullName == "VB.Menu")
            {
                isCopyable = false;
            }
            else
            {
                isCopyable = true;
            }
            return isCopyable;
        }

        /// <summary>
        /// VB's ZOrder takes 0 to bring a control to the front and 1 to send it to the back. Both
        /// methods do nothing for a form.
        /// </summary>
        public void BringToFront()
        {
            if (m_control != null)
            {
                m_control.ZOrder(0);
            }
        }

        public void SendToBack()
        {
            if (m_control != null)
            {
                m_control.ZOrder(1);
            }
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// A name counts as an array entry when it contains an opening parenthesis and ends with a
        /// closing one. For example "Command1(2)" does and "Command1" does not.
        /// </summary>
        internal static bool IsComponentArray(string componentName)
        {
            bool isComponentArray = false;
            if (componentName.Contains("(") && componentName.EndsWith(")", StringComparison.Ordinal))
            {
                isComponentArray = true;
            }
            return isComponentArray;
        }

        /// <summary>
        /// Splits "Command1(2)" into "Command1" and 2. A name that is not an array is returned
        /// unchanged with index -1. A non-numeric index between the parentheses makes int.Parse
        /// throw.
        /// </summary>
        internal static void GetComponentNameWithoutIndexAndIndex(string componentNameWithIndex, out string componentNameWithoutIndex, out int index)
        {
            componentNameWithoutIndex = componentNameWithIndex;
            index = -1;
            if (IsComponentArray(componentNameWithIndex))
            {
                string indexAsString = StringLibrary.GetStringBetweenDelimiters(componentNameWithIndex, "(", ")");
                index = int.Parse(indexAsString, CultureInfo.InvariantCulture);
                componentNameWithoutIndex = StringLibrary.GetStringBeforeFirstOccurrenceOfString(componentNameWithIndex, "(", ReturnExpressionIfDelimiterNotFound.Yes, IgnoreCase.No);
            }
        }

        #endregion

        #region IEquatable

        /// <summary>
        /// Equality is by reference to the COM object. It is false when either side has no object,
        /// for example after Dispose.
        /// </summary>
        public bool Equals(IComponent other)
        {
            bool isEqual = false;
            if (m_componentObject != null)
            {
                if (other != null)
                {
                    object anotherComponentObject = other.ComponentObject;
                    if (anotherComponentObject != null)
                    {
                        if (anotherComponentObject == m_componentObject)
                        {
                            isEqual = true;
                        }
                    }
                }
            }
            return isEqual;
        }

        public override int GetHashCode()
        {
            return m_componentObject.GetHashCode();
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Returns default(T), for example 0 for int or null for string, when there are no
        /// Properties, no property with that name, or a null value. Out-of-memory and not-supported
        /// exceptions are swallowed into that same default. Other exceptions, including failed
        /// conversions, reach the caller, which is why the public getters wrap calls in try/catch.
        /// </summary>
        private T GetPropertyValue<T>(string propertyName)
        {
            T propertyValue = default(T);
            TraceableComObject<VBClassicExtensibility.Properties> traceableProperties = GetProperties();
            if (traceableProperties != null)
            {
                VBClassicExtensibility.Properties properties = traceableProperties.ComObject;
                try
                {
                    try
                    {
                        // The property wrapper is released in its own finally, before the outer
                        // finally releases the collection, so both COM references are freed even
                        // when reading or converting the value throws.
                        TraceableComObject<VBClassicExtensibility.Property> traceableProperty = m_host.ComService.GetPropertyFromProperties(properties, propertyName);
                        if (traceableProperty != null)
                        {
                            VBClassicExtensibility.Property property = traceableProperty.ComObject;
                            try
                            {
                                object value = property.Value;
                                propertyValue = ConvertPropertyValue<T>(value);
                            }
                            finally
                            {
                                traceableProperty.Release();
                                traceableProperty = null;
                                property = null;
                            }
                        }
                    }
                    catch (OutOfMemoryException)
                    {
                    }
                    catch (NotSupportedException)
                    {
                    }
                }
                finally
                {
                    traceableProperties.Release();
                    traceableProperties = null;
                    properties = null;
                }
            }
            return propertyValue;
        }

        /// <summary>
        /// Converts the value to the member's declared type with TransformValue before assigning
        /// it. Any parsing or COM error propagates to the public overload, which turns it into a
        /// PropertyValueAssignationException. A property that cannot be found is skipped silently.
        /// </summary>
        private void SetPropertyValue(string propertyName, object value)
        {
            TraceableComObject<VBClassicExtensibility.Properties> traceableProperties = GetProperties();
            if (traceableProperties != null)
            {
                VBClassicExtensibility.Properties properties = traceableProperties.ComObject;
                try
                {
                    TraceableComObject<VBClassicExtensibility.Property> traceableProperty = m_host.ComService.GetPropertyFromProperties(properties, propertyName);
                    if (traceableProperty != null)
                    {
                        VBClassicExtensibility.Property property = traceableProperty.ComObject;
                        try
                        {
                            object transformedValue = TransformValue(propertyName, value);
                            property.Value = transformedValue;
                        }
                        finally
                        {
                            traceableProperty.Release();
                            traceableProperty = null;
                            property = null;
                        }
                    }
                }
                finally
                {
                    traceableProperties.Release();
                    traceableProperties = null;
                    properties = null;
                }
            }
        }

        /// <summary>
        /// Checks only that the name resolves in the Properties collection. Used as the browsable
        /// fallback when no TypeEx description of the type is available.
        /// </summary>
        private bool HasProperty(string propertyName)
        {
            bool hasProperty = false;
            TraceableComObject<VBClassicExtensibility.Properties> traceableProperties = GetProperties();
            if (traceableProperties != null)
            {
                VBClassicExtensibility.Properties properties = traceableProperties.ComObject;
                try
                {
                    TraceableComObject<VBClassicExtensibility.Property> traceableProperty = m_host.ComService.GetPropertyFromProperties(properties, propertyName);
                    if (traceableProperty != null)
                    {
                        hasProperty = true;
                        traceableProperty.Release();
                        traceableProperty = null;
                    }
                }
                finally
                {
                    traceableProperties.Release();
                    traceableProperties = null;
                    properties = null;
                }
            }
            return hasProperty;
        }

        /// <summary>
        /// Controls expose their Properties directly. A form's properties come from its file
        /// component, and the file wrapper is released once the Properties wrapper has been
        /// obtained. Callers own the returned wrapper and must release it.
        /// </summary>
        private TraceableComObject<VBClassicExtensibility.Properties> GetProperties()
        {
            TraceableComObject<VBClassicExtensibility.Properties> traceableProperties = null;
            if (m_control != null)
            {
                traceableProperties = m_host.ComService.GetPropertiesFromControl(m_control);
            }
            else if (m_form != null)
            {
                TraceableComObject<VBComponent> traceableFile = m_host.ComService.GetFileFromForm(m_form);
                if (traceableFile != null)
                {
                    VBComponent file = traceableFile.ComObject;
                    try
                    {
                        traceableProperties = m_host.ComService.GetPropertiesFromFile(file);
                    }
                    finally
                    {
                        traceableFile.Release();
                        traceableFile = null;
                        file = null;
                    }
                }
            }
            return traceableProperties;
        }

        /// <summary>
        /// The contained-controls collection is 1-based, so the loop runs from Count down to 1.
        /// Each child gets this instance as its known parent. Children whose type reports as a
        /// non-visual component are disposed and left out.
        /// </summary>
        private List<IComponent> GetComponentsFromControl()
        {
            List<IComponent> components = new List<IComponent>();
            TraceableComObject<ContainedVBControls> traceableContainedControls = m_host.ComService.GetContainedControlsFromControl(m_control);
            if (traceableContainedControls != null)
            {
                ContainedVBControls containedControls = traceableContainedControls.ComObject;
                try
                {
                    int count = containedControls.Count;
                    if (count > 0)
                    {
                        for (int controlIndex = count; controlIndex >= 1; controlIndex--)
                        {
                            TraceableComObject<VBControl> traceableControl = m_host.ComService.GetControlFromContainedControls(containedControls, controlIndex);
                            if (traceableControl != null)
                            {
                                bool isControl = false;
                                ComponentEx childComponentEx = null;
                                ComponentEx candidateComponentEx = null;
                                try
                                {
                                    // If the constructor or IsControl throws, candidateComponentEx
                                    // is still set and the finally block disposes it. Moving the
                                    // reference to childComponentEx first stops a wrapper that is
                                    // being kept from being disposed.
                                    candidateComponentEx = new ComponentEx(m_registry, m_host, traceableControl, m_designerHost, this);
                                    isControl = candidateComponentEx.IsControl();
                                    childComponentEx = candidateComponentEx;
                                    candidateComponentEx = null;
                                }
                                finally
                                {
                                    if (candidateComponentEx != null)
                                    {
                                        candidateComponentEx.Dispose();
                                        candidateComponentEx = null;
                                    }
                                }
                                if (childComponentEx != null)
                                {
                                    if (!isControl)
                                    {
                                        childComponentEx.Dispose();
                                        childComponentEx = null;
                                    }
                                    else
                                    {
                                        components.Add(childComponentEx);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    traceableContainedControls.Release();
                    traceableContainedControls = null;
                    containedControls = null;
                }
            }
            return components;
        }

        /// <summary>
        /// The form's control collection holds every control on the form at any depth. This keeps
        /// only those whose container's Name equals the form's Name, so controls inside frames or
        /// picture boxes are left out.
        /// </summary>
        private List<IComponent> GetComponentsFromForm()
        {
            List<IComponent> components = new List<IComponent>();
            TraceableComObject<VBControls> traceableControls = m_host.ComService.GetControlsFromForm(m_form);
            if (traceableControls != null)
            {
                VBControls controls = traceableControls.ComObject;
                try
                {
                    string formName = Name;
                    int count = controls.Count;
                    if (count > 0)
                    {
                        for (int controlIndex = count; controlIndex >= 1; controlIndex--)
                        {
                            TraceableComObject<VBControl> traceableControl = m_host.ComService.GetControlFromControls(controls, controlIndex);
                            if (traceableControl != null)
                            {
                                bool isControl = false;
                                string parentName = "";
                                ComponentEx childComponentEx = null;
                                ComponentEx candidateComponentEx = null;
                                try
                                {
                                    candidateComponentEx = new ComponentEx(m_registry, m_host, traceableControl, m_designerHost, null);
                                    isControl = candidateComponentEx.IsControl();
                                    // The child is created without a known parent, so this line
                                    // resolves its container through the COM service and reads its
                                    // Name for the direct-child test below.
                                    parentName = candidateComponentEx.Parent.Name;
                                    childComponentEx = candidateComponentEx;
                                    candidateComponentEx = null;
                                }
                                finally
                                {
                                    if (candidateComponentEx != null)
                                    {
                                        candidateComponentEx.Dispose();
                                        candidateComponentEx = null;
                                    }
                                }
                                if (childComponentEx != null)
                                {
                                    if (!isControl)
                                    {
                                        childComponentEx.Dispose();
                                        childComponentEx = null;
                                    }
                                    else if (parentName != formName)
                                    {
                                        // Only direct children of the form
                                        childComponentEx.Dispose();
                                        childComponentEx = null;
                                    }
                                    else
                                    {
                                        components.Add(childComponentEx);
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    traceableControls.Release();
                    traceableControls = null;
                    controls = null;
                }
            }
            return components;
        }

        /// <summary>
        /// Needs a non-empty type name and a loaded type library. It returns null when either is
        /// missing, and the Type getter then retries on the next access.
        /// </summary>
        private IType GetTypeInternal()
        {
            IType type = null;
            string typeFullName = TypeFullName;
            if (!string.IsNullOrEmpty(typeFullName))
            {
                IAssembly assembly = GetAssembly();
                if (assembly != null)
                {
                    type = assembly.GetTypeByFullName(typeFullName);
                }
            }
            return type;
        }

        /// <summary>
        /// Only the first ampersand counts, so "&amp;&amp;Save" gives "&amp;" because the second
        /// ampersand follows the first.
        /// </summary>
        private static string GetAccessKeyFromText(string controlText)
        {
            string accessKey = "";
            if (!string.IsNullOrEmpty(controlText))
            {
                int ampersandPosition = controlText.IndexOf("&", StringComparison.Ordinal);
                if (ampersandPosition >= 0 && ampersandPosition < controlText.Length - 1)
                {
                    accessKey = controlText.Substring(ampersandPosition + 1, 1);
                }
            }
            return accessKey;
        }

        /// <summary>
        /// Only controls have a container. Forms and wrappers whose control was cleared return
        /// null. The container gets no known parent of its own, so its Parent is looked up again
        /// when asked for.
        /// </summary>
        private ComponentEx GetParent()
        {
            ComponentEx parentComponentEx = null;
            TraceableComObject<object> parentTraceableComObject = null;
            if (m_control != null)
            {
                parentTraceableComObject = m_host.ComService.GetContainerFromControl(m_control);
                if (parentTraceableComObject != null)
                {
                    parentComponentEx = new ComponentEx(m_registry, m_host, parentTraceableComObject, m_designerHost, null);
                    m_ownedParentTraceableComObject = parentTraceableComObject;
                }
            }
            return parentComponentEx;
        }

        /// <summary>
        /// A control uses its ProgID. A form is mapped from its file component type. Any component
        /// type not listed keeps the empty string, which TypeFullName then caches.
        /// </summary>
        private string GetTypeFullNameInternal()
        {
            string typeFullName = "";
            if (m_control != null)
            {
                typeFullName = m_control.ProgId;
            }
            else if (m_form != null)
            {
                // VB6 ActiveX Control    - 'VB.UserControl
                // VB6 UserControl        - 'VB.UserControl
                // VB6 Form (MSForms.Form)- 'VB.Form
                // VB6 Form (VBForm      )- 'VB.Form
                // VB6 UserDocument       - 'VB.UserDocument
                // VB6 PropertyPage       - 'VB.PropertyPage

                switch (m_form.Parent.Type)
                {
                    case vbext_ComponentType.vbext_ct_MSForm:
                    {
                        typeFullName = "VB.Form";
                    }
                        break;
                    case vbext_ComponentType.vbext_ct_VBForm:
                    {
                        typeFullName = "VB.Form";
                    }
                        break;
                    case vbext_ComponentType.vbext_ct_UserControl:
                    {
                        typeFullName = "VB.UserControl";
                    }
                        break;
                    case vbext_ComponentType.vbext_ct_DocObject:
                    {
                        typeFullName = "VB.UserDocument";
                    }
                        break;
                    case vbext_ComponentType.vbext_ct_PropPage:
                    {
                        typeFullName = "VB.PropertyPage";
                    }
                        break;
                }
            }
            return typeFullName;
        }

        public string Description 
        {
            get { return ""; }
        }

        public AnchorStyles Anchor
        {
            get
            {
                return AnchorStyles.None;
            }
            set
            {
            }
        }

        /// <summary>
        /// Built from the two property reads. If both fail, each reads -1 and the result is -2. For
        /// example Left 120 and Width 1215 give 1335.
        /// </summary>
        public int Right
        {
            get { return Left + Width; }
        }

        public int Bottom
        {
            get { return Top + Height; }
        }

        public int ZOrder
        {
            get
            {
                return 0;
            }
        }
        
        public bool IsStatusBar()
        {
            return IsOfType("MSComctlLib.StatusBar");
        }

        public bool IsSplitter()
        {
            return false;
        }

        public bool IsToolBar()
        {
            return IsOfType("MSComctlLib.Toolbar");
        }

        public bool IsPanel()
        {
            return false;
        }

        public bool IsMonthCalendar()
        {
            return IsOfType("MSComctl2.MonthCalendar");
        }

        public bool IsDateSelector()
        {
            return IsOfType("MSComctl2.DTPicker");
        }

        public bool IsRichTextBox()
        {
            return IsOfType("RichtextLib.RichTextBox");
        }

        public bool IsListView()
        {
            return IsOfType("MSComctlLib.ListView");
        }

        public bool IsTreeView()
        {
            return IsOfType("MSComctlLib.TreeView");
        }

        public bool IsCheckedListBox()
        {
            return false;
        }

        /// <summary>
        /// Matches any type name ending in the exact, case-sensitive text Grid, regardless of
        /// library prefix.
        /// </summary>
        public bool IsGrid()
        {
            bool isGrid = false;
            string typeFullName = TypeFullName;
            if (!string.IsNullOrEmpty(typeFullName))
            {
                if (typeFullName.EndsWith("Grid", StringComparison.Ordinal))
                {
                    isGrid = true;
                }
            }
            return isGrid;
        }

        /// <summary>
        /// Hands out a new DummySite on each access rather than a shared instance.
        /// </summary>
        public ISite Site
        {
            get
            {
                return new DummySite();
            }
        }

        public bool IsLocalizable()
        {
            return false;
        }
       
        private static string GetNamePropertyName()
        {
            return PROPERTY_NAME_NAME;
        }

        private static bool IsComponentWithWritableProperty(string propertyName)
        {
            return true;
        }

        /// <summary>
        /// When the component's type is described by TypeEx, the member must have a getter and be
        /// marked browsable. This means a TabIndex write is skipped for types such as VB.Label that
        /// lack it. Without TypeEx the test falls back to whether the Properties collection has the
        /// name.
        /// </summary>
        private bool IsComponentWithBrowsableProperty(string propertyName)
        {
            bool isComponentWithBrowsableProperty = false;
            TypeEx type = Type as TypeEx;
            if (type == null)
            {
                isComponentWithBrowsableProperty = HasProperty(propertyName);
            }
            else
            {
                // Avoid problems while assigning a value to a property which is general but does not exist in the 
                // specific component type. For instance assign TabIndex = 0 to a VB.Label.
                TypeEx.MemberInfo memberInfo = type.GetMemberInfo(propertyName);
                if (memberInfo != null)
                {
                    TypeEx.MemberKind memberKind = memberInfo.Kind;
                    if ((memberKind & TypeEx.MemberKind.PropertyGet) != 0)
                    {
                        // WriteOnly property does not have IsBrowsable (it cannot be browsed)
                        if (memberInfo.IsBrowsable)
                        {
                            isComponentWithBrowsableProperty = true;
                        }
                    }
                }
            }
            return isComponentWithBrowsableProperty;
        }

        private bool GetIsComponentWithTabIndexProperty()
        {
            bool isComponentWithTabIndexProperty = false;

            isComponentWithTabIndexProperty = IsComponentWithBrowsableProperty("TabIndex");

            return isComponentWithTabIndexProperty;
        }

        public bool IsWorkflowActivity()
        {
            return false;
        }

        /// <summary>
        /// Reads return -1 when the value cannot be read or converted. Writes go through the public
        /// SetPropertyValue overload, so a failed write throws PropertyValueAssignationException.
        /// </summary>
        public int Left
        {
            get
            {
                int left = -1;
                try
                {
                    left = this.GetPropertyValue<int>(PROPERTY_NAME_LEFT);
                }
                catch
                {
                }
                return left;
            }
            set
            {
                SetPropertyValue(PROPERTY_NAME_LEFT, value, CultureInfo.InvariantCulture);
            }
        }

        public int Top
        {
            get
            {
                int top = -1;
                try
                {
                    top = this.GetPropertyValue<int>(PROPERTY_NAME_TOP);
                }
                catch
                {
                }
                return top;
            }
            set
            {
                SetPropertyValue(PROPERTY_NAME_TOP, value, CultureInfo.InvariantCulture);
            }
        }

        public int Width
        {
            get
            {
                int width = -1;
                try
                {
                    width = this.GetPropertyValue<int>(PROPERTY_NAME_WIDTH);
                }
                catch
                {
                }
                return width;
            }
            set
            {
                SetPropertyValue(PROPERTY_NAME_WIDTH, value, CultureInfo.InvariantCulture);
            }
        }

        public int Height
        {
            get
            {
                int height = -1;
                try
                {
                    height = this.GetPropertyValue<int>(PROPERTY_NAME_HEIGHT);
                }
                catch
                {
                }
                return height;
            }
            set
            {
                SetPropertyValue(PROPERTY_NAME_HEIGHT, value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Only forms are searched, and only their direct child controls, in the order
        /// GetComponentsFromForm returns them. The first command button whose property reads as a
        /// boolean equal to the requested value wins. Values that are not booleans are skipped.
        /// </summary>
        private IComponent GetButtonWithPropertyValue(string propertyName, bool propertyValue)
        {
            IComponent button = null;
            if (IsForm())
            {
                List<IComponent> componentEx = this.Components;
                if (componentEx != null)
                {
                    foreach (IComponent candidate in componentEx)
                    {
                        if (candidate.IsButton())
                        {
                            object propertyValueAsObject = candidate.GetPropertyValue(propertyName);
                            if (propertyValueAsObject is bool)
                            {
                                bool propertyValueAsBoolean = (bool)propertyValueAsObject;
                                if (propertyValueAsBoolean == propertyValue)
                                {
                                    button = candidate;
                                    break;
                                }
                            }
                        }
                    }
                    // Only the button found is handed out, so every other wrapper made for the
                    // search is released.
                    foreach (IComponent candidate in componentEx)
                    {
                        if (candidate != button)
                            candidate.Dispose();
                    }
                }
            }
            return button;
        }

        /// <summary>
        /// In VB the default button is the one with Default set to True, and the cancel button is
        /// the one with Cancel set to True.
        /// </summary>
        public IComponent AcceptButton
        {
            get
            {
                return GetButtonWithPropertyValue("Default", true);
            }
        }

        public IComponent CancelButton
        {
            get
            {
                return GetButtonWithPropertyValue("Cancel", true);
            }
        }

        /// <summary>
        /// Reads VB's boolean RightToLeft and maps it to the Windows Forms enum. A failed read
        /// gives No.
        /// </summary>
        public RightToLeft RightToLeft
        {
            get
            {
                RightToLeft result;
                // VB6 property
                bool rightToLeft = false;
                result = RightToLeft.No;

                try
                {
                    rightToLeft = this.GetPropertyValue<bool>(PROPERTY_NAME_RIGHT_TO_LEFT);
                }
                catch
                {
                }

                if (rightToLeft)
                {
                    result = RightToLeft.Yes;
                }
                return result;
            }
        }

        /// <summary>
        /// For a control with a non-empty name, the Index is read and appended whenever it is zero
        /// or more. For example Command1 with Index 2 becomes Command1(2). Forms never get an
        /// index. A null Name becomes an empty string.
        /// </summary>
        private string GetNameInternal()
        {
            string result;
            // VB6 property
            string componentNameOriginal = this.GetPropertyValue<string>(PROPERTY_NAME_NAME);

            if (componentNameOriginal == null)
            {
                componentNameOriginal = "";
            }

            string componentName = componentNameOriginal;
            if (m_control != null)
            {
                // Controls in a control array share the same name and the Index differentiates them,
                // so the index is appended to the name when it is a control.
                if (!string.IsNullOrEmpty(componentName))
                {
                    // VB6 property
                    int index = this.GetPropertyValue<int>(PROPERTY_NAME_INDEX);
                    if (index >= 0)
                    {
                        componentName = GetComponentNameWithIndex(componentName, index);
                    }
                }
            }
            result = componentName;
            return result;
        }
        
        /// <summary>
        /// Looks among the siblings returned by the parent's Components for the one whose TabIndex
        /// is exactly one higher. For example TabIndex 3 finds the sibling with 4. It returns null
        /// when there is no parent, as for a form, or when there is a gap in the numbers.
        /// </summary>
        public IComponent GetNextComponent(IComponent component)
        {
            IComponent nextComponent = null;
            if (component != null)
            {
                IComponent parentComponent = component.Parent;
                if (parentComponent != null)
                {
                    List<IComponent> siblingComponents = parentComponent.Components;
                    if (siblingComponents != null)
                    {
                        int tabIndex = component.TabIndex;
                        foreach (IComponent candidateComponent in siblingComponents)
                        {
                            int candidateTabIndex = candidateComponent.TabIndex;
                            if (candidateTabIndex == tabIndex + 1)
                            {
                                nextComponent = candidateComponent;
                                break;
                            }
                        }
                        // Only the sibling found is handed out, so every other wrapper made for
                        // the search is released.
                        foreach (IComponent candidateComponent in siblingComponents)
                        {
                            if (candidateComponent != nextComponent)
                                candidateComponent.Dispose();
                        }
                    }
                }
            }
            return nextComponent;
        }

        /// <summary>
        /// VB captions are stored in Caption, so Text reads and writes that property. A missing,
        /// null or unreadable caption reads as an empty string.
        /// </summary>
        public string Text
        {
            get
            {
                string text = "";
                try
                {
                    text = this.GetPropertyValue<string>(PROPERTY_NAME_CAPTION);
                }
                catch
                {
                }

                if (string.IsNullOrEmpty(text))
                {
                    text = "";
                }
                return text;
            }
            set
            {
                SetPropertyValue(PROPERTY_NAME_CAPTION, value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Reads -1 when there is no wrapped object, no browsable TabIndex, or the read throws.
        /// Writes are skipped silently in the first two cases.
        /// </summary>
        public int TabIndex
        {
            get
            {
                int tabIndex = -1;
                if (m_componentObject != null)
                {
                    if (IsComponentWithTabIndexProperty())
                    {
                        try
                        {
                            tabIndex = this.GetPropertyValue<int>("TabIndex");
                        }
                        catch
                        {
                        }
                    }
                }
                return tabIndex;
            }
            set
            {
                if (m_componentObject != null)
                {
                    if (IsComponentWithWritableTabIndexProperty())
                    {
                        SetPropertyValue("TabIndex", value, CultureInfo.InvariantCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a display value into the type the COM property expects, using the member's
        /// declared return type. When the type or member cannot be resolved, the value passes
        /// through unchanged.
        /// </summary>
        private object TransformValue(string propertyName, object originalValue)
        {
            object transformedValue = originalValue;
            IType type = Type;
            if (type == null)
            {
                return transformedValue;
            }
            
            IType memberType = type.GetMemberReturnType(propertyName, "");
            if (memberType == null)
            {
                return transformedValue;
            }
            string originalValueAsString = "";
            if (originalValue != null)
            {
                originalValueAsString = originalValue.ToString();
            }
            // Enum members are matched by their item text and stored as a short. For example
            // "vbCenter" finds value 2 and assigns (short)2. Text that matches no item is left as
            // given.
            if (memberType.Kind == TypeKind.TypeKindEnum)
            {
                List<EnumValueItem> enumValueItems = memberType.GetEnumValueItems(RemoveTypeNameFromEnumItemText.No);
                if (enumValueItems != null)
                {
                    foreach (EnumValueItem enumValueItem in enumValueItems)
                    {
                        if (enumValueItem.Text == originalValueAsString)
                        {
                            string valueAsString = enumValueItem.Value.ToString();

                            // Enum vbAlignment
                            //     vbLeftJustify  = 0
                            //     vbRightJustify = 1
                            //     vbCenter       = 2
                            // End Enum
                            transformedValue = short.Parse(valueAsString, CultureInfo.InvariantCulture);
                            break;
                        }
                    }
                }
            }
            else if (memberType.FullName == "stdole.OLE_COLOR" || 
                     memberType.FullName == "MSForms.OLE_COLOR")
            {
                // The OLE_COLOR data type is used for color values. The color can be stored as either an RGB value or as a system color.
                // If the high-order bit is set, the color is a system color, otherwise it acts as a normal RGB value.
                IColor color = m_host.GetColorFromName(originalValueAsString);
                // When the host cannot resolve the color name, the original value is passed on
                // unchanged.
                if (color != null)
                {
                    transformedValue = color.Value;
                }
            }
            else
            {
                // Parsing uses the value's string form and the invariant culture, so "1.5" parses
                // as 1.5 for a Single in every locale. A bad string throws, and the public
                // SetPropertyValue reports it. Types not listed, such as strings, pass through.
                switch (memberType.TypeCode)
                {
                    case System.TypeCode.Boolean:
                        transformedValue = bool.Parse(originalValueAsString);
                        break;
                    case System.TypeCode.Int16:
                        transformedValue = short.Parse(originalValueAsString, CultureInfo.InvariantCulture);
                        break;
                    case System.TypeCode.Int32:
                        transformedValue = int.Parse(originalValueAsString, CultureInfo.InvariantCulture);
                        break;
                    case System.TypeCode.Single:
                        transformedValue = float.Parse(originalValueAsString, CultureInfo.InvariantCulture);
                        break;
                    case System.TypeCode.Double:
                        transformedValue = double.Parse(originalValueAsString, CultureInfo.InvariantCulture);
                        break;
                }
            }
            return transformedValue;
        }

        /// <summary>
        /// Catches any failure from the private setter and rethrows it as
        /// PropertyValueAssignationException. The message includes the component's current Name and
        /// the original exception's message as the cause.
        /// </summary>
        public void SetPropertyValue(string propertyName, object value, CultureInfo culture)
        {
            bool isDone = true;
            string cause = "";
            try
            {
                SetPropertyValue(propertyName, value);
            }
            catch (Exception exception)
            {
                isDone = false;
                cause = exception.Message;
            }
            if (!isDone)
            {
                ThrowAssignationFailedError(Name, propertyName, value, cause);
            }
        }

        /// <summary>
        /// Tries the built-in icon for known designer and intrinsic types first, then the toolbox
        /// bitmap from the type library, and finally the generic control icon. The result is
        /// therefore never null when the host supplies that icon.
        /// </summary>
        public Image GetImage(ThemeKind themeKind)
        {
            Image image = null;
            string typeFullName = TypeFullName;
            if (!string.IsNullOrEmpty(typeFullName))
            {
                image = GetImageOfKnownControl(typeFullName);
                if (image == null)
                {
                    image = GetImageOfActiveXControl(typeFullName);
                }
            }
            // For all other cases show a generic icon indistinctively if it was found in the project or not.
            if (image == null)
            {
                image = m_host.GetSmallImage(SmallImageIndex.ControlGeneric);
            }
            return image;
        }

        /// <summary>
        /// Scans the library's class types for an exact full-name match and asks the registry for
        /// the 16-pixel toolbox bitmap by the type's GUID. It stops at the first bitmap found.
        /// </summary>
        private Bitmap GetBitmapFromAssembly(IAssembly assembly, string componentTypeFullName)
        {
            Bitmap bitmap = null;
            List<IType> types = assembly.GetTypes(AssemblyTypeKind.Class);
            if (types != null)
            {
                foreach (IType type in types)
                {
                    if (type.Kind == TypeKind.TypeKindClass)
                    {
                        if (type.FullName == componentTypeFullName)
                        {
                            bitmap = NativeMethods.GetToolboxBitmap16(m_registry, type.TypeGuid);
                            if (bitmap != null)
                            {
                                break;
                            }
                        }
                    }
                }
            }
            return bitmap;
        }

        /// <summary>
        /// Takes the library name from the text before the first dot of the type name. For example
        /// "MSComctlLib.ListView" gives "MSComctlLib". It loads the matching compiled project
        /// reference and then disposes every reference in the list.
        /// </summary>
        private IAssembly GetAssembly()
        {
            if (m_assembly == null)
            {
                string typeFullName = TypeFullName;
                if (!string.IsNullOrEmpty(typeFullName))
                {
                    string assemblyNameFromTypeFullName = StringLibrary.GetStringBeforeFirstOccurrenceOfString(typeFullName, ".", ReturnExpressionIfDelimiterNotFound.No, IgnoreCase.No);

                    if (!string.IsNullOrEmpty(assemblyNameFromTypeFullName))
                    {
                        IProject project = m_designerHost.ProjectItem.ContainingProject;

                        ReadOnlyCollection<IReference> references = project.References;
                        if (references != null)
                        {
                            IReference reference = FindCompiledReference(references, assemblyNameFromTypeFullName);
                            if (reference != null)
                            {
                                // The assembly is loaded before the loop below disposes the
                                // references, which includes the matched one.
                                m_assembly = reference.LoadAssembly();
                            }

                            foreach (IReference projectReference in references)
                            {
                                projectReference.Dispose();
                            }
                            references = null;
                        }
                    }
                }
            }
            return m_assembly;
        }

        private Image GetImageOfActiveXControl(string componentTypeFullName)
        {
            Image image = null;

            IAssembly assembly = GetAssembly();
            if (assembly != null)
            {
                image = GetBitmapFromAssembly(assembly, componentTypeFullName);
            }
            return image;
        }

        /// <summary>
        /// Covers the designer types and VB intrinsic controls plus two MSForms types. Anything
        /// else returns null so GetImage can try the type library next.
        /// </summary>
        private Image GetImageOfKnownControl(string componentTypeFullName)
        {
            Image image = null;
            switch (componentTypeFullName)
            {
                case "VB.Form":
                case "MSForms.UserForm":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.DesignerForm);
                }
                    break;
                case "VB.UserControl":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.DesignerUserControl);
                }
                    break;
                case "VB.UserDocument":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.DesignerUserDocument);
                }
                    break;
                case "VB.PropertyPage":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.DesignerPropertyPage);
                }
                    break;
                case "VB.CheckBox":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlCheckBox);
                }
                    break;
                case "VB.ComboBox":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlComboBox);
                }
                    break;
                case "VB.CommandButton":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlCommandButton);
                }
                    break;
                case "VB.Data":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlData);
                }
                    break;
                case "VB.DirListBox":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlDirListBox);
                }
                    break;
                case "VB.DriveListBox":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlDriveListBox);
                }
                    break;
                case "VB.FileListBox":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlFileListBox);
                }
                    break;
                case "VB.Frame":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlFrame);
                }
                    break;
                case "VB.HScrollBar":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlHScrollBar);
                }
                    break;
                case "VB.Image":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlImage);
                }
                    break;
                case "VB.Label":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlLabel);
                }
                    break;
                case "VB.Line":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlLine);
                }
                    break;
                case "VB.ListBox":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlListBox);
                }
                    break;
                case "VB.OLE":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlOle);
                }
                    break;
                case "VB.OptionButton":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlOptionButton);
                }
                    break;
                case "VB.PictureBox":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlPictureBox);
                }
                    break;
                case "VB.Shape":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlShape);
                }
                    break;
                case "VB.TextBox":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlTextBox);
                }
                    break;
                case "VB.Timer":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlTimer);
                }
                    break;
                case "VB.VScrollBar":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlVScrollBar);
                }
                    break;
                case "MSForms.Tab":
                case "MSForms.Page":
                {
                    image = m_host.GetSmallImage(SmallImageIndex.ControlTabPage);
                }
                    break;
            }
            return image;
        }

        public bool IsValid()
        {
            return true;
        }

        /// <summary>
        /// Gives the default name prefix for intrinsic controls, for example "Command" for
        /// VB.CommandButton. Other types fall back to a short name that StringLibrary derives from
        /// the full type name.
        /// </summary>
        public string DefaultNameTag
        {
            get
            {
                string defaultNameTag = "";
                string typeFullName = TypeFullName;
                switch (typeFullName)
                {
                    case "VB.CheckBox":
                    {
                        defaultNameTag = "Check";
                    }
                        break;
                    case "VB.ComboBox":
                    {
                        defaultNameTag = "Combo";
                    }
                        break;
                    case "VB.CommandButton":
                    {
                        defaultNameTag = "Command";
                    }
                        break;
                    case "VB.DirListBox":
                    {
                        defaultNameTag = "Dir";
                    }
                        break;
                    case "VB.DriveListBox":
                    {
                        defaultNameTag = "Drive";
                    }
                        break;
                    case "VB.FileListBox":
                    {
                        defaultNameTag = "File";
                    }
                        break;
                    case "VB.HScrollBar":
                    {
                        defaultNameTag = "HScroll";
                    }
                        break;
                    case "VB.ListBox":
                    {
                        defaultNameTag = "List";
                    }
                        break;
                    case "VB.OptionButton":
                    {
                        defaultNameTag = "Option";
                    }
                        break;
                    case "VB.PictureBox":
                    {
                        defaultNameTag = "Picture";
                    }
                        break;
                    case "VB.TextBox":
                    {
                        defaultNameTag = "Text";
                    }
                        break;
                    case "VB.VScrollBar":
                    {
                        defaultNameTag = "VScroll";
                    }
                        break;
                    default:
                    {
                        defaultNameTag = StringLibrary.GetShortNameFromFullName(typeFullName, Languages.VisualBasic6);
                    }
                        break;
                }
                return defaultNameTag;
            }
        }

        private static List<IComponent> GetAssociatedComponentExs()
        {
            return null;
        }

        /// <summary>
        /// A component counts as a control unless its resolved type reports itself as a component.
        /// When the type cannot be resolved, it is treated as a control.
        /// </summary>
        public bool IsControl()
        {
            bool isControl = true;
            IType type = Type;
            if (type != null)
            {
                if (type.IsComponent(ExcludeNotDraggableFromToolBox.No))
                {
                    isControl = false;
                }
            }
            return isControl;
        }

        private static string GetTextPropertyName()
        {
            return PROPERTY_NAME_CAPTION;
        }

        public Size Size
        {
            get
            {
                return new Size(Width, Height);
            }
        }

        /// <summary>
        /// Uses VB's ScaleWidth and ScaleHeight. If the reads fail it falls back to Width and
        /// Height. If only the second read fails, the width comes from ScaleWidth and the height
        /// from Height.
        /// </summary>
        public Size ClientSize
        {
            get
            {
                Size clientSize;
                int scaleWidth = Width;
                int scaleHeight = Height;

                // VB6 properties
                try
                {
                    scaleWidth = this.GetPropertyValue<int>(PROPERTY_NAME_SCALE_WIDTH);
                    scaleHeight = this.GetPropertyValue<int>(PROPERTY_NAME_SCALE_HEIGHT);
                }
                catch
                {
                }

                clientSize = new Size(scaleWidth, scaleHeight);
                return clientSize;
            }
        }

        public Size DefaultSize
        {
            get
            {
                return new Size(0, 0);
            }
        }
        
        /// <summary>
        /// Treats a component as newly created when its name ends in a digit and, for captioned or
        /// text types, the caption or text still equals the name. For example Command1 with caption
        /// Command1 is new. A control-array name such as Command1(0) ends in ")" and is never new.
        /// </summary>
        public bool IsNewComponent()
        {
            bool isNewComponent = false;
            char number = '\0';
            string componentName = Name;
            if (!string.IsNullOrEmpty(componentName))
            {
                number = componentName[componentName.Length - 1];
                if (Char.IsDigit(number))
                {
                    string typeFullName = TypeFullName;
                    switch (typeFullName)
                    {
                        // Note: a component is considered new when its name matches its caption or text,
                        // as VB6 assigns both the same default value when the component is created.
                        case "VB.CheckBox":
                        case "VB.CommandButton":
                        case "VB.Frame":
                        case "VB.Label":
                        case "VB.OptionButton":
                        {
                            string captionOrText = this.GetPropertyValue<string>(PROPERTY_NAME_CAPTION);
                            if (componentName == captionOrText)
                            {
                                isNewComponent = true;
                            }
                            else
                            {
                                isNewComponent = false;
                            }
                        }
                            break;
                        case "VB.TextBox":
                        case "VB.ComboBox":
                        {
                            string captionOrText = this.GetPropertyValue<string>(PROPERTY_NAME_TEXT);
                            if (componentName == captionOrText)
                            {
                                isNewComponent = true;
                            }
                            else
                            {
                                isNewComponent = false;
                            }
                        }
                            break;
                        default:
                            isNewComponent = true;
                            break;
                    }
                }
            }
            return isNewComponent;
        }

        private void SetNameInternal(string componentName)
        {
            SetPropertyValue(PROPERTY_NAME_NAME, componentName, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Compares against the cached TypeFullName with ordinal string equality, so the type name
        /// is read from COM at most once per instance.
        /// </summary>
        private bool IsOfType(string typeFullName)
        {
            bool isOfType = false;
            if (TypeFullName == typeFullName)
            {
                isOfType = true;
            }
            return isOfType;
        }

        /// <summary>
        /// Returns the first compiled reference whose Name matches exactly. References that are not
        /// compiled are skipped even when their name matches.
        /// </summary>
        private static IReference FindCompiledReference(ReadOnlyCollection<IReference> references, string referenceName)
        {
            IReference reference = null;
            if (references != null)
            {
                foreach (IReference candidateReference in references)
                {
                    if (candidateReference.IsCompiled)
                    {
                        if (candidateReference.Name == referenceName)
                        {
                            reference = candidateReference;
                            break;
                        }
                    }
                }
            }
            return reference;
        }

        public bool IsDesignTimeVisible()
        {
            bool isDesigntimeVisible = true;

            return isDesigntimeVisible;
        }

        /// <summary>
        /// Only frames that count as tab pages are reported as not draggable. Every other component
        /// is draggable.
        /// </summary>
        public bool IsDraggableFromToolBox()
        {
            bool isDraggableFromToolBox = true; // Unless declared otherwise...
            // Those component types which can not be dragged and dropped from the VB toolbox
            if (IsTabPage())
            {
                isDraggableFromToolBox = false;
            }
            return isDraggableFromToolBox;
        }

        private string GetAssemblyFullNameInternal()
        {
            string assemblyFullName = "";
            IAssembly assembly = GetAssembly();
            if (assembly != null)
            {
                assemblyFullName = assembly.FullName;
            }
            return assemblyFullName;
        }

        /// <summary>
        /// Uses Convert.ChangeType with the invariant culture. For example a COM short 120 becomes
        /// int 120, and "12" becomes int 12. A null value yields default(T). Values that cannot be
        /// converted throw.
        /// </summary>
        private static T ConvertPropertyValue<T>(object value)
        {
            T convertedPropertyValue = default(T);
            if (value is T)
            {
                convertedPropertyValue = (T)value;
            }
            else if (value != null)
            {
                convertedPropertyValue = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            return convertedPropertyValue;
        }

        public Access Access
        {
            get { return Access.NotAssigned; }
            set { }
        }

        /// <summary>
        /// Appends the index in parentheses using invariant digits. For example ("Text1", 3) gives
        /// "Text1(3)". A negative index returns the name unchanged.
        /// </summary>
        internal static string GetComponentNameWithIndex(string componentNameWithoutIndex, int index)
        {
            string componentName = componentNameWithoutIndex;
            if (index >= 0)
            {
                componentName = componentName + "(" + index.ToString(CultureInfo.InvariantCulture) + ")";
            }
            return componentName;
        }

        #endregion
    }
}
