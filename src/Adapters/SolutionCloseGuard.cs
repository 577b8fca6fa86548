/*
 * Cancels each request to close the host's solution whenever the close policy, asked with the
 * CloseSolution reason, says to prevent it. The handler is attached at construction and detached
 * on Dispose.
 */
using System;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.ObjectModel;

namespace CalsaFen.Adapters
{
    internal class SolutionCloseGuard : ExtensionBase, IDisposable
    {
        readonly IHost _host;
        private readonly ClosePolicy _closePolicy;

        internal SolutionCloseGuard(IHost host, ClosePolicy closePolicy)
        {
            _host = host;
            _closePolicy = closePolicy;

            _host.Solution.QueryCloseSolution += Solution_QueryCloseSolution;
        }

        private void Solution_QueryCloseSolution(object sender, QueryCloseSolutionEventArgs e)
        {
            if (_closePolicy.PreventProjectClosing(CloseReason.CloseSolution))
            {
                // Cancel is only ever set to true here, never reset to false.
                e.Cancel = true;
            }
        }

        public void Dispose()
        {
            _host.Solution.QueryCloseSolution -= Solution_QueryCloseSolution;
        }
    }
}
