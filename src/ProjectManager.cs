/*
 * Keeps the projects of the open database file as ProjectItem objects keyed by name, and forwards
 * create, open, save and delete requests to them with the current data manager. Open must run
 * first: it stores the data manager and loads the project list, and Close drops both. Deleting a
 * project that exists in the database is deferred: the item leaves the name table at once but
 * waits in a pending list until SaveProjects or FlushSingleProject. SaveProjectsAs, Close and Open
 * discard that pending list instead, as it belongs to the file that was open. The name table is
 * guarded by _projectsLock, but item Create and Open calls run after it is released.
 */
using System.Collections.Generic;
using System.Linq;
using OEMFDTContainer.Runtime;

namespace SydaRio.FdtContainer.DbAdapter
{
    /// <summary>
    /// Manage all projects.
    /// </summary>
    internal class ProjectManager
    {
        private IDataManager _dataManager;
        private readonly Dictionary<string, ProjectItem> _projects;
        private readonly object _projectsLock;
        /// <summary>
        /// Items already removed from _projects whose database entries are still to be deleted on
        /// the next save.
        /// </summary>
        private readonly List<ProjectItem> _delayDeleteProjects;

        public ProjectManager()
        {
            _projectsLock = new object();
            _projects = new Dictionary<string, ProjectItem>();
            _delayDeleteProjects = new List<ProjectItem>();
        }

        /// <summary>
        /// Must be set before items are created or loaded, because each ProjectItem takes its value
        /// at construction.
        /// </summary>
        public string BulkDataPath { get; set; }

        public List<string> ProjectNames
        {
            get
            {
                lock (_projectsLock)
                {
                    return _projects.Values.Select(item => item.Name).ToList();
                }
            }
        }

        public bool HasOpenedProject
        {
            get
            {
                lock (_projectsLock)
                {
                    return _projects.Values.Any(item => item.Opened);
                }
            }
        }

        public void Open(IDataManager dataManager)
        {
            _dataManager = dataManager;
            LoadProjectList();
        }

        public void Close()
        {
            _dataManager = null;

            lock (_projectsLock)
            {
                _projects.Clear();
                _delayDeleteProjects.Clear();
            }
        }

        /// <summary>
        /// Only used when Save As.
        /// </summary>
        public void LoadProjectsForSaveAs()
        {
            lock (_projectsLock)
            {
                foreach (var projectItem in _projects.Values)
                {
                    projectItem.LoadForSaveAs(_dataManager);
                }
            }
        }

        /// <summary>
        /// Save all projects.
        /// </summary>
        public void SaveProjects()
        {
            lock (_projectsLock)
            {
                // Deferred deletes run before saves, so a project deleted and then recreated under
                // the same name is removed from the database before the new one is written.
                foreach (var deleteProject in _delayDeleteProjects)
                {
                    deleteProject.Delete(_dataManager);
                }
                _delayDeleteProjects.Clear();

                foreach (var projectItem in _projects.Values)
                {
                    projectItem.Save(_dataManager);
                }
            }
        }

        public void FlushSingleProject(string name)
        {
            lock (_projectsLock)
            {
                // If the name is pending deletion, that delete is carried out and the method
                // returns without saving, even if a new project with the same name exists.
                var deleted = _delayDeleteProjects.Where(it => it.Name == name).FirstOrDefault();
                if (deleted != null)
                {
                    deleted.Delete(_dataManager);
                    _delayDeleteProjects.Remove(deleted);
                    return;
                }

                if (_projects.ContainsKey(name))
                {
                    _projects[name].Save(_dataManager);
                }
            }
        }

        /// <summary>
        /// Save all projects as new.
        /// </summary>
        /// <param name="dataManager"></param>
        /// <remarks>
        /// This method will reload all projects.
        /// </remarks>
        public void SaveProjectsAs(IDataManager dataManager)
        {
            // The new data manager replaces the old one for all later calls.
            _dataManager = dataManager;

            lock (_projectsLock)
            {
                // The new file never contained the deleted projects, so their pending deletes are
                // dropped.
                _delayDeleteProjects.Clear();

                // Each item must have been through LoadProjectsForSaveAs first, otherwise DbOnly
                // items throw.
                foreach (var projectItem in _projects.Values)
                {
                    projectItem.SaveAs(_dataManager);
                }
            }
        }

        public bool ProjectExists(string name)
        {
            lock (_projectsLock)
            {
                return _projects.ContainsKey(name);
            }
        }

        public bool ProjectOpened(string name)
        {
            lock (_projectsLock)
            {
                return _projects.ContainsKey(name) ? _projects[name].Opened : false;
            }
        }

        public ProjectRecord2 CreateProject(string name, UserInformation userInformation)
        {
            ProjectItem item;
            lock (_projectsLock)
            {
                item = new ProjectItem(name, this.BulkDataPath);
                // Dictionary.Add throws on a duplicate name, so an existing name is rejected
                // before any record is made.
                _projects.Add(name, item);
            }

            return item.Create(userInformation);
        }

        public ProjectRecord2 OpenProject(string name, UserInformation userInformation, DataAccessModeEnum dataAccessMode, out UserInformation[] competitiveUser)
        {
            ProjectItem item;
            lock (_projectsLock)
            {
                // An unknown name throws KeyNotFoundException from the dictionary.
                item = _projects[name];
            }

            return item.Open(_dataManager, userInformation, dataAccessMode, out competitiveUser);
        }

        public void DeleteProject(string name)
        {
            lock (_projectsLock)
            {
                var itemToDelete = _projects[name];

                // We can only delete the physical data in the database when closing the file,
                // so we can defer deleting the project with physical data until closing the file.
                if (itemToDelete.InDatabase)
                {
                    _delayDeleteProjects.Add(itemToDelete);
                }
                else
                {
                    // A project never saved has no database entry and is discarded at once;
                    // ProjectItem.Delete throws if it is still open or was never created.
                    itemToDelete.Delete(_dataManager);
                }

                // Removing the name immediately lets the same name be created again before the
                // deferred delete runs.
                _projects.Remove(name);
            }
        }

        private void LoadProjectList()
        {
            lock (_projectsLock)
            {
                // Cleared before loading, so a null project list leaves the manager empty.
                _projects.Clear();
                _delayDeleteProjects.Clear();

                var projectIdentities = _dataManager.Projects;
                if (projectIdentities == null)
                {
                    return;
                }

                foreach (var identity in projectIdentities)
                {
                    _projects.Add(identity.Name, new ProjectItem(identity, this.BulkDataPath));
                }
            }
        }
    }
}
