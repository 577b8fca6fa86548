/*
 * Wraps one type for the editor: either a COM type description read through ITypeInfo, or a named
 * simple or custom enumeration type built from its full name alone. Initialize reads the type
 * attributes once and caches the kind, flags, GUID and counts, plus the OLE misc status from the
 * registry for controls. GetMembers builds a cached, name-keyed member dictionary from functions
 * and variables, maps type descriptions to IType values, rewrites many property types into
 * enumerations, and adds standard control properties. GetComponentTypeBrowsableProperties filters
 * that dictionary, and GetEnumValueItems yields text and value pairs.
 */
using Microsoft.Win32;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.Utilities;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ComTypes = System.Runtime.InteropServices.ComTypes;

namespace CalsaFen.HostExtensibility.Implementations
{
   /// <summary>
   /// This class will manage type information. 
   /// </summary>
   internal class TypeEx : IType
   {
      /// <summary>
      /// Used to enforce constants which have custom
      /// display value property in the custom enum value items window
      /// to show both the constant text and its value.
      /// </summary>
      private const bool SHOW_VALUE_IN_ENUM_VALUE_ITEM_DESCRIPTION = true;

      /// <summary>
      /// Bit flags, so one MemberInfo can carry several kinds at once: UpdateMemberInfoKind ORs in
      /// one flag for each FUNCDESC that shares a name, so a property with get and let entries ends
      /// up as PropertyGet | PropertyLet.
      /// </summary>
      [Flags()]
      internal enum MemberKind
      {
         /// <summary>
         /// Zero is the starting value of every MemberInfo, so flags can be OR-ed onto it without
         /// clearing anything first.
         /// </summary>
         Unknown = 0,
         Variable = 1,
         Method = 2,
         PropertyGet = 4,
         PropertyLet = 8,
         PropertySet = 16
      }

      /// <summary>
      /// This class contains specific member information.
      /// </summary>
      [System.Diagnostics.DebuggerDisplay("Name = {Name}")]
      internal class MemberInfo
      {
         /// <summary>
         /// Same text as the key the member is stored under in the member dictionary; lookups by
         /// GetMemberInfo compare it without regard to case.
         /// </summary>
         private readonly string m_name;
         /// <summary>
         /// The memid from the type description, or -1 for properties that AddMemberProperty adds
         /// without any type library entry.
         /// </summary>
         private readonly int m_memberId;
         /// <summary>
         /// Can be null when the COM type could not be mapped, such as arrays or void methods; a
         /// later property get entry with the same name replaces it.
         /// </summary>
         private IType m_returnType;
         private MemberKind m_kind;
         /// <summary>
         /// Set for methods and for property gets; for a vtable property get it is one less than
         /// cParams, because the retval parameter is counted there.
         /// </summary>
         private int m_parameterCount;
         /// <summary>
         /// Fixed when the member is first seen, so when get, let and set entries share a name,
         /// only the first entry's flags and exclusion checks decide it.
         /// </summary>
         private readonly bool m_isBrowsable;

         /// <summary>
         /// 
         /// </summary>
         /// <param name="name"></param>
         /// <param name="memberId"></param>
         /// <param name="returnType"></param>
         /// <param name="isBrowsable"></param>
         internal MemberInfo(string name, int memberId, IType returnType, bool isBrowsable)
         {
            m_name = name;
            m_memberId = memberId;
            m_returnType = returnType;
            m_isBrowsable = isBrowsable;
            // Kind starts empty so UpdateMemberInfoKind can OR flags into it; variables and added
            // properties overwrite it with a full read and write set.
            m_kind = MemberKind.Unknown;
         }

         /// <summary>
         /// 
         /// </summary>
         internal string Name
         {
            get { return m_name; }
         }

         /// <summary>
         /// 
         /// </summary>
         internal int MemberId
         {
            get { return m_memberId; }
         }

         /// <summary>
         /// Get or set the return type of a member.
         /// </summary>
         internal IType ReturnType
         {
            get { return m_returnType; }
            set { m_returnType = value; }
         }

         /// <summary>
         /// Get or set the parameter count of the member.
         /// </summary>
         internal int ParameterCount
         {
            get
            {
               return m_parameterCount;
            }

            set
            {
               m_parameterCount = value;
            }
         }

         /// <summary>
         /// Determine if a member is marked as browsable.
         /// </summary>
         /// <returns>True if is browsable.</returns>
         internal bool IsBrowsable
         {
            get
            {
               return m_isBrowsable;
            }
         }

         /// <summary>
         /// Get or set the member kind.
         /// </summary>
         internal MemberKind Kind
         {
            get
            {
               return m_kind;
            }

            set
            {
               m_kind = value;
            }
         }
      }

      /// <summary>
      /// Yes makes GetTypeInfoFunctions skip functions that IsReservedFunction flags: hidden,
      /// restricted, or with a name starting with an underscore.
      /// </summary>
      internal enum ExcludeReserved
      {
         No = 0,
         Yes = 1
      }

      /// <summary>
      /// Used for the MiscStatus and Control key lookups under HKEY_CLASSES_ROOT; the simple-type
      /// constructor leaves it unset.
      /// </summary>
      private IRegistry m_registry;
      /// <summary>
      /// Library-qualified name such as "VB.TextBox", compared with exact ordinal matches in every
      /// class-specific table of this class; it starts as "" so those comparisons see a string when
      /// Initialize is skipped.
      /// </summary>
      private string m_typeFullName = "";
      private string m_typeName = "";
      private string m_typeNamespace = "";
      /// <summary>
      /// Supplies the simple types by name, the host version that picks VB or VBA rules, and the
      /// enum value conversion.
      /// </summary>
      private Host m_host;
      /// <summary>
      /// Taken from the interface-name test, the alias target or the TYPEKIND mapping;
      /// GetEnumValueItems, IsControl and IsSimpleProperty branch on it.
      /// </summary>
      private TypeKind m_typeKind;
      /// <summary>
      /// Stays Empty for every type read from a type library, so IsSimpleProperty falls back to its
      /// name list for them.
      /// </summary>
      private TypeCode m_typeCode;

      /// <summary>
      /// Bit values of the OLE misc status read from the registry for controls; the class tests
      /// Alignable, ActsLikeLabel, NoUiActivate and InvisibleAtRuntime.
      /// </summary>
      [Flags()]
      private enum OleMisc
      {
         None = 0,

         RecomposeOnResize = 0x00000001,
         OnlyIconic = 0x00000002,
         InsertNotReplace = 0x00000004,
         Static = 0x00000008,
         CantLinkInside = 0x00000010,
         CanLinkByOle1 = 0x00000020,
         IsLinkObject = 0x00000040,
         Insideout = 0x00000080,
         ActivateWhenVisible = 0x00000100,
         RenderingIsDeviceIndependent = 0x00000200,
         InvisibleAtRuntime = 0x00000400,
         AlwaysRun = 0x00000800,
         ActsLikeButton = 0x00001000,
         ActsLikeLabel = 0x00002000,
         NoUiActivate = 0x00004000,
         Alignable = 0x00008000,
         SimpleFrame = 0x00010000,
         SetClientSiteFirst = 0x00020000,
         ImeMode = 0x00040000,
         IgnoreActivateWhenVisible = 0x00080000,
         WantsToMenuMerge = 0x00100000,
         SupportsMultilevelUndo = 0x00200000
      }

      /// <summary>
      /// Null when the two-argument COM constructor found no type name or library name, since
      /// Initialize is then skipped.
      /// </summary>
      private ComTypes.ITypeInfo m_typeInfo;
      /// <summary>
      /// Left as None for any type without TYPEFLAG_FCONTROL, so the alignment, tab and
      /// invisibility rules for ActiveX controls see no bits set.
      /// </summary>
      private OleMisc m_miscOleFlags = OleMisc.None;
      /// <summary>
      /// Set when the type is a TKIND_ALIAS; Kind and GetMembers then follow the aliased target
      /// instead of this type description.
      /// </summary>
      private TypeEx m_aliasedType;
      private ComTypes.TYPEFLAGS m_typeFlags;
      /// <summary>
      /// Upper-case GUID text without braces; the registry key formats add the braces, giving keys
      /// such as CLSID\{GUID}\Control.
      /// </summary>
      private string m_guid;
      /// <summary>
      /// Number of variables in the type attributes; GetEnumValueItems uses it as the count of
      /// enumeration constants to read.
      /// </summary>
      private short m_variablesCount;
      private short m_implementedInterfacesCount;
      /// <summary>
      /// Filled on first access by ImplementedInterfaceTypeInfos and reused afterwards.
      /// </summary>
      private List<ComTypes.ITypeInfo> m_implementedInterfaceTypeInfos;
      /// <summary>
      /// Built once by GetMembers and shared by every later lookup; for aliases it is the target
      /// type's own dictionary instance.
      /// </summary>
      private Dictionary<string, MemberInfo> m_members;
      /// <summary>
      /// Set while GetTypeInfoFunctions reads functions, and read afterwards by
      /// AddMissingActiveXControlPropertiesVB to add the data binding properties, so functions must
      /// be read first.
      /// </summary>
      private bool m_hasDisplayBindProperty;
      /// <summary>
      /// Copied from TYPEFLAG_FHIDDEN in Initialize; types built from a name alone report false.
      /// </summary>
      private bool m_isHidden;

      #region IType Members
      /// <summary>
      /// 
      /// </summary>
      public string FullName
      {
         get
         {
            string result = null;
            // Only the public name swaps "+" for "."; for example "A+B" becomes "A.B", while
            // ToString and the internal name tables keep the "+".
            result = m_typeFullName.Replace("+", ".");
            return result;
         }
      }

      /// <summary>
      /// 
      /// </summary>
      public string Name
      {
         get { return m_typeName; }
      }

      /// <summary>
      /// 
      /// </summary>
      public string TypeNamespace
      {
         get { return m_typeNamespace; }
      }

      /// <summary>
      /// 
      /// </summary>
      public TypeKind Kind
      {
         get { return m_typeKind; }
      }

      /// <summary>
      /// 
      /// </summary>
      public TypeCode TypeCode
      {
         get { return m_typeCode; }
      }

      #endregion

      /// <summary>
      /// This method will determine if the passed type seems to be a simple type.
      /// An simple type is not a class or an interface, it is a variant, a currency
      /// something else.
      /// </summary>
      /// <param name="propertyType"></param>
      /// <returns></returns>
      private static bool IsSimpleProperty(IType propertyType)
      {
         // A property counts as simple when it is an enumeration, has one of the listed primitive
         // TypeCodes, or has one of the names in IsSimplePropertyInternal; null gives false.
         bool result = false;

         if (propertyType != null)
         {
            //
            // If it is an enum.

            if (propertyType.Kind == TypeKind.TypeKindEnum)
            {
               result = true;
            }
            else
            {
               // Types read from a type library have TypeCode Empty and reach the default branch,
               // so for them only the name list decides.
               switch (propertyType.TypeCode)
               {
                  //
                  // If the type is either a boolean, decimal, integer, number, string
                  // It is a simple property

                  case TypeCode.Boolean:
                  case TypeCode.Char:
                  case TypeCode.Byte:
                  case TypeCode.Int16:
                  case TypeCode.Int32:
                  case TypeCode.Int64:
                  case TypeCode.Single:
                  case TypeCode.Double:
                  case TypeCode.Decimal:
                  case TypeCode.String:

                     result = true;
                     break;

                  default:

                     // Handles Variant, Date, the data source types and both OLE_COLOR names by
                     // full name.
                     result = IsSimplePropertyInternal(propertyType);
                     break;
               }
            }
         }

         return result;
      }

      /// <summary>
      /// The list is keyed by display name, so the first property added under a name stays and
      /// later ones with the same name are dropped without error.
      /// </summary>
      private static void AddComponentProperty(SortedList<string, IComponentProperty> componentProperties, IComponentProperty componentProperty)
      {
         //
         // In the case of DataFieldNames, we have duplicates value name, e.g.:
         // C_DATE_ANNULATION + "C_DATE_ANNULATION"
         // We simply ignore the duplicated value name.

         if (componentProperties.ContainsKey(componentProperty.DisplayName))
         {
         }
         else
         {
            // SortedList keeps the entries ordered by display name as they are added.
            componentProperties.Add(componentProperty.DisplayName, componentProperty);
         }
      }

      #region Class Constructors

