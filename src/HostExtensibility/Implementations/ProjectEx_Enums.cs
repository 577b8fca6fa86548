/*
 * Declares two-valued flags as named options, plus ProjectItemClassification, which
 * ClassifyProjectItem returns to choose between skipping an item, recursing into it as a folder,
 * or treating it as a file.
 */
namespace CalsaFen.HostExtensibility.Implementations
{
    internal partial class ProjectEx
    {
        private enum DeleteAfterImport
        {
            No = 0,
            Yes = 1
        }

        private enum ExportOnlyCleanableFiles
        {
            No = 0,
            Yes = 1
        }

        internal enum ProjectItemClassification
        {
            Skip = 0,
            FolderKind = 1,
            NonFolderKind = 2
        }

        private enum RemoveAfterExport
        {
            No = 0,
            Yes = 1
        }
    }
}
