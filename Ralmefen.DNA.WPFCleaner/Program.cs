/*
 * Deletes the per-user "Ralmefen Security" folder under local application data, reporting progress
 * to the console and to the Windows Application event log under the "Ralmefen Auth" source. If the
 * folder is absent, it logs that and exits early. Otherwise it deletes the top-level files, then
 * the files in Logs, one at a time; a failure is reported and the loop moves on. Finally it
 * removes the whole folder recursively.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Ralmefen.DNA.WPFCleaner
{
    class Program
    {
        static void Main(string[] args)
        {
            // Each event log write opens its own EventLog and disposes it straight away; every
            // entry uses event ID 101 and category 1.
            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Ralmefen Auth";
                eventLog.WriteEntry("Before base", EventLogEntryType.Information, 101, 1);
            }

            using (EventLog eventLog = new EventLog("Application"))
            {
                eventLog.Source = "Ralmefen Auth";
                eventLog.WriteEntry("Clearning database...", EventLogEntryType.Information, 101, 1);
            }
            Console.WriteLine("Clearning database...");


            // First get the directory
            string directoryName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralmefen Security");

            // Delete it if it exists
            if (Directory.Exists(directoryName) == false)
            {
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = "Ralmefen Auth";
                    eventLog.WriteEntry("No directory found for clean", EventLogEntryType.Information, 101, 1);
                }
                Console.WriteLine("No directory found for clean");
                // Returning here keeps the file loops and deletes below from running against a
                // missing folder.
                return;
            }

            foreach(string s in Directory.GetFiles(directoryName))
            {
                Console.WriteLine("Deleting " + s + "...");

                try
                {
                    // A failed delete is caught, so the remaining files are still tried; the error
                    // goes to both the event log and the console.
                    File.Delete(s);
                }
                catch (Exception ex)
                {
                    using (EventLog eventLog = new EventLog("Application"))
                    {
                        eventLog.Source = "Ralmefen Auth";
                        eventLog.WriteEntry("Delete failed " + s + " : " + ex.Message, EventLogEntryType.Error, 101, 1);
                    }
                    Console.WriteLine("Delete failed " + s + " : " + ex.Message);
                }
            }

            Console.WriteLine("Clearning logs...");
            string logDirectory = Path.Combine(directoryName, "Logs");
            if (Directory.Exists(logDirectory))
            {
                foreach (string s in Directory.GetFiles(logDirectory))
                {
                    Console.WriteLine("Deleting " + s + "...");

                    try
                    {
                        File.Delete(s);
                    }
                    catch (Exception ex)
                    {
                        // Unlike the top-level loop, failures here are written only to the
                        // console.
                        Console.WriteLine("Delete failed " + s + " : " + ex.Message);
                    }
                }
                // This non-recursive delete throws if any log file survived the loop or a
                // subfolder exists, and that exception is not caught.
                Directory.Delete(logDirectory);
            }

            // Recursive, so the app's other subfolders (FaceImages, the face photos) go too; a file
            // whose delete failed above still makes this throw.
            Directory.Delete(directoryName, true);

            // Reached only when the recursive delete above succeeds.
            Console.WriteLine("Clean completed");
        }
    }
}
