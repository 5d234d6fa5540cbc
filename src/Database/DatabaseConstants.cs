/*
 * Holds the names of the project database tables, one nested class per table. The same strings are
 * written out again in the Table attributes of the mapped classes, so renaming a table means
 * changing both places.
 */
namespace SydaRio.FdtContainer.DbAdapter.Database {
    internal static class DatabaseConstants {
        public static class BinaryDataTable {
            public const string Name = "tblFdt2_BinaryData";
        }
            
        public static class DTMInstanceDataTable {
            public const string Name = "tblFdt2_DTMInstanceDataTable";
        }
            
        public static class DTMTable {
            public const string Name = "tblFdt2_DTMTable";
        }
            
        public static class ProjectTable {
            public const string Name = "tblFdt2_ProjectTable";
        }
            
        public static class TopologyTable {
            public const string Name = "tblFdt2_TopologyTable";
        }
            
        public static class XmlDataTable {
            public const string Name = "tblFdt2_XmlData";
        }
    }
}
