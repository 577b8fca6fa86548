/*
 * A COM object registered with the ComService: it sits in the service's list for its type until
 * Release takes it out and releases the COM object, so Cleanup can report the ones never released.
 */
using System.Collections;

namespace CalsaFen.HostExtensibility.Implementations
{
    internal interface ITraceableComObject
    {
        object ComObject { get; }
        void Release();
    }

    internal class TraceableComObject<T> : ITraceableComObject
    {
        private readonly ComService m_comService;
        private readonly IList m_list;

        internal TraceableComObject(T comObject, ComService comService, IList list)
        {
            ComObject = comObject;
            m_comService = comService;
            m_list = list;
            if (comService.TraceLeaks)
                list.Add(this);
        }

        public T ComObject { get; }

        object ITraceableComObject.ComObject => ComObject;

        public void Release()
        {
            m_comService.ReleaseTraceableComObject(m_list, this);
        }
    }
}
