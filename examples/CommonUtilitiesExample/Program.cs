// Example: zips a folder with the product's zip helper, then lists what the archive holds.
using Common.Utilities;
using System;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: CommonUtilitiesExample <folder> <out.zip>");
            return 2;
        }
        Zipper.CompressDirectory(args[1], args[0]);
        foreach (var name in Zipper.GetFilesList(args[1]))
        {
            Console.WriteLine(name);
        }
        return 0;
    }
}
