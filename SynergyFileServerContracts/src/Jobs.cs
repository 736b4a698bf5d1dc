using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Contracts;
using Contracts.Data;
using Contracts.ServiceContracts;

namespace SynergyFileServerContracts
{
    /// <summary>
    /// Base class for all File Server jobs
    /// A job is a unit of work that the Service controls execution of - for example a file transfer.
    /// </summary>
    [DataContract]
    [KnownType(typeof(DownloadJob))]
    [KnownType(typeof(UploadJob))]
    [KnownType(typeof(FileOperationJob))]
    public abstract class Job
    {
        /// <summary>
        /// The unique ID of the job
        /// </summary>
        [DataMember]
        public Guid guid = Guid.NewGuid();

        /// <summary>
        /// The client that owns the job
        /// </summary>
        [DataMember]
        public EntityID owner_id;

        /// <summary>
        /// The server event that triggered the job
        /// </summary>
        [DataMember]
        public Guid event_id;

        /// <summary>
        /// The time that the job was last queued. The m_last_update_time value will be equal to this time
        /// when the job execution begins.
        /// </summary>
        public DateTime queue_time = DateTime.MinValue;

        /// <summary>
        /// The time of the last update to the job - this can be stored with limited accuracy in sql so the order of jobs is NOT garenteed precisely.
        /// </summary>
        public DateTime last_update_time = DateTime.MinValue;

        /// <summary>
        /// Synchronisation lock that is dedicated to this job.
        /// </summary>
        private object _lock_object = new object();

        /// <summary>
        /// Indicates that the job is cancelled so execution should cease.
        /// </summary>
        private volatile bool _cancel;

        /// <summary>
        /// Indicates that the job is running - this flag is synchronised by the queue lock
        /// </summary>
        public volatile bool running;

        /// <summary>
        /// The list of job locks acquired for this job
        /// </summary>
        private List<JobLock> _locks = new List<JobLock>();

        /// <summary>
        /// Get a lock object that can be used to lock the job.
        /// The lock object does not get serialized.
        /// </summary>
        public object Lock { get { return _lock_object; } set { _lock_object = value; } }

        /// <summary>
        /// Cancel the current job - any subsequent logic should be designed to cancel the operation.
        /// </summary>
        public void Cancel()
        {
            _cancel = true;
        }

        /// <summary>
        /// Return true if the job has been cancelled and work should be aborted.
        /// </summary>
        /// <returns>True if the job has been cancelled and operation should be aborted</returns>
        public bool IsCancelled()
        {
            return _cancel;
        }

        /// <summary>
        /// Deserialize a job from a stream
        /// </summary>
        /// <param name="st">The stream</param>
        /// <returns>The created job</returns>
        public static Job Deserialize(Stream st)
        {
            // The serializer is typed as the base Job. Only subclasses listed in KnownType on Job
            // can be read, so a new job type must be added there.
            var serializer = new DataContractSerializer(typeof(Job));
            Job j = serializer.ReadObject(st) as Job;

            // This hooks up job locks etc.
            j.AfterDeserialize();
            // Lock and _locks are not data members, and DataContractSerializer runs no
            // constructors or field initialisers. They are null until AfterDeserialize runs.
            return j;
        }

        /// <summary>
        /// Call after deserialization - used to set individual jobs and hook up job locks etc
        /// </summary>
        public void AfterDeserialize()
        {
            // This must run before LockJob or IsBusy on a deserialized job. queue_time,
            // last_update_time, running and the cancel flag are not restored and keep their type
            // defaults.
            Lock = new object();
            _locks = new List<JobLock>();
        }

        /// <summary>
        /// Serialize the job to to a stream
        /// </summary>
        /// <param name="st">Stream to write to</param>
        public void Serialize(Stream st)
        {
            // Writing as Job records the concrete subclass, so Deserialize can recreate it.
            var serializer = new DataContractSerializer(typeof(Job));
            serializer.WriteObject(st, this);
        }

        /// <summary>
        /// Lock the job and prevent it being closed until the returned lock object is released.
        /// There may be multiple locks for a single job.
        /// </summary>
        public JobLock LockJob()
        {
            lock (_lock_object)
            {
                // Each call adds a separate lock. The job stays busy until every returned lock is
                // disposed.
                JobLock jl = new JobLock(this);
                _locks.Add(jl);
                return jl;
            }
        }

        /// <summary>
        /// Release a lock to the job.
        /// </summary>
        /// <param name="jl">The lock to release</param>
        internal void ReleaseLock(JobLock jl)
        {
            lock (_lock_object)
            {
                // Record that the job is not busy
                last_update_time = DateTime.UtcNow;

                // Removal is by reference. Releasing a lock that is no longer in the list leaves
                // the list unchanged.
                _locks.Remove(jl);
            }
        }

        /// <summary>
        /// Return true if the job is busy - locked.
        /// </summary>
        public bool IsBusy
        {
            get
            {
                lock (_lock_object)
                {
                    // The job counts as busy while at least one JobLock is outstanding.
                    return _locks.Any();
                }
            }
        }

        /// <summary>
        /// Accessor for the job type of the job.
        /// </summary>
        public abstract JobType GetJobType();
    }

    /// <summary>
    /// Job Lock object to informs its parent job that locks need to be tracked.
    /// Disposing removes the lock from the job.
    /// </summary>
    public class JobLock : IDisposable
    {
        /// <summary>
        /// The parent Job
        /// </summary>
        private Job _j;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="j">The parent job</param>
        public JobLock(Job j)
        {
            _j = j;
        }

        /// <summary>
        /// Removes the lock
        /// </summary>
        public void Dispose()
        {
            // Dispose only once. _j is cleared afterwards, so a second call would throw
            // NullReferenceException.
            _j.ReleaseLock(this);
            _j = null;
        }
    }

    /// <summary>
    /// Contains a list of pending file operations
    /// </summary>
    [DataContract]
    public class FileOperationJob : Job
    {
        /// <summary>
        /// The list of file operations
        /// </summary>
        [DataMember]
        public List<FileOperation> operations;

        /// <summary>
        /// Accessor for the job type of the job.
        /// </summary>
        public override JobType GetJobType()
        {
            return JobType.DocumentOperation;
        }
    }
}
