/*
 * Installs or reinstalls the client's background services on macOS. Install first asks a running
 * user agent and system daemon to stop through their named CFMessagePorts. It then unloads and
 * deletes their launchd plists and kills leftover processes through a series of elevated shell
 * commands. Next it copies the app bundle into the support folder, moves the agent and daemon
 * executables into the bundle's MacOS folder, writes launchd plists from embedded resources, and
 * makes sure a machine certificate and the logging config exist. Finally it loads and starts the
 * daemon and opens the app. RunProcessWithOutputRedirect runs a tool with this process's rights
 * and returns its standard output, while ExecuteBashScriptElevated runs a shell line through macOS
 * Authorization Services.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using CoreFoundation;

using Foundation;

using static BelvoVik.Tac.ClientServices.Mac.Core.CommonProperties;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
    using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands;
    using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.SystemDaemon;
    using BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands.UserAgent;

    using Security;

    /// <summary>
    /// Установка и управление TCS.
    /// </summary>
    internal static class Installer
    {
        /// <summary>
        /// Идентификатор сообщения, отправляемого в порт.
        /// </summary>
        private const int StopMessageId = 1;

        /// <summary>
        /// Имя системного порта UserAgent.
        /// </summary>
        private const string AgentSystemPortName = "com.belvovik.mactaccs.useragent.systemserver";

        /// <summary>
        /// Имя системного порта SystemDaemon.
        /// </summary>
        private const string SystemDaemonPortName = "com.belvovik.mactaccs.daemon.systemserver";

        /// <summary>
        /// Путь к plist-файлу UserAgent.
        /// </summary>
        private const string AgentPlistPath = UserAgentLaunchCtlPlistFilePath;

        /// <summary>
        /// Путь к plist-файлу SystemDaemon.
        /// </summary>
        private const string SystemDaemonPlistPath = SystemDaemonLaunchCtlPlistFilePath;

        /// <summary>
        /// Имя пакета программы.
        /// </summary>
        private const string MainExePackageName = PackageFileName;

        /// <summary>
        /// Путь к пакету в папке программ.
        /// </summary>
        private const string PackageDataFolderInProgramsName = "/Applications/" + PackageFileName;

        /// <summary>
        /// Папка с данными TCS.
        /// </summary>
        private const string FileDirectoryPath = UserAgentTargetFolder;

        /// <summary>
        /// Относительный путь к исполняемому файлу UserAgent в ресурсах пакета.
        /// </summary>
        private const string UserAgentResourceRelativePath = MainExePackageName + "/Contents/Resources/" + UserAgentProcessName;

        /// <summary>
        /// Относительный путь к исполняемому файлу SystemDaemon в ресурсах пакета.
        /// </summary>
        private const string SystemDaemonResourceRelativePath = MainExePackageName + "/Contents/Resources/" + SystemDaemonProcessName;

        /// <summary>
        /// Относительный путь к исполняемому файлу UserAgent.
        /// </summary>
        private const string UserAgentProcessRelativePath = MainExePackageName + "/Contents/MacOS/" + UserAgentProcessName;

        /// <summary>
        /// Относительный путь к исполняемому файлу SystemDaemon.
        /// </summary>
        private const string SystemDaemonProcessRelativePath = MainExePackageName + "/Contents/MacOS/" + SystemDaemonProcessName;

        /// <summary>
        /// UID пользователя (-2, если ещё не получен).
        /// </summary>
        private static int _currentUserId = -2;

        /// <summary>
        /// PID текущего процесса.
        /// </summary>
        private static int _currentProcessId = Process.GetCurrentProcess().Id;

        /// <summary>
        /// Получить PID процесса.
        /// </summary>
        /// <returns>PID.</returns>
        public static int GetCurrentProcessId()
        {
            // Returns the PID that the static field initializer read once, so every call gives the
            // same value without querying Process again.
            return _currentProcessId;
        }

        /// <summary>
        /// Получить UID пользователя.
        /// </summary>
        /// <returns>UID.</returns>
        public static int GetCurrentUserId()
        {
            // -2 means the UID has not been read yet. A successful read stores a value above -2,
            // so later calls return the cached UID without running id again. A failure returns -1
            // without storing it, so the next call tries again.
            if (_currentUserId > -2)
            {
                return _currentUserId;
            }

            try
            {
                // id -u prints the numeric UID of the user running this process, followed by a
                // newline, for example "501\n".
                var output = RunProcessWithOutputRedirect("/usr/bin/id", new[] { "-u" });
                // Empty output means id printed nothing or could not be launched, and the method
                // falls through to -1.
                if (!string.IsNullOrEmpty(output))
                {
                    // Trimming removes the newline, so "501\n" parses as 501 and is cached.
                    output = output.Trim().Trim(new[] { '\r', '\t', ' ' });
                    int uid;
                    if (int.TryParse(output, out uid))
                    {
                        _currentUserId = uid;
                        return uid;
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure to run id or read its output is only traced; the method then falls
                // through to -1.
                Tracer.DumpExceptionWithCallerInfo("Error during UID get.", e);
            }

            return -1;
        }

        /// <summary>
        /// Установить.
        /// </summary>
        /// <param name="args">Параметры установки.</param>
        public static void Install(string[] args)
        {
            Tracer.WriteLineWithCallerInfo("Enter.", TraceLevel.Verbose);
            string userId = string.Empty;
            // Only args[1] is read, and only to trace it. A null or one-element array leaves
            // userId empty, and args[0] and any later entries are ignored.
            if (args != null &&
                args.Length > 1)
            {
                userId = args[1];
            }

            Tracer.WriteLineWithCallerInfo("userId: \"" + userId + "\".", TraceLevel.Verbose);

            // Builds a unique folder for each run from a GUID in "N" format (32 hex digits, no
            // dashes). It is set as TMPDIR so tools started below put their temporary files there,
            // and the finally block deletes it with its contents.
            string tmpDirPath = "/private/tmp/BelvoVik/TCS/" + Guid.NewGuid().ToString("N");

            try
            {
                if (!Directory.Exists(tmpDirPath))
                {
                    Directory.CreateDirectory(tmpDirPath);
                }

                // Changes TMPDIR for this process and for every child process started after this
                // point.
                Environment.SetEnvironmentVariable("TMPDIR", tmpDirPath);
                Tracer.WriteLineWithCallerInfo("TMPDIR configured. path: \"" + tmpDirPath + "\".", TraceLevel.Verbose);

                //// Ставим флаг, что скрипт установки выполняется. Это вспомогательный флаг для работы UA.
                File.Delete("/tmp/belvovik-tcs-install.tmp");
                // CreateNew throws if the file already exists, which is why the old flag is
                // deleted first. The flag stays for the whole install and is removed in the
                // finally block; InstallerRunFlagFile names the same path.
                using (var flag = new FileStream("/tmp/belvovik-tcs-install.tmp", FileMode.CreateNew))
                {
                    flag.WriteByte((byte)'1');
                }

                int execRes = 0;

                // Each stop request has its own try, so a failure with the agent port still lets
                // the daemon be stopped and the rest of the install go on.
                try
                {
                    // CreateRemotePort returns null when no process has registered a local port
                    // with this name, which here means the agent is not listening.
                    var remotePort = CFMessagePort.CreateRemotePort(null, AgentSystemPortName);
                    Tracer.WriteLineWithCallerInfo("User agent system port created. Res: \"" + remotePort + "\".", TraceLevel.Verbose);
                    if (remotePort != null)
                    {
                        var msg = new StopUserAgentCommand();
                        msg.Stop = true;
                        using (var data = NSData.FromString(CommandHelper.SerializeCommand(msg)))
                        {
                            NSData res;
                            // The two 3s are the send and receive timeouts in seconds. The reply
                            // in res is not used; only the send status matters.
                            var sendStatus = remotePort.SendRequest(StopMessageId, data, 3, 3, new NSString(string.Empty), out res);
                            Tracer.WriteLineWithCallerInfo("User agent system port post done. Status: " + sendStatus + ".", TraceLevel.Verbose);

                            if (sendStatus == CFMessagePortSendRequestStatus.Success)
                            {
                                // Gives the agent a second to shut down after accepting the
                                // request, before launchctl and killall run against it.
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    else
                    {
                        Tracer.WriteLineWithCallerInfo("User agent system port is not open.", TraceLevel.Verbose);
                    }
                }
                catch (Exception e)
                {
                    Tracer.DumpExceptionWithCallerInfo("Error during user agent system port processing.", e);
                }

                try
                {
                    var remotePort = CFMessagePort.CreateRemotePort(null, SystemDaemonPortName);
                    Tracer.WriteLineWithCallerInfo("Daemon system port created. Res: \"" + remotePort + "\".", TraceLevel.Verbose);
                    if (remotePort != null)
                    {
                        var msg = new StopDaemonCommand();
                        msg.Stop = true;
                        // The daemon stop command carries the key from the temporary key file. If
                        // that file can't be read, ReadAllText throws, the catch below traces it,
                        // and no stop request is sent to the daemon.
                        msg.ServiceKey = File.ReadAllText(ServiceKeyPath);
                        using (var data = NSData.FromString(CommandHelper.SerializeCommand(msg)))
                        {
                            NSData res;
                            var sendStatus = remotePort.SendRequest(StopMessageId, data, 3, 3, new NSString(string.Empty), out res);
                            Tracer.WriteLineWithCallerInfo("Daemon system port post done. Status: " + sendStatus + ".", TraceLevel.Verbose);

                            if (sendStatus == CFMessagePortSendRequestStatus.Success)
                            {
                                Thread.Sleep(1000);
                            }
                        }
                    }
                    else
                    {
                        Tracer.WriteLineWithCallerInfo("Daemon system port is not open.", TraceLevel.Verbose);
                    }
                }
                catch (Exception e)
                {
                    Tracer.DumpExceptionWithCallerInfo("Error during daemon system port processing.", e);
                }

                // From here on, exit codes of the elevated commands are only traced and never
                // checked, so each step runs whether or not the previous one worked.
                execRes = 0;

                // The agent is unloaded in several ways: by label, by label with .plist appended,
                // and by plist path, both elevated and as this process. This removes it whichever
                // way it was loaded; variants that fail just trace a non-zero code.
                execRes = ExecuteBashScriptElevated("launchctl stop com.belvovik.launchd.tcs-userd");
                Tracer.WriteLineWithCallerInfo("After agent stop. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl remove com.belvovik.launchd.tcs-userd");
                Tracer.WriteLineWithCallerInfo("After agent remove. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl unload -w com.belvovik.launchd.tcs-userd");
                Tracer.WriteLineWithCallerInfo("After agent unload. Exit code: " + execRes + ".", TraceLevel.Verbose);
                bool execResult;
                // Runs launchctl directly with this process's rights and waits up to 5 seconds.
                // execResult is true only if it exited within that time; otherwise the process
                // object is disposed without killing it.
                using (var unloadProcess = Process.Start(
                    new ProcessStartInfo("/bin/launchctl", "unload -w /Library/LaunchAgents/com.belvovik.launchd.tcs-userd.plist")
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }))
                {
                    execResult = unloadProcess.WaitForExit(5 * 1000);
                }
                Tracer.WriteLineWithCallerInfo("After agent unload proc. Exit: " + execResult + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl stop com.belvovik.launchd.tcs-userd.plist");
                Tracer.WriteLineWithCallerInfo("After agent-2 stop. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl remove com.belvovik.launchd.tcs-userd.plist");
                Tracer.WriteLineWithCallerInfo("After agent-2 remove. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl unload -w com.belvovik.launchd.tcs-userd.plist");
                Tracer.WriteLineWithCallerInfo("After agent-2 unload. Exit code: " + execRes + ".", TraceLevel.Verbose);
                var output = RunProcessWithOutputRedirect("/bin/launchctl", "unload", "-w", AgentPlistPath);
                Tracer.WriteLineWithCallerInfo("After agent load #4. Exit: \"" + output + "\".", TraceLevel.Verbose);

                // Deleting the plist keeps launchd from loading the old agent again; a new plist
                // is written further down.
                execRes = ExecuteBashScriptElevated("rm -f '" + AgentPlistPath + "'");
                Tracer.WriteLineWithCallerInfo("After plist remove. Exit code: " + execRes + ".", TraceLevel.Verbose);

                // Repeats the agent sequence for the daemon label and its plist in LaunchDaemons.
                execRes = ExecuteBashScriptElevated("launchctl stop com.belvovik.launchd.tcs-daemon");
                Tracer.WriteLineWithCallerInfo("Daemon stop. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl remove com.belvovik.launchd.tcs-daemon");
                Tracer.WriteLineWithCallerInfo("After daemon remove. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl unload -w com.belvovik.launchd.tcs-daemon");
                Tracer.WriteLineWithCallerInfo("After daemon unload. Exit code: " + execRes + ".", TraceLevel.Verbose);
                using (var unloadProcess = Process.Start(
                    new ProcessStartInfo("/bin/launchctl", "unload -w /Library/LaunchDaemons/com.belvovik.launchd.tcs-daemon.plist")
                    {
                        CreateNoWindow = true,
                        WindowStyle = ProcessWindowStyle.Hidden
                    }))
                {
                    execResult = unloadProcess.WaitForExit(5 * 1000);
                }
                Tracer.WriteLineWithCallerInfo("After daemon unload proc. Exit: " + execResult + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl stop com.belvovik.launchd.tcs-daemon.plist");
                Tracer.WriteLineWithCallerInfo("After daemon-2 stop. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl remove com.belvovik.launchd.tcs-daemon.plist");
                Tracer.WriteLineWithCallerInfo("After daemon-2 remove. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("launchctl unload com.belvovik.launchd.tcs-daemon.plist");
                Tracer.WriteLineWithCallerInfo("After daemon-2 unload. Exit code: " + execRes + ".", TraceLevel.Verbose);
                output = RunProcessWithOutputRedirect("/bin/launchctl", "unload", "-w", SystemDaemonPlistPath);
                Tracer.WriteLineWithCallerInfo("After daemon load #4. Exit: \"" + output + "\".", TraceLevel.Verbose);

                execRes = ExecuteBashScriptElevated("rm -f '" + SystemDaemonPlistPath + "'");
                Tracer.WriteLineWithCallerInfo("After daemon plist remove. Exit code: " + execRes + ".", TraceLevel.Verbose);

                // Sends SIGKILL to the app by its process name and to the agent and daemon
                // executables, in case the stop requests and launchctl left any running. killall
                // returns non-zero when nothing matches, which is only traced.
                execRes = ExecuteBashScriptElevated("killall -9 'BelvoVik TAC Client'");
                Tracer.WriteLineWithCallerInfo("After process kill. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("killall -9 com.belvovik.launchd.tcs-userd");
                Tracer.WriteLineWithCallerInfo("After process kill#2. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("killall -9 belvovik-tcs-agent");
                Tracer.WriteLineWithCallerInfo("After process kill#3. Exit code: " + execRes + ".", TraceLevel.Verbose);
                execRes = ExecuteBashScriptElevated("killall -9 belvovik-tcs-daemon");
                Tracer.WriteLineWithCallerInfo("After process kill#3. Exit code: " + execRes + ".", TraceLevel.Verbose);

                // Traces the TMPDIR set at the start, to confirm that child processes see the
                // per-run folder.
                var tmpDir = Environment.GetEnvironmentVariable("TMPDIR");
                Tracer.WriteLineWithCallerInfo("TMPDIR: \"" + tmpDir + "\". Exists: " + (string.IsNullOrEmpty(tmpDir) ? "(empty)" : Directory.Exists(tmpDir).ToString()), TraceLevel.Verbose);

                // The bundle to copy comes from the working directory, falling back to the bundle
                // path in /Applications when that is empty.
                var src = Environment.CurrentDirectory;
                if (string.IsNullOrEmpty(src))
                {
                    src = "/Applications/BelvoVik TAC Client.app";
                }
                // Cuts the path to end just after the first ".app". For example,
                // "/Applications/X.app/Contents/MacOS" gives index 15 and a substring of length
                // 19, "/Applications/X.app". A path without ".app" is used as it is.
                var autoCorrectSrc = src.IndexOf(".app", StringComparison.OrdinalIgnoreCase);
                if (autoCorrectSrc > 0)
                {
                    src = src.Substring(0, autoCorrectSrc + 4);
                }

                Tracer.WriteLineWithCallerInfo("Src: \"" + src + "\".", TraceLevel.Verbose);

                // The bundle copy goes into the same support folder that FileDirectoryPath names
                // below, so that folder is created here first.
                var target = UserAgentTargetFolder;
                Tracer.WriteLineWithCallerInfo("Target: \"" + target + "\".", TraceLevel.Verbose);
                if (!Directory.Exists(target))
                {
                    Tracer.WriteLineWithCallerInfo("Target doesn't exist.", TraceLevel.Verbose);
                    Directory.CreateDirectory(target);

                    Tracer.WriteLineWithCallerInfo("Target created.", TraceLevel.Verbose);
                }

                // Removes any earlier copy of the bundle under the target, so the copy below
                // doesn't merge old and new files.
                output = RunProcessWithOutputRedirect("/bin/rm", "-rfd", target + MainExePackageName);
                Tracer.WriteLineWithCallerInfo("After target remove. output: " + output, TraceLevel.Verbose);

                // cp -r of a bundle folder into the target folder creates target plus the bundle's
                // own folder name. The paths used afterwards expect that name to be
                // PackageFileName, so src must end with it.
                output = RunProcessWithOutputRedirect("/bin/cp", "-vrf", src, target);
                Tracer.WriteLineWithCallerInfo("After copy. Chk:" + new DirectoryInfo(src).Exists + ". output: " + output, TraceLevel.Verbose);

                // Waits up to about 5 seconds (50 × 100 ms) for the agent, daemon and main
                // executables to appear in the copy. If they never do, the loop just ends and the
                // install continues.
                for (int i = 0; i < 50; i++)
                {
                    if (File.Exists(target + MainExePackageName + "/Contents/Resources/belvovik-tcs-agent")
                        && File.Exists(target + MainExePackageName + "/Contents/Resources/belvovik-tcs-daemon")
                        && File.Exists(target + MainExePackageName + "/Contents/MacOS/BelvoVik TAC Client"))
                    {
                        Tracer.WriteLineWithCallerInfo("Valid structure found after copy.", TraceLevel.Verbose);
                        break;
                    }

                    Thread.Sleep(100);
                }
                // Copies the agent and daemon executables from Resources into Contents/MacOS of
                // the installed bundle. The chmod calls below make the files at these paths
                // executable.
                output = RunProcessWithOutputRedirect("/bin/cp", "-vrf", target + UserAgentResourceRelativePath, target + UserAgentProcessRelativePath);
                Tracer.WriteLineWithCallerInfo("After agent copy. output: " + output, TraceLevel.Verbose);
                output = RunProcessWithOutputRedirect("/bin/cp", "-vrf", target + SystemDaemonResourceRelativePath, target + SystemDaemonProcessRelativePath);
                Tracer.WriteLineWithCallerInfo("After daemon copy. output: " + output, TraceLevel.Verbose);

                // Creates the agent plist folder if it is missing, so File.WriteAllText below can
                // create the plist in it.
                var la = "/Library/LaunchAgents/";
                if (!Directory.Exists(la))
                {
                    Directory.CreateDirectory(la);
                    Tracer.WriteLineWithCallerInfo("User agent folder created.", TraceLevel.Verbose);
                }

                // Lists every embedded resource name in the trace, which helps when the plist
                // resource below is not found.
                foreach (var name in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                {
                    Tracer.WriteLineWithCallerInfo("Res: " + name, TraceLevel.Verbose);
                }

                // The agent plist comes from an embedded resource. If the resource is missing, no
                // plist is written, the agent executable gets no chmod, and only a warning is
                // traced.
                var cfgStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelvoVik.Tac.ClientServices.Mac.Core.LaunchCtrl.Agent.xml");
                if (cfgStream != null)
                {
                    // This chmod runs before the plist is written, after the old file was deleted,
                    // so it may fail. The chmod after the write is the one that applies to the new
                    // file.
                    execRes = ExecuteBashScriptElevated("chmod 755 " + AgentPlistPath);
                    Tracer.WriteLineWithCallerInfo("After agent plist config. Exit code: " + execRes + ".", TraceLevel.Verbose);

                    // Mode 755 is set twice, first elevated and then with this process's rights,
                    // so it takes effect under either one.
                    execRes = ExecuteBashScriptElevated("chmod 755 '" + target + UserAgentProcessRelativePath + "'");
                    Tracer.WriteLineWithCallerInfo("After agent permissions configure. Exit code: " + execRes + ".", TraceLevel.Verbose);

                    output = RunProcessWithOutputRedirect("/bin/chmod", "755", target + UserAgentProcessRelativePath);
                    Tracer.WriteLineWithCallerInfo("After agent permissions configure #2. Output: " + output + ".", TraceLevel.Verbose);

                    using (var reader = new StreamReader(cfgStream))
                    {
                        // WriteAllText replaces any existing file with the resource text.
                        File.WriteAllText(AgentPlistPath, reader.ReadToEnd());
                    }

                    execRes = ExecuteBashScriptElevated("chmod 755 " + AgentPlistPath);
                    Tracer.WriteLineWithCallerInfo("After agent plist config. Post write. Exit code: " + execRes + ".", TraceLevel.Verbose);
                }
                else
                {
                    Tracer.WriteLineWithCallerInfo("Cannot open user agent resource stream.", TraceLevel.Warning);
                }

                var tcsFolder = FileDirectoryPath;
                if (!Directory.Exists(tcsFolder))
                {
                    Tracer.WriteLineWithCallerInfo("TCS data folder not exists.", TraceLevel.Verbose);
                    Directory.CreateDirectory(tcsFolder);
                    Tracer.WriteLineWithCallerInfo("TCS data folder created.", TraceLevel.Verbose);
                }
                else
                {
                    Tracer.WriteLineWithCallerInfo("TCS data folder exists.", TraceLevel.Verbose);
                }

                // GetSystemId is called twice and only the second value is kept; both are traced.
                // The id names the certificate file, "<id>.cscrt" in the data folder.
                var machineId = SystemIdGenerator.GetSystemId();
                Tracer.WriteLineWithCallerInfo("sid: \"" + machineId + "\".", TraceLevel.Verbose);
                machineId = SystemIdGenerator.GetSystemId();
                Tracer.WriteLineWithCallerInfo("sid#2: \"" + machineId + "\".", TraceLevel.Verbose);
                var certFilePath = tcsFolder + machineId + ".cscrt";
                byte[] cert = null;
                if (File.Exists(certFilePath))
                {
                    cert = File.ReadAllBytes(certFilePath);
                }

                // A missing file, or one under 100 bytes, counts as no certificate, and a new one
                // is generated over it.
                if (cert == null ||
                    cert.Length < 100)
                {
                    Tracer.WriteLineWithCallerInfo("TCS cert doesn't exist.", TraceLevel.Verbose);

                    // The password is a fixed three-letter prefix plus the first seven characters
                    // of the system id, ten characters in all. An id shorter than seven characters
                    // makes machineId[i] throw, and the exception leaves Install through the
                    // finally block.
                    using (var password = new SecureString())
                    {
                        password.AppendChar('T');
                        password.AppendChar('A');
                        password.AppendChar('C');
                        for (int i = 0; i < 7; i++)
                        {
                            password.AppendChar(machineId[i]);
                        }

                        SslHelper.GenerateNewCertificate("CN=TAC-CS:" + machineId, certFilePath, password);
                        Tracer.WriteLineWithCallerInfo("TCS cert created.", TraceLevel.Verbose);
                    }
                }
                else
                {
                    Tracer.WriteLineWithCallerInfo("TCS cert exists.", TraceLevel.Verbose);
                }

                // Creates this folder if it is missing; the daemon plist itself is written to
                // SystemDaemonPlistPath below.
                var sd = "/System/Library/LaunchDaemons/";
                if (!Directory.Exists(sd))
                {
                    Directory.CreateDirectory(sd);
                    Tracer.WriteLineWithCallerInfo("System daemon folder created.", TraceLevel.Verbose);
                }

                // Same steps as for the agent plist: chmod, copy the resource text into the daemon
                // plist path, chmod again. A missing resource only traces a warning.
                cfgStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BelvoVik.Tac.ClientServices.Mac.Core.LaunchCtrl.Daemon.xml");
                if (cfgStream != null)
                {
                    execRes = ExecuteBashScriptElevated("chmod 755 " + SystemDaemonPlistPath);
                    Tracer.WriteLineWithCallerInfo("After daemon plist config. Exit code: " + execRes + ".", TraceLevel.Verbose);

                    execRes = ExecuteBashScriptElevated("chmod 755 '" + target + SystemDaemonProcessRelativePath + "'");
                    Tracer.WriteLineWithCallerInfo("After daemon permissions configure. Exit code: " + execRes + ".", TraceLevel.Verbose);

                    output = RunProcessWithOutputRedirect("/bin/chmod", "755", target + SystemDaemonProcessRelativePath);
                    Tracer.WriteLineWithCallerInfo("After daemon permissions configure #2. Output: " + output + ".", TraceLevel.Verbose);

                    using (var reader = new StreamReader(cfgStream))
                    {
                        File.WriteAllText(SystemDaemonPlistPath, reader.ReadToEnd());
                    }

                    execRes = ExecuteBashScriptElevated("chmod 755 " + SystemDaemonPlistPath);
                    Tracer.WriteLineWithCallerInfo("After daemon plist config. Post write. Exit code: " + execRes + ".", TraceLevel.Verbose);
                }
                else
                {
                    Tracer.WriteLineWithCallerInfo("Cannot open daemon resource stream.", TraceLevel.Warning);
                }

                // Mode 777 is applied only when the config folder is created here; an existing
                // folder keeps its mode.
                if (!Directory.Exists(FileConfigFolderPath))
                {
                    Directory.CreateDirectory(FileConfigFolderPath);

                    execRes = ExecuteBashScriptElevated("chmod 777 '" + FileConfigFolderPath + "'");
                    Tracer.WriteLineWithCallerInfo("After cfg folder. Exit code: " + execRes + ".", TraceLevel.Verbose);

                    output = RunProcessWithOutputRedirect("/bin/chmod", "777", FileConfigFolderPath);
                    Tracer.WriteLineWithCallerInfo("After cfg folder #2. Output: " + output + ".", TraceLevel.Verbose);
                }

                // A default logging level is written only when the file is missing, so a level set
                // by hand survives reinstalls. Its mode is reset to 777 on every run.
                if (!File.Exists(LogSwitchFilePath))
                {
                    File.WriteAllText(LogSwitchFilePath, "TraceLevel=3");
                }

                execRes = ExecuteBashScriptElevated("chmod 777 '" + LogSwitchFilePath + "'");
                Tracer.WriteLineWithCallerInfo("After log switch set. Exit code: " + execRes + ".", TraceLevel.Verbose);

                output = RunProcessWithOutputRedirect("/bin/chmod", "777", LogSwitchFilePath);
                Tracer.WriteLineWithCallerInfo("After log switch set #2. Output: " + output + ".", TraceLevel.Verbose);
            }
            finally
            {
                // Each cleanup step catches its own exceptions, so a failure deleting the temp
                // folder still lets the flag file be removed, and neither hides an exception
                // thrown in the try.
                try
                {
                    Directory.Delete(tmpDirPath, true);
                    Tracer.WriteLineWithCallerInfo("TMPDIR removed.", TraceLevel.Verbose);
                }
                catch { }
                try
                {
                    File.Delete("/tmp/belvovik-tcs-install.tmp");
                }
                catch { }
            }

            // Runs only if the try block finished without an exception, because an exception
            // thrown there propagates after the finally block. -w clears the disabled override and
            // -F forces loading the daemon plist; kickstart then starts the job in the system
            // domain by its label.
            var daemonLoadOutput = RunProcessWithOutputRedirect("/bin/launchctl", "load", "-wF", SystemDaemonPlistPath);
            Tracer.WriteLineWithCallerInfo("After daemon load. Exit: \"" + daemonLoadOutput + "\".", TraceLevel.Verbose);
            daemonLoadOutput = RunProcessWithOutputRedirect("/bin/launchctl", "kickstart", "system/" + Core.CommonProperties.SystemDaemonId);
            Tracer.WriteLineWithCallerInfo("After daemon load #2. Exit: \"" + daemonLoadOutput + "\".", TraceLevel.Verbose);

            // Opens the app bundle in /Applications. Process.Start can return null when no new
            // process is started, hence the null-conditional Dispose.
            Process.Start(PackageDataFolderInProgramsName)?.Dispose();
        }

        /// <summary>
        /// Запустить процесс с перенаправлением вывода.
        /// </summary>
        /// <param name="processPath">Путь к исполняемому файлу.</param>
        /// <param name="arg">Аргументы командной строки.</param>
        public static string RunProcessWithOutputRedirect(string processPath, params string[] arg)
        {
            // Returns standard output as text, or the empty string when launching or reading
            // fails; standard error is only traced.
            var output = string.Empty;
            try
            {
                using (var outPipe = new NSPipe())
                {
                    using (var errPipe = new NSPipe())
                    {
                        using (var systemtask = new NSTask())
                        {
                            systemtask.LaunchPath = processPath;
                            systemtask.Arguments = arg;
                            systemtask.StandardOutput = outPipe;
                            systemtask.StandardError = errPipe;
                            systemtask.Launch();

                            // Reads stdout to end of file before stderr, so both reads return only
                            // after the process closes its output. WaitUntilExit then waits for
                            // the exit, whose code is not checked.
                            output = outPipe.ReadHandle.ReadDataToEndOfFile().ToString();
                            string errorString = errPipe.ReadHandle.ReadDataToEndOfFile().ToString();
                            systemtask.WaitUntilExit();
                            systemtask.Terminate();
                            // Tool diagnostics on stderr are traced, not returned, so callers that
                            // log the result only see stdout.
                            if (!string.IsNullOrEmpty(errorString))
                            {
                                Tracer.WriteLineWithCallerInfo("Error output durign process execute. Path: \"" + processPath + "\". Args: \"" + arg + "\". Error: \"" + errorString + "\".", TraceLevel.Verbose);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.DumpExceptionWithCallerInfo("Error durung \"" + processPath + "\" execute. Args: \"" + arg + "\".", e);
            }
            return output;
        }

        /// <summary>
        /// Выполнить скрипт с повышенными привилегиями.
        /// </summary>
        /// <param name="script">Текст скрипта.</param>
        /// <returns>Код завершения.</returns>
        private static int ExecuteBashScriptElevated(string script)
        {
            Tracer.WriteLineWithCallerInfo("Before script execute: \"" + script + "\".", TraceLevel.Verbose);

            // An empty script returns 0 without creating an authorization.
            if (string.IsNullOrEmpty(script))
            {
                return 0;
            }

            //// First we obtain an AuthorizationRef
            AuthorizationFlags authFlags = AuthorizationFlags.Defaults;
            // A new Authorization is created and disposed for each script, and
            // ExecuteWithPrivileges runs /bin/sh with the rights it grants.
            using (var auth = Authorization.Create(authFlags))
            {
                // The script is wrapped in pairs of empty double quotes. The shell joins each
                // empty pair onto the first and last words, so "launchctl stop x" runs as written.
                // The returned int is the status reported by ExecuteWithPrivileges.
                string[] program_args = new[] { "-c", "\"\"" + script + "\"\"" };
                return auth.ExecuteWithPrivileges("/bin/sh", authFlags, program_args);
            }
        }
    }
}
