/*
 * Finds module folders, reads each enabled module's config, orders the modules by their declared
 * dependencies, checks file certificates, loads required assemblies and the entry DLL, and keeps
 * the resulting module objects in LoadedModules keyed by name. LoadModules drives this: it
 * collects configs, runs SortModules, then calls LoadModule for each, which in turn calls
 * LoadRequires and LoadAssembly. StartModules, StopModules and UninstallModules then act on the
 * loaded set, starting in descending ModulePriority order and uninstalling in the reverse. Reads
 * and writes of LoadedModules take LoadModulesSyncLock, while whole LoadModules runs take a
 * separate static lock. Removing a loaded module is deferred: it is recorded in GlobalStore and
 * later performed by RemoveMarkedModules.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NLog;
using Tallavel.Exceptions;
using Tallavel.Security;
using Tallavel.Storage;
using Tallavel.Utilities;
using Tallavel.Utilities.Api;

namespace Tallavel.Modules
{
    /// <summary>
    /// Manager for loading and interacting with modules
    /// </summary>
    public class ModuleManager
    {
        #region Private Members

        private static ModuleManager _instance;
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const string MODULE_DIR = "modules";
        /// <summary>
        /// Used only as the object of the lock statement in LoadModules, so it acts as a plain
        /// in-process monitor; its wait and release methods are not called here.
        /// </summary>
        private static readonly Mutex _loadMutex;

        #endregion
        #region Properties

        public static ModuleManager Instance => _instance ?? (_instance = new ModuleManager());
        public IAssemblyLoader AssemblyLoader { get; set; }
        /// <summary>
        /// Guards LoadedModules. Monitor locks are reentrant, which lets StartModules and
        /// UninstallModules hold it while PrioritizeStartupModules takes it again.
        /// </summary>
        public object LoadModulesSyncLock { get; } = new object();
        public ICertificateValidator CertificateValidator { get; set; }
        /// <summary>
        /// Set by LoadModule or LoadRequires when an entry file or requirement fails its
        /// certificate check, and stays true until ResetCertificateErrors.
        /// </summary>
        public bool HasCertificateErrors { get; private set; }
        public string ModuleDirectory { get; set; }
        public IDictionary<string, LoadableModule> LoadedModules { get; set; }
        public bool HasLoadedModules
        {
            get
            {
                lock (LoadModulesSyncLock)
                {
                    return LoadedModules != null && LoadedModules.Count > 0;
                }
            }
        }

        #endregion
        #region Constructors

        static ModuleManager()
        {
            _loadMutex = new Mutex();
        }

        private ModuleManager()
        {
            //load init set up
            LoadedModules = new Dictionary<string, LoadableModule>();
            AssemblyLoader = DefaultAssemblyLoader.Instance;
            // The literal "modules" passed to LoadModules or LoadAssembly is replaced with this
            // absolute path.
            ModuleDirectory = Path.Combine(IoUtility.AssemblyGetParentDirectoryFullName(Assembly.GetExecutingAssembly()), MODULE_DIR);
            CertificateValidator = DefaultCertificateValidator.Instance;
        }

        #endregion

        #region Methods

        public LoadableModule LoadAssembly(string moduleRoot, string entryPath, ModuleMetaInfo config)
        {
            // Only the exact sentinel "modules" is remapped; any other root, such as the module
            // folder that LoadModule passes, is combined with entryPath and made absolute.
            if (moduleRoot == MODULE_DIR)
            {
                moduleRoot = ModuleDirectory;
            }
            string assemblyPath = Path.GetFullPath(Path.Combine(moduleRoot, entryPath));
            LoadableModule loadedModule = null;
            Assembly assembly = AssemblyLoader.Load(assemblyPath);
            if (assembly != null)
            {
                _logger.Info("Successfully loaded assembly from {0}", assemblyPath);
                if (AssemblyLoader.IsAgentAssembly(assembly))
                {
                    // A null from Instantiate, like a failed load or a non-agent assembly, makes
                    // this method return null, and LoadModule then leaves the module out of
                    // LoadedModules.
                    loadedModule = AssemblyLoader.Instantiate<LoadableModule>(assembly, moduleRoot, config);
                    if (loadedModule == null)
                    {
                        _logger.Info("The type of the assembly at {0} was incorrect. Skipping instantiation", entryPath);
                    }
                }
                else
                {
                    _logger.Info("The assembly {0} does not contain any supported types. Skipping", config.Name);
                }
            }
            else
            {
                _logger.Error("Failed to load the assembly at {0}", assemblyPath);
            }
            return loadedModule;
        }

        /// <summary>
        /// Load up each module that exists in the modules folder.
        /// </summary>
        public void LoadModules(string moduleDirectory = MODULE_DIR, bool isRoot = true, bool loadAll = false)
        {
            //try not to load all modules -- just the ones that GlobalStore contains
            if (moduleDirectory == MODULE_DIR)
            {
                moduleDirectory = ModuleDirectory;
            }

            //do our best to create a modules folder if it does not exist already
            if (!IoUtility.DirectoryExists(moduleDirectory))
            {
                _logger.Info("Creating modules directory");
                IoUtility.DirectoryCreate(moduleDirectory);
            }

            //get the directories -- either isRoot was false, which means we're dealing with a specific module, OR we're dealing with the root and need to iterate subdirs
            string[] subDirectories = isRoot ? Directory.GetDirectories(moduleDirectory) : new[] { moduleDirectory };

            //start iterating over the (sub)directories and load those modules up
            lock (_loadMutex)
            {
                // Folders without config.json are skipped. A config is kept when loadAll is set or
                // its Name is in GlobalStore's EnabledModules, and its Path is overwritten with
                // the folder itself, which LoadModule later uses as the module root.
                List<ModuleMetaInfo> configs = new List<ModuleMetaInfo>();
                foreach (string dir in subDirectories)
                {
                    const string configFilename = "config.json";
                    string configPath = Path.Combine(dir, configFilename);
                    if (File.Exists(configPath))
                    {
                        _logger.Info("Found a module configuration at {0}", dir);
                        // Exceptions from LoadConfiguration, such as a fifth IOException or
                        // invalid JSON, are outside the try below and leave LoadModules without
                        // loading anything.
                        ModuleMetaInfo config = LoadableModule.LoadConfiguration(configPath);
                        if (loadAll || GlobalStore.Instance.EnabledModules.Contains(config.Name))
                        {
                            _logger.Info("Attempting to enable {0}", config.Name);
                            config.Path = dir;
                            configs.Add(config);
                        }
                        else
                        {
                            _logger.Info("Not loading {0} since it is not marked for load", config.Name);
                        }
                    }
                }
                try
                {
                    // Sorting finishes before any module loads, so an
                    // UnresolvedDependencyException skips the whole batch, including modules whose
                    // dependencies were met. The cast holds because SortModules returns a List.
                    configs = (List<ModuleMetaInfo>)SortModules(configs);
                    foreach (ModuleMetaInfo config in configs)
                    {
                        // LoadModule catches its own failures, so one failed module does not stop
                        // later ones; a dependent is still attempted after its dependency failed
                        // to load.
                        LoadModule(config.Path, config);
                    }
                }
                catch (UnresolvedDependencyException udex)
                {
                    TelemetryApi.Instance.SendException(udex);
                    _logger.Error(udex, "There were unresolved dependencies -- modules could not be loaded");
                }
            }
        }

        public void LoadModules(bool loadAll)
        {
            LoadModules(MODULE_DIR, true, loadAll);
        }

        public LoadableModule LoadModule(string moduleRoot, ModuleMetaInfo config)
        {
            LoadableModule retVal = null;
            try
            {
                Version version = config.Version;
                string name = config.Name;
                string entry = config.Entry;
                bool containsKey;
                // The lock covers only the lookup, not the loading; a name that is already a key
                // is skipped, so module names must be unique across folders.
                lock (LoadModulesSyncLock)
                {
                    containsKey = LoadedModules.ContainsKey(name);
                }
                if (!containsKey)
                {
                    //build the path to the module entry point, so we can verify it
                    string entryPath = Path.Combine(moduleRoot, entry);
                    // The entry file's certificate is checked before anything from the module is
                    // loaded; a failure sets HasCertificateErrors and skips the module.
                    if (CertificateValidator.CheckFileCertificate(entryPath))
                    {

                        _logger.Info("About to load module '{0}' (v{1})", name, version);

                        //load up the requirements, and if the requirements load properly
                        //then attempt to load the module's assembly itself
                        if (LoadRequires(moduleRoot, config))
                        {
                            _logger.Debug("Successfully loaded requirements");
                            // Only entries whose name contains ".dll" are loaded; any other entry
                            // leaves retVal null.
                            if (entry.Contains(".dll"))
                            {
                                retVal = LoadAssembly(moduleRoot, entry, config);
                            }
                            else
                            {
                                _logger.Info("Only compiled modules are supported at the moment. Skipping module {0}", name);
                            }

                            if (retVal != null)
                            {
                                lock (LoadModulesSyncLock)
                                {
                                    LoadedModules.Add(name, retVal);
                                }
                                _logger.Debug("Successfully loaded module '{0}'", name);
                            }
                            else
                            {
                                _logger.Debug("Failed to load module '{0}'", name);
                            }
                        }
                    }
                    else
                    {
                        _logger.Info("Skipping because the certificate is invalid");
                        HasCertificateErrors = true;
                    }
                }
                else
                {
                    _logger.Info("Skipping because the module has already been loaded");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from a null config, is logged and the method
                // returns retVal as it stood.
                TelemetryApi.Instance.SendException(ex);
                _logger.Error(ex);
            }
            return retVal;
        }

        /// <summary>
        /// Load up the required assembles specified in the module's config file
        /// </summary>
        /// <param name="moduleRoot"></param>
        /// <param name="config"></param>
        /// <returns></returns>
        public bool LoadRequires(string moduleRoot, ModuleMetaInfo config)
        {
            bool didSucceed = true;
            try
            {
                // Each requirement is resolved against moduleRoot, then checked and loaded in
                // listed order; the first certificate failure or null from AssemblyLoader.Load
                // returns false at once. An empty Requires list returns true, while a null one
                // throws inside the try and returns false.
                foreach (string require in config.Requires)
                {
                    string path = Path.GetFullPath(Path.Combine(moduleRoot, require));
                    if (!CertificateValidator.CheckFileCertificate(path))
                    {
                        _logger.Info("Skipping requirement {0} because the certificate is invalid", path);
                        HasCertificateErrors = true;
                        return false;
                    }
                    _logger.Info("Attempting to load requirement {0}", path);
                    if (AssemblyLoader.Load(path) == null)
                    {
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                TelemetryApi.Instance.SendException(ex);
                didSucceed = false;
                _logger.Error(ex, "Failed to load requirements for module {0}", config.Name);
            }
            return didSucceed;
        }

        public IList<LoadableModule> PrioritizeStartupModules()
        {
            List<LoadableModule> retVal;
            lock (LoadModulesSyncLock)
            {
                // The values are copied into a new list under the lock, so sorting never touches
                // the dictionary.
                retVal = LoadedModules.Values.ToList();
            }

            // Orders by ModulePriority.Priority from highest to lowest, treating a missing
            // attribute, or one that fails to read, as 0; priorities 5, none and -2 come out as 5,
            // 0, -2. List.Sort is unstable, so modules of equal priority have no guaranteed
            // relative order.
            retVal.Sort((x, y) =>
            {
                ModulePriority priorityX = null;
                ModulePriority priorityY = null;
                try
                {
                    priorityX = x.GetType().GetCustomAttribute<ModulePriority>();
                }
                catch (Exception e)
                {
                    TelemetryApi.Instance.SendException(e);
                    _logger.Error(e, "An error occurred.");
                }

                try
                {
                    priorityY = y.GetType().GetCustomAttribute<ModulePriority>();
                }
                catch (Exception e)
                {
                    TelemetryApi.Instance.SendException(e);
                    _logger.Error(e, "An error occurred.");
                }
                if (priorityX == null)
                {
                    priorityX = new ModulePriority(0);
                }

                if (priorityY == null)
                {
                    priorityY = new ModulePriority(0);
                }

                if (priorityX.Priority > priorityY.Priority)
                {
                    return -1;
                }
                else if (priorityX.Priority < priorityY.Priority)
                {
                    return 1;
                }
                else
                {
                    return 0;
                }
            });

            return retVal;
        }

        public void RemoveMarkedModules()
        {
            List<RemovalStub> removals = new List<RemovalStub>();
            // Each directory is deleted recursively; a stub leaves the store only when its
            // directory existed and was deleted, so stubs for missing folders or failed deletes
            // stay queued for the next call.
            foreach (RemovalStub stub in GlobalStore.Instance.RemoveModules)
            {
                try
                {
                    _logger.Info("Removing a module '{0}' from {1}", stub.Name, stub.Path);
                    if (Directory.Exists(stub.Path))
                    {
                        Directory.Delete(stub.Path, true);
                        removals.Add(stub);
                    }
                }
                catch (Exception ex)
                {
                    TelemetryApi.Instance.SendException(ex);
                    _logger.Error(ex, "An error occurred.");
                }
            }

            // Removal runs in a second pass rather than while RemoveModules is being enumerated,
            // and the store is saved after each removal.
            foreach (RemovalStub stub in removals)
            {
                GlobalStore.Instance.RemoveModules.Remove(stub);
                GlobalStore.Instance.Save();
            }
        }

        public void ResetCertificateErrors()
        {
            HasCertificateErrors = false;
        }

        public IList<ModuleMetaInfo> SortModules(IList<ModuleMetaInfo> moduleConfigurations)
        {
            //we need to order modules to load by their dependencies, whether or not
            //a module requires another module to be loaded before it  (see http://en.wikipedia.org/wiki/Topological_sorting)
            //1.    pick all of the modules with no dependencies
            //2.    move all of the picked modules into the sorted list
            //3.    for the next set of unsorted modules, check for any that now have their dependencies resolved
            //4.    mark as sorted, and continue until there is no change to length of the sorted list
            //5.    if there are modules still unsorted, throw an UnresolvedDependencyException since we wont be able to
            //      load this set until we can resolve these dependencies
            IList<ModuleMetaInfo> sorted = new List<ModuleMetaInfo>();
            IList<ModuleMetaInfo> unsorted = new List<ModuleMetaInfo>();
            bool hasChanges = true;

            //1.     pick all of the modules with no dependencies
            foreach (ModuleMetaInfo config in moduleConfigurations)
            {
                if (config.Dependencies == null || config.Dependencies.Count == 0)
                {
                    sorted.Add(config);
                    _logger.Debug("Marking {0} to be loaded", config.Name);
                }
                else
                {
                    unsorted.Add(config);
                }
            }

            // A module placed earlier in the same pass already counts as resolved for later ones.
            // Example: A has no dependencies, B needs A, C needs B and D, and D is absent; A is
            // sorted up front, the first pass adds B, the second adds nothing, so 2 of 3 sorted
            // throws. A cycle fails the same way, and an empty input returns an empty list.
            while (hasChanges && sorted.Count != moduleConfigurations.Count)
            {
                hasChanges = false;
                IList<ModuleMetaInfo> nextUnsorted = new List<ModuleMetaInfo>();
                foreach (ModuleMetaInfo module in unsorted)
                {
                    bool areDependenciesResolved = true;
                    foreach (string dependency in module.Dependencies)
                    {
                        // Dependency names must equal a sorted module's Name exactly, including
                        // case; a module outside this batch never resolves, even if it is already
                        // in LoadedModules.
                        if (sorted.FirstOrDefault(module1 => module1.Name == dependency) == null)
                        {
                            areDependenciesResolved = false;
                        }
                    }

                    if (areDependenciesResolved)
                    {
                        hasChanges = true;
                        sorted.Add(module);
                        _logger.Debug("Marking {0} to be loaded (dependencies were resolved)", module.Name);
                    }
                    else
                    {
                        nextUnsorted.Add(module);
                    }
                }

                unsorted = nextUnsorted;
            }
            if (!hasChanges && sorted.Count != moduleConfigurations.Count)
            {
                throw new UnresolvedDependencyException("Could not resolve all dependencies while loading modules");
            }
            return sorted;
        }

        /// <summary>
        /// start up all of our loaded modules
        /// </summary>
        public void StartModules()
        {
            _logger.Info("StartModules");
            lock (LoadModulesSyncLock)
            {
                // Signalled is checked before each Load, so a signal raised partway through skips
                // the remaining modules, and an exception from one module's Load is logged without
                // stopping the rest.
                foreach (LoadableModule module in PrioritizeStartupModules())
                {
                    try
                    {
                        if (!ExecutionManager.Instance.Signalled)
                        {
                            _logger.Info("Starting module {0}", module.Name);
                            module.Load();
                        }
                    }
                    catch (Exception ex)
                    {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "Error while loading module {0}", module.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Unload each of our loaded modules
        /// </summary>
        public void StopModules()
        {
            lock (LoadModulesSyncLock)
            {
                // Modules unload in dictionary enumeration order, not priority order, and those
                // already marked Unloaded are skipped, so a second call only logs.
                foreach (KeyValuePair<string, LoadableModule> kvp in LoadedModules)
                {
                    LoadableModule module = kvp.Value;
                    try
                    {
                        if (!module.Unloaded)
                        {
                            _logger.Info("Unloading module {0}", module.Name);
                            module.Unload();
                        }
                        else
                        {
                            _logger.Info("Tried to unload module {0}, but it was already unloaded!", module.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        TelemetryApi.Instance.SendException(ex);
                        _logger.Error(ex, "Error while unloading module {0}", module.Name);
                    }
                }
            }

            _logger.Info("Finished unloading modules");
        }

        /// <summary>
        /// Uninstall all of our currently loaded Modules- immediately. No waiting for a safe space.
        /// </summary>
        public void UninstallModules()
        {
            lock (LoadModulesSyncLock)
            {
                // PrioritizeStartupModules returns an IList, so this Reverse is LINQ's
                // Enumerable.Reverse producing a new sequence; modules are uninstalled from lowest
                // priority to highest, and Uninstall runs even on modules already unloaded.
                foreach (LoadableModule module in PrioritizeStartupModules().Reverse())
                {
                    try
                    {
                        _logger.Info("Uninstalling module {0}", module.Name);
                        module.Uninstall();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error(ex, "Error while uninstalling module {0}", module.Name);
                        TelemetryApi.Instance.SendException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Schedules a module for Uninstallation (if it's loaded) or deletes it folder's contents (if it isn't)
        /// </summary>
        /// <param name="moduleInfo"></param>
        public void UninstallModule(ModuleMetaInfo moduleInfo)
        {
            string path = moduleInfo.Path;
            bool containsModule;
            lock (LoadModulesSyncLock)
            {
                // A loaded module is only queued in GlobalStore's RemoveModules with a restart
                // requested, and RemoveMarkedModules deletes its folder later; a module that is
                // not loaded has its folder deleted at once. The loaded check uses Name, while
                // deletion uses Path.
                containsModule = LoadedModules.ContainsKey(moduleInfo.Name);
            }
            if (containsModule)
            {
                GlobalStore.Instance.RemoveModules.Add(
                    new RemovalStub
                    {
                        Name = moduleInfo.Name,
                        Path = moduleInfo.Path
                    }
                );
                ExecutionManager.Instance.RequestRestart();
            }
            else
            {
                if (IoUtility.DirectoryExists(path))
                {
                    IoUtility.DirectoryDelete(path, true);
                }
            }

        }

        #endregion

    }
}
