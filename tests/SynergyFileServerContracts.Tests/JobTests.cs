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
        private static readonly EntityID Owner = new EntityID(7, 1, Guid.NewGuid());

        private static T RoundTrip<T>(T job) where T : Job
        {
            job.owner_id = Owner;
            job.event_id = Guid.NewGuid();
            var ms = new MemoryStream();
            job.Serialize(ms);
            ms.Position = 0;
            var back = Assert.IsType<T>(Job.Deserialize(ms));
            Assert.Equal(job.guid, back.guid);
            Assert.Equal(job.event_id, back.event_id);
            Assert.Equal(Owner, back.owner_id);
            return back;
        }

        [Fact]
        public void DownloadJob_RoundTripsNestedDownloads()
        {
            var normal = new PendingNormalDownload { store_id = 3, known_servers = new HashSet<Guid> { Guid.NewGuid() } };
            var zipped = new PendingZippedDownload { store_id = 4, compression_level = CompressionLevel.Fast, pending_contents = new Dictionary<Guid, PendingDownload> { [Guid.NewGuid()] = new PendingNormalDownload { store_id = 5 } } };
            var back = RoundTrip(new DownloadJob { pending_downloads = new Dictionary<Guid, PendingDownload> { [Guid.NewGuid()] = normal, [Guid.NewGuid()] = zipped } });
            Assert.Equal(JobType.Download, back.GetJobType());
            var n = Assert.IsType<PendingNormalDownload>(back.pending_downloads.Values.First(d => d.store_id == 3));
            Assert.Equal(normal.known_servers, n.known_servers);
            var z = Assert.IsType<PendingZippedDownload>(back.pending_downloads.Values.First(d => d.store_id == 4));
            Assert.Equal(CompressionLevel.Fast, z.compression_level);
            Assert.Equal(5, Assert.Single(z.pending_contents.Values).store_id);
        }

        [Fact]
        public void UploadJob_RoundTripsPendingUploads()
        {
            var id = Guid.NewGuid();
            var job = new UploadJob { postpone_storage = true, temp_path = "/local" };
            job.pending_uploads[id] = new PendingUpload { file_name = "a.dwg", version = 2, file_id = new EntityID(9, 0, Guid.NewGuid()), temp_storage = "/tmp/x" };
            var back = RoundTrip(job);
            var up = back.pending_uploads[id];
            Assert.Equal((JobType.Upload, true, DataTransferMode.Zipped, null, "a.dwg", 2, job.pending_uploads[id].file_id, null),
                (back.GetJobType(), back.postpone_storage, back.transfer_mode, back.temp_path, up.file_name, up.version, up.file_id, up.temp_storage));
        }

        [Fact]
        public void FileOperationJob_RoundTripsOperations()
        {
            var op = new PurgeFile { file_name = "old.pdf", file_store_id = 11 };
            var back = RoundTrip(new FileOperationJob { operations = new List<FileOperation> { op } });
            Assert.Equal(JobType.DocumentOperation, back.GetJobType());
            var b = Assert.IsType<PurgeFile>(Assert.Single(back.operations));
            Assert.Equal((op.operation_id, "old.pdf", 11L), (b.operation_id, b.file_name, b.file_store_id));
        }

        [Fact]
        public void DeserializedJob_LocksUntilEveryLockIsDisposed()
        {
            var job = RoundTrip(new FileOperationJob());
            Assert.False(job.IsBusy);
            var first = job.LockJob();
            var second = job.LockJob();
            first.Dispose();
            Assert.True(job.IsBusy);
            second.Dispose();
            Assert.False(job.IsBusy);
            Assert.NotEqual(DateTime.MinValue, job.last_update_time);
        }
    }

    public class PendingDownloadTests
    {
        [Fact]
        public void NormalCopy_CopiesBaseMembersAndSharesData()
        {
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
            Assert.False(ReferenceEquals(inner, ci) || ReferenceEquals(leaf, cl) || ReferenceEquals(outer.pending_contents, c.pending_contents));
        }
    }
}
