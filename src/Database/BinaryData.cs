/*
 * Maps rows of the tblFdt2_BinaryData table for LINQ to SQL, with every column declared non-null.
 */
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace SydaRio.FdtContainer.DbAdapter.Database
{
    [Table(Name = "tblFdt2_BinaryData")]
    public class BinaryData
    {
        [Column(CanBeNull = false)]
        public System.Guid Id { get; set; }

        [Column(CanBeNull = false)]
        public int Index { get; set; }

        [Column(CanBeNull = false)]
        public Binary Data { get; set; }

        /// <summary>
        /// Only PrimaryKey is the mapped key; Id and Index are plain columns.
        /// </summary>
        [Column(CanBeNull = false, IsPrimaryKey = true)]
        public System.Guid PrimaryKey { get; set; }
    }
}
