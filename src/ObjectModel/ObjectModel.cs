// The add-in's object model: the base of its extensions and the policy that decides whether
// closing may go ahead, which the add-in can change while it runs.
using System.Collections.Generic;

namespace CalsaFen.ObjectModel
{
    public enum CloseReason { CloseSolution }

    public abstract class ExtensionBase
    {
    }

    public class ClosePolicy
    {
        private readonly HashSet<CloseReason> m_preventedReasons;

        public ClosePolicy(params CloseReason[] preventedReasons)
        {
            m_preventedReasons = new HashSet<CloseReason>(preventedReasons);
        }

        public bool PreventProjectClosing(CloseReason closeReason) => m_preventedReasons.Contains(closeReason);

        public void Prevent(CloseReason closeReason) => m_preventedReasons.Add(closeReason);

        public void Allow(CloseReason closeReason) => m_preventedReasons.Remove(closeReason);
    }
}
