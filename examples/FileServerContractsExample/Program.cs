// Example: signs a file with a new server key pair, as a data-mining job service would, and checks
// the signature the way a client does, with the public key alone.
using Contracts.ServiceContracts;
using SynergyFileServerContracts;
using System;
using System.IO;
using System.Security.Cryptography;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: FileServerContractsExample <file>");
            return 2;
        }
        var data = File.ReadAllBytes(args[0]);
        using (var rsa = new RSACryptoServiceProvider(2048))
        {
            ServerEncryptionHelper.Initialise(rsa.ExportCspBlob(true));
        }
        var alg = ServerEncryptionHelper.GetJobServiceHashAlgorithm(ServiceType.DataMining);
        ServerEncryptionHelper.Sign(data, alg, out var signature);
        Console.WriteLine(alg + " signature: " + Convert.ToBase64String(signature));
        Console.WriteLine("Valid with the public key: " + ServerEncryptionHelper.VerifySignature(data, signature, ServerEncryptionHelper.PublicKey, alg));
        return 0;
    }
}
