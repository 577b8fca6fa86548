/*
 * The text view of a project item's code module, the edit points that move over its lines, and
 * the window that shows the item. Each holds its COM wrappers until it is disposed.
 */
using System;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    internal class TextDocumentEx : ITextDocument, IDisposable
    {
        private readonly Host m_host;
        private TraceableComObject<CodeModule> m_traceableCodeModule;

        internal TextDocumentEx(IOperatingSystem operatingSystem, Host host, ProjectItemEx projectItem)
        {
            m_host = host;
            if (projectItem.VBComponent != null)
                m_traceableCodeModule = host.ComService.GetCodeModuleFromFile(projectItem.VBComponent);
        }

        public bool HasValidCodeModule => m_traceableCodeModule != null;

        /// <summary>
        /// The document stays valid while its code module can still be read.
        /// </summary>
        public bool IsValid()
        {
            try
            {
                return HasValidCodeModule && m_traceableCodeModule.ComObject.CountOfLines >= 0;
            }
            catch (Exception ex) when (!MiscellaneaLibrary.IsCriticalException(ex))
            {
                return false;
            }
        }

        /// <summary>
        /// A line past the end of the module is empty.
        /// </summary>
        internal int GetLineLength(int line)
        {
            var codeModule = m_traceableCodeModule.ComObject;
            return line <= codeModule.CountOfLines ? codeModule.get_Lines(line, 1).Length : 0;
        }

        public void Dispose()
        {
            m_traceableCodeModule?.Release();
            m_traceableCodeModule = null;
        }
    }

    internal class EditPointEx : IEditPoint
    {
        private readonly TextDocumentEx m_textDocumentEx;
        private readonly int m_line;

        internal EditPointEx(Host host, TextDocumentEx textDocumentEx, int line, int charOffset)
        {
            m_textDocumentEx = textDocumentEx;
            m_line = line;
            CharOffset = charOffset;
        }

        public int CharOffset { get; private set; }

        public void MoveToPosition(Position position)
        {
            if (position == Position.LineLength)
                CharOffset = m_textDocumentEx.GetLineLength(m_line) + 1;
        }
    }

    internal class WindowEx : IWindow, IDisposable
    {
        private TraceableComObject<Window> m_traceableWindow;

        internal WindowEx(IOperatingSystem operatingSystem, Host host, TraceableComObject<Window> traceableWindow, IProjectItem projectItem)
        {
            m_traceableWindow = traceableWindow;
            ProjectItem = projectItem;
        }

        public IProjectItem ProjectItem { get; }

        public string Caption => m_traceableWindow.ComObject.Caption;

        public void Dispose()
        {
            m_traceableWindow?.Release();
            m_traceableWindow = null;
        }
    }
}
