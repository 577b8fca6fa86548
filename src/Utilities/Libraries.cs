// String, path, file and language helpers shared by the host-extensibility classes.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.OperatingSystemDependencies.Interfaces;

namespace CalsaFen.Utilities
{
    /// <summary>
    /// Each enum stands for a yes-or-no option of the helpers below; only Yes turns the option on.
    /// </summary>
    public enum ReturnExpressionIfDelimiterNotFound { No, Yes }
    public enum IgnoreCase { No, Yes }
    public enum ShowError { No, Yes }
    public enum UseShellExecute { No, Yes }

    public static class StringLibrary
    {
        /// <summary>
        /// Both comparisons are ordinal, so no culture rules apply; Yes only folds case, making
        /// "END" match "End".
        /// </summary>
        private static StringComparison GetComparison(IgnoreCase ignoreCase) => ignoreCase == IgnoreCase.Yes ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

        /// <summary>
        /// When the delimiter is absent, the helpers return the whole expression for Yes and an
        /// empty string for No.
        /// </summary>
        private static string GetNotFoundResult(string expression, ReturnExpressionIfDelimiterNotFound returnExpression) => returnExpression == ReturnExpressionIfDelimiterNotFound.Yes ? expression : "";

        /// <summary>
        /// Returns the text before the first delimiter: ("a.b.c", ".") gives "a"; an empty
        /// delimiter is found at index 0 and gives "".
        /// </summary>
        public static string GetStringBeforeFirstOccurrenceOfString(string expression, string delimiter, ReturnExpressionIfDelimiterNotFound returnExpression, IgnoreCase ignoreCase)
        {
            var index = expression.IndexOf(delimiter, GetComparison(ignoreCase));
            return index < 0 ? GetNotFoundResult(expression, returnExpression) : expression.Substring(0, index);
        }

        public static string GetStringAfterFirstOccurrenceOfString(string expression, string delimiter, ReturnExpressionIfDelimiterNotFound returnExpression, IgnoreCase ignoreCase)
        {
            var index = expression.IndexOf(delimiter, GetComparison(ignoreCase));
            return index < 0 ? GetNotFoundResult(expression, returnExpression) : expression.Substring(index + delimiter.Length);
        }

        /// <summary>
        /// Searches from the end, so ("a.b.c", ".") gives "a.b", the text before the last
        /// delimiter.
        /// </summary>
        public static string GetStringBeforeLastOccurrenceOfString(string expression, string delimiter, ReturnExpressionIfDelimiterNotFound returnExpression, IgnoreCase ignoreCase)
        {
            var index = expression.LastIndexOf(delimiter, GetComparison(ignoreCase));
            return index < 0 ? GetNotFoundResult(expression, returnExpression) : expression.Substring(0, index);
        }

        /// <summary>
        /// "Text1(3)" with "(" and ")" gives "3"; without both delimiters it gives "".
        /// </summary>
        public static string GetStringBetweenDelimiters(string expression, string startDelimiter, string endDelimiter)
        {
            var start = expression.IndexOf(startDelimiter, StringComparison.Ordinal);
            // The end delimiter is searched only after the start delimiter: for "Text1(3)" start
            // is 5, end is 7, and the length 7 - 5 - 1 is 1.
            var end = start < 0 ? -1 : expression.IndexOf(endDelimiter, start + startDelimiter.Length, StringComparison.Ordinal);
            return end < 0 ? "" : expression.Substring(start + startDelimiter.Length, end - start - startDelimiter.Length);
        }

        /// <summary>
        /// Keeps what follows the last dot: "Project1.Class1" gives "Class1", and a name with no
        /// dot gives the whole name, since -1 + 1 is 0.
        /// </summary>
        public static string GetShortNameFromFullName(string fullName, Languages language) => fullName.Substring(fullName.LastIndexOf('.') + 1);

