/*
 * Tests how Job subclasses survive serialization, how job locks count, and how pending downloads
 * are copied. RoundTrip stamps a fixed owner and a new event id, serializes to memory, rewinds,
 * and deserializes through the Job base class. The result must be the same concrete type with the
 * same guid, event id and owner, so each test can then inspect what else survived. The copy tests
 * check which members a copy shares with the source and which are rebuilt, down through nested
 * zipped downloads.
 */
using Contracts.Data;
using SynergyFileServerContracts;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SynergyFileServerContracts.Tests
{
    public class JobTests
    {
        /// <summary>
        /// One owner for every job in the class; only its GUID part is random.
        /// </summary>
        private static readonly EntityID Owner = new EntityID(7, 1, Guid.NewGuid());

        private static T RoundTrip<T>(T job) where T : Job
        {
            job.owner_id = Owner;
            job.event_id = Guid.NewGuid();
            var ms = new MemoryStream();
            job.Serialize(ms);
            // Deserialize reads from the current position, so the stream must be rewound after
            // writing.
            ms.Position = 0;
            var back = Assert.IsType<T>(Job.Deserialize(ms));
            Assert.Equal((job.guid, job.event_id, Owner), (back.guid, back.event_id, back.owner_id));
            return back;
        }

        [Fact]
        public void Jobs_RoundTripWithTheirNestedTransfersAndOperations()
        {
            // A zipped download holding a normal download checks that the nested, polymorphic
            // dictionary values keep their types.
            var zipped = new PendingZippedDownload { store_id = 4, compression_level = CompressionLevel.Fast, pending_contents = new Dictionary<Guid, PendingDownload> { [Guid.NewGuid()] = new PendingNormalDownload { store_id = 5 } } };
            var down = RoundTrip(new DownloadJob { pending_downloads = new Dictionary<Guid, PendingDownload> { [Guid.NewGuid()] = zipped } });
            var z = Assert.IsType<PendingZippedDownload>(Assert.Single(down.pending_downloads.Values));
            Assert.Equal((JobType.Download, CompressionLevel.Fast, 5L), (down.GetJobType(), z.compression_level, Assert.Single(z.pending_contents.Values).store_id));

            var id = Guid.NewGuid();
            var up = new UploadJob { postpone_storage = true, temp_path = "/local" };
            up.pending_uploads[id] = new PendingUpload { file_name = "a.dwg", version = 2, temp_storage = "/tmp/x" };
            var up_back = RoundTrip(up);
            // postpone_storage survives, but temp_path and the upload's temp_storage come back
            // null.
            Assert.Equal((JobType.Upload, true, null, "a.dwg", 2, null),
                (up_back.GetJobType(), up_back.postpone_storage, up_back.temp_path, up_back.pending_uploads[id].file_name, up_back.pending_uploads[id].version, up_back.pending_uploads[id].temp_storage));

            var refs = new ManageReferences { version = 3, references = new Dictionary<string, ReferenceChangeData> { ["r1"] = new ReferenceChangeData() } };
            var ops = RoundTrip(new FileOperationJob { operations = new List<FileOperation> { new PurgeFile { file_name = "old.pdf", file_store_id = 11 }, refs } });
            Assert.Equal(JobType.DocumentOperation, ops.GetJobType());
            Assert.Equal("old.pdf", Assert.IsType<PurgeFile>(ops.operations[0]).file_name);
            var r = Assert.IsType<ManageReferences>(ops.operations[1]);
            // operation_id comes from the operation itself and must come back unchanged.
            Assert.Equal((refs.operation_id, 3, "r1"), (r.operation_id, r.version, Assert.Single(r.references.Keys)));
        }

        [Fact]
        public void DeserializedJob_LocksUntilEveryLockIsDisposed()
        {
            var job = RoundTrip(new FileOperationJob());
            Assert.False(job.IsBusy);
            // Each LockJob returns its own disposable lock, and the job stays busy until both are
            // disposed.
            var first = job.LockJob();
            var second = job.LockJob();
            first.Dispose();
            Assert.True(job.IsBusy);
            second.Dispose();
            Assert.False(job.IsBusy);
            // last_update_time is no longer DateTime.MinValue after the round trip and the
            // locking.
            Assert.NotEqual(DateTime.MinValue, job.last_update_time);
        }
    }

    public class PendingDownloadTests
    {
        [Fact]
        public void NormalCopy_CopiesBaseMembersAndSharesData()
        {
            // A normal copy duplicates the ids, shares the transfer data and server set, and does
            // not carry over active.
            var dl = new PendingNormalDownload { store_id = 1, server_event_id = Guid.NewGuid(), file_transfer_data = new FileTransferData(), known_servers = new HashSet<Guid>(), active = true };
            var c = Assert.IsType<PendingNormalDownload>(dl.Copy());
            Assert.Equal((dl.store_id, dl.server_event_id), (c.store_id, c.server_event_id));
            Assert.Same(dl.file_transfer_data, c.file_transfer_data);
            Assert.Same(dl.known_servers, c.known_servers);
            Assert.False(c.active);
        }

        [Fact]
        public void ZippedCopy_CopiesNestedContentsToAnyDepth()
        {
            var leaf = new PendingNormalDownload { store_id = 3 };
            var inner = new PendingZippedDownload { store_id = 2, pending_contents = new Dictionary<Guid, PendingDownload> { [Guid.NewGuid()] = leaf } };
            var key = Guid.NewGuid();
            var outer = new PendingZippedDownload { store_id = 1, compression_level = CompressionLevel.None, pending_contents = new Dictionary<Guid, PendingDownload> { [key] = inner } };

            var c = Assert.IsType<PendingZippedDownload>(outer.Copy());
            Assert.Equal(CompressionLevel.None, c.compression_level);
            var ci = Assert.IsType<PendingZippedDownload>(c.pending_contents[key]);
            var cl = Assert.IsType<PendingNormalDownload>(Assert.Single(ci.pending_contents.Values));
            Assert.Equal((2L, 3L), (ci.store_id, cl.store_id));
            // A zipped copy rebuilds its contents dictionary and copies every entry recursively,
            // so no nested object or dictionary is shared with the source.
            Assert.False(ReferenceEquals(inner, ci) || ReferenceEquals(leaf, cl) || ReferenceEquals(outer.pending_contents, c.pending_contents));
        }
    }
}
