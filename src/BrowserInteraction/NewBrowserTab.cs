/*
 * Opens an address in a browser, but only if it parses as an absolute http or https address. It
 * first hands the address to Process.Start so the OS default handler opens it. If that throws, it
 * looks for msedge.exe under the Program Files Edge folders and starts it directly. Every path
 * logs through the given Logger and returns a short status text for the caller.
 */
using RenreZo.Controller;
using RenreZo.NFCReader;
using PCSC;
using PCSC.Iso7816;

using System.Diagnostics;

namespace RenreZo.BrowserInteraction
{
    public class NewBrowserTab : IBrowserInteractor
    {
        public string OpenURL(string url, Logger logger)
        {
            System.Uri webAddress;
            if (!TryGetWebAddress(url, out webAddress))
            {
                logger.AddReaderEvent("Address is not an http or https web address, so it was not opened", "Browser control", true);
                return "not opening address as it is not a web address";
            }

            url = webAddress.AbsoluteUri;

            try
            {
                // This only works if the runtime lets Process.Start hand a URL to the shell. Any
                // exception falls through to the direct launch below.
                Process.Start(url);
                logger.AddReaderEvent("Opened new browser tab via OS call", "Browser control", true);
                return "opening browser tab";
            }
            catch (System.Exception ex)
            {
                logger.AddReaderEvent($"Error opening default browser: {ex.Message}, now trying to open specifically with Microsoft Edge", "Browser control", true);
                logger.AddReaderEvent(ex.ToString(), "Browser control", true);
                
                // Errors from the folder search or from the second launch end in the inner catch,
                // so the method still returns a status text instead of throwing.
                try
                {
                    string edgePath = FindEdgeExecutablePath();
                    if (!string.IsNullOrEmpty(edgePath))
                    {
                        // Wrapping the address in double quotes keeps it as one command-line
                        // argument. Any double quote inside it is first turned into %22 so it
                        // cannot close that wrapping early.
                        string quotedUrl = "\"" + (url ?? "").Replace("\"", "%22") + "\"";
                        // With UseShellExecute off, the executable itself is started with the
                        // quoted address as its argument.
                        Process.Start(new ProcessStartInfo(edgePath, quotedUrl) { UseShellExecute = false });
                        logger.AddReaderEvent("Opened new browser tab via direct call to MS Edge", "Browser control", true);
                        return "error opening default browser, but opened tab in Edge";
                    }
                    else
                    {
                        logger.AddReaderEvent("Could not find Microsoft Edge executable path", "Browser control", true);
                        return "error opening default browser, and could not find Edge";
                    }
                }
                catch (System.Exception edgeEx)
                {
                    logger.AddReaderEvent($"Also error opening Edge browser specifically: {edgeEx.Message}", "Browser control", true);
                    logger.AddReaderEvent(edgeEx.ToString(), "Browser control", true);
                    return "but error opening browser tab - please check your default browser";
                }
            }
        }

        /// <summary>
        /// Accepts only absolute http or https addresses for opening in the browser
        /// </summary>
        private static bool TryGetWebAddress(string url, out System.Uri webAddress)
        {
            return System.Uri.TryCreate(url, System.UriKind.Absolute, out webAddress)
                && (webAddress.Scheme == System.Uri.UriSchemeHttp || webAddress.Scheme == System.Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Attempts to find the Microsoft Edge executable path on the system
        /// </summary>
        private string FindEdgeExecutablePath()
        {
            // In a 32-bit process on 64-bit Windows, this special folder resolves to the x86 one,
            // so both searches can look in the same place.
            string edgeAppFolderPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles),
                "Microsoft", "Edge", "Application");
            
            if (System.IO.Directory.Exists(edgeAppFolderPath))
            {
                // Subfolders are tried in the order the file system returns them, and the first
                // one holding msedge.exe wins, whatever its name.
                var versionFolders = System.IO.Directory.GetDirectories(edgeAppFolderPath);
                foreach (var folder in versionFolders)
                {
                    string edgeExe = System.IO.Path.Combine(folder, "msedge.exe");
                    if (System.IO.File.Exists(edgeExe))
                    {
                        return edgeExe;
                    }
                }
            }

            string edgeX86AppFolderPath = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFilesX86),
                "Microsoft", "Edge", "Application");
            
            if (System.IO.Directory.Exists(edgeX86AppFolderPath))
            {
                var versionFolders = System.IO.Directory.GetDirectories(edgeX86AppFolderPath);
                foreach (var folder in versionFolders)
                {
                    string edgeExe = System.IO.Path.Combine(folder, "msedge.exe");
                    if (System.IO.File.Exists(edgeExe))
                    {
                        return edgeExe;
                    }
                }
            }

            // Null tells OpenURL that nothing was found, and it reports that without attempting a
            // launch.
            return null;
        }
    }
}