      /// <summary>
      /// Constructor used for simple types
      /// like integers, string, booleans, ...
      /// </summary>
      /// <param name="host"></param>
      /// <param name="typeFullName"></param>
      /// <param name="typeCode"></param>
      /// <param name="typekind"></param>
      public TypeEx(
         Host host,
         string typeFullName,
         TypeCode typeCode,
         TypeKind typekind
         )
      {
         // Registry and type info stay null, so this instance has no members and no constants of
         // its own; it is used for host types, "Custom." enumerations and the OLE_COLOR wrapper.
         m_host = host;
         m_typeFullName = typeFullName;
         // The namespace is the text before the last dot, for example "Custom" from
         // "Custom.ScaleModeConstants".
         m_typeNamespace = StringLibrary.GetStringBeforeLastOccurrenceOfString(typeFullName, ".", ReturnExpressionIfDelimiterNotFound.No, IgnoreCase.No);
         m_typeName = StringLibrary.GetShortNameFromFullName(typeFullName, Languages.VisualBasic6);
         m_typeKind = typekind;
         m_typeCode = typeCode;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="registry"></param>
      /// <param name="host"></param>
      /// <param name="typeInfo"></param>
      public TypeEx(
         IRegistry registry,
         Host host,
         ComTypes.ITypeInfo typeInfo
         )
      {
         // The namespace is the name of the type library that contains the type, so a full name
         // looks like "VB.TextBox".
         string typeName = null;
         string typeNamespace = "";

         if (typeInfo != null)
         {
            //
            //- typeName

            typeName = GetTypeInfoName(typeInfo);
            // An empty type name leaves the instance uninitialized: no type info, an empty full
            // name and the default kind.
            if (!string.IsNullOrEmpty(typeName))
            {
               //
               //- typeNamespace

               typeNamespace = GetTypeInfoNamespace(host, typeInfo);
               // A type whose library name cannot be read is also left uninitialized.
               if (!string.IsNullOrEmpty(typeNamespace))
               {
                  Initialize(registry, host, typeNamespace, typeName, typeInfo);
               }
            }
         }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="registry"></param>
      /// <param name="host"></param>
      /// <param name="typeNamespace"></param>
      /// <param name="typeName"></param>
      /// <param name="typeInfo"></param>
      public TypeEx(
         IRegistry registry,
         Host host,
         string typeNamespace,
         string typeName,
         ComTypes.ITypeInfo typeInfo
         )
      {
         // Unlike the two-argument constructor, this one passes the names on unchecked, so an
         // empty namespace gives a full name equal to the type name.
         Initialize(registry, host, typeNamespace, typeName, typeInfo);
      }

      private void Initialize(
         IRegistry registry,
         Host host,
         string typeNamespace,
         string typeName,
         ComTypes.ITypeInfo typeInfo
         )
      {
         // Reads the type attributes once and caches everything later lookups need, so the type
         // info is not queried again for kind, flags, GUID or counts.
         IntPtr typeAttributePointer = IntPtr.Zero;
         ComTypes.TYPEATTR typeAttribute;

         // Host and registry must be set before GetTypeFromTypeDesc runs for an alias, because it
         // builds types through them.
         m_registry = registry;
         m_host = host;
         m_typeInfo = typeInfo;

         //
         // Compute values for typeName, typeNamespace, typeFullName

         m_typeNamespace = typeNamespace;
         // Without a namespace the full name is the bare type name, for example "Object" instead
         // of ".Object".
         if (string.IsNullOrEmpty(typeNamespace))
         {
            m_typeFullName = typeName;
         }
         else
         {
            m_typeFullName = typeNamespace + "." + typeName;
         }
         m_typeName = typeName;

         // The returned TYPEATTR memory belongs to the type info and must be handed back through
         // ReleaseTypeAttr, which the finally block below does.
         m_typeInfo.GetTypeAttr(out typeAttributePointer);

         if (typeAttributePointer != IntPtr.Zero)
         {
            try
            {
               // Copies the native structure into a managed value, so the fields read below stay
               // valid after the release.
               typeAttribute = (ComTypes.TYPEATTR)Marshal.PtrToStructure(typeAttributePointer, typeof(ComTypes.TYPEATTR));

               // An alias is resolved to its target so that kind and members come from the real
               // type.
               if (typeAttribute.typekind == ComTypes.TYPEKIND.TKIND_ALIAS)
               {
                  // When the target is not a TypeEx, for example a host primitive type, the cast
                  // gives null and the type is treated as a plain type.
                  m_aliasedType = GetTypeFromTypeDesc(typeInfo, typeAttribute.tdescAlias) as TypeEx;
               }

               // A name that the string library classifies as an interface name wins over both the
               // alias target and the COM type kind.
               if (StringLibrary.IsInterfaceName(typeName))
               {
                  m_typeKind = TypeKind.TypeKindInterface;
               }
               else
               {
                  if (m_aliasedType != null)
                  {
                     m_typeKind = m_aliasedType.Kind;
                  }
                  else
                  {
                     // Maps the COM type kind, with a name-based override, to the editor's kind.
                     m_typeKind = GetTypeKind(m_typeFullName, typeAttribute.typekind);
                  }
               }

               // Flags, implemented interface count, GUID and variable count are cached for
               // IsControl, GetImplementedInterfaces, the registry lookups and GetEnumValueItems.
               m_typeFlags = typeAttribute.wTypeFlags;
               m_implementedInterfacesCount = typeAttribute.cImplTypes;
               m_guid = typeAttribute.guid.ToString().ToUpperInvariant();
               m_variablesCount = typeAttribute.cVars;
            }
            finally
            {
               // Runs even when the copy or the alias lookup throws, so the attribute memory is
               // released in every case.
               m_typeInfo.ReleaseTypeAttr(typeAttributePointer);
               typeAttributePointer = IntPtr.Zero;
            }
         }

         // Every COM-derived type reports TypeCode Empty, so simple-type tests on them go by name.
         m_typeCode = TypeCode.Empty;

         // Misc status flags are read only for types marked as controls in the type library.
         if ((m_typeFlags & ComTypes.TYPEFLAGS.TYPEFLAG_FCONTROL) != 0)
         {
            // Reads the default value of the MiscStatus\1 key as an integer, with 0 meaning no
            // flags when the value is missing.
            m_miscOleFlags = (OleMisc)registry.GetValue<int>(
             RegistryHive.ClassesRoot, string.Format(CultureInfo.InvariantCulture, @"CLSID\{{{0}}}\MiscStatus\1", m_guid)
             , "", 0);
         }

         // Normal item in types memeber list.
         m_isHidden = IsTypeInfoHidden(typeInfo);
      }

      /// <summary>
      /// 
      /// </summary>
      public Type NativeType
      {
         // Returns null unconditionally; these types carry no CLR Type.
         get { return null; }
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeInfo"></param>
      /// <returns></returns>
      private static ComTypes.TYPEKIND GetComTypeKind(ComTypes.ITypeInfo typeInfo)
      {
         // Reads the raw COM type kind; TKIND_MAX is returned for a null type info or missing
         // attributes, and GetMembers treats that as a kind with no members.
         ComTypes.TYPEATTR typeAttribute;
         IntPtr typeAttributePointer = IntPtr.Zero;
         ComTypes.TYPEKIND result = ComTypes.TYPEKIND.TKIND_MAX;

         if (typeInfo != null)
         {
            typeInfo.GetTypeAttr(out typeAttributePointer);
            if (typeAttributePointer != IntPtr.Zero)
            {
               try
               {
                  typeAttribute = (ComTypes.TYPEATTR)Marshal.PtrToStructure(typeAttributePointer, typeof(ComTypes.TYPEATTR));
                  result = typeAttribute.typekind;
               }
               finally
               {
                  typeInfo.ReleaseTypeAttr(typeAttributePointer);
                  typeAttributePointer = IntPtr.Zero;
               }
            }
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="excludeReserved"></param>
      /// <returns></returns>
      internal Dictionary<string, MemberInfo> GetMembers(ExcludeReserved excludeReserved)
      {
         // The dictionary is cached in m_members, so the excludeReserved value of the first call
         // fixes its contents and later calls return the same instance whatever they pass.
         if (m_members == null)
         {
            // An alias hands out the target's dictionary itself, so properties added through
            // either type show up in both.
            if (m_aliasedType != null)
            {
               // The target applies its own class name tables, not the alias name, when it builds
               // members.
               m_members = m_aliasedType.GetMembers(excludeReserved);
            }
            else
            {
               // The field is assigned before it is filled so that IsControl, reached during the
               // fill, can look up hWnd in the partial dictionary instead of starting another
               // build.
               m_members = new Dictionary<string, MemberInfo>();
               // Uses the raw COM type kind rather than m_typeKind, so the interface-name rule
               // does not change which members are read.
               switch (GetComTypeKind(m_typeInfo))
               {
                  //
                  // Retrieve public functions from the interface or class.

                  case ComTypes.TYPEKIND.TKIND_MODULE:
                  // Modules, interfaces and dispatch interfaces expose their functions and
                  // variables directly.
                  case ComTypes.TYPEKIND.TKIND_INTERFACE:
                  case ComTypes.TYPEKIND.TKIND_DISPATCH:
                     GetMembersFromTypeInfo(m_typeInfo, m_typeFullName, m_members, excludeReserved);
                     break;

                  //
                  // Retrieve public functions from extra interface from the coclass.

                  case ComTypes.TYPEKIND.TKIND_COCLASS:
                     // A coclass has no members of its own; its non-source interfaces are read
                     // into the same dictionary under the coclass's name, so names repeated across
                     // interfaces merge into one entry.
                     if (ImplementedInterfaceTypeInfos != null)
                     {
                        foreach (ComTypes.ITypeInfo implementedInterfaceTypeInfo in ImplementedInterfaceTypeInfos)
                        {
                           GetMembersFromTypeInfo(implementedInterfaceTypeInfo, m_typeFullName, m_members, excludeReserved);
                        }
                     }
                     break;

                  // Enumerations, records, unions and aliases without a target end up with an
                  // empty dictionary.
                  default:
                     break;
               }

            }
         }

         return m_members;
      }


      /// <summary>
      /// This method determines whether the current class is a color.
      /// </summary>
      /// <returns></returns>
      public bool IsColor
      {
         // Exact ordinal comparison with two known color type names; FullName variants or other
         // casing do not match.
         get
         {
            bool result = false;

            //
            // If the property type is an OLE color or a MSForms OLE color.

            if (m_typeFullName == "stdole.OLE_COLOR")
            {
               result = true;
            }
            else if (m_typeFullName == "MSForms.OLE_COLOR")
            {
               result = true;
            }

            return result;
         }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeFullName"></param>
      /// <param name="tkind"></param>
      /// <returns></returns>
      private static TypeKind GetTypeKind(string typeFullName, ComTypes.TYPEKIND tkind)
      {
         // A fixed name override runs before the TYPEKIND mapping; anything unmatched stays
         // TypeKindUnknown.
         TypeKind result = TypeKind.TypeKindUnknown;

         // This type is reported as an enumeration whatever its COM type kind.
         if (typeFullName == "VBRUN.RecordsetTypeConstants")
         {
            result = TypeKind.TypeKindEnum;
         }

         if (result == TypeKind.TypeKindUnknown)
         {
            switch (tkind)
            {
               // Coclasses and dispatch interfaces both count as classes, so IsControl and
               // IsComponent treat them alike.
               case ComTypes.TYPEKIND.TKIND_COCLASS:
                  result = TypeKind.TypeKindClass;
                  break;

               case ComTypes.TYPEKIND.TKIND_DISPATCH:
                  result = TypeKind.TypeKindClass;
                  break;

               case ComTypes.TYPEKIND.TKIND_INTERFACE:
                  result = TypeKind.TypeKindInterface;
                  break;

               case ComTypes.TYPEKIND.TKIND_ENUM:
                  result = TypeKind.TypeKindEnum;
                  break;

               case ComTypes.TYPEKIND.TKIND_RECORD:
                  result = TypeKind.TypeKindStruct;
                  break;

               case ComTypes.TYPEKIND.TKIND_MODULE:
                  result = TypeKind.TypeKindModule;
                  break;

               // Aliases, unions and other kinds map to TypeKindUnknown.
               default:
                  break;
            }
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      public bool IsPublic
      {
         // Returns true unconditionally; no visibility flag is read.
         get { return true; }
      }

      #endregion Class Constructors

      #region Private/Protected Methods

      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeInfo"></param>
      /// <returns></returns>
      internal static string GetTypeInfoName(ComTypes.ITypeInfo typeInfo)
      {
         // Passing -1 asks ITypeInfo.GetDocumentation for the type itself rather than one of its
         // members.
         string name = "";
         if (typeInfo != null)
         {
            try
            {
               string strDocString = null;
               string strHelpFile = null;
               int dwHelpContext = 0;
               // Any exception is swallowed, so callers get a string instead of an exception and
               // treat an empty name as failure.
               typeInfo.GetDocumentation(-1, out name, out strDocString, out dwHelpContext, out strHelpFile);
            }
            catch
            {
            }
         }

         return name;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="host"></param>
      /// <param name="typeInfo"></param>
      /// <returns></returns>
      private static string GetTypeInfoNamespace(Host host, ComTypes.ITypeInfo typeInfo)
      {
         // The name of the containing type library serves as the namespace, for example "VB" or
         // "MSForms".
         string name = "";
         TraceableComObject<ComTypes.ITypeLib> typeLibWrapper;
         ComTypes.ITypeLib typeLib;

         // A null wrapper means no containing library was found, and the method returns "".
         typeLibWrapper = host.ComService.GetContainingTypeLibFromTypeInfo(typeInfo);
         if (typeLibWrapper != null)
         {
            typeLib = typeLibWrapper.ComObject;
            try
            {
               string strDocString = null;
               string strHelpFile = null;
               int dwHelpContext = 0;
               // -1 asks the library for its own documentation name.
               typeLib.GetDocumentation(-1, out name, out strDocString, out dwHelpContext, out strHelpFile);
            }
            finally
            {
               // The wrapper is released in the finally block even when GetDocumentation throws;
               // that exception itself still reaches the caller.
               typeLibWrapper.Release();
               typeLibWrapper = null;
               typeLib = null;
            }
         }

         return name;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeInfo"></param>
      /// <returns></returns>
      private static bool IsTypeInfoHidden(ComTypes.ITypeInfo typeInfo)
      {
         // Null type info gives false; otherwise only the TYPEFLAG_FHIDDEN bit is tested.
         bool result = false;

         if (typeInfo != null)
         {
            ComTypes.TYPEFLAGS typeFlags = GetTypeInfoFlags(typeInfo);

            if ((typeFlags & ComTypes.TYPEFLAGS.TYPEFLAG_FHIDDEN) != 0)
            {
               result = true;
            }
         }

         return result;
      }

      /// <summary>
      /// Get the typeflags of a TypeInfo.
      /// </summary>
      /// <param name="typeInfo">TypeInfo.</param>
      /// <returns>TypeFlags.</returns>
      internal static ComTypes.TYPEFLAGS GetTypeInfoFlags(ComTypes.ITypeInfo typeInfo)
      {
         // Returns 0, meaning no flags, for a null type info or when no attribute pointer comes
         // back.
         ComTypes.TYPEFLAGS result = 0;
         ComTypes.TYPEATTR typeAttribute;
         IntPtr typeAttributePointer = IntPtr.Zero;

         if (typeInfo != null)
         {
            //
            // GetTypeAttr: Retrieves a TYPEATTR structure that contains the attributes of the type description

            typeInfo.GetTypeAttr(out typeAttributePointer);

            if (typeAttributePointer != IntPtr.Zero)
            {
               try
               {
                  typeAttribute = (ComTypes.TYPEATTR)Marshal.PtrToStructure(typeAttributePointer, typeof(ComTypes.TYPEATTR));
                  result = typeAttribute.wTypeFlags;
               }
               finally
               {
                  typeInfo.ReleaseTypeAttr(typeAttributePointer);
                  typeAttributePointer = IntPtr.Zero;
               }
            }
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeInfo"></param>
      /// <param name="memberId"></param>
      /// <returns></returns>
      internal static string GetTypeInfoMemberName(ComTypes.ITypeInfo typeInfo, int memberId)
      {
         // Looks up a member's name by memid; used for functions, variables, enumeration constants
         // and the default property, and failures yield a string rather than an exception.
         string name = "";
         if (typeInfo != null)
         {
            try
            {
               string strDocString = null;
               string strHelpFile = null;
               int dwHelpContext = 0;
               typeInfo.GetDocumentation(memberId, out name, out strDocString, out dwHelpContext, out strHelpFile);
            }
            catch
            {
            }
         }

         return name;
      }

      #endregion

      #region Public Methods/Properties

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      public override string ToString()
      {
         // Keeps "+" in nested names, unlike FullName.
         return m_typeFullName;
      }

      /// <summary>
      /// 
      /// </summary>
      public string TypeGuid
      {
         // Upper-case GUID text without braces; null for types built from a name alone.
         get { return m_guid; }
      }

      /// <summary>
      /// Determine whether a type is hidden or not.
      /// </summary>
      /// <remarks>
      /// This method will currently only determine if the type has the hidden bit.
      /// </remarks>
      public bool IsHidden
      {
         get { return m_isHidden; }
      }

      /// <summary>
      /// Get a dictionary of browsable properties.
      /// </summary>
      /// <param name="excludeReadOnlyProperty">Indicates whether read only properties should be excluded or not.</param>
      /// <param name="excludeNameProperty">Indicates whether name propertiy sould be excluded or not.</param>
      /// <param name="excludeTabIndexProperty">Indicates whether tabindex properties should be excluded or not.</param>
      /// <param name="includeOnlySimpleAndChildProperty">Incicates whether only simple types should be included or not.</param>
      /// <returns>A dictionary of all browsable properties.</returns>
      public SortedList<string, IComponentProperty> GetComponentTypeBrowsableProperties(
         ExcludeReadOnlyProperty excludeReadOnlyProperty, ExcludeNameProperty excludeNameProperty,
         ExcludeTabIndexProperty excludeTabIndexProperty, IncludeOnlySimpleAndChildProperty includeOnlySimpleAndChildProperty)
      {
         // Builds the design-time property list: each member passes IsValidPropertyToInclude,
         // needs a return type, and is then kept according to whether its type is simple and to
         // the include mode.
         IType propertyType = null;

         SortedList<string, IComponentProperty> result = new SortedList<string, IComponentProperty>();
         // Goes through the cached dictionary, so if an earlier caller built it with
         // ExcludeReserved.No, reserved functions are present here too.
         Dictionary<string, MemberInfo> members = GetMembers(ExcludeReserved.Yes);

         if (members != null)
         {
            // Enumeration order of the dictionary does not matter because the result is a sorted
            // list keyed by display name.
            foreach (MemberInfo memberInfo in members.Values)
            {
               //
               // Test whether a property seems valid to include.

               if (IsValidPropertyToInclude(memberInfo, excludeNameProperty, excludeTabIndexProperty) == true)
               {
                  string propertyName = memberInfo.Name;
                  // Members whose COM type could not be mapped, such as arrays, have a null return
                  // type here.
                  propertyType = memberInfo.ReturnType;

                  // Can return null when When MemberKind.PropertyGet is filtered out.
                  if (propertyType == null)
                     continue;

                  //
                  // Simple property or modify property.

                  bool simpleProperty = IsSimpleProperty(propertyType);

                  //
                  // Add the current property.

                  switch (includeOnlySimpleAndChildProperty)
                  {
                     // In this mode simple properties are added directly and every other one is
                     // handed to AddChildProperties under its own name instead of being added.
                     case IncludeOnlySimpleAndChildProperty.Yes:

                        if (simpleProperty == true)
                        {
                           AddComponentProperty(result, propertyName, propertyType);
                        }
                        else
                        {
                           AddChildProperties(result, propertyName);
                        }
                        break;

                     // In this mode a non-simple property is kept only when its type's full name
                     // is one of the font, picture, data format or data binding types listed
                     // below.
                     case IncludeOnlySimpleAndChildProperty.No:

                        if (simpleProperty == true)
                        {
                           AddComponentProperty(result, propertyName, propertyType);
                        }
                        else
                        {
                           // Uses FullName, where "+" has been replaced by "."; any other object
                           // type is left out.
                           switch (propertyType.FullName)
                           {
                              case "StdFormat.IStdDataFormatDisp":
                              case "VBRUN.DataBindings":
                              case "stdole.IFontDisp":
                              case "stdole.Font":
                              case "stdole.StdFont":
                              case "stdole.IPictureDisp":
                              case "stdole.Picture":
                              case "stdole.StdPicture":
                              case "MSForms.Font":
                              case "MSForms.NewFont":
                                 AddComponentProperty(result, propertyName, propertyType);
                                 break;
                           }
                        }
                        break;
                  }
               }
            }
         }

         return result;
      }

      /// <summary>
      /// Matches by exact full name, so types read from type libraries, whose TypeCode is Empty,
      /// can still count as simple.
      /// </summary>
      private static bool IsSimplePropertyInternal(IType propertyType)
      {
         bool result = false;

         switch (propertyType.FullName)
         {
            case "Variant":
            case "Date":
            case "MSDATASRC.DataSource":
            case "MSFlexGridLib.IRowCursor":
            case "MSDATASRC.DataMember":
            case @"stdole.OLE_COLOR":
            case @"MSForms.OLE_COLOR":
               result = true;
               break;
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      private bool IsValidPropertyToInclude(MemberInfo memberInfo, ExcludeNameProperty excludeNameProperty, ExcludeTabIndexProperty excludeTabIndexProperty)
      {
         // A member qualifies when it is browsable and either a variable or a parameterless
         // property get with a let or set; name options and exclusion tables can then veto it.
         bool result = false;

         // Non-browsable members are rejected before any other test, including the exclusion
         // tables.
         if (memberInfo.IsBrowsable == true)
         {
            //
            // Is a property name

            MemberKind memberKind = memberInfo.Kind;

            // Variables read by GetTypeInfoVariables carry Get, Let and Set flags and so pass
            // through the property get branch below.
            if ((memberKind & MemberKind.Variable) != 0)
            {
               result = true;
            }
            else if ((memberKind & MemberKind.PropertyGet) != 0)
            {
               // Indexed properties are rejected; for example Get | Let with one parameter gives
               // false, while the same flags with zero parameters give true.
               if (memberInfo.ParameterCount == 0)
               {
                  // A get without a let or set is read-only and stays false, unless
                  // IsIntrinsicControlPropertyGetWritable already upgraded its flags.
                  if ((memberKind & MemberKind.PropertyLet) != 0 ||
                       (memberKind & MemberKind.PropertySet) != 0)
                  {
                     //
                     // Is a modifiable valid property

                     result = true;
                  }
               }
            }

            // Name and TabIndex can be dropped on request, but only after the member already
            // qualified.
            if (result == true)
            {
               switch (memberInfo.Name)
               {
                  case "Name":
                     if (excludeNameProperty == ExcludeNameProperty.Yes)
                     {
                        result = false;
                     }
                     break;

                  case "TabIndex":
                     if (excludeTabIndexProperty == ExcludeTabIndexProperty.Yes)
                     {
                        result = false;
                     }
                     break;

                  default:
                     break;
               }
            }

            //
            // Finally exclude invalid to exclude properties

            if (IsInvalidPropertyToExclude(m_typeFullName, memberInfo.Name) == true)
            {
               // The exclusion tables have the last word, so a property that passed every earlier
               // test is still dropped here.
               result = false;
            }
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      private List<ComTypes.ITypeInfo> GetImplementedInterfaces()
      {
         // Collects the interfaces a coclass implements, leaving out event source interfaces; with
         // no implemented interfaces the list is empty.
         List<ComTypes.ITypeInfo> result = new List<ComTypes.ITypeInfo>();

         if (m_implementedInterfacesCount > 0)
         {
            ComTypes.ITypeInfo implementedTypeInfo;
            int href;
            ComTypes.IMPLTYPEFLAGS implTypeFlags;

            for (int index = 0; index < m_implementedInterfacesCount; index++)
            {
               href = 0;
               // Each implemented interface is reached through its reference handle, which
               // GetRefTypeInfoFromTypeInfo turns into a type info.
               m_typeInfo.GetRefTypeOfImplType(index, out href);
               // Null when the referenced library cannot be loaded; that interface is skipped and
               // the others are still read.
               implementedTypeInfo = GetRefTypeInfoFromTypeInfo(m_typeInfo, href);

               if (implementedTypeInfo != null)
               {
                  implTypeFlags = 0;
                  m_typeInfo.GetImplTypeFlags(index, out implTypeFlags);

                  //
                  // Ignore source interfaces.

                  if ((implTypeFlags & ComTypes.IMPLTYPEFLAGS.IMPLTYPEFLAG_FSOURCE) != 0)
                  {
                  }
                  else
                  {
                     // Source interfaces describe events, so leaving them out keeps event names
                     // out of the member dictionary.
                     result.Add(implementedTypeInfo);
                  }
               }
            }
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeInfo"></param>
      /// <param name="classFullName"></param>
      /// <param name="members"></param>
      private void GetTypeInfoVariables(
         ComTypes.ITypeInfo typeInfo, string classFullName, Dictionary<string, MemberInfo> members
         )
      {
         // Turns instance variables into read and write properties; constants, statics, unnamed,
         // non-browsable and unmappable variables are skipped.
         int varsCount = GetTypeInfoVariablesCount(typeInfo);

         for (int index = 0; index < varsCount; index++)
         {
            IntPtr varDescPointer;

            // The VARDESC memory is owned by the type info and is released in the finally block
            // below.
            typeInfo.GetVarDesc(index, out varDescPointer);

            if (varDescPointer != IntPtr.Zero)
            {
               try
               {
                  ComTypes.VARDESC varDesc = (ComTypes.VARDESC)Marshal.PtrToStructure(varDescPointer, typeof(ComTypes.VARDESC));
                  // Members with an empty name are skipped.
                  string memberName = GetTypeInfoMemberName(typeInfo, varDesc.memid);

                  if (string.IsNullOrEmpty(memberName) == false)
                  {
                     // Constant and static variables, such as enumeration constants, are not
                     // treated as instance properties.
                     if (IsInstanceVariable(varDesc) == true)
                     {
                        if (IsBrowsableVariable(varDesc) == true)
                        {
                           // Returns null for arrays, vectors and unmapped variant types, which
                           // keeps such variables out of the dictionary.
                           IType propertyType = GetTypeFromTypeDesc(typeInfo, varDesc.elemdescVar.tdesc);

                           //
                           // If we can find a mapping between the object and the property
                           // exepteed for standard type like string, long, single...

                           if (propertyType != null)
                           {
                              // Applies the same property type rewriting as functions, so a
                              // variable named "BackColor" of an Int32 type becomes OLE_COLOR.
                              propertyType = TransformPropertyType(classFullName, memberName, propertyType);
                           }

                           //
                           // We only consider the variables as properties. A name already added
                           // from a function, a default property or an earlier interface keeps its
                           // first entry.

                           if (propertyType != null && members.ContainsKey(memberName) == false)
                           {
                              // Variables are always recorded as browsable; browsability was
                              // already checked above.
                              MemberInfo memberInfo = new MemberInfo(memberName, varDesc.memid, propertyType, true);

                              // A variable can be both read and assigned, so all three property
                              // flags are set at once instead of being OR-ed in.
                              memberInfo.Kind = MemberKind.PropertyGet | MemberKind.PropertyLet | MemberKind.PropertySet;
                              members.Add(memberName, memberInfo);
                           }
                        }
                     }
                  }
               }
               finally
               {
                  // Runs whether or not the variable was used, so each VARDESC is released exactly
                  // once.
                  typeInfo.ReleaseVarDesc(varDescPointer);
               }
            }
         }
      }

      /// <summary>
      /// This method will add several properties that are missing to intrinsic Visual Baisc 6 controls
      /// like VB.TextBox, VB.Label, VB.CommandButton...
      /// </summary>
      private void AddMissingIntrinsicControlProperties(string classFullName, Dictionary<string, MemberInfo> members)
      {
         // Adds properties that the type library does not describe for some intrinsic controls;
         // AddMemberProperty keeps any entry that already exists.
         switch (classFullName)
         {
            // These two controls get nothing extra.
            case "VB.UserControl":
            case "VB.Line":
               break;

            // Timers get positions as Single values so they can appear in the design-time property
            // list.
            case "VB.Timer":
               AddMemberProperty(members, "Left", m_host.GetTypeFromFullName("Single"));
               AddMemberProperty(members, "Top", m_host.GetTypeFromFullName("Single"));
               break;

            case "VB.CheckBox":
            case "VB.ComboBox":
            case "VB.Image":
            case "VB.Label":
            case "VB.ListBox":
            case "VB.PictureBox":
            case "VB.TextBox":
               // DataSource is added to data-aware intrinsic controls only under the VB6 host.
               if (m_host.Version == HostVersion.VB6)
               {
                  AddMemberProperty(members, "DataSource", m_host.GetTypeFromFullName("MSDATASRC.DataSource"));
               }
               break;
         }
      }

      /// <summary>
      /// This method will add several properties that are missing to ActiveX controls
      /// hosted by Visual Basic.
      /// </summary>
      private void AddMissingActiveXControlPropertiesVB(string classFullName, Dictionary<string, MemberInfo> members)
      {
         // Every ActiveX control under a VB host gets these extender properties unless the type
         // library already has a member of the same name.
         AddMemberProperty(members, "Name", m_host.GetTypeFromFullName("String"));
         AddMemberProperty(members, "Index", m_host.GetTypeFromFullName("Integer"));
         AddMemberProperty(members, "Left", m_host.GetTypeFromFullName("Single"));
         AddMemberProperty(members, "Top", m_host.GetTypeFromFullName("Single"));
         AddMemberProperty(members, "Tag", m_host.GetTypeFromFullName("String"));

         //
         // If it does not seem a component, it is a container with width & height
         // especially a form, a documnet, a property page, ....

         if (IsComponent(ExcludeNotDraggableFromToolBox.No) == false)
         {
            // Controls that are not runtime-invisible components, meaning IsComponent is false,
            // also get size, drag, tool tip, help and visibility properties.
            AddMemberProperty(members, "Width", m_host.GetTypeFromFullName("Single"));
            AddMemberProperty(members, "Height", m_host.GetTypeFromFullName("Single"));

            //
            // DataBindings, and DataSource contains a DataSource instance.

            if (m_hasDisplayBindProperty == true)
            {
               // Added only when a [DisplayBind] function was seen while reading functions, which
               // happens before this method runs.
               AddMemberProperty(members, "DataBindings", m_host.GetTypeFromFullName("VBRUN.DataBindings"));
               AddMemberProperty(members, "DataSource", m_host.GetTypeFromFullName("MSDATASRC.DataSource"));
               AddMemberProperty(members, "DataField", m_host.GetTypeFromFullName("String"));

               // DataMember and DataFormat are added only under the VB5 host version.
               if (m_host.Version == HostVersion.VB5)
               {
                  AddMemberProperty(members, "DataMember", m_host.GetTypeFromFullName("MSDATASRC.DataMember"));
                  AddMemberProperty(members, "DataFormat", m_host.GetTypeFromFullName("StdFormat.IStdDataFormatDisp"));
               }
            }

            // These five properties apply to every control that is visible at run time.
            AddMemberProperty(members, "DragIcon", m_host.GetTypeFromFullName("stdole.StdPicture"));
            AddMemberProperty(members, "DragMode", m_host.GetTypeFromFullName("VBRUN.DragModeConstants"));
            AddMemberProperty(members, "ToolTipText", m_host.GetTypeFromFullName("String"));
            AddMemberProperty(members, "WhatsThisHelpID", m_host.GetTypeFromFullName("Long"));
            AddMemberProperty(members, "Visible", m_host.GetTypeFromFullName("Boolean"));

            //
            // Alignable controls align to the top of the form.
            // A clock control is an example of an alignable control.

            if ((m_miscOleFlags & OleMisc.Alignable) != 0)
            {
               // Align is offered only to controls whose misc status has the Alignable bit.
               AddMemberProperty(members, "Align", m_host.GetTypeFromFullName("VBRUN.AlignConstants"));
            }

            //
            // Act like labels do not contain a tab stop.

            if ((m_miscOleFlags & OleMisc.ActsLikeLabel) != 0)
            {
               // Label-like controls get TabIndex but no TabStop, HelpContextID or
               // CausesValidation.
               AddMemberProperty(members, "TabIndex", m_host.GetTypeFromFullName("Integer"));
            }
            else
            {
               //
               // Like a background image control, no UI activate control.

               if ((m_miscOleFlags & OleMisc.NoUiActivate) != 0)
               {

               }
               else
               {
                  // Controls with NoUiActivate get neither TabStop nor TabIndex; all other
                  // controls get both, plus HelpContextID.
                  AddMemberProperty(members, "TabStop", m_host.GetTypeFromFullName("Boolean"));

                  if (m_host.Version == HostVersion.VB5)
                  {
                     AddMemberProperty(members, "CausesValidation", m_host.GetTypeFromFullName("Boolean"));
                  }

                  AddMemberProperty(members, "TabIndex", m_host.GetTypeFromFullName("Integer"));
                  AddMemberProperty(members, "HelpContextID", m_host.GetTypeFromFullName("Long"));
               }
            }
         }
      }

      /// <summary>
      /// This method will add several properties that are missing to ActiveX controls
      /// hosted by a VBA editor.
      /// </summary>
      private void AddMissingActiveXControlPropertiesVBA(string classFullName, Dictionary<string, MemberInfo> members)
      {
         // Every control in a VBA editor gets position, size, Name and Tag unless the type library
         // already has them.
         AddMemberProperty(members, "Height", m_host.GetTypeFromFullName("Single"));
         AddMemberProperty(members, "Left", m_host.GetTypeFromFullName("Single"));
         AddMemberProperty(members, "Name", m_host.GetTypeFromFullName("String"));
         AddMemberProperty(members, "Tag", m_host.GetTypeFromFullName("String"));
         AddMemberProperty(members, "Top", m_host.GetTypeFromFullName("Single"));
         AddMemberProperty(members, "Width", m_host.GetTypeFromFullName("Single"));

         // The listed controls get no HelpContextID; every other class gets one.
         switch (classFullName)
         {
            case "MSForms.Image":
            case "MSComDlg.CommonDialog":
            case "ComctlLib.ImageList":
            case "MSComctlLib.ImageList":
            case "ComCtl3.CoolBar":
            case "MSAdodcLib.Adodc":
               break;
            default:
               AddMemberProperty(members, "HelpContextID", m_host.GetTypeFromFullName("Long"));
               break;
         }

         switch (classFullName)
         {
            case "MSForms.UserForm":

               // The start-up position uses a "Custom." enumeration, so its items come from
               // FillCustomEnumItemValues rather than a type library.
               IType enumType =
                  new TypeEx(m_host, "Custom.StartUpPositionConstants", TypeCode.Empty, TypeKind.TypeKindEnum);

               AddMemberProperty(members, "StartUpPosition", enumType);
               AddMemberProperty(members, "RightToLeft", m_host.GetTypeFromFullName("Boolean"));
               AddMemberProperty(members, "ShowModal", m_host.GetTypeFromFullName("Boolean"));
               AddMemberProperty(members, "WhatsThisHelp", m_host.GetTypeFromFullName("Boolean"));
               AddMemberProperty(members, "WhatsThisButton", m_host.GetTypeFromFullName("Boolean"));
               break;

         }
         // User forms and image lists get no ControlTipText.
         switch (classFullName)
         {
            case "MSForms.UserForm":
            case "ComctlLib.ImageList":
            case "MSComctlLib.ImageList":
               break;
            default:
               AddMemberProperty(members, "ControlTipText", m_host.GetTypeFromFullName("String"));
               break;
         }
         // User forms, image lists and common dialogs get no Visible property.
         switch (classFullName)
         {
            case "MSForms.UserForm":
            case "ComctlLib.ImageList":
            case "MSComctlLib.ImageList":
            case "MSComDlg.CommonDialog":
               break;
            default:
               AddMemberProperty(members, "Visible", m_host.GetTypeFromFullName("Boolean"));
               break;
         }
         // The listed classes get neither TabIndex nor TabStop.
         switch (classFullName)
         {
            case "MSForms.UserForm":
            case "MSForms.Image":
            case "ComCtl3.CoolBar":
            case "ComctlLib.ImageList":
            case "MSComctlLib.ImageList":
            case "MSAdodcLib.Adodc":
            case "MSComDlg.CommonDialog":
               break;
            default:
               AddMemberProperty(members, "TabIndex", m_host.GetTypeFromFullName("Integer"));
               AddMemberProperty(members, "TabStop", m_host.GetTypeFromFullName("Boolean"));
               break;
         }
         // Font is added for lookups such as GetMemberInfo, but IsInvalidPropertyToExclude rejects
         // the name "Font", so it never reaches the browsable property list.
         switch (classFullName)
         {
            case "MSForms.SpinButton":
            case "MSForms.ScrollBar":
            case "MSForms.Image":
               break;
            default:
               AddMemberProperty(members, "Font", m_host.GetTypeFromFullName("MSForms.Font"));
               break;
         }

         // Only command buttons get Cancel and Default.
         switch (classFullName)
         {
            case "MSForms.CommandButton":
               AddMemberProperty(members, "Cancel", m_host.GetTypeFromFullName("Boolean"));
               AddMemberProperty(members, "Default", m_host.GetTypeFromFullName("Boolean"));
               break;
         }

         // The listed MSForms controls get ControlSource.
         switch (classFullName)
         {
            case "MSForms.ListBox":
            case "MSForms.ComboBox":
            case "MSForms.CheckBox":
            case "MSForms.OptionButton":
            case "MSForms.ScrollBar":
            case "MSForms.SpinButton":
            case "MSForms.TextBox":
            case "MSForms.ToggleButton":
               AddMemberProperty(members, "ControlSource", m_host.GetTypeFromFullName("String"));
               break;
         }

         // ControlSource is already present from the previous switch, so AddMemberProperty leaves
         // it alone and only RowSource is new for list and combo boxes.
         switch (classFullName)
         {
            case "MSForms.ListBox":
            case "MSForms.ComboBox":
               AddMemberProperty(members, "ControlSource", m_host.GetTypeFromFullName("String"));
               AddMemberProperty(members, "RowSource", m_host.GetTypeFromFullName("String"));
               break;
         }
      }

      /// <summary>
      /// This method will add several properties that are missing to ActiveX
      /// controls.
      /// </summary>
      private void AddMissingActiveXControlProperties(string classFullName, Dictionary<string, MemberInfo> members)
      {
         // VBA rules apply only to the VBA host; every other host version uses the VB rules.
         switch (m_host.Version)
         {
            case HostVersion.VBA:

               // VBA controls.
               AddMissingActiveXControlPropertiesVBA(classFullName, members);
               break;
            default:

               // VB6 controls.
               AddMissingActiveXControlPropertiesVB(classFullName, members);
               break;
         }
      }

      /// <summary>
      /// Existing entries always win, so the types from the type library stay and these defaults
      /// only fill gaps; the new entry gets member id -1 and full read and write flags.
      /// </summary>
      private static void AddMemberProperty(Dictionary<string, MemberInfo> members, string propertyName, IType propertyType)
      {
         if (members.ContainsKey(propertyName) == false)
         {
            MemberInfo memberInfo = new MemberInfo(propertyName, -1, propertyType, true);

            memberInfo.Kind = MemberKind.PropertyGet | MemberKind.PropertyLet | MemberKind.PropertySet;
            members.Add(propertyName, memberInfo);
         }
      }

      /// <summary>
      /// This method determines whether a property must be excluded, first by its
      /// name and then according to the kind of control.
      /// </summary>
      private bool IsInvalidPropertyToExclude(string classFullName, string propertyName)
      {
         // Exclusion is decided first by a list of font property names that applies to every
         // class, then by the intrinsic or ActiveX table for the class.
         bool result = false;

         switch (propertyName)
         {
            // String switches are case-sensitive, so each casing that occurs, such as
            // FontStrikethru and FontStrikeThru, is listed separately.
            case "Font":
            case "FontBold":
            case "FontItalic":
            case "FontName":
            case "FontSize":
            case "FontStrikethru":
            case "FontStrikeThru":
            case "FontTransparent":
            case "FontUnderline":
            case "FontUnderLine":
            case "FontWidth":
               result = true;
               break;
         }

         //
         // The check for specific properties on control, takes
         // priority over the test on control.

         if (result == false)
         {
            // Intrinsic is decided by this type's own full name; the callers pass that same name
            // as classFullName.
            if (IsIntrinsicControl(ExcludeNotDraggableFromToolBox.No) == true)
            {
               if (IsInvalidIntrinsicControlPropertyToExclude(classFullName, propertyName) == true)
               {
                  result = true;
               }
            }
            else
            {
               //
               // ActiveX

               if (IsInvalidActiveXControlPropertyToExclude(classFullName, propertyName) == true)
               {
                  result = true;
               }
            }
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      private bool IsIntrinsicControlPropertyGetWritable(string classFullName, string propertyName)
      {
         // Lists properties that intrinsic controls expose only as property get but that count as
         // writable at design time; UpdateMemberInfoKind then gives them full read and write
         // flags.
         bool result = false;

         switch (propertyName)
         {
            // Name and Index count as writable on every intrinsic control.
            case "Name":
            case "Index":
               result = true;
               break;

            case "Alignment":
            case "Appearance":
            case "BorderStyle":
            case "ClipControls":
               // These four names count as writable only under the VB6 host.
               if (m_host.Version == HostVersion.VB6)
               {
                  result = true;
               }
               break;

            // For example MultiLine is writable on VB.TextBox but stays a read-only get on
            // VB.Label.
            case "HideSelection":
            case "MultiLine":
            case "ScrollBars":
               switch (classFullName)
               {
                  case "VB.TextBox":
                     result = true;
                     break;
               }
               break;

            case "HasDC":
               switch (classFullName)
               {
                  case "VB.Form":
                  case "VB.UserControl":
                  case "VB.PictureBox":
                     result = true;
                     break;

               }
               break;

            case "Style":
               switch (classFullName)
               {
                  case "VB.CheckBox":
                  case "VB.CommandButton":
                  case "VB.ComboBox":
                  case "VB.Form":
                  case "VB.ListBox":
                  case "VB.OptionButton":
                     result = true;
                     break;
               }
               break;

            case "MultiSelect":
               switch (classFullName)
               {
                  case "VB.ListBox":
                  case "VB.FileListBox":
                     result = true;
                     break;
               }
               break;

            case "IntegralHeight":
               switch (classFullName)
               {
                  case "VB.ComboBox":
                  case "VB.ListBox":
                     result = true;
                     break;
               }
               break;

            case "Sorted":
               switch (classFullName)
               {
                  case "VB.ComboBox":
                  case "VB.ListBox":
                     result = true;
                     break;
               }
               break;

            case "ControlBox":
            case "MaxButton":
            case "MDIChild":
            case "MinButton":
            case "Moveable":
            case "ShowInTaskbar":
            case "StartUpPosition":
            case "WhatsThisButton":
            case "WhatsThisHelp":
               switch (classFullName)
               {
                  case "VB.Form":
                     result = true;
                     break;
               }
               break;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      private static bool IsInvalidActiveXControlPropertyToExclude(string classFullName, string propertyName)
      {
         // Exclusion table for ActiveX controls, switched on the property name first and then on
         // the class; unlisted pairs give false.
         bool result = false;

         switch (propertyName)
         {
            case "Value":
               switch (classFullName)
               {
                  // Both library names for the progress bar are listed because matching is by
                  // exact full name.
                  case "ComctlLib.ProgressBar":
                  case "MSComctlLib.ProgressBar":
                     result = true;
                     break;
               }
               break;

            case "Cancel":
            case "ControlSource":
            case "Default":
            case "RowSource":
            case "RowSourceType":
               switch (classFullName)
               {
                  case "RefEdit.RefEdit":
                  case "MSForms.Control":
                     result = true;
                     break;
               }
               break;


            case "CurLine":
            case "CurX":
               switch (classFullName)
               {
                  case "RefEdit.RefEdit":
                     result = true;
                     break;
               }
               break;

            case "Alignment":
            case "GroupName":
            case "SpecialEffect":
               switch (classFullName)
               {
                  case "MSForms.ToggleButton":
                     result = true;
                     break;
               }
               break;

            case "CellPicture":
               switch (classFullName)
               {
                  case "MSFlexGridLib.MSFlexGrid":
                     result = true;
                     break;
               }
               break;

            case "Action":
               switch (classFullName)
               {
                  case "MSComDlg.CommonDialog":
                     result = true;
                     break;
               }
               break;

            case "ClientHeight":
            case "ClientLeft":
            case "ClientTop":
            case "ClientWidth":
               switch (classFullName)
               {
                  case "ComctlLib.TabStrip":
                     result = true;
                     break;
               }
               break;


            case "Height":
            case "Left":
            case "Top":
            case "Width":
               switch (classFullName)
               {
                  case "MSForms.Page":
                     result = true;
                     break;
               }
               break;

            case "Text":
               switch (classFullName)
               {
                  case "MSDataListLib.DataList":
                     result = true;
                     break;
               }
               break;

            case "BoundText":
               switch (classFullName)
               {
                  case "MSDataListLib.DataList":
                  case "MSDataListLib.DataCombo":
                     result = true;
                     break;
               }
               break;

            case "TabIndex":
               switch (classFullName)
               {
                  case "MSForms.Image":
                  case "MSForms.Page":
                     result = true;
                     break;

                  // The image list is listed as its own case, with the same result as the MSForms
                  // cases above.
                  case "MSComctlLib.ImageList":
                     result = true;
                     break;
               }
               break;

            case "TabStop":
               switch (classFullName)
               {
                  case "MSForms.Page":
                     result = true;
                     break;
               }
               break;

            case "HelpContextID":
               switch (classFullName)
               {
                  case "MSForms.Page":
                     result = true;
                     break;
               }
               break;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      private static bool IsInvalidIntrinsicControlPropertyToExclude(string classFullName, string propertyName)
      {
         // Exclusion table for intrinsic controls, switched on the class first and then on the
         // property name; for example VB.ComboBox with SelText gives true.
         bool result = false;

         switch (classFullName)
         {
            case "VB.CheckBox":
               switch (propertyName)
               {
                  case "Container":
                  case "DataChanged":
                     result = true;
                     break;
               }
               break;

            case "VB.ComboBox":
               switch (propertyName)
               {
                  case "Container":
                  case "DataChanged":
                  case "ListIndex":
                  case "SelLength":
                  case "SelStart":
                  case "SelText":
                  case "TopIndex":
                     result = true;
                     break;
               }
               break;

            case "VB.CommandButton":
               switch (propertyName)
               {
                  case "Container":
                  case "Value":
                     result = true;
                     break;
               }
               break;

            case "VB.Data":
               switch (propertyName)
               {
                  case "Recordset":
                     result = true;
                     break;
               }
               break;

            case "VB.DirListBox":
               switch (propertyName)
               {
                  case "Container":
                  case "ListIndex":
                  case "Path":
                  case "TopIndex":
                     result = true;
                     break;
               }
               break;

            case "VB.DriveListBox":
               switch (propertyName)
               {
                  case "Container":
                  case "Drive":
                  case "ListIndex":
                  case "TopIndex":
                     result = true;
                     break;
               }
               break;

            case "VB.FileListBox":
               switch (propertyName)
               {
                  case "Container":
                  // Matching is case-sensitive, so both spellings of the file name property are
                  // listed.
                  case "filename":
                  case "FileName":
                  case "ListIndex":
                  case "Path":
                  case "Selected":
                  case "TopIndex":
                     result = true;
                     break;
               }
               break;

            case "VB.Form":
               switch (propertyName)
               {
                  case "CurrentX":
                  case "CurrentY":
                  case "Index":
                     result = true;
                     break;
               }
               break;

            case "VB.Frame":
               switch (propertyName)
               {
                  case "Container":
                     result = true;
                     break;
               }
               break;

            case "VB.HScrollBar":
               switch (propertyName)
               {
                  case "Container":
                     result = true;
                     break;
               }
               break;

            case "VB.Image":
               switch (propertyName)
               {
                  case "Container":
                  case "DataChanged":
                     result = true;
                     break;
               }
               break;

            case "VB.Label":
               switch (propertyName)
               {
                  case "Container":
                  case "DataChanged":
                     result = true;
                     break;
               }
               break;

            case "VB.Line":
               switch (propertyName)
               {
                  case "Container":
                     result = true;
                     break;
               }
               break;

            case "VB.ListBox":
               switch (propertyName)
               {
                  case "Container":
                  case "DataChanged":
                  case "ListIndex":
                  case "Selected":
                  case "Text":
                  case "TopIndex":
                     result = true;
                     break;
               }
               break;

            case "VB.OLE":
               switch (propertyName)
               {
                  case "Action":
                  case "AppIsRunning":
                  case "Container":
                  case "Data":
                  case "DataChanged":
                  case "DataText":
                  case "FileNumber":
                  case "Format":
                     result = true;
                     break;
               }
               break;

            case "VB.OptionButton":
               switch (propertyName)
               {
                  case "Container":
                     result = true;
                     break;
               }
               break;

            case "VB.PictureBox":
               switch (propertyName)
               {
                  case "Container":
                  case "CurrentX":
                  case "CurrentY":
                  case "DataChanged":
                     result = true;
                     break;
               }
               break;

            case "VB.Shape":
               switch (propertyName)
               {
                  case "Container":
                     result = true;
                     break;
               }
               break;

            case "VB.TextBox":
               switch (propertyName)
               {
                  case "Container":
                  case "DataChanged":
                  case "SelLength":
                  case "SelStart":
                  case "SelText":
                     result = true;
                     break;
               }
               break;

            case "VB.UserControl":
               switch (propertyName)
               {
                  case "CurrentX":
                  case "CurrentY":
                  case "Index":
                     result = true;
                     break;
               }
               break;

            case "VB.VScrollBar":
               switch (propertyName)
               {
                  case "Container":
                     result = true;
                     break;
               }
               break;

            // The control extender drops data binding and button properties.
            case "VB.VBControlExtender":
               switch (propertyName)
               {
                  case "Align":
                  case "Cancel":
                  case "DataChanged":
                  case "DataField":
                  case "DataMember":
                  case "Default":
                     result = true;
                     break;
               }
               break;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="classFullName"></param>
      /// <param name="propertyName"></param>
      /// <param name="propertyType"></param>
      /// <returns></returns>
      private IType TransformPropertyType(string classFullName, string propertyName, IType propertyType)
      {
         // Rewrites a member's type by name in this order: integer properties ending in "Color"
         // become OLE_COLOR, then Align and DragMode get their constants, then intrinsic controls
         // use their own table.
         IType result = propertyType;

         // Ordinal suffix test, so "BackColor" with TypeCode Int32 matches but "backcolor" does
         // not; types read from a type library have TypeCode Empty and skip this rule.
         if ((propertyName.EndsWith("Color", StringComparison.Ordinal)) &&
                 (propertyType.TypeCode == TypeCode.Int32))
         {
            // A new OLE_COLOR type is created on each call; its name makes IsColor and
            // IsSimpleProperty true.
            result =
               new TypeEx(m_host, "stdole.OLE_COLOR", TypeCode.Empty, TypeKind.TypeKindPrimitive);
         }
         else
         {
            switch (propertyName)
            {
               case "Align":
                  // Align and DragMode are rewritten for every class, intrinsic or not.
                  result = m_host.GetTypeFromFullName("VBRUN.AlignConstants");
                  break;
               case "DragMode":
                  result = m_host.GetTypeFromFullName("VBRUN.DragModeConstants");
                  break;
               default:

                  // Other names change only on intrinsic controls; ActiveX properties keep their
                  // type library types.
                  if (IsIntrinsicControl(ExcludeNotDraggableFromToolBox.No) == true)
                  {
                     result = TransformIntrinsicControlPropertyType(classFullName, propertyName, propertyType);
                  }
                  break;
            }
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="classFullName"></param>
      /// <param name="propertyName"></param>
      /// <param name="originalPropertyType"></param>
      /// <returns></returns>
      private IType TransformIntrinsicControlPropertyType(string classFullName, string propertyName, IType originalPropertyType)
      {
         // Maps intrinsic control properties either to host enumeration types by VBRUN name or to
         // new "Custom." types whose items come from FillCustomEnumItemValues; unlisted names keep
         // the original type.
         IType result = originalPropertyType;

         switch (propertyName)
         {
            case "Alignment":
               // Alignment, BorderStyle, OLEDropMode and Style depend on the class and use helper
               // methods.
               result = TransformAlignmentPropertyType(classFullName, originalPropertyType);
               break;
            case "Appearance":
               result = new TypeEx(m_host, "Custom.AppearanceConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "AutoActivate":
               result = new TypeEx(m_host, "Custom.AutoActivateConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "BackStyle":
               result = new TypeEx(m_host, "Custom.BackStyleConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "BOFAction":
               result = m_host.GetTypeFromFullName("VBRUN.DataBOFConstants");
               break;
            case "BorderStyle":
               result = TransformBorderStylePropertyType(classFullName, originalPropertyType);
               break;
            case "ClipBehavior":
               result = new TypeEx(m_host, "Custom.ClipBehaviorConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "DataMember":
               result = m_host.GetTypeFromFullName("MSDATASRC.DataMember");
               break;
            case "DefaultCursorType":
               result = m_host.GetTypeFromFullName("VBRUN.DefaultCursorTypeConstants");
               break;
            case "DefaultType":
               result = m_host.GetTypeFromFullName("DAO.WorkspaceTypeEnum");
               break;
            case "DisplayType":
               result = new TypeEx(m_host, "Custom.DisplayTypeConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "DrawMode":
               result = m_host.GetTypeFromFullName("VBRUN.DrawModeConstants");
               break;
            case "DrawStyle":
               result = m_host.GetTypeFromFullName("VBRUN.DrawStyleConstants");
               break;
            case "EOFAction":
               result = m_host.GetTypeFromFullName("VBRUN.DataEOFConstants");
               break;
            case "FillStyle":
               result = m_host.GetTypeFromFullName("VBRUN.FillStyleConstants");
               break;
            case "HitBehavior":
               result = new TypeEx(m_host, "Custom.HitBehaviorConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "LinkMode":
               result = m_host.GetTypeFromFullName("VBRUN.LinkModeConstants");
               break;
            case "MousePointer":
               result = m_host.GetTypeFromFullName("VBRUN.MousePointerConstants");
               break;
            case "MultiSelect":
               result = m_host.GetTypeFromFullName("VBRUN.MultiSelectConstants");
               break;
            case "OLEDragMode":
               result = m_host.GetTypeFromFullName("VBRUN.OLEDragConstants");
               break;
            case "OLEDropMode":
               result = TransformOleDropModePropertyType(classFullName, originalPropertyType);
               break;
            case "OLETypeAllowed":
               result = new TypeEx(m_host, "Custom.OleTypeAllowedConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "PaletteMode":
               result = new TypeEx(m_host, "Custom.PaletteModeConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "RecordsetType":
               result = m_host.GetTypeFromFullName("VBRUN.RecordsetTypeConstants");
               break;
            case "ScaleMode":
               result = new TypeEx(m_host, "Custom.ScaleModeConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "SizeMode":
               result = new TypeEx(m_host, "Custom.SizeModeConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "Shape":
               result = m_host.GetTypeFromFullName("VBRUN.ShapeConstants");
               break;
            case "ScrollBars":
               result = m_host.GetTypeFromFullName("VBRUN.ScrollBarConstants");
               break;
            case "StartUpPosition":
               result = m_host.GetTypeFromFullName("VBRUN.StartUpPositionConstants");
               break;
            case "Style":
               result = TransformStylePropertyType(classFullName, originalPropertyType);
               break;
            case "UpdateOptions":
               result = new TypeEx(m_host, "Custom.UpdateOptionsConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            // Value is rewritten only for check boxes; other classes keep the original type.
            case "Value":
               if (classFullName == "VB.CheckBox")
               {
                  result = m_host.GetTypeFromFullName("VBRUN.CheckBoxConstants");
               }
               break;
            case "WindowState":
               result = m_host.GetTypeFromFullName("VBRUN.FormWindowStateConstants");
               break;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="classFullName"></param>
      /// <param name="originalPropertyType"></param>
      /// <returns></returns>
      private IType TransformStylePropertyType(string classFullName, IType originalPropertyType)
      {
         // Buttons, list boxes and combo boxes get their own style constants; other classes keep
         // the original type.
         IType result = originalPropertyType;

         switch (classFullName)
         {
            case "VB.CommandButton":
            case "VB.CheckBox":
            case "VB.OptionButton":
               result = m_host.GetTypeFromFullName("VBRUN.ButtonConstants");
               break;
            case "VB.ListBox":
               result = m_host.GetTypeFromFullName("VBRUN.ListBoxConstants");
               break;
            case "VB.ComboBox":
               result = m_host.GetTypeFromFullName("VBRUN.ComboBoxConstants");
               break;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="classFullName"></param>
      /// <param name="originalPropertyType"></param>
      /// <returns></returns>
      private IType TransformOleDropModePropertyType(string classFullName, IType originalPropertyType)
      {
         // The listed classes get a two-item custom enumeration; every other class gets the VBRUN
         // drop constants.
         IType result = originalPropertyType;

         switch (classFullName)
         {
            case "VB.CommandButton":
            case "VB.Label":
            case "VB.Frame":
            case "VB.CheckBox":
            case "VB.OptionButton":
            case "VB.ComboBox":
            case "VB.ListBox":
            case "VB.DriveListBox":
            case "VB.DirListBox":
            case "VB.FileListBox":
            case "VB.Data":
            case "VB.Form":
            case "VB.MDIForm":
            case "VB.UserControl":
            case "VB.UserDocument":
            case "VB.PropertyPage":
               result =
                  new TypeEx(m_host, "Custom.OleDropModeConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;

            default:
               result = m_host.GetTypeFromFullName("VBRUN.OLEDropConstants");
               break;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="classFullName"></param>
      /// <param name="originalPropertyType"></param>
      /// <returns></returns>
      private IType TransformAlignmentPropertyType(string classFullName, IType originalPropertyType)
      {
         // Check boxes and option buttons get a two-item custom enumeration; all other classes get
         // the VBRUN alignment constants.
         IType result = originalPropertyType;

         switch (classFullName)
         {
            case "VB.CheckBox":
            case "VB.OptionButton":
               result =
                  new TypeEx(m_host, "Custom.AlignmentConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            default:
               result = m_host.GetTypeFromFullName("VBRUN.AlignmentConstants");
               break;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="classFullName"></param>
      /// <param name="originalPropertyType"></param>
      /// <returns></returns>
      private IType TransformBorderStylePropertyType(string classFullName, IType originalPropertyType)
      {
         // Three groups get three different types; a class outside all groups keeps its original
         // type.
         IType result = originalPropertyType;

         switch (classFullName)
         {
            case "VB.Label":
            case "VB.PictureBox":
            case "VB.TextBox":
            case "VB.Frame":
            case "VB.Image":
            case "VB.OLE":
               result =
                  new TypeEx(m_host, "Custom.BorderStyleConstants", TypeCode.Empty, TypeKind.TypeKindEnum);
               break;
            case "VB.Form":
            case "VB.UserControl":
               result = m_host.GetTypeFromFullName("VBRUN.FormBorderStyleConstants");
               break;
            case "VB.Shape":
            case "VB.Line":
               result = m_host.GetTypeFromFullName("VBRUN.BorderStyleConstants");
               break;
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="componentProperties"></param>
      /// <param name="parentPropertyName"></param>
      private static void AddChildProperties(
        SortedList<string, IComponentProperty> componentProperties, string parentPropertyName
        )
      {
         switch (parentPropertyName)
         {
            case "Font":
               break;
         }
      }

      /// <summary>
      /// This method will add a component property to the collection of list of
      /// sorted list.
      /// </summary>
      /// <param name="componentProperties">Collection of properties to add to.</param>
      /// <param name="propertyName">Name of the component poperty.</param>
      /// <param name="propertyType">Type of the component property.</param>
      private static void AddComponentProperty(SortedList<string, IComponentProperty> componentProperties, string propertyName, IType propertyType)
      {
         // Wraps the name and type in a ComponentProperty; a duplicate display name is ignored by
         // the overload it calls.
         ComponentProperty componentProperty =
            new ComponentProperty(propertyName, propertyType);
         AddComponentProperty(componentProperties, componentProperty);
      }


      /// <summary>
      /// 
      /// </summary>
      /// <param name="functionName"></param>
      /// <param name="funcDesc"></param>
      /// <returns></returns>
      private static bool IsReservedFunction(string functionName, ComTypes.FUNCDESC funcDesc)
      {
         // A function is reserved when hidden, restricted, or named with a leading underscore, for
         // example "_NewEnum".
         bool result = false;

         // wFuncFlags is a short in the managed FUNCDESC, so it is cast to the flags enum before
         // masking.
         ComTypes.FUNCFLAGS funcFlag = (ComTypes.FUNCFLAGS)funcDesc.wFuncFlags;

         if ((funcFlag & ComTypes.FUNCFLAGS.FUNCFLAG_FHIDDEN) != 0)
         {
            result = true;
         }
         else if ((funcFlag & ComTypes.FUNCFLAGS.FUNCFLAG_FRESTRICTED) != 0)
         {
            result = true;
         }
         else if (functionName.StartsWith("_", StringComparison.Ordinal))
         {
            result = true;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="functionName"></param>
      /// <param name="funcDesc"></param>
      /// <returns></returns>
      private bool IsBrowsableFunction(string functionName, ComTypes.FUNCDESC funcDesc)
      {
         // Browsable unless marked non-browsable or excluded by the class tables; the answer is
         // recorded for the first entry seen under a name.
         bool result = true;

         ComTypes.FUNCFLAGS funcFlag = (ComTypes.FUNCFLAGS)funcDesc.wFuncFlags;

         if ((funcFlag & ComTypes.FUNCFLAGS.FUNCFLAG_FNONBROWSABLE) != 0)
         {
            result = false;
         }
         else if (IsInvalidPropertyToExclude(m_typeFullName, functionName) == true)
         {
            result = false;
         }
         return result;
      }

      /// <summary>
      /// Determine whether a function is a display property function by
      /// analyzing the func description flags.
      /// </summary>
      /// <param name="funcDesc">Function description.</param>
      /// <returns>True if is a display property function else false.</returns>
      private static bool IsDisplayBindFunction(ComTypes.FUNCDESC funcDesc)
      {
         // Tests the [DisplayBind] bit only; GetTypeInfoFunctions uses the result to set
         // m_hasDisplayBindProperty.
         bool result = false;

         ComTypes.FUNCFLAGS funcFlag = (ComTypes.FUNCFLAGS)funcDesc.wFuncFlags;

         if ((funcFlag & ComTypes.FUNCFLAGS.FUNCFLAG_FDISPLAYBIND) != 0)
         {
            result = true;
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="varDesc"></param>
      /// <returns></returns>
      private static bool IsInstanceVariable(ComTypes.VARDESC varDesc)
      {
         // Per-instance and dispatch variables count as instance data; constants and statics give
         // false.
         bool result = false;

         switch (varDesc.varkind)
         {
            case ComTypes.VARKIND.VAR_CONST:
            case ComTypes.VARKIND.VAR_STATIC:
               break;

            case ComTypes.VARKIND.VAR_PERINSTANCE:
            case ComTypes.VARKIND.VAR_DISPATCH:
               result = true;
               break;
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="varDesc"></param>
      /// <returns></returns>
      private static bool IsBrowsableVariable(ComTypes.VARDESC varDesc)
      {
         // The variable flags are tested with the non-browsable bit of the function flags, which
         // has the same value in both flag sets.
         bool result = true;

         ComTypes.FUNCFLAGS funcFlag = (ComTypes.FUNCFLAGS)varDesc.wVarFlags;

         if ((funcFlag & ComTypes.FUNCFLAGS.FUNCFLAG_FNONBROWSABLE) != 0)
         {
            result = false;
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeInfo"></param>
      /// <param name="funcDesc"></param>
      /// <returns></returns>
      private IType GetTypeFromLastParameter(ComTypes.ITypeInfo typeInfo, ComTypes.FUNCDESC funcDesc)
      {
         // Reads the type of the last parameter, which holds the value of a property get marked
         // VOID or HRESULT; with no parameters the result is null.
         IType result = null;

         if (funcDesc.cParams > 0)
         {
            ComTypes.ELEMDESC elementDesc;
            IntPtr elementDescPointer;
            int index = funcDesc.cParams - 1;

            //
            // Sizeof(ELEMDESC) = Sizeof(TYPEDESC) + Sizeof(PARAMDESC).

            int size = Marshal.SizeOf(typeof(ComTypes.ELEMDESC));
            // ELEMDESC entries are contiguous, so with cParams 3 the last one starts at the array
            // address plus two element sizes.
            elementDescPointer = new IntPtr(funcDesc.lprgelemdescParam.ToInt64() + (size * index));
            elementDesc = (ComTypes.ELEMDESC)Marshal.PtrToStructure(elementDescPointer, typeof(ComTypes.ELEMDESC));
            // The retval parameter is usually a pointer type, which GetTypeFromTypeDesc unwraps by
            // recursion.
            result = GetTypeFromTypeDesc(typeInfo, elementDesc.tdesc);
         }

         return result;
      }

      /// <summary>
      /// Get a ITypeInfo from a TypeDesc.
      /// </summary>
      /// <param name="typeInfo">ITypeInfo instance.</param>
      /// <param name="typeDesc">TypeDesc instance.</param>
      /// <returns>A typeInfo instance.</returns>
      private static ComTypes.ITypeInfo GetTypeInfoFromTypeDesc(ComTypes.ITypeInfo typeInfo, ComTypes.TYPEDESC typeDesc)
      {
         // For a user-defined type the TYPEDESC value carries the reference handle; the mask keeps
         // its low 31 bits so it fits a non-negative int.
         int href = (int)(typeDesc.lpValue.ToInt64() & 0x7fffffff);
         return GetRefTypeInfoFromTypeInfo(typeInfo, href);
      }

      /// <summary>
      /// Get a TypeInfo instance from a TypeInfo reference handle instance.
      /// </summary>
      /// <param name="typeInfo">TypeInfo instance.</param>
      /// <param name="href">TypeInfo reference handle.</param>
      /// <returns>TypeInfo instance or null is something get wrong.</returns>
      internal static ComTypes.ITypeInfo GetRefTypeInfoFromTypeInfo(ComTypes.ITypeInfo typeInfo, int href)
      {
         // A null type info gives null; one COM error code is swallowed and also gives null, while
         // every other failure is rethrown as InvalidOperationException with the href and type
         // name.
         ComTypes.ITypeInfo result = null;
         string typeInfoName = "";
         uint errorCode;

         if (typeInfo != null)
         {
            try
            {
               typeInfo.GetRefTypeInfo(href, out result);
            }
            catch (COMException e)
            {
               errorCode = (uint)e.ErrorCode;
#pragma warning disable 252
               // Only this error code is tolerated, so callers such as GetImplementedInterfaces
               // get null for that reference and continue with the rest.
               if (errorCode == 0x80029c4a)
               {
                  //
                  // The referenced type library cannot be loaded.
               }
#pragma warning restore 252
               else
               {
                  try
                  {
                     // The name lookup is wrapped so that a second failure does not replace the
                     // original error.
                     typeInfoName = GetTypeInfoName(typeInfo);
                  }
                  catch
                  {
                  }
                  // Upper-case hexadecimal without prefix, for example 255 becomes "FF".
                  var hexErrorCode = errorCode.ToString("X", CultureInfo.InvariantCulture);
                  throw new InvalidOperationException(string.Format("{0} with error code {1} calling GetRefTypeInfoFromTypeInfo with href {2} for type info '{3}' due to cause: {4}",
                      e.GetType().FullName, hexErrorCode, href, typeInfoName, e.Message));
               }
            }
            catch (Exception e)
            {
               // COM exceptions are handled by the catch above; an exception thrown there is not
               // caught here, because sibling catch blocks do not catch each other's exceptions.
               try
               {
                  typeInfoName = GetTypeInfoName(typeInfo);
               }
               catch
               {
               }
               throw new InvalidOperationException(string.Format("{0} calling GetRefTypeInfoFromTypeInfo with href {1} for type info '{2}' due to cause: {3}",
                   e.GetType().FullName, href, typeInfoName, e.Message));
            }
         }
         return result;
      }

      /// <summary>
      /// Get a IType instance from a TypeDesc and a TypeInfo.
      /// </summary>
      /// <param name="typeInfo">TypeInfo instance.</param>
      /// <param name="typeDesc">TypeDesc structure.</param>
      /// <returns>IType instance.</returns>
      private IType GetTypeFromTypeDesc(ComTypes.ITypeInfo typeInfo, ComTypes.TYPEDESC typeDesc)
      {
         // Maps a COM type description to an IType; arrays, vectors and unlisted variant types
         // give null, so the members using them get no return type.
         IType result = null;
         VarEnum varType;
         ComTypes.ITypeInfo userDefinedTypeInfo = null;

         varType = (VarEnum)typeDesc.vt;

         //
         // Handle Array, Vector, ByRef, Context

         if ((varType & VarEnum.VT_ARRAY) != 0)
         {
            // treat array as invalid
         }
         else if ((varType & VarEnum.VT_VECTOR) != 0)
         {
         }
         else
         {
            switch (varType)
            {
               // Dispatch and unknown interface pointers both map to the host's Object type.
               case VarEnum.VT_DISPATCH:
               case VarEnum.VT_UNKNOWN:
                  result = m_host.GetTypeFromFullName("Object");
                  break;
               // For a pointer, lpValue points to the pointed-to TYPEDESC, so VT_PTR to VT_BSTR
               // resolves to String and nested pointers unwrap one level per call.
               case VarEnum.VT_PTR:
                  ComTypes.TYPEDESC type = (ComTypes.TYPEDESC)Marshal.PtrToStructure(typeDesc.lpValue, typeof(ComTypes.TYPEDESC));
                  result = GetTypeFromTypeDesc(typeInfo, type);
                  break;

               // Each user-defined reference creates a new TypeEx through the constructor that
               // reads its name and library, using this instance's registry and host.
               case VarEnum.VT_USERDEFINED:

                  userDefinedTypeInfo = GetTypeInfoFromTypeDesc(typeInfo, typeDesc);

                  if (userDefinedTypeInfo != null)
                  {
                     result = new TypeEx(m_registry, m_host, userDefinedTypeInfo);
                  }
                  break;

               //
               // Look for standard type derived from TypeCode enum.

               case VarEnum.VT_BOOL:
                  // Primitive variant types map to the host's VB type names; signed and unsigned
                  // forms share a name, and all 4- and 8-byte integers map to Long.
                  result = m_host.GetTypeFromFullName("Boolean");
                  break;
               case VarEnum.VT_BSTR:
                  result = m_host.GetTypeFromFullName("String");
                  break;
               case VarEnum.VT_R4:
                  result = m_host.GetTypeFromFullName("Single");
                  break;
               case VarEnum.VT_R8:
                  result = m_host.GetTypeFromFullName("Double");
                  break;
               case VarEnum.VT_I1:
               case VarEnum.VT_UI1:
                  result = m_host.GetTypeFromFullName("Byte");
                  break;
               case VarEnum.VT_I2:
               case VarEnum.VT_UI2:
                  result = m_host.GetTypeFromFullName("Integer");
                  break;
               case VarEnum.VT_I4:
                  result = m_host.GetTypeFromFullName("Long");
                  break;
               case VarEnum.VT_UI4:
               case VarEnum.VT_INT:
               case VarEnum.VT_UINT:
                  result = m_host.GetTypeFromFullName("Long");
                  break;
               case VarEnum.VT_I8:
               case VarEnum.VT_UI8:
                  result = m_host.GetTypeFromFullName("Long");
                  break;
               case VarEnum.VT_DATE:
                  result = m_host.GetTypeFromFullName("Date");
                  break;
               case VarEnum.VT_DECIMAL:
               case VarEnum.VT_CY:
                  result = m_host.GetTypeFromFullName("Currency");
                  break;
               case VarEnum.VT_VARIANT:
                  result = m_host.GetTypeFromFullName("Variant");
                  break;
               // VT_VOID, VT_HRESULT and any other unlisted type give null.
               default:
                  result = null;
                  break;
            }
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeInfo"></param>
      /// <returns></returns>
      private static int GetTypeInfoFunctionsCount(ComTypes.ITypeInfo typeInfo)
      {
         // Reads cFuncs from the type attributes, releasing the attribute memory afterwards; with
         // no attribute pointer the count is 0.
         int result = 0;
         ComTypes.TYPEATTR typeAttribute;
         IntPtr typeAttributePointer = IntPtr.Zero;

         typeAttributePointer = IntPtr.Zero;
         typeInfo.GetTypeAttr(out typeAttributePointer);

         if (typeAttributePointer != IntPtr.Zero)
         {
            try
            {
               typeAttribute = (ComTypes.TYPEATTR)Marshal.PtrToStructure(typeAttributePointer, typeof(ComTypes.TYPEATTR));
               result = typeAttribute.cFuncs;
            }
            finally
            {
               typeInfo.ReleaseTypeAttr(typeAttributePointer);
               typeAttributePointer = IntPtr.Zero;
            }
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="typeInfo"></param>
      /// <returns></returns>
      private static int GetTypeInfoVariablesCount(ComTypes.ITypeInfo typeInfo)
      {
         // Reads cVars the same way; GetTypeInfoVariables loops over this count.
         int result = 0;
         ComTypes.TYPEATTR typeAttribute;
         IntPtr typeAttributePointer = IntPtr.Zero;

         typeAttributePointer = IntPtr.Zero;
         typeInfo.GetTypeAttr(out typeAttributePointer);
         if (typeAttributePointer != IntPtr.Zero)
         {
            try
            {
               typeAttribute = (ComTypes.TYPEATTR)Marshal.PtrToStructure(typeAttributePointer, typeof(ComTypes.TYPEATTR));
               result = typeAttribute.cVars;
            }
            finally
            {
               typeInfo.ReleaseTypeAttr(typeAttributePointer);
               typeAttributePointer = IntPtr.Zero;
            }
         }
         return result;
      }

      /// <summary>
      /// This method determines whether the current class is a control.
      /// Note that buttons, option buttons, check box are all controls.
      /// </summary>
      /// <returns></returns>
      public bool IsControl(ExcludeNotDraggableFromToolBox excludeNotDraggableFromToolBox)
      {
         // Only class-kind types can be controls; intrinsic ones are decided by name, and others
         // by a chain of tests that stops at the first match.
         bool result = false;

         if (m_typeKind == TypeKind.TypeKindClass)
         {
            if (IsIntrinsicControl(ExcludeNotDraggableFromToolBox.No) == true)
            {
               // The second call applies the caller's option, so forms, user controls and menus
               // drop out when not-draggable types are excluded.
               result = IsIntrinsicControl(excludeNotDraggableFromToolBox);
            }
            else
            {
               //
               // Rather than checking for specific libid, this method uses now two conditions:
               // - TYPEFLAG_FCONTROL in the typelib, inlined
               // - HKCR\CLSID\{x}\Control registry key, inlined

               if ((m_typeFlags & ComTypes.TYPEFLAGS.TYPEFLAG_FCONTROL) != 0)
               {
                  // The type library marks the class as a control.
                  result = true;
               }
               else if (m_registry.ExistsSubkey(RegistryHive.ClassesRoot, string.Format(CultureInfo.InvariantCulture, @"CLSID\{{{0}}}\Control", m_guid)))
               {
                  // A registered Control key under the class's CLSID also makes it a control.
                  result = true;
               }
               else if (this.FullName == "MSForms.Page")
               {
                  result = true;
               }
               else if (this.FullName == "MSForms.Control")
               {
                  result = true;
               }
               else
               {
                  // Any member named hWnd, in any casing, counts; this lookup builds the member
                  // dictionary if it does not exist yet.
                  MemberInfo memberInfo = GetMemberInfo("hWnd");
                  if (memberInfo != null)
                  {
                     result = true;
                  }
               }
            }
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      public bool IsComponent(ExcludeNotDraggableFromToolBox excludeNotDraggableFromToolBox)
      {
         // A component is a control with no visible runtime presence: among intrinsic controls
         // only VB.Timer, and among ActiveX controls those with the InvisibleAtRuntime misc bit.
         bool result = false;

         if (IsControl(excludeNotDraggableFromToolBox) == true)
         {
            result = false;
            if (IsIntrinsicControl(ExcludeNotDraggableFromToolBox.No) == true)
            {
               switch (m_typeFullName)
               {
                  case "VB.Timer":
                     result = true;
                     break;
               }
            }
            else
            {
               if ((m_miscOleFlags & OleMisc.InvisibleAtRuntime) != 0)
               {
                  result = true;
               }
            }
         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <returns></returns>
      private bool IsIntrinsicControl(ExcludeNotDraggableFromToolBox excludeNotDraggableFromToolBox)
      {
         // The first group is the toolbox controls; the second group is hosts and extenders, which
         // count only when not-draggable types are not excluded.
         bool result = false;

         switch (m_typeFullName)
         {
            case "VB.PictureBox":
            case "VB.Label":
            case "VB.TextBox":
            case "VB.Frame":
            case "VB.CommandButton":
            case "VB.CheckBox":
            case "VB.OptionButton":
            case "VB.ComboBox":
            case "VB.ListBox":
            case "VB.HScrollBar":
            case "VB.VScrollBar":
            case "VB.Timer":
            case "VB.DriveListBox":
            case "VB.DirListBox":
            case "VB.FileListBox":
            case "VB.Shape":
            case "VB.Line":
            case "VB.Image":
            case "VB.Data":
            case "VB.OLE":
               result = true;
               break;

            case "VB.Form":
            case "VB.MDIForm":
            case "VB.UserControl":
            case "VB.UserDocument":
            case "VB.PropertyPage":
            case "VB.VBControlExtender":
            case "VB.Menu":
               if (excludeNotDraggableFromToolBox == ExcludeNotDraggableFromToolBox.No)
               {
                  result = true;
               }
               break;

            default:
               result = false;
               break;

         }

         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="enumValueItems"></param>
      /// <param name="text"></param>
      /// <param name="objectEnumValue"></param>
      private void AddEnumValueItem(List<EnumValueItem> enumValueItems, string text, object objectEnumValue)
      {
         // The value goes through the host's conversion first, so custom items given as strings
         // like "0" and type library constants end up in the host's value form.
         object enumValue;

         enumValue = m_host.ConvertObjectEnumValue(objectEnumValue);

         EnumValueItem enumerationValueItem =
            new EnumValueItem(text, enumValue, true);

         enumValueItems.Add(enumerationValueItem);
      }

      /// <summary>
      /// Supplies text and value pairs for the "Custom." types created in this class; an unknown
      /// name leaves the list empty, and items appear in the order they are added.
      /// </summary>
      private void FillCustomEnumItemValues(string customEnumTypeFullName, List<EnumValueItem> enumValueItems)
      {
         //
         // Alignment, Appearance, BackStyle, BorderStyle constants.

         switch (customEnumTypeFullName)
         {
            case "Custom.AlignmentConstants":
               AddEnumValueItem(enumValueItems, "Left Justify", "0");
               AddEnumValueItem(enumValueItems, "Right Justify", "1");
               break;

            case "Custom.AppearanceConstants":
               AddEnumValueItem(enumValueItems, "Flat", "0");
               AddEnumValueItem(enumValueItems, "3D", "1");
               break;

            case "Custom.BackStyleConstants":
               AddEnumValueItem(enumValueItems, "Transparent", "0");
               AddEnumValueItem(enumValueItems, "Opaque", "1");
               break;

            case "Custom.BorderStyleConstants":
               AddEnumValueItem(enumValueItems, "None", "0");
               AddEnumValueItem(enumValueItems, "Fixed Single", "1");
               break;

            case "Custom.ClipBehaviorConstants":
               AddEnumValueItem(enumValueItems, "None", "0");
               AddEnumValueItem(enumValueItems, "Use Region", "1");
               break;

            case "Custom.HitBehaviorConstants":
               AddEnumValueItem(enumValueItems, "None", "0");
               AddEnumValueItem(enumValueItems, "Use Region", "1");
               AddEnumValueItem(enumValueItems, "Use Paint", "2");
               break;

            case "Custom.AutoActivateConstants":
               AddEnumValueItem(enumValueItems, "Manual", "0");
               AddEnumValueItem(enumValueItems, "GetFocus", "1");
               AddEnumValueItem(enumValueItems, "DoubleClick", "2");
               AddEnumValueItem(enumValueItems, "Automatic", "3");
               break;

            case "Custom.DisplayTypeConstants":
               AddEnumValueItem(enumValueItems, "Content", "0");
               AddEnumValueItem(enumValueItems, "Icon", "1");
               break;

            case "Custom.OleTypeAllowedConstants":
               AddEnumValueItem(enumValueItems, "Linked", "0");
               AddEnumValueItem(enumValueItems, "Embedded", "1");
               AddEnumValueItem(enumValueItems, "Either", "2");
               break;

            case "Custom.OleDropModeConstants":
               AddEnumValueItem(enumValueItems, "None", "0");
               AddEnumValueItem(enumValueItems, "Manual", "1");
               break;

            case "Custom.PaletteModeConstants":
               AddEnumValueItem(enumValueItems, "Halftone", "0");
               AddEnumValueItem(enumValueItems, "UseZOrder", "1");
               AddEnumValueItem(enumValueItems, "Custom", "2");
               break;


            case "Custom.ScaleModeConstants":
               AddEnumValueItem(enumValueItems, "User", "0");
               AddEnumValueItem(enumValueItems, "Twip", "1");
               AddEnumValueItem(enumValueItems, "Point", "2");
               AddEnumValueItem(enumValueItems, "Pixel", "3");
               AddEnumValueItem(enumValueItems, "Character", "4");
               AddEnumValueItem(enumValueItems, "Inch", "5");
               AddEnumValueItem(enumValueItems, "Millimeter", "6");
               AddEnumValueItem(enumValueItems, "Centimeter", "7");
               break;

            case "Custom.SizeModeConstants":
               AddEnumValueItem(enumValueItems, "Clip", "0");
               AddEnumValueItem(enumValueItems, "Stretch", "1");
               AddEnumValueItem(enumValueItems, "AutoSize", "2");
               AddEnumValueItem(enumValueItems, "Zoom", "3");
               break;

            case "Custom.UpdateOptionsConstants":
               AddEnumValueItem(enumValueItems, "Automatic", "0");
               AddEnumValueItem(enumValueItems, "Frozen", "1");
               AddEnumValueItem(enumValueItems, "Manual", "2");
               break;

            case "Custom.StartUpPositionConstants":
               AddEnumValueItem(enumValueItems, "Manual", "0");
               AddEnumValueItem(enumValueItems, "CenterOwner", "1");
               AddEnumValueItem(enumValueItems, "CenterScreen", "2");
               AddEnumValueItem(enumValueItems, "Windows Default", "3");
               break;
         }
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="removeTypeNameFromEnumItemText"></param>
      /// <returns></returns>
      public List<EnumValueItem> GetEnumValueItems(RemoveTypeNameFromEnumItemText removeTypeNameFromEnumItemText)
      {
         // Non-enumeration types return an empty list.
         List<EnumValueItem> enumValueItems = new List<EnumValueItem>();

         //
         // If it is an enum and enum item text and item value pairs are
         // wanted.

         if (m_typeKind == TypeKind.TypeKindEnum)
         {
            //
            // Add custom enum items.

            if (m_typeFullName.StartsWith("Custom.", StringComparison.Ordinal) == true)
            {
               // Custom enumerations have no type info, so their items come from the fixed tables.
               FillCustomEnumItemValues(m_typeFullName, enumValueItems);
            }
            else
            {
               // Types built from a name alone have a variable count of 0, so for them this loop
               // does not run and the list stays empty.
               for (short index = 0; index < m_variablesCount; index++)
               {
                  IntPtr varDescPointer;

                  m_typeInfo.GetVarDesc(index, out varDescPointer);
                  if (varDescPointer != IntPtr.Zero)
                  {
                     try
                     {
                        ComTypes.VARDESC varDesc = (ComTypes.VARDESC)Marshal.PtrToStructure(varDescPointer, typeof(ComTypes.VARDESC));
                        string varName = GetTypeInfoMemberName(m_typeInfo, varDesc.memid);

                        //
                        // According to customer request.

                        if (removeTypeNameFromEnumItemText == RemoveTypeNameFromEnumItemText.Yes)
                        {
                           // Case-insensitive prefix strip: for a type named "ColorEnum", the
                           // constant "ColorEnumRed" becomes "Red", and a constant equal to the
                           // type name becomes "".
                           if (varName.StartsWith(m_typeName, StringComparison.OrdinalIgnoreCase))
                           {
                              varName = varName.Substring(m_typeName.Length);
                           }
                        }
                        // A constant's VARDESC points to a native VARIANT holding its value, which
                        // is converted to a managed object here.
                        object varValue = Marshal.GetObjectForNativeVariant(varDesc.desc.lpvarValue);

                        AddEnumValueItem(enumValueItems, varName, varValue);
                     }
                     finally
                     {
                        // Releases each VARDESC even when reading the name or value throws.
                        if (varDescPointer != IntPtr.Zero)
                        {
                           m_typeInfo.ReleaseVarDesc(varDescPointer);
                        }
                     }
                  }
               }
            }
         }
         return enumValueItems;
      }

      /// <summary>
      /// Always false; flag combinations are not offered.
      /// </summary>
      public bool IsMultipleEnum { get { return false; } }

      /// <summary>
      /// Every type except "Object" reports a newly created Object type as its base on each call;
      /// Object itself has no base.
      /// </summary>
      public IType Base
      {
         get
         {
            IType result = null;
            if (m_typeFullName != "Object")
            {
               result =
                  new TypeEx(m_host, "Object", TypeCode.Object, TypeKind.TypeKindClass);
            }
            return result;
         }
      }
      /// <summary>
      /// Looks up the member by name without regard to case and returns its stored return type, or
      /// null for an unknown name or an unmapped type.
      /// </summary>
      public IType GetMemberReturnType(string memberName, string remainingExpression)
      {
         IType result = null;
         MemberInfo memberInfo = GetMemberInfo(memberName);

         if (memberInfo != null)
         {
            result = memberInfo.ReturnType;
         }
         return result;
      }


      /// <summary>
      /// Gets the list of all implemented interfaces.
      /// </summary>
      /// <returns>
      /// Returns a list of all implemented interfaces
      /// if this TypeEx instance is of type is TKIND_COCLASS.
      /// </returns>
      private List<ComTypes.ITypeInfo> ImplementedInterfaceTypeInfos
      {
         // Reads the implemented interfaces on first use and keeps the list for later calls.
         get
         {
            if (m_implementedInterfaceTypeInfos == null)
            {
               m_implementedInterfaceTypeInfos = GetImplementedInterfaces();
            }
            return m_implementedInterfaceTypeInfos;
         }
      }


      /// <summary>
      /// A function needs Kind equal to Method; a member needs Kind to carry at least one of the
      /// three property flags, as a property with get and let entries carries two.
      /// </summary>
      public bool HasMember(string memberName, CodeElementKind codeElementKind)
      {
         bool result = false;

         MemberInfo memberInfo = GetMemberInfo(memberName);
         if (memberInfo != null)
         {
            switch (codeElementKind)
            {
               case CodeElementKind.Function:
                  if (memberInfo.Kind == MemberKind.Method)
                  {
                     result = true;
                  }
                  break;
               case CodeElementKind.Member:
                  if ((memberInfo.Kind & (MemberKind.PropertyGet | MemberKind.PropertyLet | MemberKind.PropertySet)) != 0)
                  {
                     result = true;
                  }
                  break;
            }
         }
         return result;
      }

      /// <summary>
      /// 
      /// </summary>
      /// <param name="memberName"></param>
      /// <returns></returns>
      internal MemberInfo GetMemberInfo(string memberName)
      {
         // Scans all members because dictionary keys are case-sensitive while the lookup is not;
         // the first match found is returned.
         Dictionary<string, MemberInfo> members = GetMembers(ExcludeReserved.No);
         MemberInfo result = null;

         if (members != null)
         {
            foreach (MemberInfo memberInfo in members.Values)
            {
               if (string.Compare(memberInfo.Name, memberName, StringComparison.OrdinalIgnoreCase) == 0)
               {
                  result = memberInfo;
                  break;
               }
            }
         }

         return result;
      }

      /// <summary>
      /// Order matters: functions set m_hasDisplayBindProperty and the real types first, variables
      /// follow, and the added control properties only fill names still missing.
      /// </summary>
      private void GetMembersFromTypeInfo(ComTypes.ITypeInfo typeInfo, string classFullName, Dictionary<string, MemberInfo> members, ExcludeReserved excludeReserved)
      {
         GetTypeInfoFunctions(typeInfo, classFullName, members, excludeReserved);
         GetTypeInfoVariables(typeInfo, classFullName, members);

         //
         // Add the standard properties which are missing from the type information
         // of intrinsic and ActiveX controls.

         if (IsControl(ExcludeNotDraggableFromToolBox.No))
         {
            if (IsIntrinsicControl(ExcludeNotDraggableFromToolBox.No) == true)
            {
               AddMissingIntrinsicControlProperties(classFullName, members);
            }
            else
            {
               AddMissingActiveXControlProperties(classFullName, members);
            }
         }
      }

      /// <summary>
      /// Property puts and other invoke kinds yield null; methods and property gets take their type
      /// from the declared return type or from the last parameter.
      /// </summary>
      private IType GetFunctionReturnType(
        ComTypes.ITypeInfo typeInfo,
        ComTypes.FUNCDESC funcDesc)
      {
         IType result = null;
         VarEnum varType;

         //
         // Handle methods, and events.

         switch (funcDesc.invkind)
         {
            case ComTypes.INVOKEKIND.INVOKE_FUNC:
            case ComTypes.INVOKEKIND.INVOKE_PROPERTYGET:
               varType = (VarEnum)funcDesc.elemdescFunc.tdesc.vt;
               switch (varType)
               {
                  // A VOID property get keeps its value in the last parameter; a VOID method has
                  // no return type and yields null.
                  case VarEnum.VT_VOID:

                     //
                     // Property Get functions are be marked as "VOID" by Visual C++.
                     // Property Put functions are marked as "USERDEFINED".
                     // Other functions are marked as treat as "VOID" return type.
                     // They all have special last parameter.

                     if (funcDesc.invkind == ComTypes.INVOKEKIND.INVOKE_PROPERTYGET)
                     {
                        // For example a get with one out parameter of type pointer to BSTR
                        // resolves to String.
                        result = GetTypeFromLastParameter(typeInfo, funcDesc);
                     }
                     break;

                  case VarEnum.VT_HRESULT:

                     //
                     // Property Get functions are marked as "HRESULT" by Visual Basic.
                     // Property Put functions are marked as "HRESULT" by Visual Basic.
                     // Other functions are marked as "HRESULT" return type.
                     // They all have special last parameter.

                     result = GetTypeFromLastParameter(typeInfo, funcDesc);
                     // HRESULT methods and property gets take their type from the last parameter,
                     // whatever their invoke kind.
                     break;

                  default:
                     // Any other declared type is the return type itself.
                     result = GetTypeFromTypeDesc(typeInfo, funcDesc.elemdescFunc.tdesc);
                     break;
               }
               break;
         }

         return result;
      }

      /// <summary>
      /// Reads each function entry, merges entries of the same name into one MemberInfo, and
      /// records kinds, return types and parameter counts.
      /// </summary>
      private void GetTypeInfoFunctions(
         ComTypes.ITypeInfo typeInfo, string classFullName, Dictionary<string, MemberInfo> members, ExcludeReserved excludeReserved
         )
      {
         MemberInfo member = null;
         IType returnType = null;
         ComTypes.FUNCDESC funcDesc;
         string memberName;
         int funcCount = 0;
         IntPtr funcDescPointer = IntPtr.Zero;
         bool isBrowsable;
         int parameterCount = 0;

         // Every FUNCDESC fetched below is released in the finally block, even when the member is
         // skipped.
         funcCount = GetTypeInfoFunctionsCount(typeInfo);
         for (int funcIndex = 0; funcIndex < funcCount; funcIndex++)
         {
            funcDescPointer = IntPtr.Zero;
            typeInfo.GetFuncDesc(funcIndex, out funcDescPointer);
            if (funcDescPointer != IntPtr.Zero)
            {
               try
               {
                  funcDesc = (ComTypes.FUNCDESC)Marshal.PtrToStructure(funcDescPointer, typeof(ComTypes.FUNCDESC));
                  memberName = GetTypeInfoMemberName(typeInfo, funcDesc.memid);

                  //
                  // Check that function name is valid else exit the routine.

                  if (string.IsNullOrEmpty(memberName) == false)
                  {
                     //
                     // Goal: Extract the return type for a function.
                     // This detail is pretty complex and requires several rounds:

                     if (excludeReserved == ExcludeReserved.No || IsReservedFunction(memberName, funcDesc) == false)
                     {
                        // Saved before the switch below, which may reduce it for vtable property
                        // gets.
                        parameterCount = funcDesc.cParams;
                        returnType = GetFunctionReturnType(typeInfo, funcDesc);

                        if (returnType != null)
                        {
                           // Rewriting happens before the member is stored, so enumeration and
                           // color types replace the raw COM types.
                           returnType = TransformPropertyType(classFullName, memberName, returnType);
                        }

                        // Get, let and set entries share a name, so later entries reuse the
                        // MemberInfo created by the first one.
                        if (members.ContainsKey(memberName) == true)
                        {
                           member = members[memberName];
                        }
                        else
                        {
                           // Browsability, member id and the initial return type come from
                           // whichever entry of a name is seen first.
                           isBrowsable = IsBrowsableFunction(memberName, funcDesc);
                           member = new MemberInfo(memberName, funcDesc.memid, returnType, isBrowsable);
                           members.Add(memberName, member);

                           // If we found a one method or property with [DisplayBind] attribute then mark this class accordingly.
                           // The class will be processed later and all missing properties will be added to the members if this class type is UserControl
                           if (IsDisplayBindFunction(funcDesc))
                              m_hasDisplayBindProperty = true;
                        }

                        //
                        // Update flags.

                        UpdateMemberInfoKind(member, funcDesc.invkind);

                        //
                        // Compute return type and number of parameter.

                        switch (funcDesc.invkind)
                        {
                           //
                           // Function return type
                           // Number of parameter

                           case ComTypes.INVOKEKIND.INVOKE_FUNC:
                              // Methods keep the full parameter count.
                              member.ParameterCount = parameterCount;
                              break;

                           //
                           // Property return type
                           // Number of parameter

                           case ComTypes.INVOKEKIND.INVOKE_PROPERTYGET:
                              if (m_host.TestingKind == TestingKind.TestingSandbox)
                              {

                              }
                              else
                              {
                              }

                              // A property get sets the return type even when a put entry created
                              // the member first with a null type.
                              member.ReturnType = returnType;

                              //
                              // Property don't need parameters.
                              // Property puts have a return type as last parameter.
                              // http://msdn.microsoft.com/library/default.asp?url=/library/en-us/vcatl/html/render_property_methods.asp

                              if (funcDesc.funckind != ComTypes.FUNCKIND.FUNC_DISPATCH)
                              {
                                 // Vtable property gets count the retval parameter in cParams, so
                                 // one get with cParams 1 becomes a parameterless property;
                                 // dispatch gets are not adjusted.
                                 parameterCount--;
                              }
                              // A count above zero here marks an indexed property, which
                              // IsValidPropertyToInclude rejects.
                              member.ParameterCount = parameterCount;
                              break;

                           //
                           // Neither place the return type nor compute the return type as IType.

                           case ComTypes.INVOKEKIND.INVOKE_PROPERTYPUT:
                              // Puts change only the kind flags, not the return type or the count.
                              break;
                           case ComTypes.INVOKEKIND.INVOKE_PROPERTYPUTREF:
                              break;
                        }
                     }
                  }
               }
               finally
               {
                  typeInfo.ReleaseFuncDesc(funcDescPointer);
                  funcDescPointer = IntPtr.Zero;
               }
            }
         }
      }

      /// <summary>
      /// Maps the invoke kind to a flag and ORs it into the member, so entries seen in any order
      /// accumulate; for example a put and then a get give PropertyGet | PropertyLet.
      /// </summary>
      private void UpdateMemberInfoKind(MemberInfo memberInfo, ComTypes.INVOKEKIND invokeKind)
      {
         MemberKind memberKind = MemberKind.Unknown;

         switch (invokeKind)
         {
            case ComTypes.INVOKEKIND.INVOKE_FUNC:
               memberKind = MemberKind.Method;
               break;

            // INVOKE_PROPERTYGET of some intrinsic control properties
            // imply a writable property.

            case ComTypes.INVOKEKIND.INVOKE_PROPERTYGET:

               memberKind = MemberKind.PropertyGet;
               // Some read-only gets on intrinsic controls count as design-time writable and
               // receive all three property flags at once.
               if (IsIntrinsicControl(ExcludeNotDraggableFromToolBox.No))
               {
                  if (IsIntrinsicControlPropertyGetWritable(m_typeFullName, memberInfo.Name))
                  {
                     memberKind = MemberKind.PropertyGet | MemberKind.PropertyLet | MemberKind.PropertySet;
                  }
               }
               break;

            case ComTypes.INVOKEKIND.INVOKE_PROPERTYPUT:
               memberKind = MemberKind.PropertyLet;
               break;

            case ComTypes.INVOKEKIND.INVOKE_PROPERTYPUTREF:
               memberKind = MemberKind.PropertySet;
               break;

            // The combined function and property get value adds no flag.
            case ComTypes.INVOKEKIND.INVOKE_FUNC | ComTypes.INVOKEKIND.INVOKE_PROPERTYGET:
               break;
         }

         //
         // Add extra flags
         // By construction, all INVOKE_PROPERTYGET might be INVOKE_PROPERTYPUT
         // or INVOKE_PROPERTYPUTREF!

         memberInfo.Kind |= memberKind;
      }

      /// <summary>
      /// Looks up the name of member id 0, finds that member in the dictionary, and returns its
      /// name, type and parameter count; any missing step gives null.
      /// </summary>
      public ITypeMemberInformation DefaultPropertyInformation
      {
         get
         {
            string memberName;
            DefaultPropertyInformation result = null;
            memberName = GetTypeInfoMemberName(m_typeInfo, 0); // 0 = DISPID_VALUE
            if (!String.IsNullOrEmpty(memberName))
            {
               MemberInfo memberInfo = this.GetMemberInfo(memberName);
               if (memberInfo != null)
               {
                  IType propertyType = memberInfo.ReturnType;
                  if (propertyType != null)
                  {
                     TypeInformation typeInformation = new TypeInformation(propertyType);
                     result = new DefaultPropertyInformation(memberName, typeInformation, memberInfo.ParameterCount);
                  }
               }
            }
            return result;
         }
      }

      #endregion
   }
}
