/*
 * Unpacks every entry of a zip archive into a directory, streaming each file's bytes out of
 * SharpZipLib's ZipInputStream. The caller chooses whether existing files are replaced and whether
 * the folder structure stored in entry names is recreated or flattened into the target directory.
 * Entries whose resolved directory would fall outside the target are skipped.
 */
namespace NetID
{
    using System;
    using System.IO;
    using System.Windows.Forms;
    using ICSharpCode.SharpZipLib.Zip;

    namespace operations
    {

        public class ModulesOperation
        {

            /// <summary>
            /// Takes a zip file and dumps all of its contents to a location.
            /// </summary>
            /// <param name="zipFileName">The zip file to extract from</param>
            /// <param name="extractLocation">The directory you wish to extract to</param>
            public void extractAllFromZipFile(string zipFileName, string extractLocation, bool overWrite, bool createFolders)
            {

                //Add trailing slash if it's not been supplied, otherwise the paths will be wrong
                if (extractLocation == "")
                    extractLocation = Directory.GetCurrentDirectory();
                if (!extractLocation.EndsWith("\\"))
                    extractLocation += "\\";

                // The resolved absolute form of the target, used as the prefix that every entry's
                // directory must start with.
                string fullExtractLocation = Path.GetFullPath(extractLocation.Replace('\\', Path.DirectorySeparatorChar));

                ZipInputStream s = new ZipInputStream(File.OpenRead(zipFileName));
                try
                {
                    ZipEntry theEntry;

                    while ((theEntry = s.GetNextEntry()) != null)
                    {
                        string directoryName = "";
                        string entryFileName = theEntry.Name;

                        // When createFolders is false, directoryName stays empty, so every file
                        // lands directly in the extract location, and files with the same name
                        // from different folders collide under the overWrite rule.
                        if (createFolders && entryFileName != "")
                            directoryName = Path.GetDirectoryName(entryFileName) + "\\";

                        string fileName = Path.GetFileName(entryFileName);

                        //skip entries whose path leads outside the extract location
                        string fullDirectory = Path.GetFullPath((extractLocation + directoryName).Replace('\\', Path.DirectorySeparatorChar));
                        if (!fullDirectory.EndsWith("\\"))
                            fullDirectory += "\\";
                        // A case-insensitive prefix test on the normalized path: with target
                        // C:\out\, an entry named ..\x\a.txt resolves to C:\x\, which does not
                        // start with C:\out\, so that entry is skipped.
                        if (!fullDirectory.StartsWith(fullExtractLocation, StringComparison.OrdinalIgnoreCase))
                            continue;

                        //create the directory if it doesnt exist
                        Directory.CreateDirectory(extractLocation + directoryName);

                        // extract file
                        if (fileName != "")
                        {
                            // Writes when the file is missing, or when it exists and overWrite is
                            // true; an existing file with overWrite false is left untouched.
                            if ((File.Exists(extractLocation + directoryName + fileName) && overWrite == true) || (!File.Exists(extractLocation + directoryName + fileName)))
                            {
                                FileStream streamWriter = File.Create(extractLocation + directoryName + fileName);
                                int size = 2048;
                                byte[] data = new byte[size];

                                try
                                {
                                    while (true)
                                    {
                                        // Read returns 0 at the end of the current entry, which
                                        // ends the copy; each pass moves at most 2048 bytes.
                                        size = s.Read(data, 0, data.Length);
                                        if (size > 0)
                                            streamWriter.Write(data, 0, size);
                                        else
                                            break;

                                    }
                                }
                                finally
                                {
                                    streamWriter.Close();
                                }
                            }
                        }

                    }
                }
                finally
                {
                    s.Close();
                }
            }

        }
    }
}
