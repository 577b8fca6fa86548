/*
 * Exposes the classic Visual Basic IDE's loaded project group (the VBProjects collection of the
 * VBE) as a solution. Each member asks the host's COM service for a fresh VBProjects wrapper,
 * works on it, and releases it in a finally block. Project walks go through EnumProjectsToProcess,
 * which wraps each 1-based item in a new ProjectEx and hands it to a callback (a list or tree
 * collector, or a name finder) that can stop the walk; an optional after-callback then runs once
 * with null. Project-group events are relayed as ProjectAdded, ProjectActivated and
 * ProjectRemoved, with removals raised after a short Windows Forms timer delay outside testing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    internal partial class SolutionEx : ISolution, ISolutionItem, IDisposable
    {
        /// <summary>
        /// Called once per project by EnumProjectsToProcess; setting cancel to true ends the walk
        /// after the current project, which is how ProjectExFinderByName stops at its first match.
        /// </summary>
        private delegate void EnumProjectsToProcessCallBack(ProjectEx projectEx, ref bool cancel);

        /// <summary>
        /// Runs once after the walk. EnumProjectsToProcess always passes null here, which
        /// SortTreeOfProjectExs reads as "sort the root list".
        /// </summary>
        private delegate void AfterEnumProjectsToProcessCallBack(ProjectEx projectEx);

        private readonly IOperatingSystem m_operatingSystem;
        private readonly Host m_host;
        private readonly VBE m_vbe;
        /// <summary>
        /// Delays the ProjectRemoved event. Its Tick handler is attached once in the constructor
        /// and stops the timer on the first tick, which raises every removal stored meanwhile.
        /// </summary>
        private Timer m_patchTimer;
        /// <summary>
        /// Holds the removed projects between ProjectsEventsItemRemoved and the delayed
        /// RaiseProjectRemovedEvent, which takes each one out in order and disposes it.
        /// </summary>
        private readonly Queue<IProject> m_projectsRemoved = new Queue<IProject>();
        private TraceableComObject<VBProjectsEvents> m_traceableComObjectProjectsEvents;
        private VBProjectsEvents m_projectsEvents;

        public event EventHandler SolutionBuild;
        public event EventHandler SolutionClosed;
        public event EventHandler SolutionClosing;
        public event EventHandler SolutionOpened;
        public event EventHandler<QueryCloseSolutionEventArgs> QueryCloseSolution;
        public event EventHandler<ProjectEventArgs> ProjectAdded;
        public event EventHandler<ProjectEventArgs> ProjectRemoved;
        public event EventHandler<ProjectEventArgs> ProjectActivated;

        public SolutionEx(IOperatingSystem operatingSystem, Host host)
        {
            m_operatingSystem = operatingSystem;
            m_host = host;
            m_vbe = m_host.Vbe;

            // Created stopped; ProjectsEventsItemRemoved sets the 100 ms interval before each
            // start.
            m_patchTimer = new Timer();
            m_patchTimer.Tick += m_patchTimer_Tick;
        }

        /// <summary>
        /// Built from Name, so a group with no file name gives just "Solution_".
        /// </summary>
        public string Key => "Solution_" + Name;

        /// <summary>
        /// Always null, so GetPropertyValue hands null to the host's property lookup as the object
        /// to read.
        /// </summary>
        private object Object => null;

        /// <summary>
        /// Build configurations have no counterpart for the VB project group: the getter returns
        /// null and the setter discards the value.
        /// </summary>
        public ISolutionBuildConfiguration ActiveSolutionBuildConfiguration
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// This list and the next two return null rather than an empty list, so callers have to
        /// test before iterating.
        /// </summary>
        public List<ISolutionBuildConfiguration> SolutionBuildConfigurations => null;

        public List<string> SolutionBuildConfigurationNames => null;

        public List<string> SolutionBuildPlatformNames => null;

        /// <summary>
        /// Unlike the null lists above, this returns a new empty list on every call.
        /// </summary>
        public List<IProject> SolutionFolders => new List<IProject>();

        public string Name
        {
            // Yields the file-name part of the project group's file, or "" when the COM service
            // gives no VBProjects wrapper, when the group has no file name yet, or when reading it
            // throws; the exception goes to the host's debug-only handler and is not rethrown.
            get
            {
                string name = "";
                TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

                if (traceableComObjectProjects != null)
                {
                    VBProjects projects = traceableComObjectProjects.ComObject;
                    try
                    {
                        try
                        {
                            string fileName = projects.FileName();
                            if (!string.IsNullOrEmpty(fileName))
                            {
                                name = PathLibrary.GetFileNameFromPath(fileName);
                            }
                        }
                        catch (Exception ex)
                        {
                            m_host.HandleExceptionInDebugConfiguration(ex, "");
                        }
                    }
                    finally
                    {
                        // Released whether or not FileName threw, so the wrapper never outlives
                        // the call.
                        traceableComObjectProjects.Release();
                    }
                }

                return name;
            }
        }

        /// <summary>
        /// Wraps every loaded project in a new ProjectEx; each entry holds a project wrapper, and
        /// the caller is left to dispose the entries, as GetFileFullNameInternal does with its
        /// list.
        /// </summary>
        internal List<IProject> Projects
        {
            get
            {
                List<IProject> result = new List<IProject>();
                TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

                if (traceableComObjectProjects != null)
                {
                    VBProjects projects = traceableComObjectProjects.ComObject;
                    try
                    {
                        int count = projects.Count;
                        // VB collections are 1-based, so the index runs 1..Count; items the COM
                        // service cannot fetch (null) are skipped.
                        for (int index = 1; index <= count; index++)
                        {
                            TraceableComObject<VBProject> traceableComObjectProject = m_host.ComService.GetProjectFromProjects(projects, index);
                            if (traceableComObjectProject != null)
                            {
                                ProjectEx projectEx = new ProjectEx(m_operatingSystem, m_host, traceableComObjectProject);
                                result.Add(projectEx);
                            }
                        }
                    }
                    finally
                    {
                        traceableComObjectProjects.Release();
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Builds a flat list in collection order using a List collector. A non-critical exception
        /// is swallowed and the method returns null, not an empty or partial list; critical
        /// exceptions propagate.
        /// </summary>
        public List<IProject> GetListOfSolutionProjectsToProcess(Languages targetLanguages)
        {
            List<IProject> projects = null;

            try
            {
                ProjectExCollector projectExCollector = new ProjectExCollector(ProjectExCollector.CollectorKind.List);
                EnumProjectsToProcess(targetLanguages, projectExCollector.CollectProject, null);
                projects = projectExCollector.Projects;
            }
            catch (Exception ex)
            {
                if (MiscellaneaLibrary.IsCriticalException(ex))
                {
                    throw;
                }
            }

            return projects;
        }

        /// <summary>
        /// Builds a tree: top-level projects go in the returned list, and each subproject goes into
        /// its containing project's TreeOfChildrenProjectsToProcess. The after-callback then sorts
        /// only the root list, because it receives null.
        /// </summary>
        public List<IProject> GetTreeOfSolutionProjectsToProcess(Languages targetLanguages)
        {
            List<IProject> projects = null;

            try
            {
                ProjectExCollector projectExCollector = new ProjectExCollector(ProjectExCollector.CollectorKind.Tree);
                EnumProjectsToProcess(targetLanguages, projectExCollector.CollectProject, projectExCollector.SortTreeOfProjectExs);
                projects = projectExCollector.Projects;
            }
            catch (Exception ex)
            {
                if (MiscellaneaLibrary.IsCriticalException(ex))
                {
                    throw;
                }
            }

            return projects;
        }

        /// <summary>
        /// Searches projects of every language and returns the first one whose chosen name matches
        /// without regard to case, or null when none does; the finder cancels the walk on the first
        /// match.
        /// </summary>
        public IProject GetProjectByName(string projectName, ProjectNameKind projectNameKind)
        {
            ProjectExFinderByName projectExFinderByName = new ProjectExFinderByName(projectName, projectNameKind);
            EnumProjectsToProcess(Languages.All, projectExFinderByName.CheckProjectExName, null);
            return projectExFinderByName.FoundProjectEx;
        }

        public void Open(string solutionFileNameWithPath)
        {
            OpenInternal(solutionFileNameWithPath);
            SolutionOpened?.Invoke(this, EventArgs.Empty);
        }

        public void Close(bool saveFirst)
        {
            var queryCloseSolutionEventArgs = new QueryCloseSolutionEventArgs();
            QueryCloseSolution?.Invoke(this, queryCloseSolutionEventArgs);
            if (!queryCloseSolutionEventArgs.Cancel)
            {
                SolutionClosing?.Invoke(this, EventArgs.Empty);
                CloseInternal(saveFirst);
                SolutionClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns the full path from GetFileFullNameInternal, or only its file-name part when
        /// Without is requested; an empty result is passed back unchanged.
        /// </summary>
        public string GetFileName(NameWithPath nameWithPath, UseProjectIfNoSolution useProjectIfNoSolution)
        {
            string fileName = GetFileFullNameInternal(useProjectIfNoSolution);

            if (!string.IsNullOrEmpty(fileName))
            {
                if (nameWithPath == NameWithPath.WithoutPath)
                {
                    fileName = PathLibrary.GetFileNameFromPath(fileName);
                }
            }

            return fileName;
        }

        public object GetPropertyValue(string propertyName)
        {
            return m_host.GetPropertyValueInternalFromObject(Object, propertyName);
        }

        public void Dispose()
        {
            Cleanup();
        }

        /// <summary>
        /// The same project-group image is returned whatever the folder state or theme.
        /// </summary>
        public object GetImageId(FolderState folderState, ThemeKind themeKind)
        {
            return SmallImageIndex.ProjectGroup;
        }

        /// <summary>
        /// Folders are not supported for this solution kind; the method always returns null.
        /// </summary>
        public ISolutionItem AddFolder(string name)
        {
            return null;
        }

        /// <summary>
        /// Returns the project group's file path. When it is empty and useProjectIfNoSolution is
        /// Yes, it falls back to the path of the only VB classic project; for example, an unsaved
        /// group holding one project yields that project's path, while one holding two yields "".
        /// Exceptions go to the debug-only handler, and whatever was found so far is returned.
        /// </summary>
        private string GetFileFullNameInternal(UseProjectIfNoSolution useProjectIfNoSolution)
        {
            string fileName = "";
            List<IProject> projects = null;

            try
            {
                try
                {
                    TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);
                    if (traceableComObjectProjects != null)
                    {
                        try
                        {
                            VBProjects vbProjects = traceableComObjectProjects.ComObject;
                            fileName = vbProjects.FileName();
                        }
                        finally
                        {
                            traceableComObjectProjects.Release();
                        }
                    }

                    if (string.IsNullOrEmpty(fileName))
                    {
                        if (useProjectIfNoSolution == UseProjectIfNoSolution.Yes)
                        {
                            // This call may return null, which the following test and the
                            // disposing finally block both allow for.
                            projects = GetListOfSolutionProjectsToProcess(Languages.VisualBasic6);
                            if (projects != null && projects.Count == 1)
                            {
                                fileName = projects[0].GetFileName(NameWithPath.WithPath);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_host.HandleExceptionInDebugConfiguration(ex, "");
                }
            }
            finally
            {
                // The ProjectEx entries are disposed in the outer finally, so they are freed even
                // if reading a project's file name throws.
                if (projects != null)
                {
                    foreach (IProject project in projects)
                    {
                        project.Dispose();
                    }
                }
            }

            return fileName;
        }

        /// <summary>
        /// Loads the given file into the project group through the COM service; the wrapper for the
        /// newly added projects is released at once, and nothing is loaded when no VBProjects
        /// wrapper is available.
        /// </summary>
        private void OpenInternal(string solutionFileNameWithPath)
        {
            TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

            if (traceableComObjectProjects != null)
            {
                VBProjects projects = traceableComObjectProjects.ComObject;
                try
                {
                    TraceableComObject<VBNewProjects> traceableComObjectNewProjects = m_host.ComService.AddProjectToProjectsFromFile(projects, solutionFileNameWithPath, true);
                    if (traceableComObjectNewProjects != null)
                    {
                        traceableComObjectNewProjects.Release();
                    }
                }
                finally
                {
                    traceableComObjectProjects.Release();
                }
            }
        }

        /// <summary>
        /// True when at least one project is loaded, whether or not the group has been saved to a
        /// file.
        /// </summary>
        public bool IsOpen()
        {
            bool isOpen = false;
            TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

            if (traceableComObjectProjects != null)
            {
                VBProjects projects = traceableComObjectProjects.ComObject;
                try
                {
                    isOpen = projects.Count != 0;
                }
                finally
                {
                    traceableComObjectProjects.Release();
                }
            }

            return isOpen;
        }

        public void SetEvents()
        {
            // Hooks the project-group events; the m_projectsEvents_* methods below forward them to
            // the ProjectsEvents* handlers.
            SetProjectEvents();
        }

        /// <summary>
        /// Shared walk for the lookup methods. One cancel flag is passed by reference to every
        /// callback call; once a callback sets it, the loop breaks. Each ProjectEx made here goes
        /// to the callback, which keeps or drops it. The after-callback runs whether the loop ended
        /// or broke, but nothing runs when no VBProjects wrapper is available.
        /// </summary>
        private void EnumProjectsToProcess(Languages targetLanguages, EnumProjectsToProcessCallBack enumProjectsToProcessCallBack, AfterEnumProjectsToProcessCallBack afterEnumProjectsToProcessCallBack)
        {
            bool cancel = false;
            TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

            if (traceableComObjectProjects != null)
            {
                VBProjects projects = traceableComObjectProjects.ComObject;
                try
                {
                    int count = projects.Count;
                    for (int index = 1; index <= count; index++)
                    {
                        TraceableComObject<VBProject> traceableComObjectProject = m_host.ComService.GetProjectFromProjects(projects, index);
                        if (traceableComObjectProject != null)
                        {
                            ProjectEx projectEx = new ProjectEx(m_operatingSystem, m_host, traceableComObjectProject);
                            enumProjectsToProcessCallBack(projectEx, ref cancel);
                            if (cancel)
                            {
                                break;
                            }
                        }
                    }

                    // Null stands for "the whole walk", which SortTreeOfProjectExs turns into
                    // sorting the root list.
                    afterEnumProjectsToProcessCallBack?.Invoke(null);
                }
                finally
                {
                    traceableComObjectProjects.Release();
                }
            }
        }

        /// <summary>
        /// The raw COM project is first registered to get a traceable wrapper. With subscribers,
        /// that wrapper goes into a ProjectEx that is disposed after the handlers run; with none,
        /// the wrapper is released directly. Exceptions, including those from handlers, go to the
        /// host's handler and do not reach the IDE's event source.
        /// </summary>
        private void ProjectsEventsItemActivated(VBProject project)
        {
            if (project != null)
            {
                TraceableComObject<VBProject> traceableComObjectProject = m_host.ComService.RegisterTraceableComObjectProject(project);
                try
                {
                    if (ProjectActivated != null)
                    {
                        ProjectEx projectEx = new ProjectEx(m_operatingSystem, m_host, traceableComObjectProject);
                        try
                        {
                            ProjectActivated.Invoke(this, new ProjectEventArgs(projectEx));
                        }
                        finally
                        {
                            projectEx.Dispose();
                        }
                    }
                    else
                    {
                        traceableComObjectProject.Release();
                    }
                }
                catch (Exception ex)
                {
                    m_host.HandleException(ex, "");
                }
            }
        }

        /// <summary>
        /// Same ownership pattern as ProjectsEventsItemActivated: the wrapper goes into a ProjectEx
        /// disposed after ProjectAdded runs, or is released at once when nobody subscribes.
        /// </summary>
        private void ProjectsEventsItemAdded(VBProject project)
        {
            if (project != null)
            {
                TraceableComObject<VBProject> traceableComObjectProject = m_host.ComService.RegisterTraceableComObjectProject(project);
                try
                {
                    if (ProjectAdded != null)
                    {
                        ProjectEx projectEx = new ProjectEx(m_operatingSystem, m_host, traceableComObjectProject);
                        try
                        {
                            ProjectAdded.Invoke(this, new ProjectEventArgs(projectEx));
                        }
                        finally
                        {
                            projectEx.Dispose();
                        }
                    }
                    else
                    {
                        traceableComObjectProject.Release();
                    }
                }
                catch (Exception ex)
                {
                    m_host.HandleException(ex, "");
                }
            }
        }

        /// <summary>
        /// Stopping first makes this a one-shot delay, so the removals stored are raised once per
        /// Start.
        /// </summary>
        private void m_patchTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                m_patchTimer.Stop();
                RaiseProjectRemovedEvent();
            }
            catch (Exception ex)
            {
                m_host.HandleException(ex, "");
            }
        }

        /// <summary>
        /// Raises ProjectRemoved for each stored project in the order they were removed. Each one
        /// is taken out of the list before its handlers run and disposed in finally, so a throwing
        /// handler leaves it neither stored nor undisposed. Nothing happens when no project is
        /// stored, for example when the timer ticks after a synchronous raise in testing.
        /// </summary>
        private void RaiseProjectRemovedEvent()
        {
            while (m_projectsRemoved.Count > 0)
            {
                IProject projectRemoved = m_projectsRemoved.Dequeue();
                try
                {
                    ProjectRemoved.Invoke(this, new ProjectEventArgs(projectRemoved));
                }
                finally
                {
                    projectRemoved.Dispose();
                }
            }
        }

        /// <summary>
        /// With subscribers, the removed project is queued in m_projectsRemoved. Outside testing it
        /// is raised from the timer 100 ms later on the UI message loop, with any other project
        /// removed in the meantime; under any testing kind it is raised immediately. Without
        /// subscribers the wrapper is simply released.
        /// </summary>
        private void ProjectsEventsItemRemoved(VBProject project)
        {
            if (project != null)
            {
                TraceableComObject<VBProject> traceableComObjectProject = m_host.ComService.RegisterTraceableComObjectProject(project);
                try
                {
                    if (ProjectRemoved != null)
                    {
                        m_projectsRemoved.Enqueue(new ProjectEx(m_operatingSystem, m_host, traceableComObjectProject));

                        if (m_host.TestingKind == TestingKind.None)
                        {
                            m_patchTimer.Interval = 100;
                            m_patchTimer.Start();
                        }
                        else
                        {
                            RaiseProjectRemovedEvent();
                        }
                    }
                    else
                    {
                        traceableComObjectProject.Release();
                    }
                }
                catch (Exception ex)
                {
                    m_host.HandleException(ex, "");
                }
            }
        }

        /// <summary>
        /// If the group has a file name, it is saved first: a name with no directory is saved to
        /// Temp.vbg in the temp folder, otherwise in place, which only saveFirst asks for. An
        /// ActiveX DLL project is then added and its wrapper released, the temp file is deleted
        /// quietly, and every project is removed, always taking item 1 until the count reaches
        /// zero.
        /// </summary>
        private void CloseInternal(bool saveFirst)
        {
            string tempFileName = null;
            TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

            if (traceableComObjectProjects != null)
            {
                VBProjects projects = traceableComObjectProjects.ComObject;
                try
                {
                    string fileName = projects.FileName();
                    if (!string.IsNullOrEmpty(fileName))
                    {
                        string directoryName = PathLibrary.GetDirectoryNameFromPath(fileName);
                        if (string.IsNullOrEmpty(directoryName))
                        {
                            string tempPath = m_operatingSystem.FileSystem.TempPath;
                            // For example, an unsaved group named "Group1.vbg" has no directory
                            // part, so it is written to the temp folder as Temp.vbg and that file
                            // is deleted a few lines below.
                            tempFileName = PathLibrary.CombinePaths(tempPath, "Temp.vbg");
                            projects.SaveAs(tempFileName);
                        }
                        else if (saveFirst)
                        {
                            projects.SaveAs(fileName);
                        }
                    }

                    TraceableComObject<VBProject> traceableComObjectProject = m_host.ComService.AddProjectToProjects(projects, vbext_ProjectType.vbext_pt_ActiveXDll, true);
                    if (traceableComObjectProject != null)
                    {
                        traceableComObjectProject.Release();
                    }

                    if (!string.IsNullOrEmpty(tempFileName))
                    {
                        FileLibrary.DeleteFile(m_operatingSystem.FileSystem, tempFileName, ShowError.No);
                    }

                    // Item 1 is taken each pass because every Remove shifts the remaining projects
                    // down to fill the gap.
                    while (projects.Count > 0)
                    {
                        traceableComObjectProject = m_host.ComService.GetProjectFromProjects(projects, 1);
                        if (traceableComObjectProject != null)
                        {
                            VBProject project = traceableComObjectProject.ComObject;
                            try
                            {
                                if (!project.Saved)
                                {
                                    // For a project with unsaved changes, the process current
                                    // directory is set to the temp folder before Remove is called
                                    // on it.
                                    Environment.CurrentDirectory = m_operatingSystem.FileSystem.TempPath;
                                }
                                projects.Remove(project);
                            }
                            finally
                            {
                                traceableComObjectProject.Release();
                            }
                        }
                    }
                }
                finally
                {
                    traceableComObjectProjects.Release();
                }
            }
        }

        /// <summary>
        /// For each project in order, the build target is settled, any old output is deleted,
        /// CompatibleOleServer is cleared (failures ignored), and MakeCompiledFile runs. Under
        /// automated testing, an ActiveX DLL or control output is then unregistered and deleted.
        /// SolutionBuild is raised only after all projects succeed; any exception is rethrown as
        /// SolutionBuildOperationException carrying only the message.
        /// </summary>
        public void BuildProjects()
        {
            TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

            if (traceableComObjectProjects != null)
            {
                VBProjects projects = traceableComObjectProjects.ComObject;
                try
                {
                    try
                    {
                        int count = projects.Count;
                        for (int index = 1; index <= count; index++)
                        {
                            TraceableComObject<VBProject> traceableComObjectProject = m_host.ComService.GetProjectFromProjects(projects, index);
                            if (traceableComObjectProject != null)
                            {
                                VBProject project = traceableComObjectProject.ComObject;
                                try
                                {
                                    string buildFileName = project.BuildFileName;
                                    string directoryName = PathLibrary.GetDirectoryNameFromPath(buildFileName);
                                    // A build name with no folder is placed in the temp folder and
                                    // written back to the project; for example, "MyLib.dll"
                                    // becomes MyLib.dll under the temp path.
                                    if (string.IsNullOrEmpty(directoryName))
                                    {
                                        string tempPath = m_operatingSystem.FileSystem.TempPath;
                                        buildFileName = PathLibrary.CombinePaths(tempPath, project.BuildFileName);
                                        project.BuildFileName = buildFileName;
                                    }

                                    if (m_operatingSystem.FileSystem.ExistsFile(buildFileName))
                                    {
                                        // Existing output is deleted with ShowError.Yes before
                                        // compiling, so the file checked after MakeCompiledFile
                                        // can only be the new build.
                                        FileLibrary.DeleteFile(m_operatingSystem.FileSystem, buildFileName, ShowError.Yes);
                                    }

                                    try
                                    {
                                        project.CompatibleOleServer = null;
                                    }
                                    catch
                                    {
                                    }

                                    project.MakeCompiledFile();

                                    if (m_host.TestingKind == TestingKind.Automated)
                                    {
                                        vbext_ProjectType projectType = project.Type;
                                        if ((projectType == vbext_ProjectType.vbext_pt_ActiveXDll || projectType == vbext_ProjectType.vbext_pt_ActiveXControl)
                                            && m_operatingSystem.FileSystem.ExistsFile(buildFileName))
                                        {
                                            string command = "regsvr32.exe";
                                            try
                                            {
                                                // Runs regsvr32 with arguments like /u /s
                                                // "C:\Temp\MyLib.dll" in a hidden window. An
                                                // InvalidOperationException from starting it becomes
                                                // ShellCommandExecutionException, which the outer
                                                // catch then rewraps as
                                                // SolutionBuildOperationException.
                                                FileLibrary.ExecuteCommand(command, "", "/u /s \"" + buildFileName + "\"", ProcessWindowStyle.Hidden, UseShellExecute.No);
                                            }
                                            catch (InvalidOperationException ex)
                                            {
                                                throw new ShellCommandExecutionException(ex.Message, command);
                                            }
                                            FileLibrary.DeleteFile(m_operatingSystem.FileSystem, buildFileName, ShowError.Yes);
                                        }
                                    }
                                }
                                finally
                                {
                                    traceableComObjectProject.Release();
                                }
                            }
                        }

                        OnSolutionBuild();
                    }
                    catch (Exception ex)
                    {
                        throw new SolutionBuildOperationException(ex.Message);
                    }
                }
                finally
                {
                    traceableComObjectProjects.Release();
                }
            }
        }

        /// <summary>
        /// The returned path is the folder combined with the name plus ".vbg"; for example,
        /// "C:\Sol" and "App" give C:\Sol\App.vbg. All loaded projects are removed and the
        /// now-empty group is saved there. The path is returned even when no VBProjects wrapper was
        /// available and nothing was saved.
        /// </summary>
        public string Create(string solutionFolderFullName, string solutionName)
        {
            string solutionFileName = PathLibrary.CombinePaths(solutionFolderFullName, solutionName + ".vbg");
            TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

            if (traceableComObjectProjects != null)
            {
                VBProjects projects = traceableComObjectProjects.ComObject;
                try
                {
                    // Walking from Count down to 1 keeps the indices still to be visited valid,
                    // because each Remove shifts only the items after the removed one.
                    for (int index = projects.Count; index >= 1; index--)
                    {
                        TraceableComObject<VBProject> traceableComObjectProject = m_host.ComService.GetProjectFromProjects(projects, index);
                        if (traceableComObjectProject != null)
                        {
                            VBProject project = traceableComObjectProject.ComObject;
                            try
                            {
                                projects.Remove(project);
                            }
                            finally
                            {
                                traceableComObjectProject.Release();
                            }
                        }
                    }

                    projects.SaveAs(solutionFileName);
                }
                finally
                {
                    traceableComObjectProjects.Release();
                }
            }

            return solutionFileName;
        }

        /// <summary>
        /// Saves the group in place when its FileName already has a directory. Otherwise the
        /// group's bare file name is saved in the parent of the project folder: "C:\Sol\Lib\" is
        /// trimmed to "C:\Sol\Lib", its parent "C:\Sol" is taken, and the group goes to
        /// C:\Sol\Group1.vbg.
        /// </summary>
        private static void SaveProjectGroup(VBProjects projects, string projectFolderFullName)
        {
            string fileName;
            string directoryName = PathLibrary.GetDirectoryNameFromPath(projects.FileName());

            if (!string.IsNullOrEmpty(directoryName))
            {
                fileName = projects.FileName();
            }
            else
            {
                // Only one trailing backslash is removed, so the parent is taken from the folder
                // itself and not from an empty last segment.
                if (projectFolderFullName.EndsWith("\\", StringComparison.Ordinal))
                {
                    projectFolderFullName = projectFolderFullName.Substring(0, projectFolderFullName.Length - 1);
                }
                directoryName = PathLibrary.GetParentDirectory(projectFolderFullName);
                fileName = PathLibrary.CombinePaths(directoryName, projects.FileName());
            }

            projects.SaveAs(fileName);
        }

        /// <summary>
        /// These three sinks receive the VBProjectsEvents callbacks and pass the project straight
        /// to the matching ProjectsEvents* handler.
        /// </summary>
        private void m_projectsEvents_ItemActivated(VBProject project)
        {
            ProjectsEventsItemActivated(project);
        }

        private void m_projectsEvents_ItemAdded(VBProject project)
        {
            ProjectsEventsItemAdded(project);
        }

        private void m_projectsEvents_ItemRemoved(VBProject project)
        {
            ProjectsEventsItemRemoved(project);
        }

        /// <summary>
        /// ClassLibrary adds an ActiveX DLL and WindowsApplication adds a Standard EXE; any other
        /// kind adds nothing and returns null. The new project is renamed, saved as the folder plus
        /// file name, emptied of its components, and the group is saved when more than one project
        /// is loaded. The returned ProjectEx takes the project wrapper, which is not released here.
        /// </summary>
        public IProject AddProject(string projectName, string projectFileName, Languages language, ProjectKind projectKind, string projectFolderFullName)
        {
            TraceableComObject<VBProject> traceableComObjectProject = null;
            ProjectEx projectEx = null;
            TraceableComObject<VBProjects> traceableComObjectProjects = m_host.ComService.GetProjectsFromVbe(m_vbe);

            if (traceableComObjectProjects != null)
            {
                VBProjects projects = traceableComObjectProjects.ComObject;
                try
                {
                    switch (projectKind)
                    {
                        case ProjectKind.ClassLibrary:
                            traceableComObjectProject = m_host.ComService.AddProjectToProjects(projects, vbext_ProjectType.vbext_pt_ActiveXDll, false);
                            break;
                        case ProjectKind.WindowsApplication:
                            traceableComObjectProject = m_host.ComService.AddProjectToProjects(projects, vbext_ProjectType.vbext_pt_StandardExe, false);
                            break;
                    }

                    if (traceableComObjectProject != null)
                    {
                        VBProject project = traceableComObjectProject.ComObject;
                        project.Name = projectName;

                        string projectFileNameWithPath = PathLibrary.CombinePaths(projectFolderFullName, projectFileName);
                        project.SaveAs(projectFileNameWithPath);

                        // The project is saved before its components are removed, so the removal
                        // happens after the project file is already on disk.
                        RemoveProjectFiles(project);

                        // A lone project is left without a group file; the group is saved only
                        // once it holds two or more projects.
                        if (projects.Count > 1)
                        {
                            SaveProjectGroup(projects, projectFolderFullName);
                        }
                    }
                }
                catch
                {
                    // No ProjectEx takes the new project's wrapper when a step throws, so it is
                    // released before the exception goes on.
                    traceableComObjectProject?.Release();
                    throw;
                }
                finally
                {
                    traceableComObjectProjects.Release();
                }
            }

            // The ProjectEx is made after the VBProjects wrapper has been released; only the
            // project wrapper is carried over into it.
            if (traceableComObjectProject != null)
            {
                projectEx = new ProjectEx(m_operatingSystem, m_host, traceableComObjectProject);
            }

            return projectEx;
        }

        /// <summary>
        /// Empties the project's component collection by always removing item 1 until the count is
        /// zero, releasing each component wrapper and then the collection wrapper.
        /// </summary>
        private void RemoveProjectFiles(VBProject project)
        {
            TraceableComObject<VBComponents> traceableComObjectComponents = ProjectEx.GetProjectItems(m_host, project);

            if (traceableComObjectComponents != null)
            {
                VBComponents components = traceableComObjectComponents.ComObject;
                try
                {
                    while (components.Count > 0)
                    {
                        TraceableComObject<VBComponent> traceableComObjectComponent = m_host.ComService.GetFileFromFiles(components, 1);
                        if (traceableComObjectComponent != null)
                        {
                            VBComponent component = traceableComObjectComponent.ComObject;
                            try
                            {
                                components.Remove(component);
                            }
                            finally
                            {
                                traceableComObjectComponent.Release();
                            }
                        }
                    }
                }
                finally
                {
                    traceableComObjectComponents.Release();
                }
            }
        }

        /// <summary>
        /// Raised with a null sender and empty arguments, both after BuildProjects and by any other
        /// caller of this method.
        /// </summary>
        internal void OnSolutionBuild()
        {
            SolutionBuild?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Gathers the projects handed out by EnumProjectsToProcess. List kind appends every
        /// project; Tree kind puts top-level projects in m_projects and nests subprojects. A
        /// comparer exists only for Tree kind, and only the tree path passes SortTreeOfProjectExs
        /// as the after-callback.
        /// </summary>
        private class ProjectExCollector
        {
            internal enum CollectorKind
            {
                List,
                Tree
            }

            private readonly CollectorKind m_collectorKind;
            private readonly ProjectEx.ProjectExComparer m_projectExComparer;

            // A collection of ProjectEx or of tree of ProjectEx, depending on the kind of collector
            private readonly List<IProject> m_projects = new List<IProject>();

            internal ProjectExCollector(CollectorKind collectorKind)
            {
                m_collectorKind = collectorKind;
                if (collectorKind == CollectorKind.Tree)
                {
                    m_projectExComparer = new ProjectEx.ProjectExComparer();
                }
            }

            /// <summary>
            /// Null means the root list is sorted; otherwise the given project's own child list is
            /// sorted with the same comparer.
            /// </summary>
            public void SortTreeOfProjectExs(ProjectEx projectEx)
            {
                if (projectEx == null)
                {
                    // Sort the root project list
                    m_projects.Sort(m_projectExComparer);
                }
                else
                {
                    // Sort the sublist for the given ProjectEx
                    projectEx.TreeOfChildrenProjectsToProcess.Sort(m_projectExComparer);
                }
            }

            /// <summary>
            /// Each project's child list is cleared first so the tree is rebuilt from scratch on
            /// each walk. The collector never sets cancel, so it always receives every project.
            /// </summary>
            public void CollectProject(ProjectEx projectEx, ref bool cancel)
            {
                IProject containingProjectIfSubProject = null;

                if (projectEx != null)
                {
                    projectEx.TreeOfChildrenProjectsToProcess.Clear();

                    switch (m_collectorKind)
                    {
                        case CollectorKind.List:
                            m_projects.Add(projectEx);
                            break;
                        case CollectorKind.Tree:
                            // A non-null containing project makes this project a child stored in
                            // that project's list, not a root entry.
                            containingProjectIfSubProject = projectEx.ContainingProjectIfSubProject;

                            if (containingProjectIfSubProject == null)
                            {
                                m_projects.Add(projectEx);
                            }
                            else
                            {
                                containingProjectIfSubProject.TreeOfChildrenProjectsToProcess.Add(projectEx);
                            }

                            break;
                    }
                }
            }

            public List<IProject> Projects => m_projects;
        }

        /// <summary>
        /// Name matcher used by GetProjectByName. It stores the first matching ProjectEx and
        /// cancels the walk, so later projects are never checked.
        /// </summary>
        private class ProjectExFinderByName
        {
            private readonly string m_searchedProjectName;
            private readonly ProjectNameKind m_searchedProjectNameKind;
            private ProjectEx m_foundProjectEx;

            public ProjectExFinderByName(string searchedProjectName, ProjectNameKind searchedProjectNameKind)
            {
                m_searchedProjectName = searchedProjectName;
                m_searchedProjectNameKind = searchedProjectNameKind;
            }

            /// <summary>
            /// Picks the value to compare according to the name kind. FileNameWithoutExtention
            /// strips the extension from the bare file name, so "C:\Src\Lib.vbp" compares as "Lib";
            /// FileNameWithExtention passes NameWithPath.WithPath and therefore compares the full path.
            /// </summary>
            internal void CheckProjectExName(ProjectEx projectEx, ref bool cancel)
            {
                string comparedElement = null;

                if (projectEx != null)
                {
                    switch (m_searchedProjectNameKind)
                    {
                        case ProjectNameKind.UniqueName:
                            comparedElement = projectEx.UniqueName;
                            break;
                        case ProjectNameKind.FileNameWithoutExtention:
                            comparedElement = projectEx.GetFileName(NameWithPath.WithoutPath);
                            if (!string.IsNullOrEmpty(comparedElement))
                            {
                                comparedElement = PathLibrary.GetFileNameWithoutExtension(comparedElement);
                            }

                            break;
                        case ProjectNameKind.FileNameWithExtention:
                            comparedElement = projectEx.GetFileName(NameWithPath.WithPath);
                            break;
                        case ProjectNameKind.Name:
                            comparedElement = projectEx.Name;
                            break;
                    }
                }

                // An ordinal, case-insensitive comparison, so "lib" matches "Lib". A null compared
                // value equals only a null search name.
                if (string.Compare(comparedElement, m_searchedProjectName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    cancel = true;
                    m_foundProjectEx = projectEx;
                }
                else if (projectEx != null)
                {
                    // A project that does not match is not handed out, so its wrapper is released
                    // here.
                    projectEx.Dispose();
                }
            }

            public ProjectEx FoundProjectEx => m_foundProjectEx;
        }
    }
}