        /// <summary>
        /// By naming convention an interface is "I" followed by an upper-case letter, as IShape.
        /// </summary>
        public static bool IsInterfaceName(string name) => name != null && name.Length > 1 && name[0] == 'I' && char.IsUpper(name[1]);

        /// <summary>
        /// Invariant culture gives the same text on every machine, as 1.5 giving "1.5" and not
        /// "1,5"; the ?? turns a null string into "".
        /// </summary>
        public static string ObjectToString(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";

        public static string ConvertToEmptyStringIfNull(string value) => value ?? "";

        /// <summary>
        /// Drops the accelerator marks and a trailing ellipsis of a menu text: "&amp;Form..." gives "Form".
        /// </summary>
        public static string GetCleanString(string text) => text.Replace("&", "").TrimEnd('.');
    }

    public static class PathLibrary
    {
        public static string CombinePaths(string path1, string path2) => Path.Combine(path1, path2);
        /// <summary>
        /// An empty path gives "" here, where Path.GetDirectoryName would throw ArgumentException;
        /// a drive root gives null.
        /// </summary>
        public static string GetDirectoryNameFromPath(string path) => path == "" ? "" : Path.GetDirectoryName(path);
        public static string GetFileNameFromPath(string path) => Path.GetFileName(path);
        public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);
        public static string GetExtensionFromPath(string path) => Path.GetExtension(path);
        public static string ChangeExtension(string path, string extension) => Path.ChangeExtension(path, extension);
        /// <summary>
        /// Trailing separators are trimmed first, so C:\a\b\ gives C:\a, where GetDirectoryName
        /// alone would give C:\a\b.
        /// </summary>
        public static string GetParentDirectory(string path) => Path.GetDirectoryName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
    }

    public static class MiscellaneaLibrary
    {
        /// <summary>
        /// Exceptions after which the process cannot go on, so no handler may swallow them.
        /// </summary>
        public static bool IsCriticalException(Exception exception) => exception is OutOfMemoryException || exception is StackOverflowException || exception is AccessViolationException || exception is System.Threading.ThreadAbortException;
    }

    /// <summary>
    /// Every language is treated as case-insensitive and every default extension is .bas, whatever
    /// the argument.
    /// </summary>
    public static class MultiLangLibrary
    {
        public static bool IsCaseSensitiveLanguage(Languages language) => false;
        public static string GetDefaultFileExtension(Languages language) => ".bas";
    }

    public static class FileLibrary
    {
        public static bool IsReadOnlyFile(IFileSystem fileSystem, string fileName) => fileSystem.IsFileReadOnly(fileName);

        /// <summary>
        /// A missing file is no error. A failure is shown to the user when showError is Yes, and
        /// is swallowed either way.
        /// </summary>
        public static void DeleteFile(IFileSystem fileSystem, string fileName, ShowError showError)
        {
            // A read-only file or one held open elsewhere makes the delete throw, and the
            // exception ends here.
            try
            {
                if (fileSystem.ExistsFile(fileName))
                    fileSystem.DeleteFile(fileName);
            }
            catch (Exception ex) when (!MiscellaneaLibrary.IsCriticalException(ex))
            {
                if (showError == ShowError.Yes)
                    System.Windows.Forms.MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Runs the command and waits for it to end.
        /// </summary>
        public static void ExecuteCommand(string command, string workingDirectory, string arguments, ProcessWindowStyle windowStyle, UseShellExecute useShellExecute)
        {
            // With UseShellExecute Yes the command may be a document opened by its associated
            // program; with No it must be an executable.
            var startInfo = new ProcessStartInfo(command, arguments) { WorkingDirectory = workingDirectory, WindowStyle = windowStyle, UseShellExecute = useShellExecute == UseShellExecute.Yes };
            // WaitForExit has no timeout, so the caller blocks until the process ends; the exit
            // code is not read.
            using (var process = Process.Start(startInfo))
                process.WaitForExit();
        }
    }
}
