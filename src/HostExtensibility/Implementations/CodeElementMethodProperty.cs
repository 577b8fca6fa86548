/*
 * Reads and writes the procedure attributes of one code member in the environment, as a dictionary
 * from name to value. GetAttributes and SetAttributes follow the same path. Each gets the code
 * module through GetCodeModule and asks Host.ComService for its Members collection. It then walks
 * that collection by index and acts on the first member whose Name equals this element's Name
 * exactly. Each wrapped COM object is released in a finally block, innermost first. The twelve
 * attribute-name constants are the only keys read or written, so GetAttributes returns the same
 * keys that SetAttributes looks for.
 */
using System;
using System.Collections.Generic;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    /// <summary>
    /// Methods and properties code element implementation
    /// </summary>
    internal abstract class CodeElementMethodProperty : CodeElementEx, ICodeElementMethodProperty
    {
        #region Fields

        // attribute names
        private const string PROCEDURE_ATTRIBUTE_BINDABLE = "Bindable";
        /// <summary>
        /// Together with the Bindable name above, these strings are the dictionary keys on both the
        /// read side and the write side. Changing one changes both the key callers must supply and
        /// the key they get back.
        /// </summary>
        private const string PROCEDURE_ATTRIBUTE_BROWSABLE = "Browsable";
        private const string PROCEDURE_ATTRIBUTE_CATEGORY = "Category";
        private const string PROCEDURE_ATTRIBUTE_DEFAULT_BIND = "DefaultBind";
        private const string PROCEDURE_ATTRIBUTE_DESCRIPTION = "Description";
        private const string PROCEDURE_ATTRIBUTE_DISPLAY_BIND = "DisplayBind";
        private const string PROCEDURE_ATTRIBUTE_HELP_CONTEXT_ID = "HelpContextID";
        private const string PROCEDURE_ATTRIBUTE_HIDDEN = "Hidden";
        private const string PROCEDURE_ATTRIBUTE_PROPERTY_PAGE = "PropertyPage";
        private const string PROCEDURE_ATTRIBUTE_REQUEST_EDIT = "RequestEdit";
        private const string PROCEDURE_ATTRIBUTE_STANDARD_METHOD = "StandardMethod";
        private const string PROCEDURE_ATTRIBUTE_UI_DEFAULT = "UIDefault";
        #endregion

        #region CodeElementMethodProperty methods
        /// <summary>
        /// Passes every argument unchanged to CodeElementEx. This class adds no instance state of
        /// its own, only constants and the attribute read and write logic.
        /// </summary>
        protected CodeElementMethodProperty(IOperatingSystem operatingSystem, Host host, IProjectItem projectItem, string name, string declaration, ICodeElement parentCodeElement, int absoluteStartLine, int absoluteStartCharOffset, int absoluteEndLine, int absoluteEndCharOffset, int declarationStartLine, int declarationStartCharOffset, int declarationEndLine, int declarationEndCharOffset, Access access, string codeTypeRefAsDeclared, IsArray isArray, int codeTypeRefRank, bool isStatic, CodeElementKind codeElementKind, MethodKind methodKind) : base(operatingSystem, host, projectItem, name, declaration, parentCodeElement, absoluteStartLine, absoluteStartCharOffset, absoluteEndLine, absoluteEndCharOffset, declarationStartLine, declarationStartCharOffset, declarationEndLine, declarationEndCharOffset, access, codeTypeRefAsDeclared, isArray, codeTypeRefRank, isStatic, codeElementKind, methodKind)
        { }

        /// <summary>
        /// Returns the attributes of a procedure or method
        /// </summary>
        public Dictionary<string, object> GetAttributes()
        {
            // get attributes
            var methodAttributes = new Dictionary<string, object>();

            // get the method name
            var methodName = Name;

            // get the code module
            var codeModuleTraceableComObject = GetCodeModule();
            // With no code module there is nothing to look up, so the empty dictionary is
            // returned.
            if (codeModuleTraceableComObject != null)
            {
                var codeModule = codeModuleTraceableComObject.ComObject;

                // This try has no catch. A failure while fetching the members or their count
                // reaches the caller, but the finally releases the code module first.
                try
                {
                    // get the members from the code module
                    var membersTraceableComObject = Host.ComService.GetMembersFromCodeModule(codeModule);
                    // A null members wrapper leaves the dictionary empty; the code module is still
                    // released by the outer finally.
                    if (membersTraceableComObject != null)
                    {
                        var members = membersTraceableComObject.ComObject;

                        try
                        {
                            // Count is read once. The loop runs from 1 to Count because the COM
                            // collection is indexed from 1, so with a Count of 0 the body never
                            // runs.
                            var memberCount = members.Count;

                            // for each member in the members collection
                            for (var memberIndex = 1; memberIndex <= memberCount; memberIndex++)
                            {
                                // get the member
                                var memberTraceableComObject = Host.ComService.GetMemberFromMembers(members, memberIndex);
                                // A null wrapper for one index is skipped, and the walk continues
                                // with the next index.
                                if (memberTraceableComObject != null)
                                {
                                    var member = memberTraceableComObject.ComObject;

                                    // The name test uses string equality, which is ordinal and
                                    // case-sensitive, so a member named Total does not match a
                                    // method named total.
                                    try
                                    {
                                        // check if the member's and method's name  match
                                        if (member.Name == methodName)
                                        {
                                            // get the attributes from the member
                                            AddMemberAttributes(methodAttributes, member);

                                            // Stopping at the first match keeps the Add calls from
                                            // running a second time for another member with the
                                            // same name, which would throw on duplicate keys.
                                            break;
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        // A failure while reading one member goes to the host's
                                        // debug handler and is swallowed. The break is then
                                        // skipped, so the walk goes on, and the dictionary may
                                        // hold only the attributes added before the failure.
                                        Host.HandleExceptionInDebugConfiguration(exception, string.Empty);
                                    }
                                    finally
                                    {
                                        // free COM object
                                        memberTraceableComObject.Release();
                                        memberTraceableComObject = null;
                                        member = null;
                                    }
                                }
                            }
                        }
                        finally
                        {
                            // free COM object
                            membersTraceableComObject.Release();
                            membersTraceableComObject = null;
                            members = null;
                        }
                    }
                }
                finally
                {
                    // free COM object
                    codeModuleTraceableComObject.Release();
                    // The module is released last because the members collection came from it; the
                    // release order is member, then members, then module.
                    codeModuleTraceableComObject = null;
                    codeModule = null;
                }
            }

            // The result is empty when there was no code module, no members collection or no
            // matching member, or when reading the match failed before its first attribute.
            return methodAttributes;
        }

        /// <summary>
        /// Sets the attributes of a procedure or method
        /// </summary>
        public void SetAttributes(Dictionary<string, object> attributes)
        {
            // A null or empty dictionary returns at once, without fetching the code module or any
            // other COM object.
            if (attributes != null)
            {
                if (attributes.Count > 0)
                {
                    // get the method name
                    var methodName = Name;

                    // get the code module
                    var codeModuleTraceableComObject = GetCodeModule();
                    if (codeModuleTraceableComObject != null)
                    {
                        var codeModule = codeModuleTraceableComObject.ComObject;
                        try
                        {
                            // get the members from the code module
                            var membersTraceableComObject = Host.ComService.GetMembersFromCodeModule(codeModule);
                            if (membersTraceableComObject != null)
                            {
                                var members = membersTraceableComObject.ComObject;

                                try
                                {
                                    var memberCount = members.Count;

                                    // for each member in the members collection
                                    for (var memberIndex = 1; memberIndex <= memberCount; memberIndex++)
                                    {
                                        // get the member
                                        var memberTraceableComObject = Host.ComService.GetMemberFromMembers(members, memberIndex);
                                        if (memberTraceableComObject != null)
                                        {
                                            var member = memberTraceableComObject.ComObject;

                                            // This is the same walk as in GetAttributes. The first
                                            // member whose name matches exactly receives the
                                            // attributes, and the loop stops; members that do not
                                            // match are only released.
                                            try
                                            {
                                                // check if the member's and method's name  match
                                                if (member.Name == methodName)
                                                {
                                                    // set the attributes to the member
                                                    SetMemberAttributes(attributes, member);

                                                    break;
                                                }
                                            }
                                            catch (Exception exception)
                                            {
                                                // An exception from SetMemberAttributes ends up
                                                // here, such as an InvalidCastException from a value
                                                // of the wrong type. Attributes written before it
                                                // stay written, later ones are not applied, and the
                                                // loop carries on with the remaining members.
                                                Host.HandleExceptionInDebugConfiguration(exception, string.Empty);
                                            }
                                            finally
                                            {
                                                // free COM object
                                                memberTraceableComObject.Release();
                                                memberTraceableComObject = null;
                                                member = null;
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    // free COM object
                                    membersTraceableComObject.Release();
                                    membersTraceableComObject = null;
                                    members = null;
                                }
                            }
                        }
                        finally
                        {
                            // free COM object
                            codeModuleTraceableComObject.Release();
                            codeModuleTraceableComObject = null;
                            codeModule = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Add code element attributes
        /// </summary>
        private static void AddMemberAttributes(Dictionary<string, object> methodAttributes, Member member)
        {
            // Uses Add rather than the indexer, so the dictionary must not already hold any of the
            // twelve keys; GetAttributes always passes a fresh one. Values are stored exactly as
            // the member returns them.
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_BINDABLE, member.Bindable);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_BROWSABLE, member.Browsable);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_CATEGORY, member.Category);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_DEFAULT_BIND, member.DefaultBind);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_DESCRIPTION, member.Description);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_DISPLAY_BIND, member.DisplayBind);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_HELP_CONTEXT_ID, member.HelpContextID);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_HIDDEN, member.Hidden);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_PROPERTY_PAGE, member.PropertyPage);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_REQUEST_EDIT, member.RequestEdit);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_STANDARD_METHOD, member.StandardMethod);
            methodAttributes.Add(PROCEDURE_ATTRIBUTE_UI_DEFAULT, member.UIDefault);
        }

        /// <summary>
        /// Set code element attributes
        /// </summary>
        private static void SetMemberAttributes(Dictionary<string, object> methodAttributes, Member member)
        {
            // Each attribute is handled on its own. A key that is missing or maps to null leaves
            // that member property untouched, so null cannot clear an attribute. An empty string
            // for Category, Description or PropertyPage does replace the current text.
            object propertyValue;

            // Example: a dictionary holding only Hidden = true and Description = Sum writes at
            // most those two properties. The other ten are neither read for comparison nor
            // changed.
            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_BINDABLE);
            if (propertyValue != null)
            {
                // The casts are unboxing conversions, so the value must be a boxed bool; a boxed
                // int or the string true throws InvalidCastException.
                var newBindable = (bool)propertyValue;
                // The member is written only when the new value differs. For example, if Bindable
                // is already true and the new value is true, no set call is made.
                if (member.Bindable != newBindable)
                {
                    member.Bindable = newBindable;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_BROWSABLE);
            if (propertyValue != null)
            {
                var newBrowsable = (bool)propertyValue;
                if (member.Browsable != newBrowsable)
                {
                    member.Browsable = newBrowsable;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_CATEGORY);
            if (propertyValue != null)
            {
                // String attributes are compared with ordinal string equality, so a change of
                // letter case alone counts as different and is written.
                var newCategory = (string) propertyValue;
                if (member.Category != newCategory)
                {
                    member.Category = newCategory;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_DEFAULT_BIND);
            if (propertyValue != null)
            {
                var newDefaultBind = (bool)propertyValue;
                if (member.DefaultBind != newDefaultBind)
                {
                    member.DefaultBind = newDefaultBind;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_DESCRIPTION);
            if (propertyValue != null)
            {
                var newDescription = (string)propertyValue;
                if (member.Description != newDescription)
                {
                    member.Description = newDescription;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_DISPLAY_BIND);
            if (propertyValue != null)
            {
                var newDisplayBind = (bool)propertyValue;
                if (member.DisplayBind != newDisplayBind)
                {
                    member.DisplayBind = newDisplayBind;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_HELP_CONTEXT_ID);
            if (propertyValue != null)
            {
                // HelpContextID must arrive as a boxed int exactly; a long or short fails the
                // unboxing even when its value is in range.
                var newHelpContextId = (int)propertyValue;
                if (member.HelpContextID != newHelpContextId)
                {
                    member.HelpContextID = newHelpContextId;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_HIDDEN);
            if (propertyValue != null)
            {
                var newHidden = (bool)propertyValue;
                if (member.Hidden != newHidden)
                {
                    member.Hidden = newHidden;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_PROPERTY_PAGE);
            if (propertyValue != null)
            {
                var newPropertyPage = (string)propertyValue;
                if (member.PropertyPage != newPropertyPage)
                {
                    member.PropertyPage = newPropertyPage;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_REQUEST_EDIT);
            if (propertyValue != null)
            {
                var newRequestEdit = (bool)propertyValue;
                if (member.RequestEdit != newRequestEdit)
                {
                    member.RequestEdit = newRequestEdit;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_STANDARD_METHOD);
            if (propertyValue != null)
            {
                // StandardMethod is unboxed as int too, with the same exact-type rule as
                // HelpContextID.
                var newStandardMethod = (int)propertyValue;
                if (member.StandardMethod != newStandardMethod)
                {
                    member.StandardMethod = newStandardMethod;
                }
            }

            propertyValue = GetAttributeValue(methodAttributes, PROCEDURE_ATTRIBUTE_UI_DEFAULT);
            if (propertyValue != null)
            {
                var newUidefault = (bool)propertyValue;
                if (member.UIDefault != newUidefault)
                {
                    member.UIDefault = newUidefault;
                }
            }
        }

        /// <summary>
        /// Gets the value of a specified code element attribute
        /// </summary>
        private static object GetAttributeValue(Dictionary<string, object> methodAttributes, string attributeName)
        {
            // A missing key and a key mapped to null both give null, so the callers treat them
            // alike. Key lookup follows the comparer the caller's dictionary was created with.
            if (methodAttributes.ContainsKey(attributeName))
                return methodAttributes[attributeName];
            return null;
        }

        #endregion
    }
}
