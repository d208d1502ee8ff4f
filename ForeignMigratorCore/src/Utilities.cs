using System;

namespace ForeignMigratorCore
{
    /// <summary>
    /// Class encapsulates some small utilities.
    /// </summary>
    public sealed class Utilities
    {
        #region Public Method
        /// <summary>
        /// Gets .NET type by assembly qualified name.
        /// E.g. assemblyQualifiedName = "System.Type, mscorlib"
        /// </summary>
        /// <param name="asmQualifiedName">Assembly qualified name.</param>
        /// <returns>
        /// The .NET type or null if type not found.
        /// </returns>
        public static Type GetTypeByAssemblyQualifiedName(string asmQualifiedName)
        {
            return GetTypeByAssemblyQualifiedName(asmQualifiedName, false);
        }

        /// <summary>
        /// Gets .NET type by assembly qualified name.
        /// E.g. assemblyQualifiedName = "System.Type, mscorlib".
        /// </summary>
        /// <param name="asmQualifiedName">Assembly qualified name.</param>
        /// <param name="throwOnError">if set to <c>true</c> an exceptiion 
        ///   will be thrown when error.</param>
        /// <returns>
        /// The .NET type or null if type not found (when throwOnError is false).
        /// </returns>
        public static Type GetTypeByAssemblyQualifiedName(string asmQualifiedName, bool throwOnError)
        {            
            if (asmQualifiedName == null || asmQualifiedName == string.Empty)
            {
                if (throwOnError)
                {
                    throw new ArgumentNullException("asmQualifiedName");
                }

                return null;
            }
            
            // The first attempt ignores case and never throws, so a failure here only leads to the
            // loaded-assembly search below.
            Type type = Type.GetType(asmQualifiedName, false, true);

            // Try to get any type by its name
            if (type != null)
            {                
                return type;
            }

            // Parse assemlby qulified name
            string[] nameParts = asmQualifiedName.Split(',');
            // Only the first two comma parts are used; version, culture and key token parts after
            // the assembly name are ignored.
            string typeName = nameParts[0].Trim();
            if (nameParts.Length < 2)
            {
                if (throwOnError)
                {
                    throw new ArgumentException("Invalid type qualified format.");
                }

                return null;
            }

            string asmName = nameParts[1].Trim();

            // Search type i loaded assemblies
            System.Reflection.Assembly asm = null;
            System.Reflection.Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();            
            foreach (System.Reflection.Assembly domainAsm in asms)
            {
                // Only assemblies already loaded in the current domain are searched, matched by
                // simple name without case; nothing new is loaded.
                if (String.Compare(domainAsm.GetName().Name, asmName, true) == 0)
                {
                    asm = domainAsm;
                    break;
                }
            }

            if (asm == null)
            {
                if (throwOnError)
                {
                    throw new ArgumentException(string.Format(":Cannot load '{0}' assembly.", nameParts[1]), "asmQualifiedName");
                }
            }
            
            // With throwOnError false and no matching assembly, type is still null from the first
            // attempt and null is returned.
            if (asm != null)
            {
                type = asm.GetType(typeName, throwOnError);
            }

            return type;
        }
        #endregion
    }
}
