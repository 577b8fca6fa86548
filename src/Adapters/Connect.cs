/*
 * The add-in's connect class, which the IDE calls: on connection it builds the host from the IDE's
 * objects and guards the solution against closing; on disconnection it disposes both.
 */
using System;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.HostExtensibility.Implementations;
using CalsaFen.ObjectModel;

namespace CalsaFen.Adapters
{
    public class Connect
    {
        private SolutionCloseGuard m_solutionCloseGuard;

        public IHost Host { get; private set; }

        // The policy that the close guard asks; preventing a reason here makes the guard cancel it.
        public ClosePolicy ClosePolicy { get; } = new ClosePolicy();

        public void OnConnection(object application, int connectMode, object addInInst, ref Array custom)
        {
            Host = HostFactory.CreateHost(new OperatingSystemDependencies.OperatingSystem(), application, addInInst, this);
            m_solutionCloseGuard = new SolutionCloseGuard(Host, ClosePolicy);
        }

        public void OnDisconnection(int removeMode, ref Array custom)
        {
            m_solutionCloseGuard.Dispose();
            Host.Dispose();
            Host = null;
        }
    }
}
