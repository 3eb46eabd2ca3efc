/*
 * Acts as a bootstrapper for an MSI package that sits in the same folder as the executable. It
 * either copies that folder's files somewhere else, or works out an msiexec command line, runs it
 * and returns msiexec's exit code. To build the command, it reads the product code and two
 * versions from setup.ini and asks msi.dll whether the product is installed machine-wide and at
 * which version. From that it chooses a fresh install, a reinstall-based upgrade or a refusal. The
 * command line is written to a log file in the temp folder before msiexec starts.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Diagnostics;
using System.Reflection;
using System.IO;

namespace Setup
{
    class Program
    {
        /// <summary>
        /// Main treats only LOCAL and DEFAULT as installed; ADVERTISED and REMOVED share the value
        /// 1.
        /// </summary>
        enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,	// component disabled
            INSTALLSTATE_BADCONFIG = -6,	// configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5,	// installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4,	// run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3,	// return buffer overflow
            INSTALLSTATE_INVALIDARG = -2,	// invalid function argument
            INSTALLSTATE_UNKNOWN = -1,	// unrecognized product or feature
            INSTALLSTATE_BROKEN = 0,	// broken
            INSTALLSTATE_ADVERTISED = 1,	// advertised feature
            INSTALLSTATE_REMOVED = 1,	// component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2,	// uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3,	// installed on local drive
            INSTALLSTATE_SOURCE = 4,	// run from source, CD or net
            INSTALLSTATE_DEFAULT = 5,	// use default, local or source
        }

        /// <summary>
        /// Main passes the product code from the first line of setup.ini.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern INSTALLSTATE MsiQueryProductState(
            [MarshalAs(UnmanagedType.LPWStr)] string szProduct);

        /// <summary>
        /// Main only queries the MACHINE context.
        /// </summary>
        enum MSIINSTALLCONTEXT
        {
            MSIINSTALLCONTEXT_FIRSTVISIBLE = 0,
            MSIINSTALLCONTEXT_NONE = 0,
            MSIINSTALLCONTEXT_USERMANAGED = 1,
            MSIINSTALLCONTEXT_USERUNMANAGED = 2,
            MSIINSTALLCONTEXT_MACHINE = 4,
            MSIINSTALLCONTEXT_ALL = 7,
            MSIINSTALLCONTEXT_ALLUSERMANAGED = 8,
        }

        /// <summary>
        /// Writes the property into lpValue; pcchValue carries the buffer capacity in characters in
        /// and the value length out, and a return of 0 means success.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        private static extern int MsiGetProductInfoEx(
            [MarshalAs(UnmanagedType.LPWStr)] string szProductCode,
            [MarshalAs(UnmanagedType.LPWStr)] string szUserSid,
            MSIINSTALLCONTEXT dwContext,
            [MarshalAs(UnmanagedType.LPWStr)] string szProperty,
            [MarshalAs(UnmanagedType.LPWStr)] StringBuilder lpValue,
            ref Int32 pcchValue);

        /// <summary>
        /// Returns 0 after extraction, 1 for a missing /xd target or a declined upgrade, 2 when a
        /// newer version is installed, and otherwise msiexec's exit code.
        /// </summary>
        static int Main(string[] args)
        {
            // The MSI files and setup.ini are read from this folder, and msiexec is started with
            // it as its working directory.
            string sourceDirectory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            // The same path receives the command line at launch and msiexec's verbose log through
            // /l*v.
            string logFileName = Path.Combine(Path.GetTempPath(), "PostSharp 2.0 Setup.log");

            // Parse command-line arguments.
            StringBuilder msiExtraParams = new StringBuilder();
            bool quiet = false;
            // Once "-" is seen, every later argument is forwarded to msiexec, so switches after it
            // are not parsed here.
            bool collectingMsiExtraParams = false;
            // In raw mode the upgrade logic is skipped and only the forwarded arguments reach
            // msiexec.
            bool rawParams = false;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                if (collectingMsiExtraParams)
                {
                    if (msiExtraParams.Length > 0)
                    {
                        msiExtraParams.Append(' ');
                    }

                    // Arguments containing spaces are re-quoted because the OS has already split
                    // them; for example, INSTALLDIR=C:\My Dir is forwarded as "INSTALLDIR=C:\My
                    // Dir".
                    if (arg.Contains(" "))
                    {
                        msiExtraParams.Append('\"');
                        msiExtraParams.Append(arg);
                        msiExtraParams.Append('\"');
                    }
                    else
                    {
                        msiExtraParams.Append(arg);
                    }
                }
                else
                {
                    // Matching ignores case, and unrecognised switches are skipped silently.
                    switch (arg.ToLowerInvariant())
                    {
                        case "-":
                            collectingMsiExtraParams = true;
                            break;

                        case "/x":
                            {
                                // GetTempFileName creates an empty file under a unique name;
                                // CopyFiles deletes that file and creates a directory at the same
                                // path.
                                string temporaryDirectory = Path.GetTempFileName();
                                CopyFiles(sourceDirectory, temporaryDirectory);
                                // Explorer opens rooted at the copied folder, and the program
                                // exits without running msiexec.
                                Process.Start("explorer.exe", "/n /root,\"" + temporaryDirectory + "\"");
                                return 0;
                            }

                        case "/xd":
                            // /xd needs a following target argument; when it is the last argument,
                            // the program returns 1.
                            if (i == args.Length - 1)
                            {
                                return 1; // Bad parameters
                            }

                            // Returns at once, so any arguments after the target are ignored.
                            CopyFiles(sourceDirectory, args[i + 1]);
                            return 0;

                        case "/q":
                            quiet = true;
                            break;

                        case "/raw":
                            rawParams = true;
                            break;
                    }
                }
            }

            // Run msiexec
            string msiExecParams;

            // Without a "-" argument, msiexec receives an empty argument string here, with no
            // package, quiet switch or log.
            if (rawParams)
            {
                msiExecParams = msiExtraParams.ToString();
            }
            else
            {
                // IntPtr.Size is 4 in a 32-bit process, so the package follows the bitness of this
                // process rather than that of the OS.
                string msiFileName = Path.Combine(sourceDirectory,
                    IntPtr.Size == 4 ? "PostSharp-x86.msi" : "PostSharp-x64.msi");

                // A fresh install is the default; only the upgrade branch replaces it.
                string modeFlag = "/i";

                // Is an upgrade required?
                string[] parameters = File.ReadAllLines(Path.Combine(sourceDirectory, "setup.ini"));
                string productCode = parameters[0];

                Version currentSetupVersion = new Version(parameters[1]);
                Version currentProductVersion = new Version(parameters[2]);

                // Any state other than LOCAL or DEFAULT, such as absent or unknown, falls through
                // to a plain /i install.
                INSTALLSTATE state = MsiQueryProductState(productCode);
                if (state == INSTALLSTATE.INSTALLSTATE_DEFAULT
                    || state == INSTALLSTATE.INSTALLSTATE_LOCAL)
                {
                    Int32 length = 32;
                    StringBuilder stringBuilder = new StringBuilder(32);
                    int result = MsiGetProductInfoEx(productCode, null, MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE,
                        "VersionString", stringBuilder, ref length);
                    // If the query fails, no versions are compared and the plain install proceeds.
                    if ( result == 0 )
                    {
                        Version machineInstalledVersion = new Version(stringBuilder.ToString());
                        // The builder is emptied and reused, together with length as left by the
                        // first call.
                        stringBuilder.Length = 0;
                        result = MsiGetProductInfoEx(productCode, null, MSIINSTALLCONTEXT.MSIINSTALLCONTEXT_MACHINE,
                                "VersionString", stringBuilder, ref length);

                        Version machineInstalledSetupVersion;
                        if ( result == 0 )
                        {
                            machineInstalledSetupVersion = new Version(stringBuilder.ToString());
                        }
                        else
                        {
                            // This value appears only in the message boxes.
                            machineInstalledSetupVersion = machineInstalledVersion;
                        }

                        if (machineInstalledVersion != currentSetupVersion)
                        {
                            if (machineInstalledVersion < currentSetupVersion)
                            {
                                // We should upgrade.
                                if (!quiet)
                                {
                                    // Cancel returns 1 without running msiexec; in quiet mode the
                                    // upgrade proceeds without asking.
                                    if (MessageBox.Show(
                                        String.Format("Do you want to upgrade PostSharp {0} to version {1}?",
                                        machineInstalledSetupVersion,
                                        currentProductVersion),
                                        "PostSharp 2.0 Setup Program",
                                        MessageBoxButtons.OKCancel,
                                        MessageBoxIcon.Question,
                                        MessageBoxDefaultButton.Button1) != DialogResult.OK)
                                    {
                                        return 1;
                                    }
                                }

                                // /f reinstalls; o replaces missing or older files, m and u
                                // rewrite machine and user registry data, s redoes shortcuts, and
                                // v runs from source and recaches the package.
                                modeFlag = "/fvomus";                                                                
                            }
                            else if ( machineInstalledVersion > currentSetupVersion )
                            {
                                // Installed version is higher.
                                if (!quiet)
                                {
                                    MessageBox.Show(
                                        String.Format("The current setup program is for PostSharp {1}, but the more recent PostSharp {0} is already installed on your machine.",
                                        machineInstalledSetupVersion,
                                        currentProductVersion),
                                        "PostSharp 2.0 Setup Program",
                                        MessageBoxButtons.OK,
                                        MessageBoxIcon.Error);
                                }

                                // In quiet mode this exit code is the only sign that a newer
                                // version blocked the install.
                                return 2;
                            }
                        }
                    }
                }

                // Build the complete set of parameters.
                msiExecParams = String.Format("{0} \"{1}\" ", modeFlag, msiFileName);
                if (quiet)
                {
                    msiExecParams += " /quiet";
                }
                msiExecParams += String.Format(" /l*v \"{0}\"", logFileName);

                if (msiExtraParams.Length > 0)
                {
                    // Forwarded arguments go last, after the generated switches.
                    msiExecParams += " " + msiExtraParams;
                }
            }

            // msiexec is taken from the system folder rather than found through the search path.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe"),
                Arguments = msiExecParams,
                UseShellExecute = false,
                WorkingDirectory = sourceDirectory,
            };

            // Overwrites any earlier log with the command line before msiexec starts.
            File.WriteAllText(logFileName, String.Format("Starting: \"{0}\" {1}", startInfo.FileName, startInfo.Arguments));
            Process process = Process.Start(startInfo);
            // Blocks until msiexec finishes, so its exit code becomes this program's exit code.
            process.WaitForExit();

            return process.ExitCode;
        }

        /// <summary>
        /// Copies only the top-level files, overwriting existing ones; a file at the target path is
        /// deleted first so that the directory can be created.
        /// </summary>
        private static void CopyFiles(string sourceDirectory, string targetDirectory)
        {
            if (File.Exists(targetDirectory))
            {
                File.Delete(targetDirectory);
            }
            Directory.CreateDirectory(targetDirectory);

            foreach (string fileName in Directory.GetFiles(sourceDirectory))
            {
                File.Copy(fileName, Path.Combine(targetDirectory, Path.GetFileName(fileName)), true);
            }
        }
    }
}
