// The add-in's resources: the texts of the item kinds and the small images. The images are blank
// placeholders.
using System.Collections.Generic;
using System.Drawing;

namespace CalsaFen.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// Keys name the item-kind texts; an &amp; marks the next letter as the menu accelerator,
        /// which GetCleanString strips where plain text is needed.
        /// </summary>
        private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>
        {
            { "TextFolder", "Folder" },
            { "TextFileDesigner", "&Designer" },
            { "TextFileClassModule", "&Class Module" },
            { "TextFileForm", "&Form" },
            { "TextFileModule", "&Module" },
            { "TextFileUserDocument", "&User Document" },
            { "TextFilePropertyPage", "&Property Page" },
            { "TextFileUserControl", "&User Control" },
            { "TextFileDesigners", "Designers" },
            { "TextFileClassModules", "Class Modules" },
            { "TextFileForms", "Forms" },
            { "TextFileModules", "Modules" },
            { "TextFileUserDocuments", "User Documents" },
            { "TextFilePropertyPages", "Property Pages" },
            { "TextFileUserControls", "User Controls" },
            { "TextFileVbaDocuments", "Documents" },
        };

        /// <summary>
        /// An unknown name comes back unchanged, so GetString("TextFoo") gives "TextFoo" instead of
        /// throwing.
        /// </summary>
        internal static string GetString(string name) => s_strings.TryGetValue(name, out var text) ? text : name;

        /// <summary>
        /// Each read creates a new 16 by 16 bitmap whose pixels are all transparent; the caller
        /// owns it and disposes it.
        /// </summary>
        internal static Image BlankSmallImage => new Bitmap(16, 16);
    }
}
