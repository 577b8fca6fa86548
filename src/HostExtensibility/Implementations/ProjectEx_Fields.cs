/*
 * Holds the wrapped project and one lazily created folder wrapper per folder type.
 * GetProjectItemExFolder fills the folder fields, and Dispose releases all of them.
 */
using CalsaFen.HostExtensibility.Abstractions;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    internal partial class ProjectEx
    {
        private readonly IProject m_containingProjectIfSubProject;
        /// <summary>
        /// Owns the COM release; m_project below is its ComObject, and Dispose clears both
        /// together.
        /// </summary>
        private TraceableComObject<VBProject> m_traceableComObjectProject;
        private VBProject m_project;
        private ProjectItemEx m_projectItemExFolderForForms;
        private ProjectItemEx m_projectItemExFolderForClassModules;
        private ProjectItemEx m_projectItemExFolderForModules;
        private ProjectItemEx m_projectItemExFolderForUserControls;
        private ProjectItemEx m_projectItemExFolderForDesigners;
        private ProjectItemEx m_projectItemExFolderForUserDocuments;
        private ProjectItemEx m_projectItemExFolderForPropertyPages;
        private ProjectItemEx m_projectItemExFolderForVBADocuments;
    }
}
