/*
 * Builds the add-in's Host from the raw objects the environment supplies. All four arguments are
 * checked for null first. Then the VBE and add-in objects are cast to their interop types, and the
 * connect object is stored on the add-in. Only then is the Host constructed from the operating
 * system, VBE and add-in.
 */
using System;
using CalsaFen.HostExtensibility.Abstractions;
using CalsaFen.OperatingSystemDependencies.Interfaces;
using VBClassicExtensibility;

namespace CalsaFen.HostExtensibility.Implementations
{
    /// <summary>
    /// This class is used internally as the factory of <see cref="IHost"/> interface object
    /// </summary>
    public static class HostFactory
    {
        /// <summary>
        /// This method is used to create a host instance from the available VB6 dev environment
        /// </summary>
        /// <param name="operatingSystem">The operating system object</param>
        /// <param name="vbeObject">The VBE object</param>
        /// <param name="addInObject">The add-in object</param>
        /// <param name="connectObject">The connect object</param>
        /// <returns>A host instance</returns>
        public static IHost CreateHost(IOperatingSystem operatingSystem, object vbeObject, object addInObject, object connectObject)
        {
            // The null checks come before any cast, so a missing object gives an
            // ArgumentNullException that names the parameter.
            if (operatingSystem == null)
            {
                throw new ArgumentNullException("operatingSystem");
            }

            if (vbeObject == null)
            {
                throw new ArgumentNullException("vbeObject");
            }

            if (addInObject == null)
            {
                throw new ArgumentNullException("addInObject");
            }

            if (connectObject == null)
            {
                throw new ArgumentNullException("connectObject");
            }

            // cast parameters
            var vbe = (VBE)vbeObject;
            // These are plain casts: an object that does not implement the interop interface
            // throws InvalidCastException. Nothing has been assigned on the add-in at that point.
            var addIn = (AddIn)addInObject;

            // set connect object
            addIn.Object = connectObject;

            // return new host based on current VB6 dev environment
            return new Host(operatingSystem, vbe, addIn);
        }
    }
}
