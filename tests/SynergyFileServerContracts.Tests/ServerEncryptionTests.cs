/*
 * Checks that ServerEncryptionHelper signs and verifies with the hash chosen for each service
 * type, and that CreateServerStream does its key exchange and then encrypts traffic both ways.
 * They also check that it refuses an oversized key-exchange length and that Initialise accepts a
 * good key pair after a bad one. The static constructor loads one 2048-bit pair before any test
 * runs. The Initialise test works in its own application domain so that its 1024-bit pair cannot
 * replace the shared one.
 */
using Contracts.ServiceContracts;
using SynergyFileServerContracts;
using System;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;
using Alg = SynergyFileServerContracts.ServerEncryptionHelper.HashAlgorithmType;

namespace SynergyFileServerContracts.Tests
{
    public class ServerEncryptionTests
    {
        // The helper keeps one key pair per process: every test here loads the same one.
        static ServerEncryptionTests()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                // ExportCspBlob(true) includes the private parameters, which Sign needs; the other
                // tests only use the public half.
                ServerEncryptionHelper.Initialise(rsa.ExportCspBlob(true));
            }
        }

        [Theory]
        [InlineData(ServiceType.FileServer, Alg.SHA1, Alg.SHA256)]
        [InlineData(ServiceType.DataMining, Alg.SHA256, Alg.SHA1)]
        public void SignVerify_UsesTheServiceTypesHash(ServiceType service, Alg expected, Alg other)
        {
            var data = Encoding.UTF8.GetBytes("metadata");
            var alg = ServerEncryptionHelper.GetJobServiceHashAlgorithm(service);
            Assert.Equal(expected, alg);
            ServerEncryptionHelper.Sign(data, alg, out var sig);
            Assert.True(ServerEncryptionHelper.VerifySignature(data, sig, ServerEncryptionHelper.PublicKey, alg));
            Assert.True(ServerEncryptionHelper.VerifySignature(data, sig, alg));
            Assert.False(ServerEncryptionHelper.VerifySignature(data, sig, ServerEncryptionHelper.PublicKey, other));
            // One changed letter must fail verification, so the signature depends on content and
            // not just length.
            Assert.False(ServerEncryptionHelper.VerifySignature(Encoding.UTF8.GetBytes("metadatA"), sig, ServerEncryptionHelper.PublicKey, alg));
        }

        [Fact]
        public async Task CreateServerStream_KeyExchangeThenEncryptedBothWays()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Server: answers "reply:" + everything the client sent, then "reply:" again after a flush.
                var server = Task.Run(() =>
                {
                    using (var s = ServerEncryptionHelper.CreateServerStream(new NetworkStream(listener.AcceptSocket(), true), true))
                    {
                        var reply = Encoding.UTF8.GetBytes("reply:" + new StreamReader(s).ReadToEnd());
                        s.Write(reply, 0, reply.Length);
                        s.Flush();
                        // Writing "reply:" again after a flush must continue the same cipher
                        // stream, since the client decrypts everything in one TransformFinalBlock
                        // call.
                        s.Write(reply, 0, 6);
                        s.Flush();
                    }
                });
                using (var client = new TcpClient())
                using (var aes = new RijndaelManaged { BlockSize = 128, KeySize = 256 })
                {
                    // The timeout keeps the test from hanging if the server never answers.
                    client.ReceiveTimeout = 10000;
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    var net = client.GetStream();
                    var br = new BinaryReader(net);
                    // The server opens by sending its public key blob, prefixed with an Int32
                    // length.
                    var public_key = br.ReadBytes(br.ReadInt32());

                    // Session parameters: block size, IV length, IV, key length, key; RSA-OAEP to the server key.
                    var w = new BinaryWriter(new MemoryStream());
                    w.Write(aes.BlockSize); w.Write(aes.IV.Length); w.Write(aes.IV); w.Write(aes.Key.Length); w.Write(aes.Key);
                    byte[] sealed_params;
                    using (var rsa = new RSACryptoServiceProvider())
                    {
                        rsa.ImportCspBlob(public_key);
                        // With a 128-bit block and a 256-bit key the parameters are 4+4+16+4+32 =
                        // 60 bytes, well inside what 2048-bit RSA-OAEP can seal.
                        sealed_params = rsa.Encrypt(((MemoryStream)w.BaseStream).ToArray(), true);
                    }
                    var bw = new BinaryWriter(net);
                    bw.Write(sealed_params.Length);
                    bw.Write(sealed_params);
                    var msg = Encoding.UTF8.GetBytes("hello server");
                    // The message follows the sealed parameters directly, with no length prefix,
                    // encrypted and padded as one final block.
                    bw.Write(aes.CreateEncryptor().TransformFinalBlock(msg, 0, msg.Length));
                    bw.Flush();
                    // Closing only the send side ends the server's read while the reply can still
                    // arrive.
                    client.Client.Shutdown(SocketShutdown.Send);

                    var raw = new MemoryStream();
                    // CopyTo returns when the server disposes its stream and closes the socket.
                    net.CopyTo(raw);
                    await server;
                    // The plaintext must not appear on the wire.
                    Assert.DoesNotContain("reply", Encoding.UTF8.GetString(raw.ToArray()));
                    // The same key and IV decrypt the server's reply, so the session parameters
                    // serve both directions.
                    var plain = aes.CreateDecryptor().TransformFinalBlock(raw.ToArray(), 0, (int)raw.Length);
                    Assert.Equal("reply:hello serverreply:", Encoding.UTF8.GetString(plain));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void CreateServerStream_RefusesAKeyExchangeLongerThanTheKey()
        {
            var bytes = new MemoryStream();
            // This length prefix has only its own four bytes behind it and must be refused with
            // InvalidDataException.
            new BinaryWriter(bytes).Write(int.MaxValue - 64);
            bytes.Position = 0;
            Assert.Throws<InvalidDataException>(() => ServerEncryptionHelper.CreateServerStream(bytes));
        }

        [Fact]
        public void Initialise_AfterAFailedImport_TakesTheNextKeyPair()
        {
            // The key pair is held per process, so this runs in a new application domain.
            var domain = AppDomain.CreateDomain("initialise", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // DoCallBack runs the static method inside the new domain, and the result comes
                // back through GetData.
                domain.DoCallBack(FailedImport.ThenInitialise);
                Assert.Equal(true, domain.GetData("key pair taken"));
            }
            finally
            {
                // Unloading discards the key pair that domain loaded.
                AppDomain.Unload(domain);
            }
        }
    }

    static class FailedImport
    {
        public static void ThenInitialise()
        {
            // Three bytes are not a valid key blob; the exception is swallowed so that only the
            // next Initialise is judged.
            try { ServerEncryptionHelper.Initialise(new byte[] { 1, 2, 3 }); } catch (Exception) { }
            using (var rsa = new RSACryptoServiceProvider(1024))
            {
                ServerEncryptionHelper.Initialise(rsa.ExportCspBlob(true));
                // Comparing the exported public blob with PublicKey shows that the second pair was
                // taken despite the earlier failure.
                AppDomain.CurrentDomain.SetData("key pair taken", rsa.ExportCspBlob(false).SequenceEqual(ServerEncryptionHelper.PublicKey));
            }
        }
    }
}
