using System;
using System.Security.Cryptography;
using static System.Environment;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
    /// <summary>
    /// Общие свойства.
    /// </summary>
    internal static class CommonProperties
    {
        /// <summary>
        /// Gets ID package для brew
        /// </summary>
        public const string PackageId = "com.belvovik.mactaccs";

        /// <summary>
        /// Gets Идентификатор сервиса UserAgent.
        /// </summary>
        public const string UserAgentId = "com.belvovik.launchd.tcs-userd";

        /// <summary>
        /// Gets Идентификатор сервиса SystemDaemon.
        /// </summary>
        public const string SystemDaemonId = "com.belvovik.launchd.tcs-daemon";

        /// <summary>
        /// Имя файла основного исполняемого файла программы.
        /// </summary>
        public const string MainExeName = "BelvoVik TAC Client";

        /// <summary>
        /// Gets Имя файла пакета.
        /// </summary>
        public const string PackageFileName = "BelvoVik TAC Client.app";

        /// <summary>
        /// Gets Имя исполняемого файла UserAgent.
        /// </summary>
        public const string UserAgentProcessName = "belvovik-tcs-agent";

        /// <summary>
        /// Gets Имя исполняемого файла SystemDaemon.
        /// </summary>
        public const string SystemDaemonProcessName = "belvovik-tcs-daemon";

        /// <summary>
        /// Папка для программы.
        /// </summary>
        public const string UserAgentTargetFolder = "/Library/Application Support/BelvoVik/TCS/";

        /// <summary>
        /// Папка с конфигурационными файлами для системных процессов.
        /// </summary>
        public const string FileConfigFolderPath = "/Library/Application Support/BelvoVik/TCS/Config/";

        /// <summary>
        /// Gets Файл установки режимов логирования.
        /// </summary>
        public const string LogSwitchFilePath = "/Library/Application Support/BelvoVik/TCS/Config/TraceLog.conf";

        /// <summary>
        /// Gets Временный файл с ключиком от хоста.
        /// </summary>
        public const string ServiceKeyPath = "/Library/Application Support/BelvoVik/TCS/tcs-key.tmp";

        /// <summary>
        /// Gets Имя файла Agent-а данных для UserAgent.
        /// </summary>
        public const string UserAgentLaunchCtlPlistFileName = "com.belvovik.launchd.tcs-userd.plist";

        /// <summary>
        /// Gets Имя файла Agent-а данных для SystemDaemon.
        /// </summary>
        public const string SystemDaemonLaunchCtlPlistFileName = "com.belvovik.launchd.tcs-daemon.plist";

        /// <summary>
        /// Gets Путь к файлу Agent-а данных для UserAgent.
        /// </summary>
        public const string UserAgentLaunchCtlPlistFilePath = @"/Library/LaunchAgents/com.belvovik.launchd.tcs-userd.plist";

        /// <summary>
        /// Gets Путь к файлу Agent-а данных для SystemDaemon.
        /// </summary>
        public const string SystemDaemonLaunchCtlPlistFilePath = @"/Library/LaunchDaemons/com.belvovik.launchd.tcs-daemon.plist";

        /// <summary>
        /// Gets Имя файла-флага, что вызвана диалоговая установка. Файл лежит в /tmp проца установки.
        /// </summary>
        public const string InstallerRunFlagFile = "/tmp/belvovik-tcs-install.tmp";

        /// <summary>
        /// Признак необходимости остановить процесс UA.
        /// </summary>
        public static bool ShouldClose = false;
    }
}
