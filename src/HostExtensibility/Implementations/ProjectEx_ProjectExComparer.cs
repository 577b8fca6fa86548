/*
 * Orders projects so that folder projects come before other projects and each group is sorted by
 * name, ignoring case. A folder project against a plain project gives -1, and App against lib puts
 * App first.
 */
using System;
using System.Collections.Generic;
using CalsaFen.HostExtensibility.Abstractions;

namespace CalsaFen.HostExtensibility.Implementations
{
    internal partial class ProjectEx
    {
        /// <summary>
        /// Comparer of a Programming Project wrapped in a <see cref="ProjectEx"/>.
        /// </summary>
        internal class ProjectExComparer : IComparer<IProject>
        {
            #region IProject via IComparer

            /// <summary>
            /// The explicit interface method forwards to a static helper, so the comparer holds no
            /// state and one instance can serve every sort.
            /// </summary>
            int IComparer<IProject>.Compare(IProject project1, IProject project2)
            {
                return Compare(project1, project2);
            }

            private static int Compare(IProject project1, IProject project2)
            {
                int returnedValue = 0;
                bool isFolderProject1 = false;
                bool isFolderProject2 = false;
                isFolderProject1 = project1.IsFolderProject;
                isFolderProject2 = project2.IsFolderProject;
                if (isFolderProject1 && !isFolderProject2)
                    returnedValue = -1;
                else if (!isFolderProject1 & isFolderProject2)
                    returnedValue = 1;
                else
                    returnedValue = string.Compare(project1.Name, project2.Name, StringComparison.OrdinalIgnoreCase);
                return returnedValue;
            }

            #endregion
        }
    }
}
