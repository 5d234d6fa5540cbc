using System;
using System.Collections.Generic;
using Fdt2 = OEMFDTContainer.Runtime;

namespace SydaRio.FdtContainer.DbAdapter
{
   
    internal interface IDataManager : IDisposable
    {
        Fdt2.DataAccessModeEnum AccessMode { get; }

        string ProjectFileName { get; }

        IEnumerable<ProjectIdentity> Projects { get; }

        void CreateNewProjectFile();
        bool OpenConnection();    
        void CloseConnection();    
        void CreateProject(ProjectIdentity projectIdentity);
        void LoadProject(Fdt2.Callbacks.IProjectRecord2 projectRecord2, bool loadForSaveAs);

        void LoadAllProjectData(Fdt2.Callbacks.IProjectRecord2 projectRecord2);
        void SaveProject(Fdt2.Callbacks.IProjectRecord2 projectRecord2, bool saveAs);

        void DeleteProject(ProjectIdentity projectIdentity);
    }

    internal delegate byte[] DtmInstanceDataReader();

    /// <summary>
    /// Enum to transmit the current project file state
    /// </summary>
    public enum ProjectFileState
    {
        /// <summary>
        /// The project file was successfully opened an can be used as expected
        /// </summary>
        Valid = 0,
        /// <summary>
        /// The project file is valid but read only due to the missing write permissions
        /// for the current user that started the runtime or FDT2 Container application
        /// </summary>
        ReadOnly = 1,
        /// <summary>
        /// The project file is invalid
        /// </summary>
        Invalid = 2
    }
}
