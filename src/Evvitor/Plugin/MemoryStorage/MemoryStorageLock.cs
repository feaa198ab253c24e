/*
 * Describes an XML-serialized lock record that says whether a storage package is in shared use, by
 * whom and since when. A lock is tied once to a PackageHolder and takes on its InstanceId.
 * ApplyLock stamps LastTouch and passes the lock to the holder to store, and RefreshLock wraps
 * that call and rolls the stamp back if it fails. The query methods compare lock state, instance
 * id, owner identity and LastTouch against a 30-minute timeout, so a lock left untouched for that
 * long counts as free.
 */
using System;

namespace Evvitor.Plugin.MemoryStorage
{
    using System.ComponentModel;
    using System.IO.Packaging;
    using System.Xml.Serialization;

    using Evvitor.Base.Framework.Serialization;

    [XmlRoot("MemoryStorageLock")]
    [DotNetFrameworkXmlSerializer]
    public class MemoryStorageLock : IEquatable<MemoryStorageLock>
    {
        /// <summary>
        /// Age after which an untouched lock stops counting: with LastTouch at 10:00 UTC, the lock
        /// expires at 10:30.
        /// </summary>
        internal static readonly TimeSpan LockTimeout = new TimeSpan(0, 30, 0);

        /// <summary>
        /// Relative part URI "/Info/CurrentLockInfo", normalized by PackUriHelper.CreatePartUri
        /// into a package part name.
        /// </summary>
        internal static readonly Uri LockUri = PackUriHelper.CreatePartUri(new Uri("/Info/CurrentLockInfo", UriKind.Relative));

        internal static readonly TimeSpan TouchInterval = new TimeSpan(0, 0, 30);

        private MemoryStorage.PackageHolder _storagePackage; 

        /// <summary>
        /// A fresh lock has no package and no Owner, state Unkown, and equal LockDate and LastTouch
        /// taken from the current UTC time.
        /// </summary>
        public MemoryStorageLock()
        {
            this._storagePackage = null;
            this.StorageInstanceId = "No Storage";
            this.LockState = ExternalLockState.Unkown;
            this.LockDate = DateTime.UtcNow;
            this.LastTouch = this.LockDate;
        }

        public enum ExternalLockState
        {

            Unlocked,

            LockedShared,

            Unkown
        }

        /// <summary>
        /// Identifies a lock holder by machine, domain and user name; two owners match only if all
        /// three strings are equal, compared case-sensitively.
        /// </summary>
        public class LockOwner : IEquatable<LockOwner>
        {
            public LockOwner() : this(false)
            {
            }

            /// <summary>
            /// Passing true captures the current process's identity, which IsMyLock and
            /// CanGetLockShared compare against. The parameterless form leaves all three names
            /// empty.
            /// </summary>
            public LockOwner(bool me)
            {
                if (me)
                {
                    this.MachineName = Environment.MachineName;
                    this.UserDomainName = Environment.UserDomainName;
                    this.UserName = Environment.UserName;
                }
                else
                {
                    this.MachineName = string.Empty;
                    this.UserDomainName = string.Empty;
                    this.UserName = string.Empty;
                }
            }

            [XmlAttribute("Machine")]
            [DefaultValue("")]
            public string MachineName { get; set; }

            [XmlAttribute("UserDomain")]
            [DefaultValue("")]
            public string UserDomainName { get; set; }

            [XmlAttribute("User")]
            [DefaultValue("")]
            public string UserName { get; set; }

            public bool Equals(LockOwner other)
            {
                return this.MachineName.Equals(other.MachineName) && this.UserDomainName.Equals(other.UserDomainName)
                       && this.UserName.Equals(other.UserName);
            }

            /// <summary>
            /// Each non-blank part is added in turn and the result is wrapped in parentheses: user
            /// "u", domain "D", machine "M" gives "User u (in domain D on machine  M)", and with no
            /// domain or machine it gives just "User u".
            /// </summary>
            public override string ToString()
            {
                var domain = string.Empty;
                if (!string.IsNullOrWhiteSpace(this.UserDomainName))
                {
                    domain += string.Format("in domain {0} ", this.UserDomainName);
                }

                if (!string.IsNullOrWhiteSpace(this.MachineName))
                {
                    domain += string.Format("on machine  {0}", this.MachineName);
                }

                if (!string.IsNullOrWhiteSpace(domain))
                {
                    domain = " (" + domain.Trim() + ")";
                }

                return string.Format("User {0}{1}", this.UserName, domain);
            }
        }

        [XmlAttribute("LastTouch")]
        public DateTime LastTouch { get; set; }

        [XmlAttribute("LockDate")]
        public DateTime LockDate { get; set; }

        [XmlAttribute("LockState")]
        [DefaultValue(ExternalLockState.Unkown)]
        public ExternalLockState LockState { get; set; }

        [XmlElement("Owner", Order = 0)]
        [DefaultValue(null)]
        public LockOwner Owner { get; set; }

        [XmlAttribute("InstanceId")]
        [DefaultValue("")]
        public string StorageInstanceId { get; set; }

