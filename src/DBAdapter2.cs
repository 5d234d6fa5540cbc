/*
 * Keeps at most one project database file open, in `_databaseFile`, and a `ProjectManager` that
 * tracks the projects inside it. Opening goes through `OpenDbFile`, which disposes any previous
 * file and creates a new one through `DbFileFactory`. Only when the open succeeds does it pass the
 * file's connection to the project manager. `Save` and `FlushProject` need an open file: the
 * manager writes projects first, then the file is saved. `SaveAs` pulls the projects into memory
 * before closing the old file, then writes them into a newly created file. `Close` refuses while
 * any project is opened, but `Dispose` only releases the file.
 */
using OEMFDTContainer.Runtime.Exceptions;
using SydaRio.FdtContainer.DbAdapter.FileOperation;
using SydaRio.FdtContainer.DbAdapter.Exceptions;
using OEMFDTContainer.Runtime;
using OEMFDTContainer.Runtime.Callbacks;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Collections.Generic;

namespace SydaRio.FdtContainer.DbAdapter
{
	public sealed class DBAdapter2 : IDBAdapter2, IDisposable
	{
		/// <summary>
		/// Only stores the catalog location; the catalog record built from it is created on first
		/// request.
		/// </summary>
		public DBAdapter2(string dtmCatalogLocation)
		{
			_dtmCatalogLocation = dtmCatalogLocation;
			_projects = new ProjectManager();
		}

		public string FileName { get; private set; }

	    /// <summary>
	    /// Wraps the project manager's name list so callers cannot change it through this property.
	    /// </summary>
	    public ReadOnlyCollection<string> ProjectNames
	    {
	        get { return _projects.ProjectNames.AsReadOnly(); }
	    }


	    public string BulkDataPath
        {
            get
            {
                return _projects.BulkDataPath;
            }

            set
            {
				// Null and empty are treated alike: both clear the path, which is then stored as
				// null.
				if (string.IsNullOrEmpty(value))
                {
					_projects.BulkDataPath = null;
                    return;
                }

				// Relative paths are rejected. For example, "data\bulk" throws, while
				// "C:\data\bulk" is stored as given.
				if (!Path.IsPathRooted(value))
                    throw new ArgumentException("The bulk data path should be a absolute path.");

                _projects.BulkDataPath = value;
            }
        }

		/// <summary>
		/// Static and independent of any file this adapter holds; the temporary file operation is
		/// disposed once its state has been read.
		/// </summary>
		public static ProjectFileState CheckProjectFile(string databaseFile)
		{
		    using (var df = DbFileFactory.CreateDbFileOperation(databaseFile))
		    {
		        return df.GetProjectFileState();
		    }
		}

		/// <summary>
		/// Returns false when the file could not be opened, in which case the adapter is left with
		/// no file and a null `FileName`.
		/// </summary>
		public bool Open(string databaseFile, DataAccessModeEnum dataAccessMode)
		{
			if (string.IsNullOrEmpty(databaseFile))
				throw databaseFile == null
					? new ArgumentNullException("databaseFile")
					: new ArgumentException(DbAdapterResource.ArgumentExceptionProjectFileNameShouldNotBeEmpty, "databaseFile");

			// `ReadWrite` is refused here, so this path never opens a file in that mode.
			if (dataAccessMode == DataAccessModeEnum.ReadWrite)
				throw new ArgumentException(DbAdapterResource.ArgumentExceptionReadWriteModeNotSupported, "dataAccessMode");

			return OpenDbFile(databaseFile, dataAccessMode);
		}

		public void Save()
		{
		    if (_databaseFile == null)
                throw new ProjectFileNotOpenedException(DbAdapterResource.ProjectFileNotOpenedExceptionProjectFileNotOpened);

			// The manager writes its projects before `SaveFile` persists the file.
			_projects.SaveProjects();
			_databaseFile.SaveFile();
		}

		public void FlushProject(string projectName)
		{
		    if (_databaseFile == null)
                throw new ProjectFileNotOpenedException(DbAdapterResource.ProjectFileNotOpenedExceptionProjectFileNotOpened);

            // Writes just the named project through the manager, then persists the whole file.
            _projects.FlushSingleProject(projectName);
            _databaseFile.SaveFile();
		}

		public void SaveAs(string databaseFile)
		{
		    if (string.IsNullOrEmpty(databaseFile))
				throw databaseFile == null
					? new ArgumentNullException("databaseFile")
					: new ArgumentException(DbAdapterResource.ArgumentExceptionProjectFileNameShouldNotBeEmpty, "databaseFile");

            // With a file open, projects are loaded into memory before its connection is closed,
            // because `SaveProjectsAs` later writes them into the new file's connection. With no
            // file open, the manager writes whatever it already holds.
            if (_databaseFile != null)
		    {
		        _projects.LoadProjectsForSaveAs();
		        CloseDbConnection();
		    }

		    // Replaces `FileName` and `_databaseFile`, so after `SaveAs` every later operation
		    // works on the new file.
		    CreateNewDbFile(databaseFile);
			_projects.SaveProjectsAs(_databaseFile.DbConnection);
		    _databaseFile.SaveFile();
		}

		public void Close()
		{
			// Throws before anything is released, so the file connection stays open while a
			// project is open.
			if (_projects.HasOpenedProject)
				throw new OEMFDTContainer.Runtime.Callbacks.Exceptions.ProjectNotClosedException(DbAdapterResource.ProjectNotClosedExceptionCannotCloseAdapterWhenProjectOpened);

			_projects.Close();
			CloseDbConnection();
		}

