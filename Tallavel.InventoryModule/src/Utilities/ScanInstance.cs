namespace Tallavel.InventoryModule.Utilities
{
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Linq;
	using System.Net;
	using System.Threading;
	using System.Threading.Tasks;
	using NLog;

	using Tallavel.InventoryModule.Storage.Models.CollectionMembers;
	using Tallavel.InventoryModule.Storage.Snapshots;
	using Tallavel.Modules;
	using Tallavel.Utilities;
	using Tallavel.Utilities.Api;
	
	public abstract class ScanInstance : IDisposable
	{
		#region Private Fields

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
		protected DateTime StreamTimestamp;

		#endregion Private Fields

		#region Protected Properties

		/// <summary>
		/// Indicates the index to be acting on when returning a scan result.
		/// </summary>
		protected int AddressIndex { get; set; }

		/// <summary>
		/// Function called when streaming is enabled.
		/// </summary>
		protected Func<Snapshot[], bool> StreamFunction { get; set; }

		/// <summary>
		/// Array of tasks to complete concurrently.
		/// </summary>
		protected Task<Snapshot>[] Tasks { get; set; }

		/// <summary>
		/// Token source object to allow for task cancellation.
		/// </summary>
		protected CancellationTokenSource TokenSource { get; set; }
        protected ManualResetEvent Event { get; set; }

        #endregion Protected Properties

        #region Private Constructors

        /// <summary>
        /// Scan over the provided list of IP Addresses.
        /// </summary>
        /// <param name="addresses">List of IP Addresses to scan.</param>
        protected ScanInstance(IList<IPAddress> addresses) : this()
		{
			Addresses = addresses;
		}
		
		/// <summary>
		/// Initializes a new instance of the <see cref="ScanInstance"/>.
		/// </summary>
		protected ScanInstance()
		{
            Event = new ManualResetEvent(false);

            IsRunning = false;
			Mutex = new Mutex();
			Status = ScanStatus.Initialized;
			ResultsStack = new ConcurrentStack<Snapshot>();
			Results = new ConcurrentStack<Snapshot>();
			ScanUuid = AgentModule.GenerateSecureKey(32);
			StreamCountTrigger = 1;
			StreamingEnabled = true;
			// In milliseconds, so results are streamed at most every 10 s after the first push.
			StreamMillisTrigger = 10000;
			StreamTimestamp = DateTime.MinValue;
			TokenSource = new CancellationTokenSource();
			Token = TokenSource.Token;
			AddressIndex = 0;
		}
		#endregion Private Constructors

		#region Public Properties

		/// <summary>
		/// Gets a list of the IP Addresses to scan.
		/// </summary>
		public IList<IPAddress> Addresses { get; set; }

		/// <summary>
		/// Gets the time that the most recent scan ended.
		/// </summary>
		public DateTime EndTime { get; protected set; }

		public bool IsRunning { get; set; }

		/// <summary>
		/// Gets the most recent mutex.
		/// </summary>
		public Mutex Mutex { get; set; }

		/// <summary>
		/// Gets the most recent successful results sent.
		/// </summary>
		public ConcurrentStack<Snapshot> Results { get; protected set; }

		/// <summary>
		/// Gets the queue of scan results to be sent..
		/// </summary>
		public ConcurrentStack<Snapshot> ResultsStack { get; protected set; }

		/// <summary>
		/// Gets a unique identifier tied to the scan instance.
		/// </summary>
		public string ScanUuid { get; protected set; }

		/// <summary>
		/// Gets the datetime that this scan instance was started.
		/// </summary>
		public DateTime StartTime { get; protected set; }

		/// <summary>
		/// Gets the current status of the scan instance.
		/// </summary>
		public ScanStatus Status { get; protected set; }

		/// <summary>
		/// Gets the number of results that must be stored in the stack before pushing results.
		/// </summary>
		public int StreamCountTrigger { get; protected set; }

		/// <summary>
		/// Gets or sets a bool value indicating whether results should be sent in real-time.
		/// </summary>
		public bool StreamingEnabled { get; set; }

		/// <summary>
		/// Gets the number of milliseconds that must pass before pushing results.
		/// </summary>
		public int StreamMillisTrigger { get; protected set; }

		/// <summary>
		/// Gets a new cancellation token.
		/// </summary>
		public CancellationToken Token { get; protected set; }

		#endregion Public Properties

		#region Protected Methods

		/// <summary>
		/// Scans a single address.
		/// </summary>
		/// <param name="address">The address to scan.</param>
		/// <returns>A task producing the snapshot for the address.</returns>
		protected abstract Task<Snapshot> ScanAddress(IPAddress address);

		#endregion Protected Methods

		#region Public Methods

		/// <summary>
		/// Adds a new snapshot to the result set. This method will stream the results
		/// if the trigger conditions are met.
		/// </summary>
		/// <param name="snapshot"></param>
		public void Add(Snapshot snapshot)
		{
			// ResultsStack is drained by StreamResults, while Results keeps every snapshot ever
			// added.
			ResultsStack.Push(snapshot);
			Results.Push(snapshot);
			
			if (StreamingEnabled)
			{
				this.StreamResults();
			}
		}
		
		/// <summary>
		/// Cancels the scan.
		/// </summary>
		public void Cancel()
		{
            if (Status != ScanStatus.Cancelled) {
                _logger.Info("Scan cancellation has been requested");
                Status = ScanStatus.Cancelled;
                if (!TokenSource.IsCancellationRequested) {
                    TokenSource.Cancel();
                }
                // Setting the event wakes any CheckState loop waiting on a pause. The status is no
                // longer Paused, so the loop exits and the token check throws.
                Event.Set();
            }
            else {
                _logger.Info("Scan cancellation was requested, but this scan already appears cancelled");
            }
		}

        public void CheckState(bool listenForPause = true) {
            // Throws OperationCanceledException once Cancel has run.
            Token.ThrowIfCancellationRequested();
            if (listenForPause) {
                while (Status == ScanStatus.Paused) {
                    _logger.Debug("Pausing task");
                    // The wait times out every 2 s, so the status is rechecked even if the event
                    // is never set.
                    if (Event.WaitOne(2000)) {
                        _logger.Debug("Resuming task");
                    }
                }
            }
            Token.ThrowIfCancellationRequested();
        }

        public void Pause() {
            if (Status != ScanStatus.Paused) {
                _logger.Info("Scan pause has been requested");
                // The event is reset before the status changes, so a waiter that sees Paused
                // blocks rather than passing straight through.
                Event.Reset();
                Status = ScanStatus.Paused;
            }
            else {
                _logger.Info("Scan pause has been requested, but this scan already appears to be paused");
            }
        }

        public void Resume() {
            // A cancelled scan stays cancelled; the token source cannot be reset.
            if (Status == ScanStatus.Cancelled) {
                _logger.Error("Scan has been cancelled and cannot be resumed");
                return;
            }

            if (Status == ScanStatus.Paused) {
                _logger.Info("Resuming paused scan");
                // The status is set before the event, so woken waiters see Running and leave the
                // pause loop.
                Status = ScanStatus.Running;
                Event.Set();
            }
            else {
                // This message is also logged for an Initialized scan, because any status other
                // than Paused or Cancelled lands here.
                _logger.Info("Scan resume has been requested, but this scan already appears to be running");
            }
        }

        /// <summary>
        /// Starts the scanning process with the IP list set to the Scan Instance.
        /// </summary>
        public virtual IList<Snapshot> Scan()
		{
            IList<Snapshot> scanResults = new List<Snapshot>();

			// update the API reference for total device count to scan, this is used for console status updates
			AgentApi.Default.TotalDeviceCount = Addresses?.Count ?? 0;
			
			// reset our progress
			ResetProgress();

			// continue with scan
			if (Addresses != null && Addresses.Count > 0)
			{
				StartTime = DateTime.Now;
				this.Status = ScanStatus.Running;
				this.Tasks = new Task<Snapshot>[Addresses.Count];

				// shuffle the addresses in the addresses list
				// this will make sure we get the work distributed across our workers
				// this is particularly useful if we scan say 192.168.0.0/16 subnet
				this.ShuffleAddresses();

				int taskNumber;
				IPAddress address;
				for (taskNumber = 0; taskNumber < this.Addresses.Count; taskNumber++)
				{
					address = this.Addresses[taskNumber];
					// Tasks are created in shuffled order, so the results follow that order and
					// not the input order.
					Tasks[taskNumber] = this.ScanAddress(address);
				}
                // Pause is not honoured here; only cancellation is checked, and it throws.
                CheckState(listenForPause: false);

				// Throws AggregateException if any task faulted or was cancelled, so no partial
				// results are returned.
				Task.WaitAll(Tasks);

                EndTime = DateTime.Now;

                CheckState(listenForPause: false);

				// check the task for results
				foreach (Task<Snapshot> task in Tasks)
				{
					// ViableDevice and the logging below both assume ComputerSystem is non-null.
					Snapshot currentSnap = task.Result;
					if (ViableDevice(currentSnap))
					{
						_logger.Debug("This is a scan result: {0}, {1}", task.Result.ComputerSystem.HostName, task.Result.OperatingSystem.Name);
                        scanResults.Add(task.Result);
					}
					else
					{
						_logger.Debug("Did not have viable results for {0}, dropping the record", currentSnap.ComputerSystem.PrimaryIpAddress);
					}
				}

                _logger.Info("Scanned {0} addresses in {1}ms (found {2} valid IPs)", Addresses.Count, (EndTime - StartTime).TotalMilliseconds, scanResults.Count);
			}
			else
			{
				_logger.Error("A scan was requested, but the requested set of addresses was not valid");
			}

            return scanResults;
		}

		/// <summary>
		/// Releases the wait event, mutex and token source of the scan instance.
		/// </summary>
		public void Dispose()
		{
			// After this, Cancel and Pause throw ObjectDisposedException.
			Event.Dispose();
			Mutex.Dispose();
			TokenSource.Dispose();
		}

		/// <summary>
		/// Shuffles the list of addresses to scan.
		/// </summary>
		public void ShuffleAddresses()
		{
			Random rng = new Random();
			for (int index = 0; index < Addresses.Count; index++)
			{
				int indexToMove = rng.Next(0, this.Addresses.Count);
				IPAddress value = this.Addresses[index];
				this.Addresses[index] = this.Addresses[indexToMove];
				this.Addresses[indexToMove] = value;
			}
		}

		/// <summary>
		/// Attempt to stream the results that have been collected.
		/// </summary>
		public virtual void StreamResults()
		{
			try
			{
				// Monitor locks the Mutex object as a plain monitor; the OS mutex handle is not
				// acquired. If the lock is already held, this call skips streaming rather than
				// waiting, and the results stay on ResultsStack for a later Add.
				if (this.ReadyToStream() && Monitor.TryEnter(this.Mutex))
				{
					_logger.Debug("It appears we're ready to stream");
					
					// get the count of the stuff in the results stack
					int countResults = this.ResultsStack.Count;
					Snapshot[] resultsToStream = new Snapshot[countResults];

					// if results, stream them to API
					if (countResults > 0)
					{
						// The results are popped newest-first. They are removed whether or not
						// StreamFunction reports success, so a failed send is not retried.
						ResultsStack.TryPopRange(resultsToStream, 0, countResults);
						if (this.StreamFunction.Invoke(resultsToStream))
						{
							_logger.Debug("Successful response received for the immediate heartbeat");
						}
					}
					
					// update the timestamp on the last successful stream
					this.StreamTimestamp = DateTime.Now;
				}
			}
			finally
			{
				// The lock is entered only when ReadyToStream is true and TryEnter succeeds.
				// Calling Exit without holding it throws SynchronizationLockException, so the
				// finally block checks first.
				if (Monitor.IsEntered(this.Mutex))
				{
					Monitor.Exit(this.Mutex);
				}
			}
		}

		/// <summary>
		/// Determines if the scan instance is ready to stream results.
		/// </summary>
		/// <returns>
		/// True, if nothing has been streamed yet, or if both the count trigger
		/// and the milliseconds trigger are met.
		/// False, if the previous condition is not met.
		/// </returns>
		public bool ReadyToStream()
		{
			bool thresholdCountMet = ResultsStack.Count >= StreamCountTrigger;
			bool thresholdMillisMet = (DateTime.Now - StreamTimestamp).TotalMilliseconds > StreamMillisTrigger;
			// Always true before the first stream, because StreamTimestamp starts at
			// DateTime.MinValue. After that, both triggers must hold. With the defaults (1 result,
			// 10000 ms), a result waiting 4 s after the last stream is held back until more than
			// 10 s have passed.
			return (StreamTimestamp == DateTime.MinValue) || (thresholdCountMet && thresholdMillisMet);
		}

		public static bool ViableDevice(Snapshot result)
		{
			// Description, Manufacturer or Model alone is enough at first. This can be overridden
			// just below.
			bool viableSnapshot = !String.IsNullOrEmpty(result.ComputerSystem.Description) ||
					!String.IsNullOrEmpty(result.ComputerSystem.Manufacturer) ||
					!String.IsNullOrEmpty(result.ComputerSystem.Model);

			string name = result.ComputerSystem.Name;
			string hostName = result.ComputerSystem.HostName;
			
			// If Host Name exists and Name exists check that they differ in value
			if (!String.IsNullOrEmpty(hostName) && !String.IsNullOrEmpty(name))
			{
				// When both names are set, the result is replaced by whether they differ. Equal
				// names can turn an earlier true into false.
				viableSnapshot = hostName != name;
			}

			// If Host Name or Name isn't parsable as an IP then snapshot is viable
			if ((!String.IsNullOrEmpty(hostName) && !IPAddress.TryParse(hostName, out _)) ||
				(!String.IsNullOrEmpty(name) && !IPAddress.TryParse(name, out _)))
			{
				viableSnapshot = true;
			}
						
			foreach(var networkInterface in result.NetworkInterfaces.Entries)
			{
				if (viableSnapshot)
				{
					break;
				}
				
				var openPorts = networkInterface.OpenPorts;
				bool havePorts = false;
				
				// Checks for at least one port without counting the whole sequence.
				if (openPorts != null && openPorts.GetEnumerator().MoveNext())
				{
					havePorts = true;
				}
				
				viableSnapshot = 
					viableSnapshot ||
					
					// Was a host name set and does it differ from the network adapter ip address (if any)
					(!String.IsNullOrEmpty(hostName) && networkInterface.Ipv4Address != null &&
						hostName != networkInterface.Ipv4Address.ToString()) ||
					
					// Was a name set and does it differ from the network adapter ip address (if any)
					(!String.IsNullOrEmpty(name) &&
					 networkInterface.Ipv4Address != null &&
					 (name != networkInterface.Ipv4Address.ToString())) ||
					
					// Was a best-good effort method that analyzed a network interface
					// able to ping something - positive if it is true
					networkInterface.Pingable == true ||
					
					// Were any ports open on the device?
					havePorts ||
					
					// Was there a mac address discovered?
					(networkInterface.MacAddress != null &&
						!String.IsNullOrEmpty(
							networkInterface.MacAddress.ToStringWithColons()));				
			}

			return viableSnapshot;
		}

		#endregion Public Methods

		#region Private Methods
		
		/// <summary>
		/// Resets the progress of the scan instance.
		/// This should be called before launching a new scan instance.
		/// </summary>
		private void ResetProgress()
		{
			AddressIndex = 0;
		}

		/// <summary>
		/// Increments the progress of the scan instance for status reporting.
		/// </summary>
		public void IncrementProgress()
		{
			AddressIndex++;
			// Publishes a 1-based count: the first call after ResetProgress sets 1.
			AgentApi.Default.CurrentDeviceIndex = AddressIndex;
		}

		#endregion Private Methods
	}
}
