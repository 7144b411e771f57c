namespace Tallavel.Messaging
{
    /// <summary>
    ///     Various pipe constants that are used for process intercommunication
    /// </summary>
    public static class PipeActions
    {
        /// <summary>
        ///     Client requests to disable debugging
        /// </summary>
        public const string DISABLE_DEBUG = "disable_debug";

        /// <summary>
        ///     Client requests to enable debugging
        /// </summary>
        public const string ENABLE_DEBUG = "enable_debug";

        /// <summary>
        ///     Client requests to update the list of enabled modules
        /// </summary>
        public const string ENABLE_MODULES = "enable_modules";

        /// <summary>
        ///     Client requests to exit the process
        /// </summary>
        public const string EXIT = "exit";

        /// <summary>
        ///     Client requests the list of currently enabled modules
        /// </summary>
        public const string GET_ENABLED_MODULES = "get_enable_modules";

        /// <summary>
        ///     Client requests this process to register them as a listener
        /// </summary>
        public const string REGISTER_CLIENT = "register_client";

        /// <summary>
        ///     Client sends key information in it's payload and is requesting that the process set the given key and save it to the database
        /// </summary>
        public const string SET_KEY = "set_key";

        /// <summary>
        ///     Client requests this service to check server for package updates
        /// </summary>
        public const string UPDATE = "update";

        /// <summary>
        ///     Initiates the agent uninstall process
        /// </summary>
        public const string UNINSTALL = "uninstall";

        /// <summary>
        ///     Signals to the service that the application in the tray will be uninstalled.
        ///     The service should respond with the remove and cleanup of data to prevent issues
        ///     with a partial removal.
        /// </summary>
        public const string DELETE_APP = "delete_app";

        /// <summary>
        ///     Client asks the agent tray to add a Menu Item to the agent tray application.
        /// </summary>
        public const string ADD_MENU_ITEM = "AddMenuItem";

        /// <summary>
        /// Client requests that the agent create an archive of the logs
        /// </summary>
        public const string PACKAGE_LOGS = "package_logs";

        /// <summary>
        /// Client requests that the agent set Heartbeat logging to Info level
        ///     This logs at info level, rather than debug level, which is the default for the Heartbeat class
        /// </summary>
        public const string LOG_ALL_HEARTBEATS = "log_all_heartbeats";

        /// <summary>
        /// Client requests that the agent check for udpates immediately
        /// </summary>
        public const string CHECK_FOR_UPDATE = "check_for_update";
    }

    /// <summary>
    /// A process listening on one of these names never sees messages sent to another, so both ends
    /// must use the exact same string.
    /// </summary>
    public static class Pipes
    {
        public const string DEFAULT_PIPE_NAME = "agent_shell_pipe";
        /// <summary>
        /// Separate names let the service and the tray each listen on a pipe of their own.
        /// </summary>
        public const string DEFAULT_SERVICE_PIPE_NAME = "agent_shell_service_pipe";
        public const string DEFAULT_TRAY_PIPE_NAME = "agent_shell_tray_pipe";
    }
}
