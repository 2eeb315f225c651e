/*
 * Registers a sparse package from an appx path, using the file's folder as the external location
 * for its content, or removes the packages found for a package family name. Main picks the mode
 * from the arguments and turns the boolean result into exit code 0 or 1. Both paths start an
 * asynchronous PackageManager operation and block on a ManualResetEvent that the operation's
 * Completed handler sets. They then read the operation's Status to decide the outcome. Problems
 * are printed to the console, and caught exceptions also count as failure.
 */
using System;
using System.Linq;
using System.Threading;
using Windows.Management.Deployment;
using Windows.Foundation;
using System.IO;
using Windows.ApplicationModel;
using System.Security.Policy;


namespace CopyFilenamesPkgRegister
{
    class Program
    {
        static int Main(string[] args)
        {
            // Removal needs exactly two arguments. Any other count with "-remove" falls through to
            // the usage text and returns 1.
            if (args.Length == 2 && args[0] == "-remove")
            {
                return removeSparsePackage(args[1]) ? 0 : 1;
            }

            // The inequality check stops a lone "-remove" from being treated as a package path.
            if (args.Length == 1 && args[0] != "-remove")
            {
                return registerSparsePackage(args[0]) ? 0 : 1;
            }

            Console.WriteLine("Usage:");
            Console.WriteLine("  CopyFilenamesPkgRegister <appx-path>");
            Console.WriteLine("  CopyFilenamesPkgRegister -remove <package-family-name>");
            return 1;
        }

        private static bool registerSparsePackage(string sparsePkgPath)
        {
            // Resolving to a full path lets relative arguments work and gives the absolute path
            // the Uri constructors below require. The folder holding the appx becomes the external
            // location, falling back to the path itself when there is no parent directory.
            sparsePkgPath = Path.GetFullPath(sparsePkgPath);
            string installLocation = Path.GetDirectoryName(sparsePkgPath) ?? sparsePkgPath;

            Console.WriteLine("sparsePkgPath=" + sparsePkgPath);
            Console.WriteLine("installLocation=" + installLocation);

            if (!File.Exists(sparsePkgPath))
            {
                Console.WriteLine("Error: File not found: " + sparsePkgPath);
                return false;
            }

            try
            {
                // A malformed path makes these constructors throw, which the catch below reports
                // as a failed registration.
                Uri externalUri = new Uri(installLocation);
                Uri packageUri = new Uri(sparsePkgPath);

                PackageManager packageManager = new PackageManager();
                AddPackageOptions addOptions = new AddPackageOptions
                {
                    ExternalLocationUri = externalUri
                };

                var deploymentOperation = packageManager.AddPackageByUriAsync(packageUri, addOptions);

                // The event starts unsignaled, so the WaitOne below has no timeout and blocks
                // until the Completed handler fires.
                ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
                deploymentOperation.Completed = (depProgress, status) =>
                {
                    // Signal the main thread that the operation has finished.
                    opCompletedEvent.Set();
                };

                Console.WriteLine("Installing package {0}", sparsePkgPath);
                Console.WriteLine("Waiting for package registration to complete...");

                // Wait for completion.
                opCompletedEvent.WaitOne();

                // Once the wait returns, Status is read to pick the outcome. On Error, GetResults
                // supplies the deployment's detailed error text alongside the error code.
                if (deploymentOperation.Status == AsyncStatus.Error)
                {
                    var deploymentResult = deploymentOperation.GetResults();
                    Console.WriteLine("Installation Error: {0}", deploymentOperation.ErrorCode);
                    Console.WriteLine("Detailed Error Text: {0}", deploymentResult.ErrorText);
                    return false;
                }
                else if (deploymentOperation.Status == AsyncStatus.Canceled)
                {
                    Console.WriteLine("Package Registration Canceled");
                    return false;
                }
                else if (deploymentOperation.Status == AsyncStatus.Completed)
                {
                    Console.WriteLine("Package Registration succeeded!");
                    return true;
                }
                else
                {
                    // Any status other than Error, Canceled or Completed is treated as a failure.
                    Console.WriteLine("Installation status unknown");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Registration failed: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the matching packages one at a time and stops at the first that fails, so later
        /// packages are not attempted.
        /// </summary>
        private static bool removeSparsePackage(string packageFamilyName)
        {
            Console.WriteLine("Removing packages for family: {0}", packageFamilyName);

            try
            {
                PackageManager packageManager = new PackageManager();

                // Find packages for the family name
                var packages = packageManager.FindPackagesForUser("", packageFamilyName).ToList();

                // Finding nothing counts as success, so running removal twice still exits with 0.
                if (packages.Count == 0)
                {
                    Console.WriteLine("No packages found for family: {0}", packageFamilyName);
                    return true;
                }

                foreach (var package in packages)
                {
                    Console.WriteLine("Removing: {0}", package.Id.FullName);
                    
                    // Each package gets a new unsignaled event, so a signal from an earlier
                    // removal cannot release this wait early.
                    ManualResetEvent opCompletedEvent = new ManualResetEvent(false);
                    var deploymentOperation = packageManager.RemovePackageAsync(package.Id.FullName);
                    deploymentOperation.Completed = (depProgress, status) =>
                    {
                        opCompletedEvent.Set();
                    };

                    // Blocking here keeps removals strictly sequential.
                    opCompletedEvent.WaitOne();

                    if (deploymentOperation.Status == AsyncStatus.Error)
                    {
                        var deploymentResult = deploymentOperation.GetResults();
                        Console.WriteLine("Removal Error: {0}", deploymentOperation.ErrorCode);
                        Console.WriteLine("Detailed Error Text: {0}", deploymentResult.ErrorText);
                        return false;
                    }
                    else if (deploymentOperation.Status == AsyncStatus.Completed)
                    {
                        Console.WriteLine("Package removed successfully: {0}", package.Id.FullName);
                    }
                    else
                    {
                        // A canceled removal lands here, is reported as unknown and fails the
                        // whole run.
                        Console.WriteLine("Removal status unknown for: {0}", package.Id.FullName);
                        return false;
                    }
                }

                // Reached only when every found package reported Completed.
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine("Removal failed: {0}", ex.Message);
                return false;
            }
        }
    }
}