        /// <summary>
        /// Can be assigned only once, and never to null. Setting it also copies the holder's
        /// InstanceId into StorageInstanceId, which ties the lock to that storage.
        /// </summary>
        internal MemoryStorage.PackageHolder StoragePackage
        {
            get
            {
                return this._storagePackage;
            }

            set
            {
                if (this._storagePackage != null)
                {
                    throw new InvalidOperationException("It is not allowed to move the lock to another storage.");
                }

                if (value == null)
                {
                    throw new ArgumentNullException("Storage of a lock mast not be reset");
                }
                else
                {
                    this.StorageInstanceId = value.InstanceId;
                    this._storagePackage = value;
                }
            }
        }

        /// <summary>
        /// Compares state, instance id, LockDate and owner. LastTouch is left out, so two copies
        /// that differ only in their latest touch count as equal.
        /// </summary>
        public bool Equals(MemoryStorageLock other)
        {
            if (!this.LockState.Equals(other.LockState))
            {
                return false;
            }

            if (!this.StorageInstanceId.Equals(other.StorageInstanceId))
            {
                return false;
            }

            if (!this.LockDate.Equals(other.LockDate))
            {
                return false;
            }

            if (!this.Owner.Equals(other.Owner))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// On the first call the holder is attached through StoragePackage. After that, a holder
        /// with a different InstanceId is refused before anything changes.
        /// </summary>
        internal void ApplyLock(MemoryStorage.PackageHolder storagePackage)
        {
            if (this.StoragePackage == null)
            {
                this.StoragePackage = storagePackage;
            }

            if (storagePackage.InstanceId != this.StorageInstanceId)
            {
                throw new InvalidOperationException("It is not allowed to move the lock to another storage.");
            }

            this.LastTouch = DateTime.UtcNow;
            // The holder receives the lock with its new LastTouch; what it does with it is decided
            // there.
            this.StoragePackage.UpdateLockObject(this);
        }

        /// <summary>
        /// The lock can be taken when it is Unlocked or Unkown, or when it has gone stale.
        /// Otherwise the current user must already own it on the same storage instance.
        /// </summary>
        internal bool CanGetLockShared(MemoryStorage.PackageHolder storagePackage)
        {
            if (this.LockState == ExternalLockState.Unlocked)
            {
                return true;
            }

            if (this.LockState == ExternalLockState.Unkown)
            {
                return true;
            }

            // Stale check: a LastTouch more than LockTimeout in the past frees the lock, whoever
            // owns it.
            if (this.LastTouch < DateTime.UtcNow - LockTimeout)
            {
                return true;
            }

            var me = new LockOwner(true);
            if (!this.Owner.Equals(me))
            {
                return false;
            }

            if (storagePackage.InstanceId != this.StorageInstanceId)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// True only for a shared lock owned by the current identity on this storage instance and
        /// touched within the last LockTimeout.
        /// </summary>
        internal bool DoIHaveAValidSharedLock(MemoryStorage.PackageHolder storagePackage)
        {
            if (!this.IsMyLock(storagePackage))
            {
                return false;
            }

            if (this.LockState != ExternalLockState.LockedShared)
            {
                return false;
            }

            if (this.LastTouch + LockTimeout < DateTime.UtcNow)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Unlike Equals, this ignores LockDate and LastTouch, so a re-read lock that was only
        /// touched or re-dated still counts as the same lock.
        /// </summary>
        internal bool IsLockContinuation(MemoryStorageLock oldLock)
        {
            if (!this.LockState.Equals(oldLock.LockState))
            {
                return false;
            }

            if (!this.StorageInstanceId.Equals(oldLock.StorageInstanceId))
            {
                return false;
            }

            if (!this.Owner.Equals(oldLock.Owner))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The instance id is checked first; only then is the owner compared with an identity built
        /// from the current environment.
        /// </summary>
        internal bool IsMyLock(MemoryStorage.PackageHolder storagePackage)
        {
            if (this.StorageInstanceId != storagePackage.InstanceId)
            {
                return false;
            }

            var me = new LockOwner(true);
            return this.Owner.Equals(me);
        }

        /// <summary>
        /// Any exception from ApplyLock is swallowed. Only LastTouch is restored, and false is
        /// returned, so a caller must check the result.
        /// </summary>
        internal bool RefreshLock(MemoryStorage.PackageHolder storagePackage)
        {
            var oldLastTouch = this.LastTouch;
            try
            {
                this.ApplyLock(storagePackage);
            }
            catch
            {
                this.LastTouch = oldLastTouch;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both setters also make the current identity the Owner. The new state is not saved until
        /// ApplyLock runs.
        /// </summary>
        internal void SetToSharedLock()
        {
            this.LockState = ExternalLockState.LockedShared;
            this.Owner = new LockOwner(true);
        }

        internal void SetToUnlocked()
        {
            this.LockState = ExternalLockState.Unlocked;
            this.Owner = new LockOwner(true);
        }
    }
}
