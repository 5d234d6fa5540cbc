/*
 * Record base whose lock has a single holder: the record counts as locked while a user is stored,
 * and lock, unlock and data-change notifications go out through `DBRecordEvents2`.
 */
using SydaRio.FdtContainer.DbAdapter.Exceptions;
using OEMFDTContainer.Runtime;
using OEMFDTContainer.Runtime.Callbacks;

namespace SydaRio.FdtContainer.DbAdapter
{
	internal class DBRecord2 : IDBRecord2
	{

		public DBRecord2()
		{
			_events2 = new DBRecordEvents2();
			_userInformation = null;
		}

        public DBRecordEvents2 Events
        {
            get
            {
                return _events2;
            }
        }

		public bool IsLocked
		{
			get
			{
				return _userInformation != null;
			}
		}

		/// <summary>
		/// Always reports the current holder in `lockedByUser` (null when free). If the record is
		/// already locked, returns false without changes, even when the same user asks again.
		/// </summary>
		public bool Lock(UserInformation userInformation, out UserInformation lockedByUser)
		{
			lockedByUser = _userInformation;
			var result = false;
			if (!IsLocked)
			{
				_userInformation = userInformation;
				result = true;
				_events2.OnLocked(this, userInformation);
			}

			return result;
		}

		public void Unlock()
		{
			// Normally, the record will not unlocked if the record is not locked.
			if (!IsLocked)
				throw new UnlockRecordException(DbAdapterResource.UnlockRecordExceptionRecordNotLocked);

			// The holder is captured before clearing so the unlocked event names the user who
			// released it.
			var lastUser = _userInformation;
			_userInformation = null;
			_events2.OnUnlocked(this, lastUser);
		}

        public void TriggerDataChangedEvent(string changedData, string changeInfo)
        {
            // Events carry the current lock holder, which is null when the record is unlocked.
            _events2.OnDataChanged(this, _userInformation, changedData, changeInfo);
        }

        protected void RaiseDataChangedEvent()
		{
			_events2.OnDataChanged(this, _userInformation, string.Empty, string.Empty);
		}

		private readonly DBRecordEvents2 _events2;
		private UserInformation _userInformation;
	}
}
