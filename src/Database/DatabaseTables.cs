/*
 * Maps the project database tables to classes for LINQ to SQL and exposes each table through a
 * DataContext built on a connection the caller supplies. Each Column attribute ties a property to
 * the column of the same name, and rows are read and written through the Table properties of
 * ProjectDatabase.
 */
using System;

namespace SydaRio.FdtContainer.DbAdapter.Database {
    [System.Data.Linq.Mapping.Table(Name="tblFdt2_DTMTable")]
    public class DTM {
        [System.Data.Linq.Mapping.Column(IsPrimaryKey=true, CanBeNull=false)]
            public System.Guid DTMId {get; set;}
            
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.Guid FormatId {get; set;}
            
        /// <summary>
        /// An Int32 like Project.Id, not the Guid Project.ProjectId.
        /// </summary>
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public Int32 ProjectId {get; set;}
    }
    
    [System.Data.Linq.Mapping.Table(Name="tblFdt2_DTMInstanceDataTable")]
    public class DTMInstanceData {
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.Guid Id {get; set;}
            
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.String Key {get; set;}
            
        /// <summary>
        /// The only column here without CanBeNull=false, so a row may hold no descriptor.
        /// </summary>
        [System.Data.Linq.Mapping.Column]
            public System.String Descriptor {get; set;}
            
        /// <summary>
        /// The key is DataIndex, so several rows may share one Id.
        /// </summary>
        [System.Data.Linq.Mapping.Column(IsPrimaryKey=true, CanBeNull=false)]
            public System.Guid DataIndex {get; set;}
    }
    
    [System.Data.Linq.Mapping.Table(Name="tblFdt2_ProjectTable")]
    public class Project {
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.String ProjectName {get; set;}
            
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.Guid ProjectId {get; set;}
            
        /// <summary>
        /// Filled in by the database on insert, so a new Project need not set it.
        /// </summary>
        [System.Data.Linq.Mapping.Column(CanBeNull=false, IsPrimaryKey=true, IsDbGenerated=true)]
            public Int32 Id {get; set;}
    }
    
    [System.Data.Linq.Mapping.Table(Name="tblFdt2_TopologyTable")]
    public class Topology {
        [System.Data.Linq.Mapping.Column(IsPrimaryKey=true, CanBeNull=false)]
            public System.Guid NodeId {get; set;}
            
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.Guid DataIndex {get; set;}
            
        /// <summary>
        /// Also an Int32, matching the type of Project.Id.
        /// </summary>
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public Int32 ProjectId {get; set;}
    }
    
    [System.Data.Linq.Mapping.Table(Name="tblFdt2_XmlData")]
    public class XmlData {
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.Guid Id {get; set;}
            
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.Int32 Index {get; set;}
            
        [System.Data.Linq.Mapping.Column(CanBeNull=false)]
            public System.String Data {get; set;}
            
        /// <summary>
        /// Id is not the key, so one Id may span several rows, each a fragment ordered by Index
        /// that XmlDataCache joins back together.
        /// </summary>
        [System.Data.Linq.Mapping.Column(CanBeNull=false, IsPrimaryKey = true)]
            public System.Guid PrimaryKey {get; set;}
    }


    
    /// <summary>
    /// Each property calls GetTable, which returns the table for that mapped class from this
    /// context; changes made through these tables are tracked by the context until SubmitChanges is
    /// called.
    /// </summary>
    internal class ProjectDatabase : System.Data.Linq.DataContext {
	    public ProjectDatabase(System.Data.IDbConnection connection) : 
				base(connection)
		{}
	
		/// <summary>
		/// BinaryData is the row type that BinaryDataCache groups by Id.
		/// </summary>
		public System.Data.Linq.Table<BinaryData> BinaryData {
			get {
				return this.GetTable<BinaryData>();
			}
		}
		
		public System.Data.Linq.Table<DTM> DTMs {
			get {
				return this.GetTable<DTM>();
			}
		}

		public System.Data.Linq.Table<DTMInstanceData> DTMInstanceData {
			get {
				return this.GetTable<DTMInstanceData>();
			}
		}

		public System.Data.Linq.Table<Project> Projects {
			get {
				return this.GetTable<Project>();
			}
		}

		public System.Data.Linq.Table<Topology> TopologyNodes {
			get {
				return this.GetTable<Topology>();
			}
		}

		public System.Data.Linq.Table<XmlData> XmlData {
			get {
				return this.GetTable<XmlData>();
			}
		}
    }
}
