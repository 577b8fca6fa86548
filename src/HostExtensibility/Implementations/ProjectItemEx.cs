/*
 * Wraps one VB6 IDE component, or a folder that groups the components of one folder type, behind
 * the add-in's project item interfaces. An item is a folder exactly when it has a non-empty folder
 * name. File items reach their VBComponent through the host's COM service, whose
 * TraceableComObject wrappers are released in finally blocks as soon as each call is done. The
 * containing project, parent, parent item and sub-type are resolved lazily and cached in fields,
 * while the key is computed during construction. Property reads, window lookups and root code
 * element building all go through the component, and Dispose releases it together with any project
 * wrapper this item created itself.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    using Properties = VBClassicExtensibility.Properties;

    using System.Diagnostics;

    /// <summary>
    /// Stands for either a file, backed by a VBComponent, or a folder, backed only by a name and a
    /// FolderType.
    /// </summary>
    [DebuggerDisplay("Name = {Name}")]
    internal class ProjectItemEx : IProjectItem, ISolutionItem, IDisposable
    {
        private IOperatingSystem m_operatingSystem;
        private Host m_host;
        /// <summary>
        /// Either supplied by a constructor or resolved on first use by GetContainingProject; only
        /// the second path sets m_mustDisposeContainingProject.
        /// </summary>
        private IProject m_containingProject;
        /// <summary>
        /// Computed in Initialize; the Key getter recomputes it only while it is still empty.
        /// </summary>
        private string m_key;
        /// <summary>
        /// Valid only once m_cachedProjectItemSubType is true; SubType fills both on first read and
        /// nothing resets them.
        /// </summary>
        private ProjectItemSubType m_projectItemSubType = ProjectItemSubType.Unknown;
        /// <summary>
        /// A separate flag lets a null parent be cached too, so GetParent runs at most once per
        /// instance.
        /// </summary>
        private bool m_parentCached;
        private object m_parent;
        /// <summary>
        /// Same scheme as m_parentCached, so GetParentProjectItemEx runs at most once even when it
        /// returns null.
        /// </summary>
        private bool m_parentProjectItemExCached;
        private IProjectItem m_parentProjectItem;
        private bool m_cachedProjectItemSubType;
        /// <summary>
        /// Owns the COM reference; m_file is just its ComObject, and Dispose releases the wrapper
        /// and clears both.
        /// </summary>
        private TraceableComObject<VBComponent> m_traceableComObjectFile;
        private VBComponent m_file;
        /// <summary>
        /// Cached text document, rebuilt by TextDocument when it stops being valid and dropped by
        /// Reload.
        /// </summary>
        private TextDocumentEx m_textDocumentEx;
        /// <summary>
        /// Non-empty only for folder items; IsProjectFolder, GetImageId, GetParent and
        /// GetProjectItems test it to tell folders from files.
        /// </summary>
        private string m_folderName;
        /// <summary>
        /// For folders, the type that GetProjectItems compares with each component's folder type to
        /// decide membership.
        /// </summary>
        private FolderType m_folderType;
        /// <summary>
        /// True when GetContainingProject created the project wrapper, so Dispose must dispose it;
        /// projects passed to a constructor are left to whoever passed them.
        /// </summary>
        private bool m_mustDisposeContainingProject;

        /// <summary>
        /// Coarse classification read by HasText, HasSourceCode and HasDesigner: code-only modules,
        /// files with a visual designer, plain text files and folders; Unknown covers component
        /// types GetFileSubType does not list.
        /// </summary>
        private enum ProjectItemSubType
        {
            Unknown = 0,
            FileWithCode = 1,
            FileWithDesigner = 2,
            FileWithText = 3,
            Folder = 4,
        }

        #region IProjectItem members

        public ISolutionItem AddFolder(string name)
        {
            return null;
        }

        /// <summary>
        /// Compares import with the namespace of each using statement, case-sensitively only when
        /// the language is case-sensitive. UsingStatements is null for these items, so the loop
        /// body never runs and the result is false.
        /// </summary>
        public bool HasUsingStatement(string import)
        {
            var result = false;

            // Vb.net is case insensitive
            var comparisonType = (MultiLangLibrary.IsCaseSensitiveLanguage(Language))
                ? StringComparison.Ordinal
                : StringComparison.OrdinalIgnoreCase;

            // Read once into a local because the property is evaluated anew on each access.
            var usingStatements = UsingStatements;
            if (usingStatements != null)
            {
                foreach (var itemUsing in usingStatements)
                {
                    if (string.Compare(itemUsing.Namespace, import, comparisonType) == 0)
                    {
                        result = true;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Only items that have a full path on disk are checked; folders and components with no
        /// file name report not read-only.
        /// </summary>
        public bool IsReadOnly()
        {
            var result = false;

            var fileName = GetFileName(NameWithPath.WithPath);
            if (!string.IsNullOrEmpty(fileName))
            {
                result = FileLibrary.IsReadOnlyFile(m_operatingSystem.FileSystem, fileName);
            }

            return result;
        }

        /// <summary>
        /// Sets or clears the read-only attribute of the file at the component's full disk path
        /// through the operating system abstraction.
        /// </summary>
        public void SetReadOnly(bool value)
        {
            var fileName = GetFileName(NameWithPath.WithPath);
            m_operatingSystem.FileSystem.SetFileReadOnly(fileName, value);
        }

        /// <summary>
        /// Folders pass whatever kinds are requested; files must satisfy IsFileOfKind.
        /// </summary>
        public bool IsProjectFolderOrFileOfKind(ProjectItemKinds targetProjectItems, ExcludeAutoGeneratedFile excludeAutoGeneratedFile)
        {
            bool result;
            result = false;
            if (IsProjectFolder)
            {
                result = true;
            }
            else if (IsFileOfKind(targetProjectItems, excludeAutoGeneratedFile))
            {
                result = true;
            }

            return result;
        }


        /// <summary>
        /// Tests the requested flags in the order designer, code, text, plain file and stops at the
        /// first that holds. Example: a class module asked for WithDesigner or WithCode fails
        /// HasDesigner, then passes HasSourceCode and returns true, while a form passes on
        /// HasDesigner already. The File flag accepts any item. IsAutoGeneratedFile always returns
        /// false here, so the exclusion branch never rejects an item.
        /// </summary>
        public bool IsFileOfKind(ProjectItemKinds targetProjectItems, ExcludeAutoGeneratedFile excludeAutoGeneratedFile)
        {
            var result = false;

            if (excludeAutoGeneratedFile == ExcludeAutoGeneratedFile.IfIsAutoGenerated && IsAutoGeneratedFile())
            {
            }
            else
            {
                if (!result)
                {
                    if ((targetProjectItems & ProjectItemKinds.WithDesigner) != 0)
                        result = HasDesigner;
                }

                if (!result)
                {
                    if ((targetProjectItems & ProjectItemKinds.WithCode) != 0)
                        result = HasSourceCode;
                }

                if (!result)
                {
                    if ((targetProjectItems & ProjectItemKinds.WithText) != 0)
                        result = HasText;
                }

                if (!result)
                {
                    // Reached only when every earlier requested kind failed; the plain File flag
                    // accepts the item without looking at it.
                    if ((targetProjectItems & ProjectItemKinds.File) != 0)
                        result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// Takes the extension of the bare file name; GetFileName falls back to Name when the
        /// component has no file on disk, and the result stays "" when even that is empty.
        /// </summary>
        public string FileExtension()
        {
            var extension = "";

            string fileName = null;
            fileName = GetFileName(NameWithPath.WithoutPath);
            if (!string.IsNullOrEmpty(fileName))
            {
                extension = PathLibrary.GetExtensionFromPath(fileName);
            }

            return extension;
        }
        /// <summary>
        /// Computed once per instance: folders become Folder and files are classified from their
        /// component type by GetFileSubType. Reload does not clear this cache.
        /// </summary>
        private ProjectItemSubType SubType
        {
            get
            {
                if (!m_cachedProjectItemSubType)
                {
                    if (IsProjectFolder)
                        m_projectItemSubType = ProjectItemSubType.Folder;
                    else
                        m_projectItemSubType = GetFileSubType();
                    m_cachedProjectItemSubType = true;
                }

                return m_projectItemSubType;
            }
        }

        /// <summary>
        /// Compares the extension of Name, not of the disk path, with the default extension for the
        /// fixed VisualBasic6 language, ignoring case.
        /// </summary>
        public bool HasDefaultExtension
        {
            get
            {
                var hasDefaultExtension = false;
                string fileExtension = null;
                string defaultExtension = null;

                fileExtension = PathLibrary.GetExtensionFromPath(Name);
                defaultExtension = MultiLangLibrary.GetDefaultFileExtension(Language);

                if (string.Compare(fileExtension, defaultExtension, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    hasDefaultExtension = true;
                }

                return hasDefaultExtension;
            }
        }

        /// <summary>
        /// Walks the item tree depth-first and stops at the first item whose Saved is false. Only
        /// folders return children from GetProjectItems, so a file returns false at once and a
        /// folder reports whether any of its components is dirty.
        /// </summary>
        public bool HasChildrenProjectItemsNotSaved()
        {
            var hasChildrenProjectItemsNotSaved = false;
            List<IProjectItem> projectItems;

            hasChildrenProjectItemsNotSaved = false;
            projectItems = GetProjectItems(GetRelatedFilesForVsWebProjectItem.Yes);
            if (projectItems != null)
            {
                // The cast to ProjectItemEx matches what GetProjectItems builds for each child.
                foreach (ProjectItemEx projectItem in projectItems)
                {
                    if (!projectItem.Saved)
                    {
                        hasChildrenProjectItemsNotSaved = true;
                    }
                    else
                    {
                        // A saved child can still report unsaved descendants; for a file child
                        // this recursion returns false immediately.
                        hasChildrenProjectItemsNotSaved = projectItem.HasChildrenProjectItemsNotSaved();
                    }

                    if (hasChildrenProjectItemsNotSaved)
                        break;
                }

                // The children were built for this check alone, so each one is released here.
                foreach (ProjectItemEx projectItem in projectItems)
                    projectItem.Dispose();
            }

            return hasChildrenProjectItemsNotSaved;
        }

        /// <summary>
        /// Folders get the "TextFolder" resource string; files get a label chosen from their
        /// component type by GetKindNameInternal, or "" for types it does not list.
        /// </summary>
        public string KindName
        {
            get
            {
                var kindName = "";

                if (IsProjectFolder)
                {
                    kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFolder"));
                }
                else
                {
                    kindName = GetKindNameInternal();
                }

                return kindName;
            }
        }

        /// <summary>
        /// Resolved lazily when no project was given to the constructor. A null result is not
        /// cached, so a failed lookup is retried on the next read.
        /// </summary>
        public IProject ContainingProject
        {
            get
            {
                if (m_containingProject == null)
                {
                    m_containingProject = GetContainingProject();
                }

                return m_containingProject;
            }
        }

        /// <summary>
        /// Files report their parent folder item, folders report the containing project, and
        /// anything else null; the flag caches null results as well.
        /// </summary>
        public object Parent
        {
            get
            {
                if (!m_parentCached)
                {
                    m_parent = GetParent();
                    m_parentCached = true;
                }

                return m_parent;
            }
        }

        /// <summary>
        /// For files this is the folder item that matches the component's folder type; folders have
        /// no parent item and get null.
        /// </summary>
        public IProjectItem ParentProjectItem
        {
            get
            {
                if (!m_parentProjectItemExCached)
                {
                    m_parentProjectItem = GetParentProjectItemEx();
                    m_parentProjectItemExCached = true;
                }

                return m_parentProjectItem;
            }
        }

        // WORKAROUND The following method was added because if VBIDE method _VBProject.Items on an Access project containing a class module it raises an unhandled exception
        // (Bug reported to Microsoft in http://connect.microsoft.com/VisualStudio/feedback/details/484070/definitive-guide-to-building-vba-infrastructure-contains-an-error-with-vbide-of-access,
        // fixed in http://connect.microsoft.com/VisualStudio/feedback/details/557119/clearing-vbproject-references-property-cause-a-ge-fault-in-access-2007-and-2010).
        // In this case Name property returns an empty name and the ParentProjectItem property raises the following exception:
        // System.EntryPointNotFoundException: Unable to find an entry point named 'NumDataRef' in DLL 'VBE7.DLL'. at System.StubHelpers.ILStubClass.IL_STUB(VBComponent)
        // at CalsaFen.ProjectItemEx.GetParent()
        // at CalsaFen.ProjectItemEx._Parent()
        // The method catchs the EntryPointNotFoundException exception and throw an InvalidOperationException.
        [MethodImpl(MethodImplOptions.NoInlining)]  // WORKAROUND: Avoid method inline to avoid to load the MetaDigit assembly when runing on a x64 process
        private IProjectItem GetParentProjectItem()
        {
            IProjectItem parent;

            try
            {
                // Reading the cached property runs GetParentProjectItemEx on first use, which is
                // where the COM entry point failure described above can arise.
                parent = ParentProjectItem;
            }
            catch (EntryPointNotFoundException ex)
            {
                throw new InvalidOperationException(ex.GetType().FullName + " getting parent of project item " + Name
                                                    + " due to cause: " + ex.Message);
            }

            return parent;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]  // WORKAROUND: Avoid method inline to avoid to load the Metadigit assembly when runing on a x64 process
        private bool IsParentProjectItemProjectFolder(IProjectItem parentProjectItem)
        {
            bool isProjectFolder;

            try
            {
                // Isolated in its own non-inlined method for the same reason as
                // GetParentProjectItem.
                isProjectFolder = parentProjectItem.IsProjectFolder;
            }
            catch (EntryPointNotFoundException ex)
            {
                throw new InvalidOperationException(ex.GetType().FullName + " getting if parent of project item " + Name
                                                    + " is a folder due to cause: " + ex.Message);
            }

            return isProjectFolder;
        }

        /// <summary>
        /// Counts ancestors by recursing into each parent's own count. With CountFoldersOnly.Yes
        /// only folder parents add one. Example: a form whose parent is its folder item gets 1 for
        /// that folder plus 0 from the folder, whose own ParentProjectItem is null, giving 1. COM
        /// entry point failures surface as InvalidOperationException naming the item.
        /// </summary>
        public int GetCountOfParentProjectItems(CountFoldersOnly countFoldersOnly)
        {
            var count = 0;
            IProjectItem parentProjectItem;

            try
            {
                // Can raises an InvalidOperationException exception if Name property of current project item is empty, see reason in GetParentProjectItem method (Access projects)
                parentProjectItem = GetParentProjectItem();

                if (parentProjectItem != null)
                {
                    if (countFoldersOnly == CountFoldersOnly.Yes)
                    {
                        var isParentProjectItemProjectFolder = IsParentProjectItemProjectFolder(parentProjectItem);
                        if (isParentProjectItemProjectFolder)
                        {
                            count = 1;
                        }
                    }
                    else
                    {
                        count = 1;
                    }

                    // The parent's count is added even when the parent itself was not counted, so
                    // folder ancestors above a non-folder parent still contribute.
                    count = count + parentProjectItem.GetCountOfParentProjectItems(countFoldersOnly);
                }
            }
            catch (EntryPointNotFoundException ex)
            {
                throw new InvalidOperationException(ex.GetType().FullName + " getting count of parent of project items of project item " + Name
                                                    + " due to cause: " + ex.Message);
            }

            return count;
        }

        /// <summary>
        /// Identical to Key.
        /// </summary>
        public string UniqueName
        {
            get
            {
                var uniqueName = "";
                uniqueName = Key;
                return uniqueName;
            }
        }

        /// <summary>
        /// Key is normally set by Initialize already; an empty value, for example when no
        /// containing project was found then, is retried on each read.
        /// </summary>
        public string Key
        {
            get
            {
                if (string.IsNullOrEmpty(m_key))
                {
                    m_key = GetKey();
                }

                return m_key;
            }
        }

        /// <summary>
        /// Joins the project's key, a CR-LF pair, "File: " and the item's full path, or its Name
        /// when no path is known. Example: project key K and a module saved as D:\p\Module1.bas
        /// give "K\r\nFile: D:\p\Module1.bas", and a folder named Forms gives "K\r\nFile: Forms".
        /// Without a containing project the key is "". Reading ContainingProject here can run
        /// GetContainingProject while the constructor is still executing.
        /// </summary>
        private string GetKey()
        {
            string key = null;
            var result = "";

            string fileName = null;
            IProject containingProject;
            containingProject = ContainingProject;
            if (containingProject != null)
            {
                key = containingProject.Key;
                fileName = GetFileName(NameWithPath.WithPath);
                if (string.IsNullOrEmpty(fileName))
                {
                    fileName = Name;
                }

                result = key + "\r\nFile: " + fileName;
            }

            return result;
        }

        /// <summary>
        /// True only when the parent is an item that is not a folder; files whose parent is a
        /// folder item, and folders, which have no parent item, return false.
        /// </summary>
        public bool IsDependentProjectItem()
        {
            var result = false;
            IProjectItem parentProjectItem;

            parentProjectItem = ParentProjectItem;
            if (parentProjectItem != null)
            {
                if (!parentProjectItem.IsProjectFolder)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// A language other than the enum's default counts as text; only for the default language
        /// does the sub-type decide, and then code, designer and text files all qualify.
        /// </summary>
        public bool HasText
        {
            get
            {
                var result = false;

                if (Language != default(Languages))
                {
                    result = true;
                }
                else
                {
                    switch (SubType)
                    {
                        case ProjectItemSubType.FileWithText:
                        case ProjectItemSubType.FileWithCode:
                        case ProjectItemSubType.FileWithDesigner:
                            result = true;
                            break;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Designer files count as source code too, since forms and other designers carry a code
        /// module.
        /// </summary>
        public bool HasSourceCode
        {
            get
            {
                var result = false;

                switch (SubType)
                {
                    case ProjectItemSubType.FileWithCode:
                    case ProjectItemSubType.FileWithDesigner:
                        result = true;
                        break;
                }

                return result;
            }
        }

        /// <summary>
        /// True only for the designer sub-type; code-only modules and folders return false.
        /// </summary>
        public bool HasDesigner
        {
            get
            {
                var result = false;
                switch (SubType)
                {
                    case ProjectItemSubType.FileWithDesigner:
                        result = true;
                        break;
                }

                return result;
            }
        }

        #endregion

        #region Construction

        /// <summary>
        /// Wraps a component whose project is already known; that project is never disposed by this
        /// item.
        /// </summary>
        public ProjectItemEx(IOperatingSystem operatingSystem, Host host, TraceableComObject<VBComponent> traceableComObjectFile, IProject containingProject)
        {
            Initialize(operatingSystem, host, traceableComObjectFile, "", FolderType.Unknown, containingProject);
        }

        /// <summary>
        /// Wraps a component alone. Because Initialize computes the key, the project is resolved
        /// during construction through the COM parent chain and is then owned and disposed by this
        /// item.
        /// </summary>
        public ProjectItemEx(IOperatingSystem operatingSystem, Host host, TraceableComObject<VBComponent> traceableComObjectFile)
        {
            Initialize(operatingSystem, host, traceableComObjectFile, "", FolderType.Unknown, null);
        }

        /// <summary>
        /// Builds a folder item with no COM component; folderName must be non-empty for the item to
        /// behave as a folder anywhere in this class.
        /// </summary>
        public ProjectItemEx(IOperatingSystem operatingSystem, Host host, string folderName, FolderType folderType, IProject containingProject)
        {
            Initialize(operatingSystem, host, null, folderName, folderType, containingProject);
        }

        /// <summary>
        /// All fields are set before GetKey, because the key reads ContainingProject, Name and the
        /// file path, which depend on them.
        /// </summary>
        private void Initialize(IOperatingSystem operatingSystem, Host host, TraceableComObject<VBComponent> traceableComObjectFile, string folderName, FolderType folderType,
            IProject containingProject)
        {
            m_operatingSystem = operatingSystem;
            m_host = host;
            m_traceableComObjectFile = traceableComObjectFile;
            if (traceableComObjectFile != null)
                m_file = traceableComObjectFile.ComObject;
            m_folderName = folderName;
            m_folderType = folderType;
            m_containingProject = containingProject;
            m_key = GetKey();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Raw component, still owned by this item; it reads null after Dispose and for folders.
        /// </summary>
        internal object Object => m_file;
        #endregion

        #region Methods
        /// <summary>
        /// Asks the COM service for the component's VBComponents collection, then for that
        /// collection's parent VBProject, releasing the collection in the finally block whatever
        /// happens. The found project is wrapped in a new ProjectEx owned by this item. If the
        /// project is not locked and does not list an item with this Name, the other projects of
        /// the solution are searched, and on a hit the first wrapper is disposed and replaced.
        /// </summary>
        private IProject GetContainingProject()
        {
            TraceableComObject<VBComponents> tcoFiles = null;
            TraceableComObject<VBProject> tcoParent = null;
            VBComponents files = null;
            IProject result = null;
            IProject projectContainingFile = null;

            tcoFiles = m_host.ComService.GetFilesFromFile(m_file);
            try
            {
                files = tcoFiles.ComObject;
                tcoParent = m_host.ComService.GetParentFromFiles(files);
            }
            finally
            {
                tcoFiles.Release();
                tcoFiles = null;
                files = null;
            }
            if (tcoParent != null)
            {
                m_mustDisposeContainingProject = true;
                result = new ProjectEx(m_operatingSystem, m_host, tcoParent);
                if (ProjectEx.IsProjectLocked(m_host, tcoParent.ComObject))
                {
                    // If project is locked don't call result.GetFiles, it can freeze VBE for very long time (Changed homepage in a VB6 standard project
                    // and then open CalsaFen2 Options form freezes VBE for 13 minutes and 51 seconds). TcoFiles and files have been released.
                }
                else
                {
                    // A missing item by this name is the sign that the parent returned by the COM
                    // layer is the wrong project.
                    if (result.GetProjectItemByName(Name) == null)
                    {
                        // WORKAROUND: Sometimes ITypeLib_GetParent gets the parent of a class module as the project that clicks on the
                        // find implementation class (bug reported to Microsoft in http://connect.microsoft.com/VisualStudio/feedback/details/554870/vbide-getparent-of-class-module-return-wrong-project).
                        // Search the project that contains the file and use it
                        projectContainingFile = GetProjectContainingFile(Name, result.Name);
                        // When no other project holds the item, the originally found project is
                        // kept even though it does not list it.
                        if (projectContainingFile != null)
                        {
                            result.Dispose();
                            result = projectContainingFile;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first solution project, skipping the one whose name matches
        /// projectNameToExclude ordinally, that has an item with the given name, or null when none
        /// does.
        /// </summary>
        private IProject GetProjectContainingFile(string projectItemName, string projectNameToExclude)
        {
            SolutionEx solutionEx;
            IProject result = null;

            solutionEx = (SolutionEx) m_host.Solution;
            foreach (var project in solutionEx.Projects)
            {
                if (string.Compare(project.Name, projectNameToExclude, StringComparison.Ordinal) != 0)
                {
                    if (project.GetProjectItemByName(projectItemName) != null)
                    {
                        result = project;
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns null for folders and when the COM call fails; a failure goes to
        /// HandleExceptionInDebugConfiguration instead of propagating. The caller owns the returned
        /// wrapper and must Release it.
        /// </summary>
        private TraceableComObject<Properties> GetProperties()
        {
            TraceableComObject<Properties> result = null;

            if (m_file != null)
            {
                try
                {
                    result = m_host.ComService.GetPropertiesFromFile(m_file);
                }
                catch (Exception ex)
                {
                    // Patch to avoid this exception is sent to Microsoft:
                    // System.Runtime.InteropServices.COMException (0x8000FFFF) at VBIDE.VBComponent._Get__Properties()
                    m_host.HandleExceptionInDebugConfiguration(ex);
                }
            }

            return result;
        }

        /// <summary>
        /// Lists the non-empty property names of the component's Properties collection, which is
        /// indexed from 1 to Count. Each Property wrapper is released inside the loop and the
        /// collection in the outer finally. Folders and failed lookups give an empty list, never
        /// null.
        /// </summary>
        public List<string> PropertyNames
        {
            get
            {
                List<string> propertyNames = new List<string>();
                string propertyName;

                TraceableComObject<Properties> tcoProperties = GetProperties();
                if (tcoProperties != null)
                {
                    Properties properties = tcoProperties.ComObject;
                    try
                    {
                        int i;
                        TraceableComObject<Property> tcoProperty;
                        Property property;

                        int count = properties.Count;

                        for (i = 1; i <= count; i++)
                        {
                            tcoProperty = m_host.ComService.GetPropertyFromProperties(properties, i);
                            if (tcoProperty != null)
                            {
                                property = tcoProperty.ComObject;
                                try
                                {
                                    propertyName = property.Name;
                                    if (!string.IsNullOrEmpty(propertyName))
                                        propertyNames.Add(propertyName);
                                }
                                finally
                                {
                                    tcoProperty.Release();
                                    tcoProperty = null;
                                    property = null;
                                }
                            }
                        }
                    }
                    finally
                    {
                        tcoProperties.Release();
                        tcoProperties = null;
                        properties = null;
                    }
                }

                return propertyNames;
            }
        }

        /// <summary>
        /// Reads one property value, returning null when there are no properties, the name is not
        /// found or the read throws. For designer files it records whether a designer was open
        /// before the read; if one is open afterwards but was not before, CloseDesignerWindow
        /// closes it. Example: reading MDIChild of a form with no open designer that ends with its
        /// designer open closes that designer again.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            object result = null;
            var isOpenedDesigner = false;
            var hadToCloseDesigner = false;

            if (SubType == ProjectItemSubType.FileWithDesigner)
            {
                isOpenedDesigner = true;
                // True when the designer was already open before the read, in which case it is
                // left open afterwards.
                hadToCloseDesigner = m_file.HasOpenDesigner;
            }

            TraceableComObject<Properties> tcoProperties = GetProperties();
            if (tcoProperties != null)
            {
                Properties properties = tcoProperties.ComObject;
                try
                {
                    TraceableComObject<Property> tcoProperty;
                    Property property;

                    // Looks the property up by name; a null wrapper means the component has no
                    // property of that name and the result stays null.
                    tcoProperty = m_host.ComService.GetPropertyFromProperties(properties, propertyName);
                    if (tcoProperty != null)
                    {
                        property = tcoProperty.ComObject;
                        try
                        {
                            try
                            {
                                result = property.Value;
                            }
                            catch (NotSupportedException)
                            {
                                // Occurs when accessing the Name property of a form or VB script control
                            }
                            catch (COMException)
                            {
                                // Access the PageVisible property of a TabStrip (com control) generates this exception
                            }
                            catch (Exception ex)
                            {
                                // Patch to avoid this exception is sent to Microsoft:
                                // System.Runtime.InteropServices.COMException (0x8000FFFF) at VBIDE.Properties.Item(Object)
                                m_host.HandleExceptionInDebugConfiguration(ex);
                            }
                        }
                        finally
                        {
                            tcoProperty.Release();
                            tcoProperty = null;
                            property = null;
                        }
                    }
                }
                finally
                {
                    tcoProperties.Release();
                    tcoProperties = null;
                    properties = null;

                    // Runs in the finally so the designer is also closed when the read fails; it
                    // is skipped entirely when no Properties collection was obtained.
                    if (isOpenedDesigner && !hadToCloseDesigner)
                    {
                        if (m_file.HasOpenDesigner)
                            CloseDesignerWindow();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Closes the component's designer window when the COM service returns one, releasing the
        /// window wrapper even if Close throws.
        /// </summary>
        private void CloseDesignerWindow()
        {
            TraceableComObject<Window> tcoWindow = null;
            Window window = null;

            tcoWindow = m_host.ComService.GetDesignerWindowFromFile(m_file);
            if (tcoWindow != null)
            {
                window = tcoWindow.ComObject;
                try
                {
                    window.Close();
                }
                finally
                {
                    tcoWindow.Release();
                    tcoWindow = null;
                    window = null;
                }
            }
        }

        /// <summary>
        /// Writes one property when both the collection and the named property are found. A failed
        /// write goes to HandleExceptionInDebugConfiguration and is not rethrown, so callers get no
        /// error, and unlike GetPropertyValue no designer is closed afterwards.
        /// </summary>
        public void SetPropertyValue(string propertyName, object value)
        {
            TraceableComObject<Properties> tcoProperties = GetProperties();
            if (tcoProperties != null)
            {
                Properties properties = tcoProperties.ComObject;
                try
                {

                    TraceableComObject<Property> tcoProperty;
                    Property property;

                    tcoProperty = m_host.ComService.GetPropertyFromProperties(properties, propertyName);
                    if (tcoProperty != null)
                    {
                        property = tcoProperty.ComObject;
                        try
                        {
                            try
                            {
                                property.Value = value;
                            }
                            catch (Exception ex)
                            {
                                m_host.HandleExceptionInDebugConfiguration(ex);
                            }
                        }
                        finally
                        {
                            tcoProperty.Release();
                            tcoProperty = null;
                            property = null;
                        }
                    }
                }
                finally
                {
                    tcoProperties.Release();
                    tcoProperties = null;
                    properties = null;
                }
            }
        }

        public IProjectItem AddProjectItem(string projectItemTemplateFileFullName, string projectItemFileName)
        {
            return null;
        }

        /// <summary>
        /// Removes this component from the containing project's VBComponents collection.
        /// ContainingProject must be a ProjectEx wrapping a VBProject, or the casts throw. This
        /// item keeps its own component reference until Dispose.
        /// </summary>
        public void Delete()
        {
            ProjectEx projectEx;
            VBProject project;
            TraceableComObject<VBComponents> tcoFiles = null;
            VBComponents files = null;

            projectEx = (ProjectEx) ContainingProject;
            project = (VBProject) projectEx.Object;
            tcoFiles = ProjectEx.GetProjectItems(m_host, project);
            if (tcoFiles != null)
            {
                files = tcoFiles.ComObject;
                try
                {
                    files.Remove(m_file);
                }
                finally
                {
                    tcoFiles.Release();
                    tcoFiles = null;
                    files = null;
                }
            }
        }

        /// <summary>
        /// Folders report their folder name; files report the component name, with non-critical
        /// exceptions swallowed so the name then reads as "".
        /// </summary>
        public string Name
        {
            get
            {
                string name;


                name = "";
                if (m_file == null)
                {
                    name = m_folderName;
                }
                else
                {
                    try
                    {
                        name = m_file.Name;
                    }
                    catch (Exception ex)
                    {
                        if (MiscellaneaLibrary.IsCriticalException(ex))
                        {
                            throw;
                        }
                    }
                }

                return name;
            }
            // Renames the component; for folders the value is ignored.
            set
            {
                if (m_file == null)
                {
                }
                else
                {
                    m_file.Name = value;
                }
            }
        }

        /// <summary>
        /// Folders get the open or closed project folder icon by state and null for any other
        /// state; files get an icon chosen from their component type.
        /// </summary>
        public object GetImageId(FolderState folderState, ThemeKind themeKind)
        {
            object result = null;

            if (!string.IsNullOrEmpty(m_folderName))
            {
                switch (folderState)
                {
                    case FolderState.Open:
                        result = SmallImageIndex.FolderProjectOpen;
                        break;
                    case FolderState.Closed:
                        result = SmallImageIndex.FolderProjectClosed;
                        break;
                }
            }
            else
            {
                result = GetFileImageId();
            }

            return result;
        }

        /// <summary>
        /// m_file is null only for folders, which GetImageId handles before this call, so the first
        /// branch is a fallback folder icon. Component types not listed, such as MSForm, give null.
        /// </summary>
        private object GetFileImageId()
        {
            bool isMDIForm;
            object propertyValue;
            object result = null;

            isMDIForm = false;
            if (m_file == null)
            {
                result = SmallImageIndex.FolderProjectOpen;
            }
            else
            {
                switch (m_file.Type)
                {
                    case vbext_ComponentType.vbext_ct_ClassModule:
                        result = SmallImageIndex.FileClass;
                        break;
                    case vbext_ComponentType.vbext_ct_StdModule:
                        result = SmallImageIndex.FileModule;
                        break;
                    case vbext_ComponentType.vbext_ct_ActiveXDesigner:
                        result = SmallImageIndex.FileDesigner;
                        break;
                    case vbext_ComponentType.vbext_ct_VBForm:
                        result = SmallImageIndex.FileForm;
                        if (m_host.IdeState == IdeState.VisualBasic6)
                        {
                            // It has MDIChild property only in VB6
                            propertyValue = GetPropertyValue("MDIChild");
                            if (propertyValue != null)
                            {
                                isMDIForm = (bool) propertyValue;
                                if (isMDIForm)
                                {
                                    result = SmallImageIndex.FileMDIFormChild;
                                }
                            }
                        }

                        break;
                    case vbext_ComponentType.vbext_ct_VBMDIForm:
                        result = SmallImageIndex.FileMDIForm;
                        break;
                    case vbext_ComponentType.vbext_ct_PropPage:
                        result = SmallImageIndex.FilePropertyPage;
                        break;
                    case vbext_ComponentType.vbext_ct_UserControl:
                        result = SmallImageIndex.FileUserControl;
                        break;
                    case vbext_ComponentType.vbext_ct_DocObject:
                        result = SmallImageIndex.FileUserDocument;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Disposes and clears the cached text document so TextDocument builds a new one after the
        /// component reloads; m_file must be set, so this applies to file items only.
        /// </summary>
        internal void Reload()
        {
            m_textDocumentEx?.Dispose();
            m_textDocumentEx = null;
            m_file.Reload();
        }

        /// <summary>
        /// Code and text requests are tested first, so a value carrying both a code flag and the
        /// designer flag opens the code pane. The code pane is shown before its window is fetched,
        /// so this call brings the code window up. Designer requests only fetch the designer
        /// window. Folders, unmatched kinds and non-critical exceptions give null, while critical
        /// exceptions are rethrown.
        /// </summary>
        public IWindow GetWindowOfViewKind(ProjectItemKinds projectItemViewKind)
        {
            TraceableComObject<Window> tcoWindow = null;

            WindowEx result = null;

            try
            {
                if (m_file != null)
                {
                    switch (projectItemViewKind)
                    {
                        case var _ when ((projectItemViewKind & ProjectItemKinds.WithCode) == ProjectItemKinds.WithCode) || ((projectItemViewKind & ProjectItemKinds.WithText) == ProjectItemKinds.WithText):
                            {
                                TraceableComObject<CodeModule> tcoCodeModule;
                                CodeModule codeModule;
                                TraceableComObject<CodePane> tcoCodePane;

                                tcoCodeModule = m_host.ComService.GetCodeModuleFromFile(m_file);
                                if (tcoCodeModule != null)
                                {
                                    codeModule = tcoCodeModule.ComObject;
                                    try
                                    {
                                        tcoCodePane = m_host.ComService.GetCodePaneFromCodeModule(codeModule);
                                        if (tcoCodePane != null)
                                        {
                                            CodePane codePane;

                                            codePane = tcoCodePane.ComObject;
                                            try
                                            {
                                                codePane.Show();
                                                // The window wrapper outlives this block; it is
                                                // handed to WithEx below rather than released here.
                                                tcoWindow = m_host.ComService.GetWindowFromCodePane(codePane);
                                            }
                                            finally
                                            {
                                                tcoCodePane.Release();
                                                tcoCodePane = null;
                                                codePane = null;
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        tcoCodeModule.Release();
                                        tcoCodeModule = null;
                                        codeModule = null;
                                    }
                                }

                                break;
                            }

                        case var _ when ((projectItemViewKind & ProjectItemKinds.WithDesigner) == ProjectItemKinds.WithDesigner):
                            // Only fetches the designer window; unlike the code branch nothing is
                            // shown first.
                            tcoWindow = m_host.ComService.GetDesignerWindowFromFile(m_file);
                            break;
                    }
                }

                // Builds a new window to encapsulate the VBIDE window object
                if (tcoWindow != null)
                {
                    // The new WindowEx receives the window wrapper together with this item.
                    result = new WindowEx(m_operatingSystem, m_host, tcoWindow, this);
                }
            }
            catch (Exception ex)
            {
                if (MiscellaneaLibrary.IsCriticalException(ex))
                {
                    throw;
                }
            }

            return result;
        }

        /// <summary>
        /// Only folders have children: the method walks every component of the containing project
        /// from 1 to Count and keeps those whose folder type, derived from the component type,
        /// equals this folder's type. A matching component's wrapper is handed to a new
        /// ProjectItemEx; non-matching ones are released at once. Returns null, not an empty list,
        /// for files and for folders without matching components.
        /// </summary>
        public List<IProjectItem> GetProjectItems(GetRelatedFilesForVsWebProjectItem getRelatedFilesForVsWebProjectItem)
        {
            List<IProjectItem> projectItems = null;
            if (!string.IsNullOrEmpty(m_folderName))
            {
                ProjectEx projectEx;
                VBProject project;
                TraceableComObject<VBComponents> tcoFiles;
                VBComponents files;
                int i;
                TraceableComObject<VBComponent> tcoFile;
                VBComponent file;
                ProjectItemEx projectItem;
                FolderType folderType;

                projectEx = (ProjectEx) ContainingProject;
                project = (VBProject) projectEx.Object;
                tcoFiles = ProjectEx.GetProjectItems(m_host, project);
                if (tcoFiles != null)
                {
                    files = tcoFiles.ComObject;
                    try
                    {
                        int count;

                        count = files.Count;
                        count = files.Count;
                        for (i = 1; i <= count; i++)
                        {
                            tcoFile = m_host.ComService.GetFileFromFiles(files, i);
                            if (tcoFile != null)
                            {
                                file = tcoFile.ComObject;
                                projectItem = null;
                                try
                                {
                                    // Folder membership comes from the component type alone,
                                    // through the same mapping GetParentProjectItemEx uses.
                                    folderType = ProjectEx.GetFolderType(file.Type);
                                    if (folderType == m_folderType)
                                    {
                                        if (projectItems == null)
                                            projectItems = new List<IProjectItem>();
                                        // The child item reuses this folder's containing project,
                                        // so it never resolves or owns a project of its own.
                                        projectItem = new ProjectItemEx(m_operatingSystem, m_host, tcoFile, projectEx);
                                        projectItems.Add(projectItem);
                                    }
                                }
                                finally
                                {
                                    // Released only when no item took the wrapper; otherwise the
                                    // new item owns it and releases it in its Dispose.
                                    if (projectItem == null)
                                        tcoFile.Release();
                                    tcoFile = null;
                                    file = null;
                                }
                            }
                        }
                    }
                    finally
                    {
                        tcoFiles.Release();
                        tcoFiles = null;
                        files = null;
                    }
                }
            }

            return projectItems;
        }

        /// <summary>
        /// Maps component types to localized labels; MSForm, VBForm and VBMDIForm all read as a
        /// form, and any other type, or a folder, gives "".
        /// </summary>
        private string GetKindNameInternal()
        {
            string kindName = "";

            if (m_file != null)
            {
                switch (m_file.Type)
                {
                    case vbext_ComponentType.vbext_ct_ActiveXDesigner:
                        kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFileDesigner"));
                        break;
                    case vbext_ComponentType.vbext_ct_ClassModule:
                        kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFileClassModule"));
                        break;
                    case vbext_ComponentType.vbext_ct_MSForm:
                        kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFileForm"));
                        break;
                    case vbext_ComponentType.vbext_ct_StdModule:
                        kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFileModule"));
                        break;
                    case vbext_ComponentType.vbext_ct_VBForm:
                    case vbext_ComponentType.vbext_ct_VBMDIForm:
                        kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFileForm"));
                        break;
                    case vbext_ComponentType.vbext_ct_DocObject:
                        kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFileUserDocument"));
                        break;
                    case vbext_ComponentType.vbext_ct_PropPage:
                        kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFilePropertyPage"));
                        break;
                    case vbext_ComponentType.vbext_ct_UserControl:
                        kindName = StringLibrary.GetCleanString(m_host.StringResourceService.GetResourceString("TextFileUserControl"));
                        break;
                }
            }

            return kindName;
        }

        /// <summary>
        /// The parent of a file is the project's folder item for the component's folder type,
        /// looked up through ProjectEx; folders get null. ContainingProject must be a ProjectEx or
        /// the cast throws.
        /// </summary>
        private ProjectItemEx GetParentProjectItemEx()
        {
            ProjectItemEx result = null;
            if (m_file != null)
            {
                ProjectEx projectEx;
                FolderType folderType;

                projectEx = (ProjectEx) ContainingProject;
                folderType = ProjectEx.GetFolderType(m_file.Type);
                result = projectEx.GetProjectItemExFolder(folderType);
            }

            return result;
        }

        /// <summary>
        /// Returns 0 for folders or when reading FileCount throws.
        /// </summary>
        private int GetFileCount()
        {
            int fileCount = 0;
            if (m_file != null)
            {
                try
                {
                    fileCount = m_file.FileCount;
                }
                catch
                {
                    // Ignore exceptions
                }
            }

            return fileCount;
        }

        public bool IsAutoGeneratedFile()
        {
            return false;
        }

        public bool IsReferencesFolder
        {
            get { return false; }
        }

        /// <summary>
        /// The single test for folder-ness used throughout this class: a non-empty folder name.
        /// </summary>
        public bool IsProjectFolder
        {
            get
            {
                var result = false;

                if (!string.IsNullOrEmpty(m_folderName))
                {
                    result = true;
                }

                return result;
            }
        }

        /// <summary>
        /// Returns the component's first file name, index 1 of the COM collection, or "" when there
        /// is no component, FileCount is 0 or the read throws.
        /// </summary>
        private string GetFileFullName()
        {
            var fullName = "";
            if (m_file != null)
            {
                // WORKAROUND in some cases file count equals zero to get the file names. In these cases the m_file.FileNames method fails (for example when the project is locked)
                if (GetFileCount() == 0)
                {
                    fullName = "";
                }
                else
                {
                    try
                    {
                        fullName = m_file.get_FileNames(1);
                    }
                    catch
                    {
                        // Ignore exceptions
                    }
                }
            }

            return fullName;
        }

        /// <summary>
        /// Same component reference as Object, still owned by this item.
        /// </summary>
        internal VBComponent VBComponent => m_file;

        public bool HasOfficeDocument => false;

        #endregion

        #region Methods helpers

        /// <summary>
        /// Helper for Parent: files go to their folder item, folders to the project, and an item
        /// with neither a component nor a folder name gets null.
        /// </summary>
        private object GetParent()
        {
            object parent = null;

            if (m_file != null)
            {
                parent = ParentProjectItem;
            }
            else if (!string.IsNullOrEmpty(m_folderName))
            {
                parent = ContainingProject;
            }

            return parent;
        }

        /// <summary>
        /// Standard and class modules are code files; forms, MDI forms, property pages, user
        /// controls, user documents and ActiveX designers are designer files. Any other type, and
        /// folders, stay Unknown, and FileWithText is never produced here.
        /// </summary>
        private ProjectItemSubType GetFileSubType()
        {
            var projectItemSubType = ProjectItemSubType.Unknown;

            if (m_file != null)
            {
                switch (m_file.Type)
                {
                    case vbext_ComponentType.vbext_ct_StdModule:
                    case vbext_ComponentType.vbext_ct_ClassModule:
                        {
                            projectItemSubType = ProjectItemSubType.FileWithCode;
                            break;
                        }

                    case vbext_ComponentType.vbext_ct_VBForm:
                    case vbext_ComponentType.vbext_ct_VBMDIForm:
                    case vbext_ComponentType.vbext_ct_PropPage:
                    case vbext_ComponentType.vbext_ct_UserControl:
                    case vbext_ComponentType.vbext_ct_DocObject:
                    case vbext_ComponentType.vbext_ct_ActiveXDesigner:
                        {
                            projectItemSubType = ProjectItemSubType.FileWithDesigner;
                            break;
                        }
                }
            }

            return projectItemSubType;
        }

        public List<ICodeElementUsing> UsingStatements => null;

        /// <summary>
        /// Saves the component under the given full path; m_file is dereferenced, so this applies
        /// to file items only.
        /// </summary>
        public void SaveAs(string fileFullName)
        {
            m_file.SaveAs(fileFullName);
        }

        /// <summary>
        /// Folders always count as saved. For files the result is the negation of IsDirty, and a
        /// swallowed non-critical exception leaves it false, so the item is treated as unsaved.
        /// </summary>
        public bool Saved
        {
            get
            {
                var result = false;
                if (m_file == null)
                {
                    result = true;
                }
                else
                {
                    try
                    {
                        result = !m_file.IsDirty;
                    }
                    catch (Exception ex)
                    {
                        if (MiscellaneaLibrary.IsCriticalException(ex))
                        {
                            throw;
                        }
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Returns -1 when the component has no code module or CountOfLines throws, so 0 remains a
        /// valid count for an empty module.
        /// </summary>
        private int GetCodeModuleCountOfLines()
        {
            int countOfLines = -1;
            TraceableComObject<CodeModule> tcoCodeModule;

            tcoCodeModule = m_host.ComService.GetCodeModuleFromFile(m_file);
            if (tcoCodeModule != null)
            {
                CodeModule codeModule;

                codeModule = tcoCodeModule.ComObject;
                try
                {
                    try
                    {
                        countOfLines = codeModule.CountOfLines;
                    }
                    catch (COMException ex)
                    {
                        m_host.HandleExceptionInDebugConfiguration(ex);
                    }
                }
                finally
                {
                    tcoCodeModule.Release();
                }
            }

            return countOfLines;
        }

        private ICodeElement GetRootCodeElement()
        {
            ICodeElement rootCodeElement;

            rootCodeElement = null;

            if (m_file != null)
            {
                int countOfLines;

                countOfLines = GetCodeModuleCountOfLines();
                if (countOfLines >= 0)
                {
                    int codeModuleCountOfLinesIncludingCommentLine;
                    TextDocumentEx textDocumentEx;
                    IEditPoint editPoint;
                    int charOffset;

                    // Add one to include end comment line
                    codeModuleCountOfLinesIncludingCommentLine = countOfLines + 1;

                    // The cast relies on TextDocument returning the TextDocumentEx built by this
                    // class.
                    textDocumentEx = (TextDocumentEx) TextDocument;
                    editPoint = new EditPointEx(m_host, textDocumentEx, codeModuleCountOfLinesIncludingCommentLine, 1);
                    editPoint.MoveToPosition(Position.LineLength);
                    charOffset = editPoint.CharOffset;

                    // Standard modules become a module element; for other types the component name
                    // decides between interface and class.
                    if (m_file.Type == vbext_ComponentType.vbext_ct_StdModule)
                    {
                        rootCodeElement = new CodeElementModule(m_operatingSystem, m_host, this, m_file.Name, "", null, 1, 1, codeModuleCountOfLinesIncludingCommentLine, charOffset,
                            1, 1, 1, 1, Access.Public);
                    }
                    else
                    {
                        if (StringLibrary.IsInterfaceName(m_file.Name))
                        {
                            rootCodeElement = new CodeElementInterface(m_operatingSystem, m_host, this, m_file.Name, "", null, 1, 1, codeModuleCountOfLinesIncludingCommentLine,
                                charOffset, 1, 1, 1, 1, Access.Public);
                        }
                        else
                        {
                            // Forms and MDI forms get their VB base type, and every other class
                            // gets null base types.
                            var baseTypeNames = GetBaseTypeNames();
                            rootCodeElement = new CodeElementClass(m_operatingSystem, m_host, this, m_file.Name, "", null, 1, 1, codeModuleCountOfLinesIncludingCommentLine,
                                charOffset, 1, 1, 1, 1, Access.Public, baseTypeNames);
                        }
                    }
                }
            }

            return rootCodeElement;
        }

        /// <summary>
        /// Forms inherit VB.Form and MDI forms VB.MDIForm; other types return null rather than an
        /// empty list.
        /// </summary>
        private List<string> GetBaseTypeNames()
        {
            List<string> baseTypeNames = null;
            string baseType;

            baseType = "";
            switch (m_file.Type)
            {
                case vbext_ComponentType.vbext_ct_VBMDIForm:
                    baseType = "VB.MDIForm";
                    break;
                case vbext_ComponentType.vbext_ct_VBForm:
                    baseType = "VB.Form";
                    break;
            }

            if (!string.IsNullOrEmpty(baseType))
            {
                baseTypeNames = new List<string>();
                baseTypeNames.Add(baseType);
            }

            return baseTypeNames;
        }

        /// <summary>
        /// Holds zero or one element and is never null.
        /// </summary>
        public List<ICodeElement> RootCodeElements
        {
            get
            {
                var rootCodeElements = new List<ICodeElement>();
                ICodeElement rootCodeElement;

                rootCodeElement = GetRootCodeElement();
                if (rootCodeElement != null)
                {
                    rootCodeElements.Add(rootCodeElement);
                }

                return rootCodeElements;
            }
        }

        public ProjectEx SubProjectEx => null;

        public Languages Language => Languages.VisualBasic6;

        /// <summary>
        /// Matches the view kind exactly, so a combined value such as WithCode together with
        /// WithDesigner falls through every case and returns false. Designer requests read
        /// HasOpenDesigner. Code and text requests scan every code pane of the IDE and compare each
        /// pane's code module with this component's, stopping at the first match. Folders always
        /// return false.
        /// </summary>
        public bool HasOpenWindowInView(ProjectItemKinds projectItemViewKind)
        {
            var result = false;
            TraceableComObject<CodePanes> tcoCodePanes;
            CodePanes codePanes;
            TraceableComObject<CodePane> tcoCodePane;
            CodePane codePane;
            TraceableComObject<CodeModule> tcoThisCodeModule;
            TraceableComObject<CodeModule> tcoCodeModule;

            if (m_file != null)
            {
                switch (projectItemViewKind)
                {
                    case ProjectItemKinds.WithDesigner:
                        result = m_file.HasOpenDesigner;
                        break;
                    case ProjectItemKinds.WithCode:
                    case ProjectItemKinds.WithText:
                        VBE vbe;

                        vbe = m_host.Vbe;
                        tcoThisCodeModule = m_host.ComService.GetCodeModuleFromFile(m_file);
                        if (tcoThisCodeModule != null)
                        {
                            try
                            {
                                tcoCodePanes = m_host.ComService.GetCodePanesFromVbe(vbe);
                                if (tcoCodePanes != null)
                                {
                                    codePanes = tcoCodePanes.ComObject;
                                    try
                                    {
                                        int count;
                                        int i;

                                        count = codePanes.Count;
                                        for (i = 1; i <= count; i++)
                                        {
                                            tcoCodePane = m_host.ComService.GetCodePaneFromCodePanes(codePanes, i);
                                            if (tcoCodePane != null)
                                            {
                                                codePane = tcoCodePane.ComObject;
                                                try
                                                {
                                                    tcoCodeModule = m_host.ComService.GetCodeModuleFromCodePane(codePane);
                                                    if (tcoCodeModule != null)
                                                    {
                                                        try
                                                        {
                                                            // Compares the two managed wrappers by reference,
                                                            // which relies on the runtime handing out one
                                                            // wrapper per COM object identity.
                                                            if (ReferenceEquals(tcoCodeModule.ComObject, tcoThisCodeModule.ComObject))
                                                            {
                                                                result = true;
                                                                // break leaves only the for loop; the finally blocks
                                                                // still release the pane and module wrappers, and
                                                                // the outer ones release the panes collection and
                                                                // this component's module.
                                                                break;
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            tcoCodeModule.Release();
                                                            tcoCodeModule = null;
                                                        }
                                                    }
                                                }
                                                finally
                                                {
                                                    tcoCodePane.Release();
                                                    tcoCodePane = null;
                                                    codePane = null;
                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        tcoCodePanes.Release();
                                        tcoCodePanes = null;
                                        codePanes = null;
                                    }
                                }
                            }
                            finally
                            {
                                tcoThisCodeModule.Release();
                                tcoThisCodeModule = null;
                            }
                        }

                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Reuses the cached document while it reports valid, otherwise disposes it and builds a
        /// new one. A new document without a valid code module is disposed as well, so callers must
        /// expect null.
        /// </summary>
        public ITextDocument TextDocument
        {
            get
            {
                if (m_textDocumentEx != null)
                {
                    // What can happend is that the designer could have changed to code or
                    // that the code or designer window has been close, so the object is no longer valid
                    if (!m_textDocumentEx.IsValid())
                    {
                        m_textDocumentEx.Dispose();
                        m_textDocumentEx = null;
                    }
                }

                if (m_textDocumentEx == null)
                {
                    m_textDocumentEx = new TextDocumentEx(m_operatingSystem, m_host, this);
                    if (!m_textDocumentEx.HasValidCodeModule)
                    {
                        // If the project item can't get code module then the info is useless
                        m_textDocumentEx.Dispose();
                        m_textDocumentEx = null;
                    }
                }

                return m_textDocumentEx;
            }
        }

        public bool IsLinked => false;

        /// <summary>
        /// Returns the component type as a boxed int, or 0 for folders.
        /// </summary>
        public object Type
        {
            get
            {
                var type = 0;

                if (m_file != null)
                {
                    type = (int) m_file.Type;
                }

                return type;
            }
        }

        /// <summary>
        /// Prefers the component's first file name on disk, reduced to the bare name for
        /// WithoutPath. When no disk name exists, WithoutPath falls back to Name while WithPath
        /// returns "". Example: D:\p\Form1.frm gives Form1.frm without path, and a component Form1
        /// with no file gives Form1 without path or "" with path.
        /// </summary>
        public string GetFileName(NameWithPath nameWithPath)
        {
            string fileName;
            // Try to use the file name property
            fileName = GetFileFullName();

            if (!string.IsNullOrEmpty(fileName))
            {
                if (nameWithPath == NameWithPath.WithoutPath)
                {
                    fileName = PathLibrary.GetFileNameFromPath(fileName);
                }
            }

            if (string.IsNullOrEmpty(fileName))
            {
                if (nameWithPath == NameWithPath.WithoutPath)
                {
                    if (string.IsNullOrEmpty(fileName))
                    {
                        fileName = Name;
                    }
                }
            }

            return fileName;
        }

        /// <summary>
        /// Reads the designer's Name property through GetPropertyValue, so a designer left open by
        /// the read is closed again; a null value or any failure gives "".
        /// </summary>
        public string DesignerRootComponentName
        {
            get
            {
                var rootName = "";
                try
                {
                    object nameObj;
                    nameObj = GetPropertyValue("Name");
                    if (nameObj != null)
                    {
                        rootName = nameObj.ToString();
                    }
                }
                catch
                {
                    // Ignore exceptions
                }

                return rootName;
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Releases the component wrapper first, then disposes the text document, and disposes the
        /// containing project only when this item created it. A second call does nothing, since
        /// each released field is cleared and a project passed in from outside is skipped by the
        /// flag.
        /// </summary>
        public void Dispose()
        {
            if (m_traceableComObjectFile != null)
            {
                 m_traceableComObjectFile.Release();
                m_traceableComObjectFile = null;
                m_file = null;
            }

            if (m_textDocumentEx != null)
            {
                m_textDocumentEx.Dispose();
                m_textDocumentEx = null;
            }

            if (m_containingProject != null)
            {
                if (m_mustDisposeContainingProject)
                {
                    m_containingProject.Dispose();
                    m_containingProject = null;
                }
            }
        }

        #endregion
    }
}
