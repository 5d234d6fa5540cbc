/*
 * Stores a project's topology records keyed by node id in a SortedList, so records can be found by
 * id or by position in key order. Add rejects duplicate ids and creates a fresh TopologyRecord2;
 * Remove rejects unknown ids and records that are still locked. Lookups and changes lock the
 * list's SyncRoot, and every failure inside an indexer is rethrown as one of the module's own
 * exception types.
 */
namespace SydaRio.FdtContainer.DbAdapter
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Exceptions;
    using OEMFDTContainer.Runtime.Callbacks;

    internal class TopologyTable2 : ITopologyTable2
    {
        /// <summary>
        /// Keys stay ordered by the default string comparer, so the int indexer follows key order,
        /// not insertion order, and adding a record shifts the indexes of those after it.
        /// </summary>
        private readonly SortedList<string, ITopologyRecord2> _topologyRecords;

        public TopologyTable2()
        {
            _topologyRecords = new SortedList<string, ITopologyRecord2>();
        }

        #region ITopologyTable2

        #region Indexer Property Accessor

        public ITopologyRecord2 this[string nodeId]
        {
            get
            {
                try
                {
                    lock (((ICollection)_topologyRecords).SyncRoot)
                    {
                        return _topologyRecords[nodeId];
                    }
                }
                catch (Exception exception)
                {
                    // Any failure becomes this exception with the original as inner exception,
                    // whether the id is missing or null.
                    throw new Exceptions.KeyNotFoundException("Node ID", exception);
                }
            }
        }

        public ITopologyRecord2 this[int index]
        {
            get
            {
                try
                {
                    lock (((ICollection)_topologyRecords).SyncRoot)
                    {
                        return _topologyRecords.Values[index];
                    }
                }
                catch (Exception)
                {
                    // The original exception is not kept; any failure reads as an index out of
                    // range.
                    throw new Exceptions.IndexOutOfRangeException(DbAdapterResource.IndexOutOfRangeExceptionTopologyRecordInTopologyTable);
                }
            }
        }

        #endregion

        public ITopologyRecord2 Add(string nodeId)
        {
            lock (((ICollection)_topologyRecords).SyncRoot)
            {
                if (_topologyRecords.ContainsKey(nodeId))
                {
                    throw new AddTopologyRecordException(DbAdapterResource.AddTopologyRecordExceptionTopologyRecordWithGivenIdAlreadyExists);
                }

                var topologyRecord = new TopologyRecord2(nodeId);
                _topologyRecords.Add(nodeId, topologyRecord);

                return topologyRecord;
            }
        }

        public void Remove(string nodeId)
        {
            lock (((ICollection)_topologyRecords).SyncRoot)
            {
                if (!_topologyRecords.ContainsKey(nodeId))
                {
                    throw new RemoveTopologyRecordException(DbAdapterResource.RemoveTopologyRecordExceptionCouldNotRemoveANotExistingRecord);
                }

                IDBRecord2 removedRecord = _topologyRecords[nodeId];
                // A locked record cannot be removed, so a node being edited stays in the table.
                if (removedRecord != null && removedRecord.IsLocked)
                {
                    throw new RemoveLockedRecordException(DbAdapterResource.RemoveLockedRecordExceptionLockedEntryCouldNotBeRemoved);
                }

                _topologyRecords.Remove(nodeId);
            }
        }

        /// <summary>
        /// Read without taking the SyncRoot lock.
        /// </summary>
        public int Count()
        {
            return _topologyRecords.Count;
        }

        public bool DoesNodeIdExist(string nodeId)
        {
            lock (((ICollection)_topologyRecords).SyncRoot)
            {
                return _topologyRecords.ContainsKey(nodeId);
            }
        }

        #endregion
    }
}