		/// <summary>
		/// Unlike `Close`, performs no open-project check and does not close the project manager.
		/// </summary>
		public void Dispose()
		{
			CloseDbConnection();
		}

		IDTMCatalogRecord2 IDBAdapter2.GetDtmCatalogRecord()
		{
		    // Created once, then cached for all later calls.
		    return _dtmCatalogRecord2 ?? (_dtmCatalogRecord2 = new DTMCatalogRecord(_dtmCatalogLocation));
		}

		IProjectRecord2 IDBAdapter2.CreateNewProjectRecord(string projectName, UserInformation userInformation)
		{
		    if (string.IsNullOrEmpty(projectName))
				throw projectName == null
					? new ArgumentNullException("projectName")
					: new ArgumentException(DbAdapterResource.ArgumentExceptionProjectNameShouldNotBeEmpty, "projectName");

			if (userInformation == null)
				throw new ArgumentNullException("userInformation");

			// Duplicate project names are rejected.
			if (_projects.ProjectExists(projectName))
                throw new OEMFDTContainer.Runtime.Callbacks.Exceptions.ProjectAlreadyExistException(DbAdapterResource.ProjectAlreadyExistExceptionProjectWithGivenNameAlreadyExist);

			return _projects.CreateProject(projectName, userInformation);
		}

		IProjectRecord2 IDBAdapter2.GetProjectRecord(string projectName, UserInformation userInformation,
            DataAccessModeEnum dataAccessMode, out UserInformation[] competitiveUser)
		{
		    if (string.IsNullOrEmpty(projectName))
				throw projectName == null
					? new ArgumentNullException("projectName")
					: new ArgumentException(DbAdapterResource.ArgumentExceptionProjectNameShouldNotBeEmpty, "projectName");

			if (userInformation == null)
				throw new ArgumentNullException("userInformation");

		    // With no file open, the caller gets `ProjectNotExistException`, which wraps a
		    // `ProjectFileNotOpenedException`.
		    if (_databaseFile == null)
                throw new OEMFDTContainer.Runtime.Callbacks.Exceptions.ProjectNotExistException(DbAdapterResource.ProjectFileNotOpenedExceptionProjectFileNotOpened,
		            new ProjectFileNotOpenedException(DbAdapterResource.ProjectFileNotOpenedExceptionProjectFileNotOpened));

		    if (!_projects.ProjectExists(projectName))
				throw new OEMFDTContainer.Runtime.Callbacks.Exceptions.ProjectNotExistException(DbAdapterResource.ProjectNotExistExceptionProjectWithGivenNameNotExist);

            // Compares enum values in order: asking for a mode greater than the file's connection
            // mode returns a null record and a null `competitiveUser` instead of throwing.
            if (dataAccessMode > _databaseFile.DbConnection.AccessMode)
		    {
                competitiveUser = null;
            	return null;
		    }

			// `OpenProject` sets `competitiveUser`.
			return _projects.OpenProject(projectName, userInformation, dataAccessMode, out competitiveUser);
		}

		void IDBAdapter2.DeleteProjectRecord(string projectName)
		{
		    if (string.IsNullOrEmpty(projectName))
				throw projectName == null
					? new ArgumentNullException("projectName")
					: new ArgumentException(DbAdapterResource.ArgumentExceptionProjectNameShouldNotBeEmpty, "projectName");

			if (!_projects.ProjectExists(projectName))
				throw new OEMFDTContainer.Runtime.Callbacks.Exceptions.ProjectNotExistException(DbAdapterResource.ProjectNotExistExceptionProjectWithGivenNameNotExist);

			// A project that is currently opened cannot be deleted.
			if (_projects.ProjectOpened(projectName))
                throw new OEMFDTContainer.Runtime.Callbacks.Exceptions.ProjectNotClosedException(DbAdapterResource.ProjectNotClosedExceptionCannotDeleteOpenedProject);

			_projects.DeleteProject(projectName);
		}

        /// <summary>
        /// Does not close an existing file itself; `SaveAs` closes it first when one is open.
        /// </summary>
        private void CreateNewDbFile(string databaseFile)
        {
            FileName = databaseFile;
            _databaseFile = DbFileFactory.CreateDbFileOperation(databaseFile);
            _databaseFile.CreateNew();
        }

		private bool OpenDbFile(string databaseFile, DataAccessModeEnum dataAccessMode)
		{
		    // close old one
            CloseDbConnection();
		    
            // Set before the open attempt and cleared again if it fails.
            FileName = databaseFile;
		    _databaseFile = DbFileFactory.CreateDbFileOperation(databaseFile);

		    var result = _databaseFile.OpenFile(dataAccessMode);

            // On failure the file operation is disposed right away, so `_databaseFile` is null
            // again and the project manager never sees the connection.
            if (result)
                _projects.Open(_databaseFile.DbConnection);
            else
            {
                CloseDbConnection();
                FileName = null;
            }

		    return result;
		}

        /// <summary>
        /// Does nothing when no file is held, which lets `Open`, `SaveAs`, `Close` and `Dispose`
        /// call it in any state.
        /// </summary>
        private void CloseDbConnection()
        {
            if (_databaseFile != null)
            {
                _databaseFile.Dispose();
                _databaseFile = null;
            }
        }

        private readonly string _dtmCatalogLocation;
        private readonly ProjectManager _projects;
        private IDTMCatalogRecord2 _dtmCatalogRecord2;
        /// <summary>
        /// Null whenever no file is open; `Save`, `FlushProject` and `GetProjectRecord` test this
        /// before working.
        /// </summary>
        private IDbFile _databaseFile;
	}
}
