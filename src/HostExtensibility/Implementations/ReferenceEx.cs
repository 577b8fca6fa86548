/*
 * Wraps one environment reference, to a project or a type library, behind IReference. It owns a
 * traceable COM wrapper whose Reference is read again on each property call. Most getters catch
 * exceptions, rethrow only those MiscellaneaLibrary calls critical, and otherwise fall back to an
 * empty string, 0 or false. The identity GUID is captured at construction, but GetFileName may
 * replace it for references that point to an .oca file, so Identity can change once GetFileName or
 * LoadAssembly has run.
 */
using System;
using System.Globalization;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    /// <summary>
    /// This class defines the Reference object. It abstracts a reference to another project or type library
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplay("Name = {Name}")]
    internal class ReferenceEx : IReference, IDisposable
    {
        #region Fields

        private readonly IOperatingSystem m_operatingSystem;
        private readonly Host m_host;
        private TraceableComObject<global::VBClassicExtensibility.Reference> m_traceableComObjectReference;
        private Reference m_reference;
        /// <summary>
        /// Starts as the reference's own Guid. It is overwritten only by GetFileName, when an .oca
        /// path maps to a known ActiveX assembly with a non-empty GUID.
        /// </summary>
        private string m_guid;

        #endregion

        /// <summary>
        /// The reference object constructor
        /// </summary>
        public ReferenceEx(IOperatingSystem operatingSystem, Host host, TraceableComObject<global::VBClassicExtensibility.Reference> traceableComObjectReference)
        {
            m_operatingSystem = operatingSystem;
            m_host = host;
            m_traceableComObjectReference = traceableComObjectReference;
            // The wrapper must not be null, since its ComObject is read at once. The Guid read
            // below is a COM call outside any try, so a failure there stops construction.
            m_reference = traceableComObjectReference.ComObject;
            m_guid = m_reference.Guid;
        }

        #region IReference methods

        /// <summary>
        /// Creates and returns a new <see cref="IAssembly"/> object for the reference if it's a type library,
        /// otherwise returns Nothing
        /// </summary>
        public IAssembly LoadAssembly()
        {
            IAssembly retValue = null;

            // get the type library file name
            var typeLibFileName = GetFileName(NameWithPath.WithPath);
            // An empty file name means no assembly is loaded and null is returned. This covers a
            // path the environment cannot supply as well as a handled failure in GetFileName.
            if (!string.IsNullOrEmpty(typeLibFileName))
            {
                // GetFileName has already run when Identity is evaluated here, so an .oca
                // reference passes the GUID found for its ActiveX assembly. The version is
                // Major.Minor, for example 6.0, or 0.0 when both reads failed.
                retValue = AssemblyEx.LoadAssemblyByFileFullName(m_operatingSystem, m_host, Identity, MajorVersion + "." + MinorVersion, typeLibFileName);
            }

            return retValue;
        }

        /// <summary>
        /// Returns the reference type
        /// </summary>
        public ReferenceType Type
        {
            get
            {
                // Starts at the enum's zero value, which is kept for any kind other than project
                // or type library. When reading the kind fails, GetReferenceKind reports a type
                // library.
                ReferenceType retValue = 0;

                switch (GetReferenceKind())
                {
                    case vbext_RefKind.vbext_rk_Project:
                        retValue = ReferenceType.ProjectReference;
                        break;

                    case vbext_RefKind.vbext_rk_TypeLib:
                        retValue = ReferenceType.TypeLibraryReference;
                        break;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Returns whether the referenced version is compiled
        /// </summary>
        public bool IsCompiled
        {
            get
            {
                // Defaults to true, so only a reference read successfully as a project counts as
                // not compiled; a failed read is treated as compiled.
                var retValue = true;

                try
                {
                    if (m_reference.Type == vbext_RefKind.vbext_rk_Project)
                    {
                        retValue = false;
                    }
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Returns the project associated with the referenced library
        /// </summary>
        public IProject SourceProject
        {
            get
            {
                IProject retValue = null;

                try
                {
                    // The lookup passes the reference name as a display project name. A
                    // non-critical exception leaves the result null.
                    retValue = m_host.Solution.GetProjectByName(m_reference.Name, ProjectNameKind.Name);
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Returns whether a copy of the referenced item should be created in the future build folder of the solution
        /// </summary>
        public bool CopyLocal
        {
            get
            {
                // Returns a fixed value without touching the COM object. AssemblyStrongName,
                // StrongName, PublicKeyToken, RevisionNumber, BuildNumber, Culture, Aliases,
                // RuntimeVersion, SubType, Isolated, AutoReferenced and SpecificVersion do the
                // same.
                return false;
            }
        }

        /// <summary>
        /// Returns the strong name of the referenced assembly
        /// </summary>
        public string AssemblyStrongName
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Returns whether the referenced assembly has a strong name
        /// </summary>
        public bool StrongName
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the full version of the referenced library
        /// </summary>
        public string Version
        {
            get
            {
                var retValue = "";

                try
                {
                    // The invariant culture keeps the digits plain: a major version of 6 and a
                    // minor version of 0 give 6.0. If either read fails, the result is the empty
                    // string, never a partial version.
                    retValue = m_reference.Major.ToString(CultureInfo.InvariantCulture) + "." + m_reference.Minor.ToString(CultureInfo.InvariantCulture);
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Returns the public key token. Not supported
        /// </summary>
        public string PublicKeyToken
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the major version of the referenced library
        /// </summary>
        public int MajorVersion
        {
            get
            {
                var retValue = 0;

                try
                {
                    // Returns 0 when the read fails, which cannot be told apart from a real major
                    // version of 0; MinorVersion behaves the same way.
                    retValue = m_reference.Major;
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Returns the minor version of the referenced library
        /// </summary>
        public int MinorVersion
        {
            get
            {
                var retValue = 0;

                try
                {
                    retValue = m_reference.Minor;
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Returns the revision number of the referenced library. Not supported
        /// </summary>
        public int RevisionNumber
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the build number of the referenced library. Not supported
        /// </summary>
        public int BuildNumber
        {
            get
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns the description text for the reference object in the environment's object browser
        /// </summary>
        public string Description
        {
            get
            {
                var retValue = "";

                try
                {
                    retValue = m_reference.Description;
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Returns the culture of the referenced library. Not supported
        /// </summary>
        public string Culture
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the unique identity string for the reference object in the current solution
        /// </summary>
        public string Identity
        {
            get
            {
                // Not read from the COM object: returns the GUID stored at construction, or the
                // one GetFileName put in its place.
                return m_guid;
            }
        }

        /// <summary>
        /// Returns the assembly name
        /// </summary>
        /// <returns>The assembly name</returns>
        public string Name
        {
            get
            {
                var retValue = "";

                try
                {
                    retValue = m_reference.Name;
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        private string GetOcxFileFromOcaFile(string ocaFileFullName)
        {
            // Example: for C:\Lib\Grid.oca this tries C:\Lib\Grid.ocx, then Grid.ocx in the folder
            // returned by NativeMethods.GetSyswow64FolderFullName. If neither exists, the original
            // .oca path comes back unchanged.
            var retValue = ocaFileFullName;

            // check if the .ocx file exists
            var ocxFileFullName = PathLibrary.ChangeExtension(ocaFileFullName, ".ocx");
            if (m_operatingSystem.FileSystem.ExistsFile(ocxFileFullName))
            {
                retValue = ocxFileFullName;
            }
            else
            {
                // check if the .ocx file exists in the syswow64 directory
                var systemFolderFullName = NativeMethods.GetSyswow64FolderFullName();
                var ocxFileName = PathLibrary.GetFileNameFromPath(ocxFileFullName);

                ocxFileFullName = PathLibrary.CombinePaths(systemFolderFullName, ocxFileName);

                if (m_operatingSystem.FileSystem.ExistsFile(ocxFileFullName))
                {
                    retValue = ocxFileFullName;
                }
            }

            return retValue;
        }

        public string GetFileName(NameWithPath nameWithPath)
        {
            var retValue = "";

            try
            {
                // COM errors from reading FullPath or from resolving the file are caught below,
                // and the result then stays empty.
                var fileFullName = m_reference.FullPath;

                if (!string.IsNullOrEmpty(fileFullName))
                {
                    // if the file full name ends with oca it is activex so look for the ocx file
                    if (fileFullName.EndsWith(".oca", StringComparison.OrdinalIgnoreCase))
                    {
                        // The .oca test ignores case, so .OCA also qualifies. The path is swapped
                        // for any .ocx found, and m_guid changes only when an assembly at exactly
                        // that location has a non-empty GUID.
                        fileFullName = GetOcxFileFromOcaFile(fileFullName);

                        // search the guid in the current assemblies
                        var guid = GetGuidFromOcxAssembly(fileFullName);
                        if (!string.IsNullOrEmpty(guid))
                        {
                            m_guid = guid;
                        }
                    }

                    // FullName returns the path as it is. Any other choice resolves the
                    // type-library file through AssemblyEx and keeps only the name of the resource
                    // file.
                    if (nameWithPath == NameWithPath.WithPath)
                    {
                        retValue = fileFullName;
                    }
                    else
                    {
                        // get the resource file name and id
                        string resourceFileName;
                        int resourceId;

                        AssemblyEx.GetTypeLibFileFullNameAndResourceId(fileFullName, out resourceFileName, out resourceId);
                        retValue = PathLibrary.GetFileNameFromPath(resourceFileName);
                    }
                }
            }
            catch (System.Runtime.InteropServices.COMException comException)
            {
                // ErrorCode is a signed int; casting it to uint lets it match the hex case label,
                // whose value is above int.MaxValue.
                var errorCode = (uint)comException.ErrorCode;

                switch (errorCode)
                {
                    // Reference not found
                    case 0x800288bd:
                        break;

                    default:
                        // Other COM errors are swallowed unless critical, which again leaves the
                        // empty string.
                        if (MiscellaneaLibrary.IsCriticalException(comException))
                        {
                            throw;
                        }
                        break;
                }
            }
            catch (Exception exception)
            {
                if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
            }

            // NameOnly strips any directory from the result. FullName keeps the whole path, and an
            // empty result is returned as it is.
            if (retValue.Length > 0)
            {
                if (nameWithPath == NameWithPath.WithoutPath)
                {
                    retValue = PathLibrary.GetFileNameFromPath(retValue);
                }
            }

            return retValue;

        }

        /// <summary>
        /// This function returns the guid from an ActiveX DLL in case a type library reference is actually an ActiveX reference
        /// otherwise returns "".
        /// </summary>
        private string GetGuidFromOcxAssembly(string assemblyFileFullNameWithOptionalResourceId)
        {
            // Returns the GUID of the first assembly of this kind whose Location equals the path,
            // ignoring case. Returns the empty string when there is no such assembly or
            // GetAssemblies returns null.
            var retValue = "";

            // get all ActiveX assemblies
            var assemblies = m_host.GetAssemblies(AssemblyKind.ProjectorAssemblyCreatableClassic);
            if (assemblies != null)
            {
                // find the assembly corresponding to the reference string in case of the ocx file
                foreach (IAssembly assembly in assemblies)
                {
                    if (string.Compare(assembly.Location, assemblyFileFullNameWithOptionalResourceId, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // get the guid
                        var assemblyEx = (AssemblyEx)assembly;
                        retValue = assemblyEx.Guid;
                        break;
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Returns the alias with which the referenced library is used in the project
        /// </summary>
        public string Aliases
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the runtime version for the reference object
        /// </summary>
        public string RuntimeVersion
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// Returns the product name for the project reference object
        /// </summary>
        public string SubType
        {
            get
            {
                return "";
            }
        }

        /// <summary>
        /// True if reference type is .NET Framework and the corresponding assembly is already loaded in the development environment into
        /// a different context other than the default for assemblies
        /// </summary>
        public bool Isolated
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns True the reference has the same Guid that is present in the system registry
        /// </summary>
        public bool Resolved
        {
            get
            {
                var retValue = false;

                try
                {
                    // Resolved is the negation of IsBroken only when the read succeeds. On a
                    // non-critical failure, Resolved and IsBroken both return false.
                    retValue = !m_reference.IsBroken;
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        /// <summary>
        /// If True the reference is automatically added to projects that reference another project
        /// </summary>
        public bool AutoReferenced
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// If True the reference must match the major and minor version of the other referenced assembly
        /// </summary>
        public bool SpecificVersion
        {
            get
            {
                return false;
            }
        }
        #endregion

        public object GetPropertyValue(string propertyName)
        {
            // get the property value from the generic code
            var propertyValue = m_host.GetPropertyValueInternalFromObject(m_reference, propertyName);

            // return property value
            return propertyValue;
        }

        /// <summary>
        /// Returns True if the reference is broken
        /// A reference is broken if the file file (offline files for automation servers) cannot be found
        /// </summary>
        public bool IsBroken
        {
            get
            {
                var retValue = false;

                try
                {
                    retValue = m_reference.IsBroken;
                }
                catch (Exception exception)
                {
                    if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
                }

                return retValue;
            }
        }

        /// <summary>
        /// Removes the reference object
        /// </summary>
        public void Remove()
        {
            // Unlike the getters, this has no exception handling, so a failure from the collection
            // reaches the caller. Removal does not release the COM wrapper; only Dispose does
            // that.
            var references = m_reference.Collection;

            references.Remove(m_reference);
        }

        /// <summary>
        /// Returns the kind of reference
        /// </summary>
        private vbext_RefKind GetReferenceKind()
        {
            // Type library is the fallback when reading Type fails, which is why the Type property
            // then reports a type-library reference.
            var retValue = vbext_RefKind.vbext_rk_TypeLib;

            try
            {
                retValue = m_reference.Type;
            }
            catch (Exception exception)
            {
                if (MiscellaneaLibrary.IsCriticalException(exception)) throw;
            }

            return retValue;
        }

        public void Dispose()
        {
            // The null check makes repeated Dispose calls do nothing. Afterwards m_reference is
            // null, and no COM object is reachable through this wrapper.
            if (m_traceableComObjectReference != null)
            {
                m_traceableComObjectReference.Release();
                m_traceableComObjectReference = null;
                m_reference = null;
            }
        }
    }
}
