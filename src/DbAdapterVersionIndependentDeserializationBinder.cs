/*
 * Resolves type names during binary deserialization without depending on exact assembly versions.
 * Names from this assembly or the runtime assembly are looked up directly in that loaded assembly.
 * Only the start of the serialized assembly name is compared, so version, culture and key parts
 * are ignored. Any list of DtmBitmapItem is mapped to this build's List<DtmBitmapItem>, and
 * everything else falls back to Type.GetType on the combined name.
 */
namespace SydaRio.FdtContainer.DbAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Reflection;
    using System.Runtime.Serialization;
    using OEMFDTContainer.Runtime;

    /// <summary>
    /// Choose the correct type for deserialization.
    /// </summary>
    /// <remarks>
    /// FdtContainerManager does NOT haven a stricly version policy, so the DbAdapter.dll version and FdtContainer.dll version may different.
    /// Under this occasion, all serializable object's types should be solved out.
    /// This class is used to get a serializable object's type, so it is version independent and convient for future extentions.
    /// It's OK to use "Type.GetType" globally. The only reason for creating such a class is for more precise performance.
    ///
    /// For example:
    /// There are three TypeDescriptions when we serialize Dtm objects:
    /// Namotion.Reflection.TypeDescription, RuntimeFrame.TypeDescription and System.ComponentModel.TypeDescription.
    /// If we use Type.GetType("Namotion.Reflection.TypeDescription"), the GetType function will iterate all applicatoin domains,
    /// To get assembly of LoadedAssemblies one by one to check weather it has the specificed type. This will brings performance issue.
    /// So, we create a binder class to directly call assembly.GetType to solve out the excat type.
    ///
    /// deserializer = new BinaryFormatter();
    /// deserializer.AssemblyFormat = FormatterAssemblyStyle.Simple;
    /// deserializer.Binder = new DbAdapterVersionIndependentDeserializationBinder(); // use this Binder to solve type mapping issue of DTM
    /// </remarks>
    internal sealed class DbAdapterVersionIndependentDeserializationBinder : SerializationBinder
    {
        private static readonly Assembly CurrentAssembly = Assembly.GetExecutingAssembly();
        private static readonly string CurrentAssemblyName = CurrentAssembly.GetName().Name;

        /// <summary>
        /// The runtime assembly is the one that defines RuntimeFactory.
        /// </summary>
        private static readonly Assembly RuntimeAssembly = typeof(RuntimeFactory).Assembly;
        private static readonly string RuntimeAssemblyName = RuntimeAssembly.GetName().Name;

        /// <summary>
        /// Static initializers run in textual order, so this field must stay declared before
        /// BitmapListName, whose initializer reads it.
        /// </summary>
        private static readonly Type BitmapListType = typeof(List<DtmBitmapItem>); // Types may be different (defined in different assemblies), but we treat them as same.
        private static readonly string BitmapListName = GetBitmapListName();

        /// <summary>
        /// A generic type's FullName embeds its argument's assembly-qualified name, as in
        /// System.Collections.Generic.List`1[[&lt;item type&gt;, &lt;assembly&gt;, Version=...]].
        /// Cutting at the first comma keeps only the list and item type names, which match whatever
        /// assembly version defined the item.
        /// </summary>
        private static string GetBitmapListName()
        {
            // The following codes will cause an FXCop warning CA1065: Invoke non-constant methods from property or indexer.
            // This should be(!) OK here because there are only constant references in the called methods.
            string name = BitmapListType.FullName;
            int commaPosition = name.IndexOf(',');
            if (commaPosition != -1)
            {
                name = name.Substring(0, commaPosition);
            }

            return name;
        }

        #region SerializationBinder Members

        public override Type BindToType(string assemblyName, string typeName)
        {
            if (assemblyName == null)
            {
                throw new ArgumentNullException("assemblyName");
            }

            if (typeName == null)
            {
                throw new ArgumentNullException("typeName");
            }

            // Assembly.GetType returns null when the name is not found, and that null is returned
            // with no fallback.
            if (assemblyName.StartsWith(CurrentAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                return CurrentAssembly.GetType(typeName);
            }

            if (assemblyName.StartsWith(RuntimeAssemblyName, StringComparison.OrdinalIgnoreCase))
            {
                return RuntimeAssembly.GetType(typeName);
            }

            // Tested only after both assembly checks and against the type name, so the serialized
            // assembly name is ignored for these lists.
            if (typeName.StartsWith(BitmapListName, StringComparison.OrdinalIgnoreCase))
            {
                return BitmapListType;
            }

            // Builds an assembly-qualified name such as "Type, Assembly" for the general lookup.
            return Type.GetType(string.Format(CultureInfo.InvariantCulture, "{0}, {1}", typeName, assemblyName));
        }

        #endregion
    }
}
