/*
 * Copies plate definition files from the one folder beside the executable whose name contains
 * "Plates" into a fixed shared Plates folder. Before copying, it saves any files already in that
 * folder into a new time-stamped backup folder. Main picks the source folder, then
 * CheckDirectories tests each folder with a scratch file and decides, sometimes by asking the
 * user, whether a backup will be made. BackupPlates and InstallPlates then copy top-level files,
 * reusing the static fileName, destFile and allFiles fields. All of these steps add to shared
 * error counters, which Main reads at the end to print its summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PlateInstaller
{
    class Program
    {
        /// <summary>
        /// The stamp "MMddyy_HHmmss" is always 13 characters, so with its leading backslash the
        /// last 14 characters of this path are the per-run folder. Every Substring(0, Length - 14)
        /// below relies on this to print the parent BackupPlates folder. Example:
        /// "...\BackupPlates\031524_144509" prints as "...\BackupPlates". The HH is a 24-hour clock.
        /// </summary>
        static string backupPath = @"C:\Users\Public\Documents\Taldarix\SonoLab\BackupPlates\" + (DateTime.Now.ToString("MMddyy_HHmmss"));
        /// <summary>
        /// Destination for installed files and also the source of the backup, so it is checked, and
        /// created if needed, before the backup folder.
        /// </summary>
        static string targetPath = @"C:\Users\Public\Documents\Taldarix\SonoLab\Plates";
        /// <summary>
        /// Set in Main from the single matching folder before CheckDirectories runs;
        /// CheckDirectoryPerms and InstallPlates read it.
        /// </summary>
        static string installerPath;
        /// <summary>
        /// Scratch fields shared by BackupPlates and InstallPlates; each loop iteration overwrites
        /// them, so their values only mean something within the current iteration.
        /// </summary>
        static string fileName;
        static string destFile;
        static string[] allFiles;

        /// <summary>
        /// Counts files whose backup copy failed; each such failure also increments
        /// securityErrorCount or ioErrorCount, so one file is counted twice across the counters.
        /// </summary>
        static int backupErrorCount = 0;
        static int securityErrorCount = 0;
        static int ioErrorCount = 0;

        /// <summary>
        /// Starts true; CheckDirectories clears it when the target is empty or when the user agrees
        /// to go on without a usable backup folder, and Main then skips BackupPlates and the backup
        /// line of the report.
        /// </summary>
        static bool backup = true;

        /// <summary>
        /// Only "y" or "Y" counts as consent, so an empty line, or null from a closed input stream,
        /// aborts.
        /// </summary>
        static string abortCheck;

        /// <summary>
        /// Because the search is recursive, this returns true if the target holds anything at all,
        /// including files in subfolders or empty subfolders.
        /// </summary>
        static bool BackupRequired()
        {
            if (Directory.EnumerateFileSystemEntries(targetPath, "*", SearchOption.AllDirectories).Any())
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Proves read and write access by creating a scratch file, writing one byte, reading it
        /// back and deleting it. An UnauthorizedAccessException or IOException, such as from a
        /// missing folder, yields false; other exception types are not caught here.
        /// </summary>
        static bool CheckDirectoryPerms(string directory)
        {
            string filePath = directory + @"\tempFile.tmp";

            try
            {
                // A leftover scratch file would make FileMode.CreateNew throw IOException, so it
                // is removed first.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }


                using (FileStream testFileCreation = new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite))
                {
                    testFileCreation.WriteByte(0xff);
                }

                File.ReadAllBytes(filePath);
                File.Delete(filePath);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: installer folder, then target, then the backup folder only
        /// when the target has content. Returns false to abort. Returning true with backup cleared
        /// means install without backing up.
        /// </summary>
        static bool CheckDirectories()
        {
            //check that user has read+write perms for installer directory
            if (!(CheckDirectoryPerms(installerPath)))
            {
                securityErrorCount++;
                return false;
            }

            //check that target directory exists; try to create one if not
            if (!(Directory.Exists(targetPath)))
            {
                // The target must exist before BackupRequired enumerates it, since enumerating a
                // missing folder throws.
                try
                {
                    Directory.CreateDirectory(targetPath);
                }
                catch (UnauthorizedAccessException)
                {
                    Console.WriteLine("\nCould not find or create target directory: " + targetPath);
                    securityErrorCount++;
                    return false;
                }
                catch (IOException)
                {
                    Console.WriteLine("\nCould not find or create target directory: " + targetPath);
                    ioErrorCount++;
                    return false;
                }
            }

            //check that user has read+write perms for target directory
            if (!(CheckDirectoryPerms(targetPath)))
            {
                securityErrorCount++;
                return false;
            }

            //check that backup directory exists (and we can write to it); try to create backup directory if not
            if (BackupRequired())
            {
                // The stamp includes seconds, so this folder normally does not exist yet; if it
                // does, it is reused, and same-named files already in it make File.Copy fail in
                // BackupPlates.
                if (!(Directory.Exists(backupPath)))
                {
                    try
                    {
                        Directory.CreateDirectory(backupPath);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        Console.WriteLine("\nCould not find or create directory to back up Plate Definition files: \n" + backupPath.Substring(0, backupPath.Length - 14));
                        Console.WriteLine("\nIf you proceed, existing plate files may be overwritten");
                        Console.WriteLine("\nEnter 'y' to proceed, or any other input to abort: ");
                        abortCheck = Console.ReadLine();
                        // Consent still increments the error counter, so Main prints the
                        // permissions warning at the end.
                        if (abortCheck == "y" || abortCheck == "Y")
                        {
                            securityErrorCount++;
                            backup = false;
                            return true;
                        }
                        else
                        {
                            securityErrorCount++;
                            return false;
                        }
                    }
                    catch (IOException)
                    {
                        Console.WriteLine("\nCould not find or create directory to back up plate files: \n" + backupPath.Substring(0, backupPath.Length - 14));
                        Console.WriteLine("\nIf you proceed, existing plate files may be overwritten");
                        Console.WriteLine("\nEnter 'y' to proceed, or any other input to abort: ");
                        abortCheck = Console.ReadLine();
                        if (abortCheck == "y" || abortCheck == "Y")
                        {
                            ioErrorCount++;
                            backup = false;
                            return true;
                        }
                        else
                        {
                            ioErrorCount++;
                            return false;
                        }
                    }
                }

                // Reached both when the backup folder already existed and when it was just
                // created.
                if (!(CheckDirectoryPerms(backupPath)))
                {
                    Console.WriteLine("\nYou do not appear to have read+write access to: \n" + backupPath.Substring(0, backupPath.Length - 14));
                    Console.WriteLine("\nIf you proceed, existing plate files may be overwritten");
                    Console.WriteLine("\nEnter 'y' to proceed, or any other input to abort: ");
                    abortCheck = Console.ReadLine();
                    if (abortCheck == "y" || abortCheck == "Y")
                    {
                        securityErrorCount++;
                        backup = false;
                        return true;
                    }
                    else
                    {
                        securityErrorCount++;
                        return false;
                    }
                }
            }
            else
            {
                // An empty target needs no backup, so no backup folder is created and the final
                // report omits the backup line.
                backup = false;
            }
   
            return true;
        }

        /// <summary>
        /// Copies the target's top-level files into the backup folder without overwriting. A failed
        /// copy is reported and counted but does not stop the loop, and that target file is still
        /// overwritten afterwards by InstallPlates.
        /// </summary>
        static void BackupPlates()
        {
            allFiles = Directory.GetFiles(targetPath);

            foreach (string file in allFiles)
            {
                fileName = Path.GetFileName(file);
                destFile = Path.Combine(backupPath, fileName);
                try
                {
                    File.Copy(file, destFile);
                }
                catch (UnauthorizedAccessException)
                {
                    Console.WriteLine("\nCould not back up file " + fileName);
                    securityErrorCount++;
                    backupErrorCount++;
                }
                catch (IOException)
                {
                    Console.WriteLine("\nCould not back up file " + fileName);
                    ioErrorCount++;
                    backupErrorCount++;
                }
            }
        }

        /// <summary>
        /// Copies every top-level file from the installer folder into the target, overwriting
        /// same-named files; subfolders are not copied. Per-file failures are counted and the loop
        /// continues with the next file.
        /// </summary>
        static void InstallPlates()
        {
            allFiles = Directory.GetFiles(installerPath);

            foreach(string file in allFiles)
            {
                fileName = Path.GetFileName(file);
                destFile = Path.Combine(targetPath, fileName);
                try
                {
                    File.Copy(file, destFile, true);
                }
                catch (UnauthorizedAccessException)
                {
                    Console.WriteLine("\nCould not install file " + fileName);
                    securityErrorCount++;
                }
                catch (IOException)
                {
                    Console.WriteLine("\nCould not install file " + fileName);
                    ioErrorCount++;
                }
            }
        }


        /// <summary>
        /// Example: an executable beside folders "Plates" and "OldPlates" gets two matches for
        /// "*Plates*", so nothing is installed until one is renamed or removed.
        /// </summary>
        static void Main(string[] args)
        {
            Console.WriteLine("***** TALDARIX PLATE DEFINITION FILE INSTALLER APPLICATION - V2.0 *****");

            //search the directory the executable is run from for the "Plates" directory containing the installable plate files
            string[] installerFolders = Directory.GetDirectories(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "*Plates*");
            if (installerFolders.Length > 1) //if there are >1 directories containing "Plates" in their name, cannot determine which to install from
            {
                Console.WriteLine("\nMultiple \"Plates\" folders found in application folder, \ncannot determine which folder to install from. \n" +
                                  "Please remove or rename invalid \"Plates\" folder.");
            }
            else if (installerFolders.Length == 0)  //if there are no directories containing "Plates" in their name, cannot install anything!
            {
                Console.WriteLine("\nNo \"Plates\" folder found in application folder, \ncannot find plate definitions to be installed!");
            }
            else
            {
                // Exactly one match exists here, and it becomes the source for both the permission
                // check and the installation.
                installerPath = installerFolders[0];
                if (CheckDirectories()) //if all directories exist or can be successfully created, proceed with installation
                {
                    // Backup runs before installation because InstallPlates overwrites same-named
                    // target files.
                    if (backup)  //attempt to copy existing target files to backup directory if it is required
                    {
                        BackupPlates();
                    }
                    InstallPlates(); //carry out installation of new plate files

                    //report plate installation status
                    Console.WriteLine("\nOperation completed. Plate Definition files installed to: \n" + targetPath);
                    if (backup)
                    {
                        Console.WriteLine("\nExisting Plate Definition files backed up to: \n" + backupPath);
                    }
                }
                else //error handling for directory access/creation
                {
                    Console.WriteLine("\nOperation aborted.");
                }

                // Runs even after an abort, because CheckDirectories can increment the counters
                // without any copying taking place.
                if (backupErrorCount != 0)
                {
                    Console.WriteLine("\n" + backupErrorCount + " files could not be backed up, and may have been overwritten.");
                }
                if (securityErrorCount != 0)
                {
                    Console.WriteLine("\nSome files may not have been installed or backed up because you do not \nhave read+write permissions for all necessary files and folders:\n" + installerPath + "\n" + targetPath + "\n" + backupPath.Substring(0, backupPath.Length-14));
                }
                if (ioErrorCount != 0)
                {
                    Console.WriteLine("Unspecified errors occured in read/write operations.");
                }
            }
            Console.WriteLine("\nPress any key to exit...");
            // Keeps the console open until a key is pressed, so the summary stays visible on every
            // path, including the early exits for zero or multiple source folders.
            Console.ReadKey();
        }
    }
}
