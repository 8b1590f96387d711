/*
 * Copies the embedded firmware resource, whose name is built from the namespace, ".FW." and
 * FWVersionInfo.fwFileName, into a new temporary file in 32 KB chunks and returns that file's
 * path; nothing here deletes the file afterwards.
 */
using System;
using System.IO;
using System.Reflection;

namespace SelvaVik
{
    public static class FWImageUtils
    {
        public static string ExtractFWImage()
        {
            // write the embedded FW image to a tmp file for use in OAD update
            string fwImagePath = Path.GetTempFileName();
            Assembly assembly = Assembly.GetExecutingAssembly();

            string nameSpaceName = "SelvaVik";
            string resFullName = nameSpaceName + ".FW." + SelvaVik.FW.FWVersionInfo.fwFileName;
            Console.WriteLine("assembly.FullName = " + assembly.FullName);

            // A resource name that is not found gives back null, and the first Read call then
            // throws.
            Stream resourceStream = assembly.GetManifestResourceStream(resFullName);

            FileStream imageFile = File.Open(fwImagePath, FileMode.Create);

            byte[] buffer = new byte[32768];
            int bytesRead = 1;

            while (bytesRead > 0)
            {
                bytesRead = resourceStream.Read(buffer, 0, buffer.Length);

                if (bytesRead <= 0)
                    break;

                imageFile.Write(buffer, 0, bytesRead);
            }

            resourceStream.Dispose();
            imageFile.Dispose();

            return fwImagePath;
        }
    }
}
