/*
 * Stand-in for PackageUtility.exe, as the transport manager runs it:
 *   PackageUtility.exe -manifest -overwrite=always -r -received "PACKAGE" "FOLDER"
 * It opens the package (a zip) and writes its manifest.txt entry to FOLDER + "\manifest.txt",
 * joined exactly as the caller joins it, replacing an old one. A zip without a manifest, or a file
 * that is not a zip, leaves nothing written. Under Mono that name is one literal file beside the
 * folder, which the caller's removal of the folder does not take away, so an old one is removed
 * first, as a fresh folder would have none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace PackageUtility
{
    static class Program
    {
        static int Main(string[] args)
        {
            List<string> paths = args.Where(a => !a.StartsWith("-")).ToList();
            if (paths.Count < 2)
            {
                Console.Error.WriteLine("usage: PackageUtility -manifest -overwrite=always -r -received PACKAGE FOLDER");
                return 2;
            }
            string target = paths[paths.Count - 1] + @"\manifest.txt";
            if (File.Exists(target))
                File.Delete(target);
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(paths[paths.Count - 2]))
                {
                    ZipArchiveEntry manifest = zip.Entries.FirstOrDefault(e => e.FullName.Equals("manifest.txt", StringComparison.OrdinalIgnoreCase));
                    if (manifest == null)
                        return 1;
                    manifest.ExtractToFile(target, true);
                }
            }
            catch (InvalidDataException)
            {
                return 1;
            }
            return 0;
        }
    }
}
