/*
 * Hooks the control and selection events of the environment to the m_controlsEvents_ and
 * m_selectedControlsEvents_ handlers, and unhooks and releases them on dispose.
 */
namespace CalsaFen.HostExtensibility.Implementations
{
    internal partial class DesignerHostEx
    {
        /// <summary>
        /// The shared Events object is needed only to reach the two event sources, so its wrapper
        /// is released straight away. The controls and selected-controls wrappers stay in fields so
        /// their events keep firing until DisposeInternal.
        /// </summary>
        private void InitializeEvents()
        {
            var traceableComObjectEvents = m_host.ComService.GetEventsFromVbe(m_host.Vbe);
            if (traceableComObjectEvents != null)
            {
                try
                {
                    m_traceableComObjectControlsEvents = m_host.ComService.GetControlsEventsFromEvents(traceableComObjectEvents.ComObject);
                    m_traceableComObjectSelectedControlsEvents = m_host.ComService.GetSelectedControlsEventsFromEvents(traceableComObjectEvents.ComObject);
                }
                finally
                {
                    traceableComObjectEvents.Release();
                }
            }
            // Each source is hooked only if it was obtained, so a missing one leaves just that
            // group of handlers unattached.
            if (m_traceableComObjectControlsEvents != null)
            {
                m_controlsEvents = m_traceableComObjectControlsEvents.ComObject;
                m_controlsEvents.ItemAdded += m_controlsEvents_ItemAdded;
                m_controlsEvents.ItemRemoved += m_controlsEvents_ItemRemoved;
                m_controlsEvents.ItemRenamed += m_controlsEvents_ItemRenamed;
            }
            if (m_traceableComObjectSelectedControlsEvents != null)
            {
                m_selectedControlsEvents = m_traceableComObjectSelectedControlsEvents.ComObject;
                m_selectedControlsEvents.ItemAdded += m_selectedControlsEvents_ItemAdded;
                m_selectedControlsEvents.ItemRemoved += m_selectedControlsEvents_ItemRemoved;
            }
        }

        private void DisposeInternal()
        {
            // Detaches from the host so no later IDE state change reaches this designer's handler.
            m_host.IdeStateChanged -= m_host_IdeStateChanged;
            // Handlers are detached before each wrapper is released. Setting the event field to
            // null makes a second call skip the block rather than release twice.
            if (m_controlsEvents != null)
            {
                m_controlsEvents.ItemAdded -= m_controlsEvents_ItemAdded;
                m_controlsEvents.ItemRemoved -= m_controlsEvents_ItemRemoved;
                m_controlsEvents.ItemRenamed -= m_controlsEvents_ItemRenamed;
                m_controlsEvents = null;
                m_traceableComObjectControlsEvents.Release();
            }
            if (m_selectedControlsEvents != null)
            {
                m_selectedControlsEvents.ItemAdded -= m_selectedControlsEvents_ItemAdded;
                m_selectedControlsEvents.ItemRemoved -= m_selectedControlsEvents_ItemRemoved;
                m_selectedControlsEvents = null;
                m_traceableComObjectSelectedControlsEvents.Release();
            }
            // The null-conditional call covers a designer with no root component, and the field is
            // cleared afterwards.
            m_rootComponentEx?.Dispose();
            m_rootComponentEx = null;
        }
    }
}
