/*
 * Releases the traced COM project and clears the cached VBProject, then disposes each folder
 * wrapper that GetProjectItemExFolder created and nulls its field. Each field is tested before use
 * and cleared after, so a second Dispose finds nothing left and does nothing. After Dispose,
 * members that use m_project can no longer reach the IDE project.
 */
using System;
using CalsaFen.HostExtensibility.Abstractions;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    internal partial class ProjectEx : IDisposable
    {
        public void Dispose()
        {
            if (m_traceableComObjectProject is object)
            {
                m_traceableComObjectProject.Release();
                m_traceableComObjectProject = null;
                // m_project is only the wrapper's ComObject, so it is cleared along with the
                // wrapper rather than released on its own.
                m_project = null;
            }

            // Folder wrappers exist only for the types that were requested, so any of these fields
            // may still be null here.
            if (m_projectItemExFolderForForms is object)
            {
                m_projectItemExFolderForForms.Dispose();
                m_projectItemExFolderForForms = null;
            }

            if (m_projectItemExFolderForClassModules is object)
            {
                m_projectItemExFolderForClassModules.Dispose();
                m_projectItemExFolderForClassModules = null;
            }

            if (m_projectItemExFolderForModules is object)
            {
                m_projectItemExFolderForModules.Dispose();
                m_projectItemExFolderForModules = null;
            }

            if (m_projectItemExFolderForUserControls is object)
            {
                m_projectItemExFolderForUserControls.Dispose();
                m_projectItemExFolderForUserControls = null;
            }

            if (m_projectItemExFolderForDesigners is object)
            {
                m_projectItemExFolderForDesigners.Dispose();
                m_projectItemExFolderForDesigners = null;
            }

            if (m_projectItemExFolderForUserDocuments is object)
            {
                m_projectItemExFolderForUserDocuments.Dispose();
                m_projectItemExFolderForUserDocuments = null;
            }

            if (m_projectItemExFolderForPropertyPages is object)
            {
                m_projectItemExFolderForPropertyPages.Dispose();
                m_projectItemExFolderForPropertyPages = null;
            }

            if (m_projectItemExFolderForVBADocuments is object)
            {
                m_projectItemExFolderForVBADocuments.Dispose();
                m_projectItemExFolderForVBADocuments = null;
            }
        }
    }
}
