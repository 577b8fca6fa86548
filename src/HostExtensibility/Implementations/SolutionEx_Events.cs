/*
 * Hooks the project group's events to the m_projectsEvents_* handlers, and unhooks and releases them
 * on Cleanup.
 */
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    internal partial class SolutionEx
    {
        private void SetProjectEvents()
        {
            // Returns at once when the project events are already hooked, so calling this again
            // never attaches the handlers twice.
            if (m_projectsEvents != null)
                return;
            // The Events wrapper is released once the project events are taken from it. The
            // project events wrapper is kept in a field so the handlers stay attached until
            // Cleanup.
            var traceableComObjectEvents = m_host.ComService.GetEventsFromVbe(m_vbe);
            if (traceableComObjectEvents != null)
            {
                try
                {
                    m_traceableComObjectProjectsEvents = m_host.ComService.GetProjectsEventsFromEvents(traceableComObjectEvents.ComObject);
                }
                finally
                {
                    traceableComObjectEvents.Release();
                }
            }
            if (m_traceableComObjectProjectsEvents != null)
            {
                m_projectsEvents = m_traceableComObjectProjectsEvents.ComObject;
                m_projectsEvents.ItemAdded += m_projectsEvents_ItemAdded;
                m_projectsEvents.ItemRemoved += m_projectsEvents_ItemRemoved;
                m_projectsEvents.ItemActivated += m_projectsEvents_ItemActivated;
            }
        }

        private void Cleanup()
        {
            // Both fields are cleared after unhooking and release. A later SetProjectEvents can
            // then hook again, and a second Cleanup skips this block.
            if (m_projectsEvents != null)
            {
                m_projectsEvents.ItemAdded -= m_projectsEvents_ItemAdded;
                m_projectsEvents.ItemRemoved -= m_projectsEvents_ItemRemoved;
                m_projectsEvents.ItemActivated -= m_projectsEvents_ItemActivated;
                m_projectsEvents = null;
                m_traceableComObjectProjectsEvents.Release();
                m_traceableComObjectProjectsEvents = null;
            }
            // The patch timer is disposed whether or not project events were ever hooked.
            m_patchTimer.Dispose();
        }
    }
}
