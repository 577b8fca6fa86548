/*
 * The code elements of a project item: the module, class or interface at its root, and the
 * procedures of that root, which the environment lists in the code module's Members collection.
 * Each element keeps its position in the code and reaches its code module through the item.
 */
using System.Collections.Generic;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    /// <summary>
    /// Every property is get-only and set once in the constructor, so an element is a snapshot: its
    /// positions and declaration stay as given even if the code is edited later. Subclasses fix the
    /// kind-specific arguments and may override GetMembers.
    /// </summary>
    internal abstract class CodeElementEx : ICodeElement
    {
        /// <summary>
        /// Positions come as two ranges. The absolute range spans the whole element and the
        /// declaration range only its declaring text, each as a start and end line with a character
        /// offset. The module, interface and class subclasses pass null, IsArray.No, rank 0, not
        /// static and MethodKind.None for the remaining typed-member arguments.
        /// </summary>
        protected CodeElementEx(IOperatingSystem operatingSystem, Host host, IProjectItem projectItem, string name, string declaration, ICodeElement parentCodeElement, int absoluteStartLine, int absoluteStartCharOffset, int absoluteEndLine, int absoluteEndCharOffset, int declarationStartLine, int declarationStartCharOffset, int declarationEndLine, int declarationEndCharOffset, Access access, string codeTypeRefAsDeclared, IsArray isArray, int codeTypeRefRank, bool isStatic, CodeElementKind codeElementKind, MethodKind methodKind)
        {
            OperatingSystem = operatingSystem;
            Host = host;
            ProjectItem = projectItem;
            Name = name;
            Declaration = declaration;
            Parent = parentCodeElement;
            AbsoluteStartLine = absoluteStartLine;
            AbsoluteStartCharOffset = absoluteStartCharOffset;
            AbsoluteEndLine = absoluteEndLine;
            AbsoluteEndCharOffset = absoluteEndCharOffset;
            DeclarationStartLine = declarationStartLine;
            DeclarationStartCharOffset = declarationStartCharOffset;
            DeclarationEndLine = declarationEndLine;
            DeclarationEndCharOffset = declarationEndCharOffset;
            Access = access;
            CodeTypeRefAsDeclared = codeTypeRefAsDeclared;
            IsArray = isArray;
            CodeTypeRefRank = codeTypeRefRank;
            IsStatic = isStatic;
            CodeElementKind = codeElementKind;
            MethodKind = methodKind;
        }

        /// <summary>
        /// OperatingSystem and Host are not exposed. GetMembers hands both on to each member it
        /// creates, and Host is the way into the COM service.
        /// </summary>
        protected IOperatingSystem OperatingSystem { get; }
        protected Host Host { get; }
        public IProjectItem ProjectItem { get; }
        public string Name { get; }
        public string Declaration { get; }
        public ICodeElement Parent { get; }
        public int AbsoluteStartLine { get; }
        public int AbsoluteStartCharOffset { get; }
        public int AbsoluteEndLine { get; }
        public int AbsoluteEndCharOffset { get; }
        public int DeclarationStartLine { get; }
        public int DeclarationStartCharOffset { get; }
        public int DeclarationEndLine { get; }
        public int DeclarationEndCharOffset { get; }
        public Access Access { get; }
        public string CodeTypeRefAsDeclared { get; }
        public IsArray IsArray { get; }
        public int CodeTypeRefRank { get; }
        public bool IsStatic { get; }
        public CodeElementKind CodeElementKind { get; }
        public MethodKind MethodKind { get; }

        /// <summary>
        /// The caller releases the wrapper; null when the item has no code module.
        /// </summary>
        protected TraceableComObject<CodeModule> GetCodeModule()
        {
            // ProjectItem must be a ProjectItemEx, or this cast throws InvalidCastException. The
            // lookup goes through that item's VBComponent.
            return Host.ComService.GetCodeModuleFromFile(((ProjectItemEx)ProjectItem).VBComponent);
        }

        /// <summary>
        /// A root element lists one member element per entry of the code module's Members
        /// collection; a member has no members of its own.
        /// </summary>
        public virtual List<ICodeElement> GetMembers(MemberOptions memberOptions)
        {
            // The list is returned even when no code module or Members collection is found, so
            // callers get an empty list rather than null.
            var memberCodeElements = new List<ICodeElement>();
            var codeModuleTraceableComObject = GetCodeModule();
            if (codeModuleTraceableComObject != null)
            {
                try
                {
                    // Each wrapper obtained here is released in its own finally block, innermost
                    // first. A throw while building one member therefore still releases that
                    // member, the collection and the code module.
                    var membersTraceableComObject = Host.ComService.GetMembersFromCodeModule(codeModuleTraceableComObject.ComObject);
                    if (membersTraceableComObject != null)
                    {
                        try
                        {
                            var members = membersTraceableComObject.ComObject;
                            // The loop treats the collection as indexed from 1 to Count inclusive,
                            // and Count is read again on each pass. With three members it asks for
                            // indices 1, 2 and 3.
                            for (int memberIndex = 1; memberIndex <= members.Count; memberIndex++)
                            {
                                var memberTraceableComObject = Host.ComService.GetMemberFromMembers(members, memberIndex);
                                // A member the service cannot return is skipped, so the list can
                                // hold fewer entries than Count.
                                if (memberTraceableComObject != null)
                                {
                                    try
                                    {
                                        // Only the member's name is read from COM. The new element
                                        // gets this element as its parent and all-zero positions
                                        // (see CodeElementMember).
                                        memberCodeElements.Add(new CodeElementMember(OperatingSystem, Host, ProjectItem, memberTraceableComObject.ComObject.Name, this));
                                    }
                                    finally
                                    {
                                        memberTraceableComObject.Release();
                                    }
                                }
                            }
                        }
                        finally
                        {
                            membersTraceableComObject.Release();
                        }
                    }
                }
                finally
                {
                    codeModuleTraceableComObject.Release();
                }
            }
            return memberCodeElements;
        }
    }

    /// <summary>
    /// Passes CodeElementKind.Module; its members come from the inherited GetMembers.
    /// </summary>
    internal class CodeElementModule : CodeElementEx
    {
        internal CodeElementModule(IOperatingSystem operatingSystem, Host host, IProjectItem projectItem, string name, string declaration, ICodeElement parentCodeElement, int absoluteStartLine, int absoluteStartCharOffset, int absoluteEndLine, int absoluteEndCharOffset, int declarationStartLine, int declarationStartCharOffset, int declarationEndLine, int declarationEndCharOffset, Access access)
            : base(operatingSystem, host, projectItem, name, declaration, parentCodeElement, absoluteStartLine, absoluteStartCharOffset, absoluteEndLine, absoluteEndCharOffset, declarationStartLine, declarationStartCharOffset, declarationEndLine, declarationEndCharOffset, access, null, IsArray.No, 0, false, CodeElementKind.Module, MethodKind.None)
        { }
    }

    /// <summary>
    /// Same as the module element except for CodeElementKind.Interface.
    /// </summary>
    internal class CodeElementInterface : CodeElementEx
    {
        internal CodeElementInterface(IOperatingSystem operatingSystem, Host host, IProjectItem projectItem, string name, string declaration, ICodeElement parentCodeElement, int absoluteStartLine, int absoluteStartCharOffset, int absoluteEndLine, int absoluteEndCharOffset, int declarationStartLine, int declarationStartCharOffset, int declarationEndLine, int declarationEndCharOffset, Access access)
            : base(operatingSystem, host, projectItem, name, declaration, parentCodeElement, absoluteStartLine, absoluteStartCharOffset, absoluteEndLine, absoluteEndCharOffset, declarationStartLine, declarationStartCharOffset, declarationEndLine, declarationEndCharOffset, access, null, IsArray.No, 0, false, CodeElementKind.Interface, MethodKind.None)
        { }
    }

    internal class CodeElementClass : CodeElementEx
    {
        /// <summary>
        /// Same defaults as the module element with CodeElementKind.Class, plus the base type
        /// names. The caller's list object itself is stored, so later changes to it show through
        /// BaseTypeNames.
        /// </summary>
        internal CodeElementClass(IOperatingSystem operatingSystem, Host host, IProjectItem projectItem, string name, string declaration, ICodeElement parentCodeElement, int absoluteStartLine, int absoluteStartCharOffset, int absoluteEndLine, int absoluteEndCharOffset, int declarationStartLine, int declarationStartCharOffset, int declarationEndLine, int declarationEndCharOffset, Access access, List<string> baseTypeNames)
            : base(operatingSystem, host, projectItem, name, declaration, parentCodeElement, absoluteStartLine, absoluteStartCharOffset, absoluteEndLine, absoluteEndCharOffset, declarationStartLine, declarationStartCharOffset, declarationEndLine, declarationEndCharOffset, access, null, IsArray.No, 0, false, CodeElementKind.Class, MethodKind.None)
        {
            BaseTypeNames = baseTypeNames;
        }

        public List<string> BaseTypeNames { get; }
    }

    internal class CodeElementMember : CodeElementMethodProperty
    {
        /// <summary>
        /// Built by GetMembers from just a name and a parent. The declaration is the empty string,
        /// every line and offset is 0, access is Public and CodeElementKind is Member.
        /// </summary>
        internal CodeElementMember(IOperatingSystem operatingSystem, Host host, IProjectItem projectItem, string name, ICodeElement parentCodeElement)
            : base(operatingSystem, host, projectItem, name, "", parentCodeElement, 0, 0, 0, 0, 0, 0, 0, 0, Access.Public, null, IsArray.No, 0, false, CodeElementKind.Member, MethodKind.None)
        { }

        /// <summary>
        /// Overridden so a member reports no members of its own without any COM call; each call
        /// returns a new empty list.
        /// </summary>
        public override List<ICodeElement> GetMembers(MemberOptions memberOptions)
        {
            return new List<ICodeElement>();
        }
    }
}
