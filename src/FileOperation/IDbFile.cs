/*
 * A disposable project file that can be created, opened in an access mode, saved and queried for
 * state.
 */
using OEMFDTContainer.Runtime;

namespace SydaRio.FdtContainer.DbAdapter.FileOperation {
    internal interface IDbFile : System.IDisposable {
        IDataManager DbConnection { get; }

        void CreateNew();

        bool OpenFile(DataAccessModeEnum dataAccessMode);

        void SaveFile();

        ProjectFileState GetProjectFileState();
    }
}
