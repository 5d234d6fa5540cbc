namespace SydaRio.FdtContainer.DbAdapter {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "15.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class DbAdapterResource {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal DbAdapterResource() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SydaRio.FdtContainer.DbAdapter.DbAdapterResource", typeof(DbAdapterResource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string AddDtmInstanceDataRecordExceptionDtmInstanceRecordExistsAlready {
            get {
                return ResourceManager.GetString("AddDtmInstanceDataRecordExceptionDtmInstanceRecordExistsAlready", resourceCulture);
            }
        }
        
        internal static string AddDtmRecordExceptionDtmRecordWithGivenIdAlreadyExists {
            get {
                return ResourceManager.GetString("AddDtmRecordExceptionDtmRecordWithGivenIdAlreadyExists", resourceCulture);
            }
        }
        
        internal static string AddTopologyRecordExceptionTopologyRecordWithGivenIdAlreadyExists {
            get {
                return ResourceManager.GetString("AddTopologyRecordExceptionTopologyRecordWithGivenIdAlreadyExists", resourceCulture);
            }
        }
        
        internal static string ArgumentExceptionProjectFileNameShouldNotBeEmpty {
            get {
                return ResourceManager.GetString("ArgumentExceptionProjectFileNameShouldNotBeEmpty", resourceCulture);
            }
        }
        
        internal static string ArgumentExceptionProjectNameShouldNotBeEmpty {
            get {
                return ResourceManager.GetString("ArgumentExceptionProjectNameShouldNotBeEmpty", resourceCulture);
            }
        }
        
        internal static string ArgumentExceptionReadWriteModeNotSupported {
            get {
                return ResourceManager.GetString("ArgumentExceptionReadWriteModeNotSupported", resourceCulture);
            }
        }
        
        internal static string CreateProjectRecordExceptionCannotLoadDatabaseFileFromAssembly {
            get {
                return ResourceManager.GetString("CreateProjectRecordExceptionCannotLoadDatabaseFileFromAssembly", resourceCulture);
            }
        }
        
        internal static string CreateProjectRecordExceptionCreateNewProjectFileFailed {
            get {
                return ResourceManager.GetString("CreateProjectRecordExceptionCreateNewProjectFileFailed", resourceCulture);
            }
        }
        
        internal static string CreateProjectRecordExceptionLoadedDataLengthDoesNotMatchActualValue {
            get {
                return ResourceManager.GetString("CreateProjectRecordExceptionLoadedDataLengthDoesNotMatchActualValue", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotAddDtmInstanceData {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotAddDtmInstanceData", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotRemoveDtmInstanceData {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotRemoveDtmInstanceData", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotSaveDtmCatalog {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotSaveDtmCatalog", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotSaveProjectCustomAttributes {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotSaveProjectCustomAttributes", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotSaveProjectEngineeringData {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotSaveProjectEngineeringData", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotSaveTopologyCustomAttributes {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotSaveTopologyCustomAttributes", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotSaveTopologyEngineeringData {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotSaveTopologyEngineeringData", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotSetDtmInstanceData {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotSetDtmInstanceData", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotWriteCustomAttributes {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotWriteCustomAttributes", resourceCulture);
            }
        }
        
        internal static string DataRecordNotLockedExceptionCouldNotWriteEngineeringData {
            get {
                return ResourceManager.GetString("DataRecordNotLockedExceptionCouldNotWriteEngineeringData", resourceCulture);
            }
        }
        
        internal static string DbAdapter2ExceptionNoFilenameToSaveDataTo {
            get {
                return ResourceManager.GetString("DbAdapter2ExceptionNoFilenameToSaveDataTo", resourceCulture);
            }
        }
        
        internal static string DbAdapter2ExceptionCurrentlyNoConnectionToDatabase {
            get {
                return ResourceManager.GetString("DbAdapter2ExceptionCurrentlyNoConnectionToDatabase", resourceCulture);
            }
        }
        
        internal static string DbAdapter2ExceptionCurrentlyNoProjectOpened {
            get {
                return ResourceManager.GetString("DbAdapter2ExceptionCurrentlyNoProjectOpened", resourceCulture);
            }
        }
        
        internal static string DbAdapter2ExceptionDtmInstanceNotFound {
            get {
                return ResourceManager.GetString("DbAdapter2ExceptionDtmInstanceNotFound", resourceCulture);
            }
        }
        
        internal static string DbAdapter2ExceptionNoMultipleProjectsSupported {
            get {
                return ResourceManager.GetString("DbAdapter2ExceptionNoMultipleProjectsSupported", resourceCulture);
            }
        }
        
        internal static string DbAdapterRecordReadExceptionErrorWhileLoadingIconFromCatalog {
            get {
                return ResourceManager.GetString("DbAdapterRecordReadExceptionErrorWhileLoadingIconFromCatalog", resourceCulture);
            }
        }
        
        internal static string DeleteProjectRecordExceptionCurrentlyAnotherProjectOpened {
            get {
                return ResourceManager.GetString("DeleteProjectRecordExceptionCurrentlyAnotherProjectOpened", resourceCulture);
            }
        }
        
        internal static string EnsureSqlCeInstalled {
            get {
                return ResourceManager.GetString("EnsureSqlCeInstalled", resourceCulture);
            }
        }
        
        internal static string IndexOutOfRangeExceptionIndexOfDtmInstanceDataRecord {
            get {
                return ResourceManager.GetString("IndexOutOfRangeExceptionIndexOfDtmInstanceDataRecord", resourceCulture);
            }
        }
        
        internal static string IndexOutOfRangeExceptionIndexOfDtmRecordInDtmTable {
            get {
                return ResourceManager.GetString("IndexOutOfRangeExceptionIndexOfDtmRecordInDtmTable", resourceCulture);
            }
        }
        
        internal static string IndexOutOfRangeExceptionTopologyRecordInTopologyTable {
            get {
                return ResourceManager.GetString("IndexOutOfRangeExceptionTopologyRecordInTopologyTable", resourceCulture);
            }
        }
        
        internal static string InvalidOperationExceptionCatalogPathIsNullOrEmpty {
            get {
                return ResourceManager.GetString("InvalidOperationExceptionCatalogPathIsNullOrEmpty", resourceCulture);
            }
        }
        
        internal static string InvalidOperationExceptionInvalidIconFileNamesStoredInCatalogDirectory {
            get {
                return ResourceManager.GetString("InvalidOperationExceptionInvalidIconFileNamesStoredInCatalogDirectory", resourceCulture);
            }
        }
        
        internal static string ProjectAlreadyExistExceptionProjectWithGivenNameAlreadyExist {
            get {
                return ResourceManager.GetString("ProjectAlreadyExistExceptionProjectWithGivenNameAlreadyExist", resourceCulture);
            }
        }
        
        internal static string ProjectFileNotFoundExceptionFileNotFound {
            get {
                return ResourceManager.GetString("ProjectFileNotFoundExceptionFileNotFound", resourceCulture);
            }
        }
        
        internal static string ProjectFileNotFoundExceptionNoFilenameGiven {
            get {
                return ResourceManager.GetString("ProjectFileNotFoundExceptionNoFilenameGiven", resourceCulture);
            }
        }
        
        internal static string ProjectFileNotOpenedExceptionProjectFileNotOpened {
            get {
                return ResourceManager.GetString("ProjectFileNotOpenedExceptionProjectFileNotOpened", resourceCulture);
            }
        }
        
        internal static string ProjectIdNotExist {
            get {
                return ResourceManager.GetString("ProjectIdNotExist", resourceCulture);
            }
        }
        
        internal static string ProjectNotClosedExceptionCannotCloseAdapterWhenProjectOpened {
            get {
                return ResourceManager.GetString("ProjectNotClosedExceptionCannotCloseAdapterWhenProjectOpened", resourceCulture);
            }
        }
        
        internal static string ProjectNotClosedExceptionCannotDeleteOpenedProject {
            get {
                return ResourceManager.GetString("ProjectNotClosedExceptionCannotDeleteOpenedProject", resourceCulture);
            }
        }
        
        internal static string ProjectNotExistExceptionProjectWithGivenNameNotExist {
            get {
                return ResourceManager.GetString("ProjectNotExistExceptionProjectWithGivenNameNotExist", resourceCulture);
            }
        }
        
        internal static string RemoveDtmInstanceDataRecordExceptionDtmInstanceRecordDoesNotExist {
            get {
                return ResourceManager.GetString("RemoveDtmInstanceDataRecordExceptionDtmInstanceRecordDoesNotExist", resourceCulture);
            }
        }
        
        internal static string RemoveDtmRecordExceptionCouldNotRemoveANotExistingRecord {
            get {
                return ResourceManager.GetString("RemoveDtmRecordExceptionCouldNotRemoveANotExistingRecord", resourceCulture);
            }
        }
        
        internal static string RemoveLockedRecordExceptionLockedEntryCouldNotBeRemoved {
            get {
                return ResourceManager.GetString("RemoveLockedRecordExceptionLockedEntryCouldNotBeRemoved", resourceCulture);
            }
        }
        
        internal static string RemoveTopologyRecordExceptionCouldNotRemoveANotExistingRecord {
            get {
                return ResourceManager.GetString("RemoveTopologyRecordExceptionCouldNotRemoveANotExistingRecord", resourceCulture);
            }
        }
        
        internal static string UnlockRecordExceptionRecordNotLocked {
            get {
                return ResourceManager.GetString("UnlockRecordExceptionRecordNotLocked", resourceCulture);
            }
        }
    }
}
