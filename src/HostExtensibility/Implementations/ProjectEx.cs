/*
 * Adapts one VB6 IDE project COM object to the host-neutral IProject contract. Name, file, build
 * output and type are read from the VBProject, mostly inside try blocks, so COM errors become
 * null, empty or default values. References and components are fetched through the host's COM
 * service as traced wrappers. These are released in finally blocks unless ownership passes to a
 * new ReferenceEx or ProjectItemEx. Components are grouped under one cached folder wrapper per
 * folder type, created on demand and disposed with the project. AddProjectItem writes new items to
 * disk and re-saves the project file, and dependent projects are found by scanning each solution
 * project's references.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using VBClassicExtensibility;

#pragma warning disable IDE0060
#pragma warning disable CS1591

namespace CalsaFen.HostExtensibility.Implementations
{
    /// <summary>
    /// Wrapper of a Visual Basic 6 project that exposes it through <see cref="IProject"/>.
    /// </summary>
    [DebuggerDisplay("Name = {Name}")]
    internal partial class ProjectEx : IProject
    {
        private List<IProject> m_treeOfChildrenProjectsToProcess;

        /// <summary>
        /// Created on first read, and the same list is returned afterwards, so entries one caller
        /// adds stay visible to later callers until someone clears them.
        /// </summary>
        public List<IProject> TreeOfChildrenProjectsToProcess
        {
            get
            {
                if (m_treeOfChildrenProjectsToProcess is null)
                    m_treeOfChildrenProjectsToProcess = new List<IProject>();
                return m_treeOfChildrenProjectsToProcess;
            }
        }

        private List<IProjectItem> m_listOfChildrenProjectItemsToProcess;

        /// <summary>
        /// Created lazily like TreeOfChildrenProjectsToProcess;
        /// FillListOfChildrenProjectItemsToProcess clears whatever list it is given, so passing
        /// this one there discards its earlier contents.
        /// </summary>
        public List<IProjectItem> ListOfChildrenProjectItemsToProcess
        {
            get
            {
                if (m_listOfChildrenProjectItemsToProcess is null)
                    m_listOfChildrenProjectItemsToProcess = new List<IProjectItem>();
                return m_listOfChildrenProjectItemsToProcess;
            }
        }

        /// <summary>
        /// The operating system and host services are passed to each ProjectItemEx and ReferenceEx
        /// created here, so those wrappers share the same COM service and file system.
        /// </summary>
        private readonly IOperatingSystem m_operatingSystem;

        private readonly Host m_host;

        /// <summary>
        /// Starts as None and is set to Vb6 in the constructor; IsLanguageAllowed tests this value
        /// against the caller's language flags.
        /// </summary>
        private readonly Languages m_language = Languages.None;

        /// <summary>
        /// Takes over the traced COM project: m_project caches its ComObject for direct calls, and
        /// Dispose releases the wrapper. The argument must not be null, because its ComObject is
        /// read here.
        /// </summary>
        public ProjectEx(IOperatingSystem operatingSystem, Host host, TraceableComObject<VBProject> traceableComObjectProject)
        {
            m_operatingSystem = operatingSystem;
            m_host = host;
            m_traceableComObjectProject = traceableComObjectProject;
            m_project = traceableComObjectProject.ComObject;
            m_language = Languages.VisualBasic6;
        }

        public Languages ProgrammingLanguage
        {
            get
            {
                return m_language;
            }
        }

        /// <summary>
        /// Prefixes the full project file name, or the project name when no file name is known. A
        /// project at C:\src\App.vbp gives "Project: C:\src\App.vbp", and one named Project1 with
        /// no file name gives "Project: Project1".
        /// </summary>
        public string Key
        {
            get
            {
                string key = null;
                string fileName = GetFileName(NameWithPath.WithPath);
                if (!string.IsNullOrEmpty(fileName))
                    key = fileName;
                else
                    key = Name;
                return "Project: " + key;
            }
        }

        /// <summary>
        /// Returns "" when the project has no file name, because GetFileFullName turns errors and
        /// null into "". Otherwise Yes returns the full path and No returns only what PathLibrary
        /// extracts as the file name.
        /// </summary>
        public string GetFileName(NameWithPath nameWithPath)
        {
            string fileName = "";
            string fileFullName = GetFileFullName();
            if (!string.IsNullOrEmpty(fileFullName))
            {
                if (nameWithPath == NameWithPath.WithoutPath)
                    fileName = PathLibrary.GetFileNameFromPath(fileFullName);
                else
                    fileName = fileFullName;
            }

            return fileName;
        }

        internal IProject ContainingProjectIfSubProject
        {
            get
            {
                return m_containingProjectIfSubProject;
            }
        }

        /// <summary>
        /// Counts ancestors recursively. Each non-folder parent adds 1, a folder parent adds 1 only
        /// with CountFolder.Yes, and the parent's own count is added on top. For a project whose
        /// parent is a folder inside one more project, Yes gives 2 and No gives 1. With the
        /// ParentProject shown here returning null, the result for this class is 0.
        /// </summary>
        public int GetCountOfParentProjects(CountFolder countFolder)
        {
            int count = 0;
            IProject parentProject = ParentProject;
            int increment = 0;
            if (parentProject is object)
            {
                if (!parentProject.IsFolderProject)
                    increment = 1;
                else if (countFolder == CountFolder.Yes)
                    increment = 1;
                count = increment + parentProject.GetCountOfParentProjects(countFolder);
            }

            return count;
        }

        /// <summary>
        /// Scans each solution project selected by targetLanguages and returns those that reference
        /// this project. A compiled reference matches when its simple file name equals this
        /// project's OutputFileName, ignoring case, so MyLib.dll matches MYLIB.DLL. A source
        /// reference matches when its SourceProject has this project's UniqueName. A non-critical
        /// exception ends the scan, and the matches found so far are returned.
        /// </summary>
        public List<IProject> GetReferencingProjects(Languages targetLanguages)
        {
            var referencingProjects = new List<IProject>();
            try
            {
                // Read once before the loop. When it is empty, compiled references can never match
                // and only source references count.
                string outputFileName = OutputFileName;
                List<IProject> projects = m_host.Solution.GetListOfSolutionProjectsToProcess(targetLanguages);
                if (projects is object)
                {
                    foreach (ProjectEx project in projects)
                    {
                        ReadOnlyCollection<IReference> references = project.References;
                        if (references is object)
                        {
                            // Set by the first matching reference; the break skips the remaining
                            // references, so a project is added at most once.
                            bool isReferencing = false;
                            foreach (IReference reference in references)
                            {
                                if (reference.IsCompiled)
                                {
                                    if (!string.IsNullOrEmpty(outputFileName))
                                    {
                                        if (string.Compare(reference.GetFileName(NameWithPath.WithoutPath), outputFileName, StringComparison.OrdinalIgnoreCase) == 0)
                                        {
                                            isReferencing = true;
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    IProject sourceProject = reference.SourceProject;
                                    if (sourceProject is object)
                                    {
                                        // UniqueName of this class is its Name, so this is a
                                        // case-sensitive comparison of project names.
                                        if (sourceProject.UniqueName == UniqueName)
                                        {
                                            isReferencing = true;
                                            break;
                                        }
                                    }
                                }
                            }

                            if (isReferencing)
                                referencingProjects.Add(project);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (MiscellaneaLibrary.IsCriticalException(ex))
                    throw;
            }

            return referencingProjects;
        }

        public string AssemblyFileVersion
        {
            get => "";
        }

        public string AssemblyVersion
        {
            get => "";
        }

        /// <summary>
        /// Goes through GetPropertyValue, which reads the Title= line of the project file on disk
        /// rather than asking the IDE, so a title changed but not yet saved is not seen.
        /// </summary>
        public string ApplicationTitle
        {
            get
            {
                return GetStringPropertyValue("ApplicationTitle");
            }
        }

        public void SetOptionStrictOn()
        {
        }

        public void ImportFiles(List<string> fileFullNames)
        {
        }

        public void ExportFiles(string destinationFolderName)
        {
        }

        public void Clean()
        {
        }

        public List<string> GetProjectTypeGuids()
        {
            return new List<string>();
        }

        /// <summary>
        /// Maps a VB6 component type to the folder it is shown under. MSForm, VBForm and VBMDIForm
        /// all share Form. Any type not listed returns Unknown, and GetProjectItems then gives that
        /// component no folder.
        /// </summary>
        internal static FolderType GetFolderType(vbext_ComponentType componentType)
        {
            FolderType folderType = FolderType.Unknown;

            switch (componentType)
            {
                case vbext_ComponentType.vbext_ct_ActiveXDesigner:
                    {
                        folderType = FolderType.Designer;
                        break;
                    }

                case vbext_ComponentType.vbext_ct_ClassModule:
                    {
                        folderType = FolderType.ClassModule;
                        break;
                    }

                case vbext_ComponentType.vbext_ct_MSForm:
                    {
                        folderType = FolderType.Form;
                        break;
                    }

                case vbext_ComponentType.vbext_ct_StdModule:
                    {
                        folderType = FolderType.Module;
                        break;
                    }

                case vbext_ComponentType.vbext_ct_VBForm:
                case vbext_ComponentType.vbext_ct_VBMDIForm:
                    {
                        folderType = FolderType.Form;
                        break;
                    }

                case vbext_ComponentType.vbext_ct_DocObject:
                    {
                        folderType = FolderType.UserDocument;
                        break;
                    }

                case vbext_ComponentType.vbext_ct_PropPage:
                    {
                        folderType = FolderType.PropertyPage;
                        break;
                    }

                case vbext_ComponentType.vbext_ct_UserControl:
                    {
                        folderType = FolderType.UserControl;
                        break;
                    }
            }

            return folderType;
        }

        /// <summary>
        /// Returns the single folder wrapper for the given type, creating it on first request with
        /// a localized display name from the string resource service and this project as its
        /// parent. Caching matters: GetProjectItems relies on getting the same instance back to
        /// avoid listing a folder twice, and Dispose releases whatever was created. Unknown and
        /// other unlisted types return null.
        /// </summary>
        internal ProjectItemEx GetProjectItemExFolder(FolderType folderType)
        {
            ProjectItemEx projectItemExFolder = null;
            string projectItemNameFolder;
            switch (folderType)
            {
                case FolderType.Form:
                    {
                        if (m_projectItemExFolderForForms is null)
                        {
                            projectItemNameFolder = m_host.StringResourceService.GetResourceString("TextFileForms");
                            m_projectItemExFolderForForms = new ProjectItemEx(m_operatingSystem, m_host, projectItemNameFolder, folderType, this);
                        }

                        projectItemExFolder = m_projectItemExFolderForForms;
                        break;
                    }

                case FolderType.ClassModule:
                    {
                        if (m_projectItemExFolderForClassModules is null)
                        {
                            projectItemNameFolder = m_host.StringResourceService.GetResourceString("TextFileClassModules");
                            m_projectItemExFolderForClassModules = new ProjectItemEx(m_operatingSystem, m_host, projectItemNameFolder, folderType, this);
                        }

                        projectItemExFolder = m_projectItemExFolderForClassModules;
                        break;
                    }

                case FolderType.Module:
                    {
                        if (m_projectItemExFolderForModules is null)
                        {
                            projectItemNameFolder = m_host.StringResourceService.GetResourceString("TextFileModules");
                            m_projectItemExFolderForModules = new ProjectItemEx(m_operatingSystem, m_host, projectItemNameFolder, folderType, this);
                        }

                        projectItemExFolder = m_projectItemExFolderForModules;
                        break;
                    }

                case FolderType.Designer:
                    {
                        if (m_projectItemExFolderForDesigners is null)
                        {
                            projectItemNameFolder = m_host.StringResourceService.GetResourceString("TextFileDesigners");
                            m_projectItemExFolderForDesigners = new ProjectItemEx(m_operatingSystem, m_host, projectItemNameFolder, folderType, this);
                        }

                        projectItemExFolder = m_projectItemExFolderForDesigners;
                        break;
                    }

                case FolderType.UserDocument:
                    {
                        if (m_projectItemExFolderForUserDocuments is null)
                        {
                            projectItemNameFolder = m_host.StringResourceService.GetResourceString("TextFileUserDocuments");
                            m_projectItemExFolderForUserDocuments = new ProjectItemEx(m_operatingSystem, m_host, projectItemNameFolder, folderType, this);
                        }

                        projectItemExFolder = m_projectItemExFolderForUserDocuments;
                        break;
                    }

                case FolderType.PropertyPage:
                    {
                        if (m_projectItemExFolderForPropertyPages is null)
                        {
                            projectItemNameFolder = m_host.StringResourceService.GetResourceString("TextFilePropertyPages");
                            m_projectItemExFolderForPropertyPages = new ProjectItemEx(m_operatingSystem, m_host, projectItemNameFolder, folderType, this);
                        }

                        projectItemExFolder = m_projectItemExFolderForPropertyPages;
                        break;
                    }

                case FolderType.UserControl:
                    {
                        if (m_projectItemExFolderForUserControls is null)
                        {
                            projectItemNameFolder = m_host.StringResourceService.GetResourceString("TextFileUserControls");
                            m_projectItemExFolderForUserControls = new ProjectItemEx(m_operatingSystem, m_host, projectItemNameFolder, folderType, this);
                        }

                        projectItemExFolder = m_projectItemExFolderForUserControls;
                        break;
                    }
                case FolderType.VBADocument:
                    {
                        if (m_projectItemExFolderForVBADocuments is null)
                        {
                            projectItemNameFolder = m_host.StringResourceService.GetResourceString("TextFileVbaDocuments");
                            m_projectItemExFolderForVBADocuments = new ProjectItemEx(m_operatingSystem, m_host, projectItemNameFolder, folderType, this);
                        }

                        projectItemExFolder = m_projectItemExFolderForVBADocuments;
                        break;
                    }
            }

            return projectItemExFolder;
        }

        /// <summary>
        /// The VB6 project name serves as the root namespace; a non-critical COM error leaves it
        /// null.
        /// </summary>
        public string RootNamespace
        {
            get
            {
                string rootNamespace = null;
                try
                {
                    rootNamespace = m_project.Name;
                }
                catch (Exception ex)
                {
                    if (MiscellaneaLibrary.IsCriticalException(ex))
                        throw;
                }

                return rootNamespace;
            }
        }

        /// <summary>
        /// Adds a reference by the referenced project's full file name. A null project is ignored,
        /// and an empty file name is passed to AddFromFile as it is.
        /// </summary>
        public void AddProjectReference(IProject referencedProject)
        {
            if (referencedProject is object)
            {
                string referencedProjectFileName = referencedProject.GetFileName(NameWithPath.WithPath);
                // The Reference returned by AddFromFile is discarded, so nothing here keeps or
                // releases it.
                _ = m_project.References.AddFromFile(referencedProjectFileName);
            }
        }

        public void AddToolBoxComponent(string componentTypeFullName)
        {
            // Type.Missing omits the optional second COM argument.
            m_project.AddToolboxProgID(componentTypeFullName, Type.Missing);
        }

        public void AddCompiledReference(string compiledFileFullName)
        {
            _ = m_project.References.AddFromFile(compiledFileFullName);
        }

        /// <summary>
        /// Adds a type-library reference identified by GUID and major and minor version through the
        /// IDE's AddFromGuid.
        /// </summary>
        public void AddComReference(string guid, int majorVersion, int minorVersion)
        {
            _ = m_project.References.AddFromGuid(guid, majorVersion, minorVersion);
        }

        public void AddImport(string import)
        {
        }

        public void RemoveImport(string import)
        {
        }

        /// <summary>
        /// Removes each reference of project kind and keeps references of every other kind.
        /// </summary>
        public void RemoveProjectReferences()
        {
            TraceableComObject<References> traceableComObjectReferences = m_host.ComService.GetReferencesFromProject(m_project);
            if (traceableComObjectReferences is object)
            {
                References referencesVb6 = traceableComObjectReferences.ComObject;
                try
                {
                    // The walk runs from Count down to 1 because the collection is one-based and
                    // removing an entry shifts later ones down. With three references where 1 and
                    // 2 are projects, i = 3 keeps, 2 removes and 1 removes. A forward walk would
                    // skip the entry that moves into a removed slot.
                    int qtyOfReferences = referencesVb6.Count;
                    for (int i = qtyOfReferences; i >= 1; i -= 1)
                    {
                        TraceableComObject<Reference> traceableComObjectReference = m_host.ComService.GetReferenceFromReferences(referencesVb6, i);
                        if (traceableComObjectReference is object)
                        {
                            Reference reference = traceableComObjectReference.ComObject;
                            try
                            {
                                if (reference.Type == vbext_RefKind.vbext_rk_Project)
                                    referencesVb6.Remove(reference);
                            }
                            finally
                            {
                                // Each reference wrapper is released whether or not it was
                                // removed; the collection wrapper is released after the loop.
                                traceableComObjectReference.Release();
                                traceableComObjectReference = null;
                                reference = null;
                            }
                        }
                    }
                }
                finally
                {
                    traceableComObjectReferences.Release();
                    traceableComObjectReferences = null;
                    referencesVb6 = null;
                }
            }
        }

        public void SetDefaultNamespace(string defaultNamespace)
        {
        }

        public ISolutionItem AddFolder(string name)
        {
            return null;
        }

        public IProjectBuildConfiguration ActiveBuildConfiguration
        {
            get
            {
                return null;
            }
        }

        public List<string> ProjectBuildConfigurationNames
        {
            get
            {
                return null;
            }
        }

        public List<string> ProjectBuildPlatformNames
        {
            get
            {
                return null;
            }
        }

        public IProjectItem WebReferencesFolder
        {
            get
            {
                return null;
            }
        }

        public List<IProjectBuildConfiguration> ProjectBuildConfigurations
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Lists the name of each reference in collection order; references stand in for imports
        /// here.
        /// </summary>
        public List<string> ProjectImports
        {
            get
            {
                var imports = new List<string>();
                var references = this.References;
                if (references is object)
                {
                    foreach (IReference reference in references)
                        imports.Add(reference.Name);
                }
                return imports;
            }
        }


        public List<string> PropertyNames
        {
            get
            {
                return new List<string>();

            }
        }

        /// <summary>
        /// Chooses a small image from the project type; types other than the four listed return
        /// null. m_project.Type is read without a try, so a COM error reaches the caller.
        /// </summary>
        public object GetImageId(FolderState folderState, ThemeKind themeKind)
        {
            vbext_ProjectType projectType;
            object imageId = null;
            projectType = m_project.Type;

            switch (projectType)
            {
                case (vbext_ProjectType.vbext_pt_ActiveXControl):
                    {
                        imageId = SmallImageIndex.ProjectActiveXControl;
                        break;
                    }

                case (vbext_ProjectType.vbext_pt_ActiveXDll):
                    {
                        imageId = SmallImageIndex.ProjectActiveXDll;
                        break;
                    }

                case (vbext_ProjectType.vbext_pt_ActiveXExe):
                    {
                        imageId = SmallImageIndex.ProjectActiveXExe;
                        break;
                    }

                case (vbext_ProjectType.vbext_pt_StandardExe):
                    {
                        imageId = SmallImageIndex.ProjectStandardExe;
                        break;
                    }
            }

            return imageId;
        }

        internal static bool IsProjectLocked(Host host, VBProject project)
        {
            return false;
        }

        /// <summary>
        /// Gets the traced component collection of a project; the caller owns the result and must
        /// Release it. COM service exceptions go to the host's debug-configuration handler and null
        /// is returned, so callers test for null first.
        /// </summary>
        internal static TraceableComObject<VBComponents> GetProjectItems(Host host, VBProject project)
        {
            TraceableComObject<VBComponents> traceableComObjectProjectItems = null;
            if (IsProjectLocked(host, project))
            {
                return traceableComObjectProjectItems;
            }

            try
            {
                traceableComObjectProjectItems = host.ComService.GetFilesFromProject(project);
            }
            catch (Exception ex)
            {
                host.HandleExceptionInDebugConfiguration(ex, "");
            }

            return traceableComObjectProjectItems;
        }

        /// <summary>
        /// Builds the top-level item list: one folder wrapper per distinct folder type among the
        /// components, in order of first appearance. Two forms and a module give the Forms folder,
        /// then the Modules folder. Returns null, not an empty list, when the collection cannot be
        /// fetched or has no components.
        /// </summary>
        private List<IProjectItem> GetProjectItems(ExcludeSubprojects excludeSubprojects)
        {
            List<IProjectItem> projectItems = null;
            TraceableComObject<VBComponents> traceableComObjectProjectItems = GetProjectItems(m_host, m_project);
            if (traceableComObjectProjectItems is object)
            {
                VBComponents projectItemsVb6 = traceableComObjectProjectItems.ComObject;
                try
                {
                    int qtyOfFiles = projectItemsVb6.Count;
                    if (qtyOfFiles > 0)
                    {
                        projectItems = new List<IProjectItem>();
                        // The COM index is one-based, running from 1 to Count.
                        for (int i = 1; i <= qtyOfFiles; i += 1)
                        {
                            TraceableComObject<VBComponent> traceableComObjectFile = m_host.ComService.GetFileFromFiles(projectItemsVb6, i);
                            if (traceableComObjectFile is object)
                            {
                                VBComponent file = traceableComObjectFile.ComObject;
                                try
                                {
                                    FolderType folderType = GetFolderType(file.Type);
                                    if (folderType != FolderType.Unknown)
                                    {
                                        ProjectItemEx projectItemExFolder = GetProjectItemExFolder(folderType);
                                        if (projectItemExFolder is object)
                                        {
                                            // GetProjectItemExFolder returns the cached instance,
                                            // so Contains finds a folder already added for an
                                            // earlier component of the same type.
                                            if (!projectItems.Contains(projectItemExFolder))
                                                projectItems.Add(projectItemExFolder);
                                        }
                                    }
                                }
                                finally
                                {
                                    // The component is released right after its type is read; the
                                    // folder wrappers keep no component object from this loop.
                                    traceableComObjectFile.Release();
                                    traceableComObjectFile = null;
                                    file = null;
                                }
                            }
                        }
                    }
                }
                finally
                {
                    traceableComObjectProjectItems.Release();
                    traceableComObjectProjectItems = null;
                    projectItemsVb6 = null;
                }
            }

            return projectItems;
        }

        /// <summary>
        /// Reads the project file path and turns any exception or null into "", so callers need
        /// only test IsNullOrEmpty.
        /// </summary>
        private string GetFileFullName()
        {
            string fileName = null;
            try
            {
                fileName = m_project.FileName;
            }
            catch
            {
            }

            if (fileName is null)
                fileName = "";

            return fileName;
        }
        /// <summary>
        /// Exposes the raw VBProject for callers that need direct IDE calls; it is null after
        /// Dispose.
        /// </summary>
        internal object Object
        {
            get => m_project;
        }

        public bool HasImport(string import)
        {
            return false;
        }

        /// <summary>
        /// Builds a fresh list of ReferenceEx wrappers on each read, one per entry from index 1 to
        /// Count, so each access makes new COM calls. It never returns null: a missing collection
        /// or zero entries give an empty read-only collection.
        /// </summary>
        public ReadOnlyCollection<IReference> References
        {
            get
            {
                TraceableComObject<References> traceableComObjectReferences = m_host.ComService.GetReferencesFromProject(m_project);
                List<IReference> references = null;
                if (traceableComObjectReferences is object)
                {
                    References referencesVb6 = traceableComObjectReferences.ComObject;
                    try
                    {
                        int qtyOfReferences = referencesVb6.Count;
                        if (qtyOfReferences > 0)
                        {
                            references = new List<IReference>();
                            for (int i = 1; i <= qtyOfReferences; i += 1)
                            {
                                TraceableComObject<Reference> traceableComObjectReference = m_host.ComService.GetReferenceFromReferences(referencesVb6, i);
                                if (traceableComObjectReference is object)
                                {
                                    IReference reference = null;
                                    try
                                    {
                                        // Ownership of the traced reference passes to the
                                        // ReferenceEx. The finally releases it only when
                                        // construction failed and reference is still null.
                                        reference = new ReferenceEx(m_operatingSystem, m_host, traceableComObjectReference);
                                        references.Add(reference);
                                    }
                                    finally
                                    {
                                        if (reference == null)
                                            traceableComObjectReference.Release();
                                        traceableComObjectReference = null;
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        traceableComObjectReferences.Release();
                        traceableComObjectReferences = null;
                        referencesVb6 = null;
                    }
                }

                if (references is null)
                    references = new List<IReference>();

                return new ReadOnlyCollection<IReference>(references);
            }
        }

        /// <summary>
        /// Directory part of BuildFileName; any COM or path error leaves "". OutputFileName below
        /// takes the file-name part of the same value.
        /// </summary>
        public string OutputFolderFullName
        {
            get
            {
                string outputPath = "";
                try
                {
                    outputPath = PathLibrary.GetDirectoryNameFromPath(m_project.BuildFileName);
                }
                catch
                {
                }

                return outputPath;
            }
        }

        /// <summary>
        /// Passes BuildFileName through PathLibrary's file-name extraction and gives "" on any
        /// error. GetReferencingProjects compares this value with the file names of compiled
        /// references.
        /// </summary>
        public string OutputFileName
        {
            get
            {
                string outputFileName = "";
                try
                {
                    outputFileName = PathLibrary.GetFileNameFromPath(m_project.BuildFileName);
                }
                catch
                {
                }

                return outputFileName;
            }
        }

        /// <summary>
        /// Because this project is never a folder project, ProjectExComparer sorts it by name among
        /// non-folder projects.
        /// </summary>
        public bool IsFolderProject
        {
            get
            {
                return false;
            }
        }

        public bool IsLanguageAllowed(Languages targetLanguages)
        {
            return IsLanguageAllowed(ProgrammingLanguage, targetLanguages);
        }

        public List<string> FriendAssemblyNames
        {
            get
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Errors while reading are rethrown when critical; other errors are reported to the host's
        /// debug-configuration handler and null is returned. Setting writes straight to the COM
        /// project with no handling, so a rejected name throws to the caller.
        /// </summary>
        public string Name
        {
            get
            {
                string name = null;
                try
                {
                    name = m_project.Name;
                }
                catch (Exception ex)
                {
                    if (MiscellaneaLibrary.IsCriticalException(ex))
                        throw;
                    m_host.HandleExceptionInDebugConfiguration(ex, "");
                }

                return name;
            }
            set
            {
                m_project.Name = value;
            }
        }

        /// <summary>
        /// Reads a section and property pair through the COM project; any exception yields "".
        /// </summary>
        public string ReadProperty(string section, string propertyName)
        {
            string propertyValue = "";
            try
            {
                propertyValue = m_project.ReadProperty(section, propertyName);
            }
            catch
            {
            }

            return propertyValue;
        }
        /// <summary>
        /// Returns a value for a fixed, case-sensitive set of property names, and null for any
        /// other name or when m_project is null. Null strings come back as "". HelpContextID and
        /// StartMode are returned as their COM types. ApplicationTitle comes from the Title= line
        /// of the project file. Non-critical exceptions also give null.
        /// </summary>
        public object GetPropertyValue(string propertyName)
        {
            object returnedValue = null;
            if (m_project is object)
            {
                try
                {
                    switch (propertyName)
                    {
                        case "BuildFileName":
                            {
                                returnedValue = StringLibrary.ConvertToEmptyStringIfNull(m_project.BuildFileName);
                                break;
                            }

                        case "Description":
                            {
                                returnedValue = StringLibrary.ConvertToEmptyStringIfNull(m_project.Description);
                                break;
                            }

                        case "HelpContextID":
                            {
                                returnedValue = m_project.HelpContextID;
                                break;
                            }

                        case "HelpFile":
                            {
                                returnedValue = StringLibrary.ConvertToEmptyStringIfNull(m_project.HelpFile);
                                break;
                            }

                        case "ApplicationTitle":
                            {
                                returnedValue = GetPropertyFromProjectFile("Title");
                                break;
                            }

                        case "CompatibleOleServer":
                            {
                                returnedValue = StringLibrary.ConvertToEmptyStringIfNull(m_project.CompatibleOleServer);
                                break;
                            }

                        case "StartMode":
                            {
                                returnedValue = m_project.StartMode;
                                break;
                            }
                    }
                }
                catch (Exception ex)
                {
                    if (MiscellaneaLibrary.IsCriticalException(ex))
                        throw;
                }
            }

            return returnedValue;
        }
        #region  IProject related code


        #endregion
        #region  ISolutionItem related code

        /// <summary>
        /// Same as Name, so matches by unique name, such as in GetReferencingProjects, compare
        /// project names.
        /// </summary>
        public string UniqueName
        {
            get
            {
                string uniqueName = null;
                uniqueName = Name;
                return uniqueName;
            }
        }

        public IProject ParentProject
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the VB6 project type to an output type. If reading the type fails non-critically,
        /// the StandardExe default is kept and the result is ApplicationWinformsOrConsoleConsoleDll
        /// rather than Unknown. Unknown comes only from a type that is not listed.
        /// </summary>
        public ProjectOutputType OutputType
        {
            get
            {
                var outputType = ProjectOutputType.Unknown;
                var projectType = vbext_ProjectType.vbext_pt_StandardExe;
                try
                {
                    projectType = m_project.Type;
                }
                catch (Exception ex)
                {
                    if (MiscellaneaLibrary.IsCriticalException(ex))
                        throw;
                }

                switch (projectType)
                {
                    case vbext_ProjectType.vbext_pt_ActiveXControl:
                        {
                            outputType = ProjectOutputType.ActiveXControl;
                            break;
                        }

                    case vbext_ProjectType.vbext_pt_StandardExe:
                        {
                            outputType = ProjectOutputType.ApplicationWinformsOrConsoleConsoleDll;
                            break;
                        }

                    case vbext_ProjectType.vbext_pt_ActiveXDll:
                        {
                            outputType = ProjectOutputType.ActiveXDll;
                            break;
                        }

                    case vbext_ProjectType.vbext_pt_ActiveXExe:
                        {
                            outputType = ProjectOutputType.ActiveXExe;
                            break;
                        }
                }

                return outputType;
            }
        }

        #endregion
        #region  IProjectItem related code

        /// <summary>
        /// Maps the four item kinds that become new VB6 components; every other kind falls back to
        /// ClassModule. AddProjectItem handles TextFile before calling this.
        /// </summary>
        private static vbext_ComponentType GetComponentType(ProjectItemKind projectItemKind)
        {
            var componentType = vbext_ComponentType.vbext_ct_ClassModule;
            switch (projectItemKind)
            {
                case ProjectItemKind.ClassModule:
                    {
                        componentType = vbext_ComponentType.vbext_ct_ClassModule;
                        break;
                    }

                case ProjectItemKind.Module:
                    {
                        componentType = vbext_ComponentType.vbext_ct_StdModule;
                        break;
                    }

                case ProjectItemKind.Form:
                    {
                        componentType = vbext_ComponentType.vbext_ct_VBForm;
                        break;
                    }

                case ProjectItemKind.UserControl:
                    {
                        componentType = vbext_ComponentType.vbext_ct_UserControl;
                        break;
                    }
            }

            return componentType;
        }

        /// <summary>
        /// Creates a new item in the project and on disk. The target folder is the project file's
        /// directory plus projectItemsParentFolderName when one is given, and that folder is
        /// created first. A text file is written empty as UTF-8 and added; any other kind is added
        /// as a new component of the mapped type, renamed and saved to the destination. For
        /// C:\p\App.vbp, folder Forms and file Main.frm, the destination is C:\p\Forms\Main.frm.
        /// Returns null when the component collection is unavailable.
        /// </summary>
        public IProjectItem AddProjectItem(string projectItemName, ProjectItemKind projectItemKind, string projectItemsParentFolderName, string projectItemFileName)
        {
            IProjectItem projectItem = null;

            TraceableComObject<VBComponents> traceableComObjectProjectItems = GetProjectItems(m_host, m_project);
            if (traceableComObjectProjectItems is object)
            {
                VBComponents projectItemsVb6 = traceableComObjectProjectItems.ComObject;
                TraceableComObject<VBComponent> traceableComObjectFile = null;
                try
                {
                    // GetFileName returns "" for a project with no file name, so the directory and
                    // destination are then built from an empty base path.
                    string projectFileName = GetFileName(NameWithPath.WithPath);
                    string currentDirectory = PathLibrary.GetDirectoryNameFromPath(projectFileName);
                    string targetProjectItemsParentFolderFullName = currentDirectory;
                    if (!string.IsNullOrEmpty(projectItemsParentFolderName))
                    {
                        targetProjectItemsParentFolderFullName = PathLibrary.CombinePaths(targetProjectItemsParentFolderFullName, projectItemsParentFolderName);
                        m_operatingSystem.FileSystem.CreateDirectory(targetProjectItemsParentFolderFullName);
                    }

                    string destinationFileName = PathLibrary.CombinePaths(targetProjectItemsParentFolderFullName, projectItemFileName);

                    var componentType = vbext_ComponentType.vbext_ct_ClassModule;
                    if (projectItemKind == ProjectItemKind.TextFile)
                    {
                        m_operatingSystem.FileSystem.SaveTextFile(destinationFileName, "", Encoding.UTF8);
                        // The third argument is the same flag that AddExistingProjectItem passes
                        // as isRelatedDocument.
                        traceableComObjectFile = m_host.ComService.AddFileFromFiles(projectItemsVb6, destinationFileName, true);
                    }
                    else
                    {
                        componentType = GetComponentType(projectItemKind);
                        traceableComObjectFile = m_host.ComService.AddFileFromFiles(projectItemsVb6, componentType);
                        VBComponent fileVb6 = traceableComObjectFile.ComObject;
                        // The component is named before SaveAs, so the saved file carries
                        // projectItemName.
                        fileVb6.Name = projectItemName;
                        fileVb6.SaveAs(destinationFileName);
                    }

                    // Saving under the current file name writes the new component into the project
                    // file; without this step the project file on disk would not yet list the
                    // item.
                    m_project.SaveAs(m_project.FileName);
                }
                catch
                {
                    // No ProjectItemEx takes the new component's wrapper when a step throws, so it
                    // is released before the exception goes on.
                    traceableComObjectFile?.Release();
                    throw;
                }
                finally
                {
                    // The collection wrapper is released even when a step above throws; the
                    // exception then propagates and no item is returned.
                    traceableComObjectProjectItems.Release();
                    traceableComObjectProjectItems = null;
                    projectItemsVb6 = null;
                }

                // The new component's traced wrapper is handed to the ProjectItemEx, which owns it
                // from then on.
                if (traceableComObjectFile is object)
                    projectItem = new ProjectItemEx(m_operatingSystem, m_host, traceableComObjectFile, this);
            }

            return projectItem;
        }

        /// <summary>
        /// Adds an existing file through the COM service, passing isRelatedDocument on, and wraps
        /// the resulting component. Unlike AddProjectItem, it does not save the project file.
        /// </summary>
        public IProjectItem AddExistingProjectItem(string fileFullName, bool isRelatedDocument)
        {
            IProjectItem projectItem = null;

            TraceableComObject<VBComponents> traceableComObjectProjectItems = GetProjectItems(m_host, m_project);
            if (traceableComObjectProjectItems is object)
            {
                VBComponents projectItemsVb6 = traceableComObjectProjectItems.ComObject;
                TraceableComObject<VBComponent> traceableComObjectFile;
                try
                {
                    traceableComObjectFile = m_host.ComService.AddFileFromFiles(projectItemsVb6, fileFullName, isRelatedDocument);
                }
                finally
                {
                    traceableComObjectProjectItems.Release();
                    traceableComObjectProjectItems = null;
                    projectItemsVb6 = null;
                }

                if (traceableComObjectFile is object)
                    projectItem = new ProjectItemEx(m_operatingSystem, m_host, traceableComObjectFile, this);
            }

            return projectItem;
        }

        #endregion
        #region Other members

        /// <summary>
        /// Writes the build output path and ignores any COM error, so the setter of
        /// OutputFileFullName fails silently.
        /// </summary>
        private void SetOutputFileFullName(string outputFileFullName)
        {
            try
            {
                m_project.BuildFileName = outputFileFullName;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the project file from disk line by line. It returns the value of the first line
        /// that, after trimming, starts with propertyName= (case ignored), with surrounding quotes
        /// removed. Title="My App" gives My App, while Title = "x", with a space before the equals
        /// sign, does not match. Returns "" when there is no file name, the file is missing, the
        /// key is absent or nothing follows the equals sign.
        /// </summary>
        private string GetPropertyFromProjectFile(string propertyName)
        {
            string returnedValue = "";
            string projectFileName = GetFileName(NameWithPath.WithPath);
            if (string.IsNullOrEmpty(projectFileName))
            {
            }
            else if (m_operatingSystem.FileSystem.ExistsFile(projectFileName))
            {
                // An IO error thrown here is caught by GetPropertyValue, which then returns null.
                var lines = File.ReadAllLines(projectFileName);
                foreach (string line in lines)
                {
                    if (line.Trim().StartsWith(propertyName + "=", StringComparison.OrdinalIgnoreCase))
                    {
                        // IndexOf runs on the untrimmed line, but leading whitespace holds no '=',
                        // so it still finds the separator right after the key.
                        int pos = line.IndexOf('=');
                        if (pos >= 0 && pos < line.Length - 1)
                            returnedValue = line.Substring(pos + 1).Trim('"');
                        break;
                    }
                }
            }

            return returnedValue;
        }

        #endregion
    }
}
#pragma warning restore IDE0060
#pragma warning restore CS1591
