/*
 * Manages one Bluetooth LE device connection for several device families: scanning for a known
 * address, connecting, finding services and characteristics, enabling notifications, and decoding
 * incoming values. Control flows from ConnectToKnownDevice or StartScanningForDevice to the
 * discovery handler, then the connected handler, then service discovery. Service discovery fetches
 * characteristics asynchronously into fields, and a background task for the current DeviceType
 * polls those fields until they are filled, then attaches handlers and starts updates. Incoming
 * values go through OnCharacteristicValueUpdated, which matches the characteristic UUID and passes
 * decoded numbers or raw bytes to the BluetoothCallbackView. SetDeviceType must be called before
 * services are discovered, because it decides which characteristics are awaited and whether a
 * notify task starts at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JALTERO.Business;
using Xamarin.Forms;
using System.Runtime.CompilerServices;

namespace JALTERO.Bluetooth
{
	/// <summary>
	/// Main class for abstracting Bluetooth Adapter functionality.
	/// This class handles the connection to a Bluetooth Device and all interaction with that device.
	/// </summary>
	internal class BluetoothDeviceManager
	{
		/// <summary>
		/// Platform adapter used for every scan, connect and disconnect call; it is supplied once
		/// through the constructor.
		/// </summary>
		private volatile IBluetoothAdapter adapter;
		/// <summary>
		/// The connected device; it is set only in BluetoothDeviceConnected and is never cleared,
		/// so a null check here means no connection has been made yet.
		/// </summary>
		private volatile IBluetoothDevice device;
		/// <summary>
		/// Cleared on disconnect, and the notify tasks poll it so they can stop waiting once the
		/// link is gone.
		/// </summary>
		private volatile bool isConnectedToDevice;
		/// <summary>
		/// Filled by service discovery, which only runs its lookup while this list is empty; the
		/// unregister methods reset it to an empty list, which allows the next connection to
		/// discover services again.
		/// </summary>
		private volatile List<IBluetoothService> services;
		/// <summary>
		/// Flattened cache of all characteristics of the discovered services, built lazily by
		/// GetCharacteristicsList for lookups by UUID string.
		/// </summary>
		private volatile List<IBluetoothCharacteristic> characteristics;
		private volatile List<IBluetoothDescriptor> descriptors;
		/// <summary>
		/// Receiver of every scan, connection and value callback raised by this manager.
		/// </summary>
		private volatile BluetoothCallbackView caller;

		/// <summary>
		/// Last address requested for scanning, kept so that EnableBluetooth can resume the scan
		/// after the adapter comes up; the discovery handler compares it against an upper-cased
		/// device address.
		/// </summary>
		private string scanForDevicePhysicalAddress = "";
		/// <summary>
		/// Chooses which characteristics the notify task waits for, and the alert time limit
		/// written during service discovery.
		/// </summary>
		private volatile DeviceType deviceType;

		// Change DEVICE SERVICE AND CHARACTERISTICS
		private volatile IBluetoothService mStreamService;
		/// <summary>
		/// The battery characteristic fetched from this service is shared by the Change and
		/// ActivateKnee notify tasks.
		/// </summary>
		private volatile IBluetoothService mBattService;

		/// <summary>
		/// The characteristic fields below are filled by continuations of GetCharacteristicAsync on
		/// worker threads and are set back to null by UnregisterCharacteristics.
		/// </summary>
		private volatile IBluetoothCharacteristic mStreamCharacteristic;
		private volatile IBluetoothCharacteristic mActivityCharacteristic;
		private volatile IBluetoothCharacteristic mBattCharacteristic;
		private volatile IBluetoothCharacteristic mSettingsCharacteristic;
		private volatile IBluetoothCharacteristic mCommandCharacteristic;

		/// <summary>
		/// Reset together on disconnect and unregister; they are not read anywhere else in this
		/// class.
		/// </summary>
		private volatile bool mStreamEnabled;
		private volatile bool mBattEnabled;
		private volatile bool mSettingsSet;
		private volatile bool mActivityEnabled;

		//Activate Knee - start
		private volatile IBluetoothCharacteristic mActivateKneeHeatCharacteristic;
		/// <summary>
		/// These ActivateKnee characteristics are all awaited by
		/// StartNotifyForActivateKneeCharacteristics before any updates start.
		/// </summary>
		private volatile IBluetoothCharacteristic mActivateKneeTensIntensityCharacteristic;
		private volatile IBluetoothCharacteristic mActivateKneeTensProgramCharacteristic;
		//Activate Knee - end

		//Change Device - start
		private volatile IBluetoothCharacteristic mChangeHistoryMeta;
		/// <summary>
		/// The two history attribute characteristics get their value handler when they are fetched,
		/// not in a notify task, so reads of them reach OnCharacteristicValueUpdated.
		/// </summary>
		private volatile IBluetoothCharacteristic mChangeHistoryAtt0;
		private volatile IBluetoothCharacteristic mChangeHistoryAtt1;
		//Change Device - end

		//Relax Legs - start
		private volatile IBluetoothCharacteristic relaxLegsSettingsCharacteristic;
		//Relax Legs - end

		private long sensorStartTickS = 0;

		/// <summary>
		/// The adapter and the callback view are required; no event handlers are attached until a
		/// scan or connect call.
		/// </summary>
		public BluetoothDeviceManager (IBluetoothAdapter adapter, BluetoothCallbackView caller)
		{
			this.adapter = adapter;
			this.caller = caller;
		}

		/// <summary>
		/// Call before connecting, because OnBluetoothServicesDiscoveredNew reads this value to
		/// choose the notify task.
		/// </summary>
		public void SetDeviceType (DeviceType deviceType)
		{
			this.deviceType = deviceType;
		}

		public bool IsBluetoothEnabled
		{
			get
			{
				return adapter.IsBluetoothEnabled;
			}
		}

		public bool IsScanning
		{
			get
			{
				return adapter.IsScanning;
			}
		}

		public bool IsConnected
		{
			get
			{
				return isConnectedToDevice;
			}
		}

		/// <summary>
		/// Asks the adapter to enable Bluetooth, then polls once per second on a background task
		/// until it reports enabled, notifies the caller, and optionally restarts scanning for the
		/// address stored by the last scan request.
		/// </summary>
		public void EnableBluetooth (bool continueToScan)
		{
			adapter.Enable ();
			new Task (async () =>
			{
				// Sleep because the IsBluetoothEnabled returns true but Gatt is not enabled.
				while (!adapter.IsBluetoothEnabled)
				{
					await Task.Delay (1000);
				}
				caller.OnBluetoothEnabled ();
				if (continueToScan)
				{
					StartScanningForDevice (scanForDevicePhysicalAddress);
				}
			}).Start ();
		}

		/// <summary>
		/// Tears down in a fixed order: it clears the connected flag first so running notify tasks
		/// stop waiting, then stops scanning, drops characteristic handlers, unhooks events and
		/// only then asks the adapter to disconnect.
		/// </summary>
		public void DisconnectFromDevice ()
		{
			// With no device, only a running scan is stopped and its handlers removed; if no scan
			// is running, nothing changes.
			if (device != null)
			{
				// Unregister before diconnecting so you don't get the predisconnect calls to OnDeviceDisconnected.
				isConnectedToDevice = false;

				if (adapter.IsScanning) {
					adapter.StopScanningForDevices ();
				}

				UnregisterDescriptors ();
				UnregisterCharacteristics ();
				UnregisterServices ();
				adapter.DeviceDisconnected -= BluetoothDeviceDisconnected;
				device.GattStateChange -= BluetoothGattStateChanged;
				// The DeviceDisconnected handler was removed just above, so
				// BluetoothDeviceDisconnected does not run for this deliberate disconnect.
				adapter.DisconnectDevice (device);

				mStreamEnabled = false;
				mBattEnabled = false;
				mSettingsSet = false;
				mActivityEnabled = false;

				adapter.DeviceDiscovered -= BluetoothKnownDeviceDiscovered;
				adapter.DeviceConnected -= BluetoothDeviceConnected;
			}
			else {
				if (adapter.IsScanning) {
					adapter.StopScanningForDevices ();
					adapter.DeviceDiscovered -= BluetoothKnownDeviceDiscovered;
					adapter.DeviceConnected -= BluetoothDeviceConnected;
					adapter.DeviceDisconnected -= BluetoothDeviceDisconnected;
				}
			}

		}

		/// <summary>
		/// Stores the address, subscribes the discovery and connection handlers and starts a scan
		/// filtered by that address; if Bluetooth is off, only BluetoothNotEnabled is called and
		/// nothing is subscribed.
		/// </summary>
		public void ConnectToKnownDevice(string address)
		{
			scanForDevicePhysicalAddress = address;
			if (IsBluetoothEnabled) {
				caller.OnStartScanning();
				adapter.DeviceDiscovered += BluetoothKnownDeviceDiscovered;
				adapter.DeviceConnected += BluetoothDeviceConnected;
				adapter.StartScanningForDevices(address);
			} else {
				caller.BluetoothNotEnabled();
			}
		}

		/// <summary>
		/// Same steps as ConnectToKnownDevice, but queued onto the main thread, so the address and
		/// subscriptions change only after this call returns.
		/// </summary>
		public void StartScanningForDevice(string physicalAddress)
		{
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
			scanForDevicePhysicalAddress = physicalAddress;
			if (IsBluetoothEnabled) {
				caller.OnStartScanning();
				adapter.DeviceDiscovered += BluetoothKnownDeviceDiscovered;
				adapter.DeviceConnected += BluetoothDeviceConnected;
				adapter.StartScanningForDevices(physicalAddress);
			} else {
				caller.BluetoothNotEnabled();
			} } );
		}

		/// <summary>
		/// Special case for iOS: registers the connection handlers and starts scanning for the device with the given iOS identifier.
		/// </summary>
		/// <param name="iOSIdentifier">I OS identifier.</param>
		public void ConnectToDevice(string iOSIdentifier)
		{
			// Subscribes the connected and disconnected handlers and starts a scan by identifier;
			// the discovery handler is not attached here, and nothing is reported to the caller
			// when Bluetooth is off.
			if (IsBluetoothEnabled) {
				adapter.DeviceConnected += BluetoothDeviceConnected;
				adapter.DeviceDisconnected += BluetoothDeviceDisconnected;
				adapter.StartScanningForDevices(iOSIdentifier);
			}
		}

		/// <summary>
		/// Stops a running scan and removes the discovery handler; OnStopScanning is called even
		/// when no scan was running.
		/// </summary>
		private void StopScanningForDevices()
		{
			if (adapter.IsScanning) {
				adapter.StopScanningForDevices();
				adapter.DeviceDiscovered -= BluetoothKnownDeviceDiscovered;
			}
			caller.OnStopScanning();
		}

		/// <summary>
		/// Bluetooth device discovered. When its physical address matches the one scanned for,
		/// scanning stops and a connection to the device is started.
		/// </summary>
		public void BluetoothKnownDeviceDiscovered(object sender, DeviceDiscoveredEventArgs e)
		{
			// The device address is upper-cased, but the stored address is not, so a match needs
			// the stored address to already be in upper case; the connecting flag drops repeated
			// discovery events for the same device.
			if (!connecting && adapter.GetDevicePhysicalAddress(e.Device).ToUpper().Equals(scanForDevicePhysicalAddress))
			{
				connecting = true;
				StopScanningForDevices();
				adapter.DeviceDiscovered -= BluetoothKnownDeviceDiscovered;

				// The GATT state handler is attached before the connect call, so state changes
				// during connection setup also reach it.
				e.Device.GattStateChange += BluetoothGattStateChanged;
				adapter.ConnectToDevice(e.Device);

			}
		}

		/// <summary>
		/// Set when a connection attempt starts, and cleared when the device connects or
		/// disconnects.
		/// </summary>
		private bool connecting = false;

		/// <summary>
		/// Device Connected to Alert, Change, ActivateKnee or RelaxLegs
		/// </summary>
		public void BluetoothDeviceConnected(object sender, DeviceConnectionEventArgs e)
		{
			// Per-connection flags are reset here, so a reconnect starts a fresh notify task and
			// sends the time tick again.
			connecting = false;
			changeDeviceNotifyStarted = false;
			activateKneeDeviceNotifyStarted = false;
			relaxLegsDeviceNotifyStarted = false;
			changeDeviceTimeSet = false;
			device = e.Device;
			isConnectedToDevice = true;
			adapter.DeviceConnected -= BluetoothDeviceConnected;
			// Removing and then adding the handler leaves exactly one subscription, even if
			// ConnectToDevice had already added it.
			adapter.DeviceDisconnected -= BluetoothDeviceDisconnected;
			adapter.DeviceDisconnected += BluetoothDeviceDisconnected;
			// The services handler is attached before DiscoverServices is called, so the discovery
			// result is not missed.
			device.ServicesDiscovered += OnBluetoothServicesDiscoveredNew;
			device.DiscoverServices();
			caller.OnDeviceConnected ();
		}

		public void BluetoothDeviceDisconnected(object sender, DeviceConnectionEventArgs args)
		{
			// Only reacts when the disconnected device has the same physical address as the
			// current one; events for other devices are ignored.
			if (device != null && App.Adapter.GetDevicePhysicalAddress(args.Device).Equals(adapter.GetDevicePhysicalAddress(device)))
			{
				connecting = false;
				isConnectedToDevice = false;
				device.ServicesDiscovered -= OnBluetoothServicesDiscoveredNew;
				device.GattStateChange -= BluetoothGattStateChanged;
				adapter.DeviceDisconnected -= BluetoothDeviceDisconnected;
				// Emptying the service list here is what lets OnBluetoothServicesDiscoveredNew
				// discover services again on the next connection.
				UnregisterServices();
				UnregisterCharacteristics();
				UnregisterDescriptors();
				caller.OnDeviceDisconnected ();
				changeDeviceNotifyStarted = false;
				activateKneeDeviceNotifyStarted = false;
				relaxLegsDeviceNotifyStarted = false;
			}
		}

		/// <summary>
		/// Replaces the list rather than clearing it, so code still looping over the old list is
		/// not changed underneath.
		/// </summary>
		private void UnregisterServices()
		{
			services = new List<IBluetoothService>();
		}

		/// <summary>
		/// For each stored characteristic, removes the value handler, stops updates where they were
		/// started, and nulls the field, so the notify tasks wait again after a reconnect.
		/// </summary>
		private void UnregisterCharacteristics()
		{
			if (mBattCharacteristic != null)
			{
				mBattCharacteristic.ValueUpdated -= OnCharacteristicValueUpdated;
				mBattCharacteristic.StopUpdates();
				mBattCharacteristic = null;
			}
			if (mStreamCharacteristic != null)
			{
				mStreamCharacteristic.ValueUpdated -= OnCharacteristicValueUpdated;
				mStreamCharacteristic.StopUpdates();
				mStreamCharacteristic = null;
			}

			if (mActivityCharacteristic != null)
			{
				mActivityCharacteristic.ValueUpdated -= OnCharacteristicValueUpdated;
				mActivityCharacteristic.StopUpdates();
				mActivityCharacteristic = null;
			}

			// Settings and command are only written to, never subscribed, so dropping the
			// references is enough.
			mSettingsCharacteristic = null;
			mCommandCharacteristic = null;

			if (mChangeHistoryMeta != null)
			{
				mChangeHistoryMeta.ValueUpdated -= OnCharacteristicValueUpdated;
				mChangeHistoryMeta.StopUpdates();
				mChangeHistoryMeta = null;
			}

			// The history attributes are read on demand rather than streamed, so only their
			// handler is removed.
			if (mChangeHistoryAtt0 != null)
			{
				mChangeHistoryAtt0.ValueUpdated -= OnCharacteristicValueUpdated;
				mChangeHistoryAtt0 = null;
			}

			if (mChangeHistoryAtt1 != null)
			{
				mChangeHistoryAtt1.ValueUpdated -= OnCharacteristicValueUpdated;
				mChangeHistoryAtt1 = null;
			}

			if (mActivateKneeHeatCharacteristic != null)
			{
				mActivateKneeHeatCharacteristic.ValueUpdated -= OnCharacteristicValueUpdated;
				mActivateKneeHeatCharacteristic.StopUpdates();
				mActivateKneeHeatCharacteristic = null;
			}

			if (mActivateKneeTensIntensityCharacteristic != null)
			{
				mActivateKneeTensIntensityCharacteristic.ValueUpdated -= OnCharacteristicValueUpdated;
				mActivateKneeTensIntensityCharacteristic.StopUpdates();
				mActivateKneeTensIntensityCharacteristic = null;
			}

			if (mActivateKneeTensProgramCharacteristic != null)
			{
				mActivateKneeTensProgramCharacteristic.ValueUpdated -= OnCharacteristicValueUpdated;
				mActivateKneeTensProgramCharacteristic.StopUpdates();
				mActivateKneeTensProgramCharacteristic = null;
			}

			if (relaxLegsSettingsCharacteristic != null)
			{
				relaxLegsSettingsCharacteristic.ValueUpdated -= OnCharacteristicValueUpdated;
				relaxLegsSettingsCharacteristic.StopUpdates();
				relaxLegsSettingsCharacteristic = null;
			}

			mBattEnabled = false;
			mStreamEnabled = false;
			mActivityEnabled = false;
			mSettingsSet = false;

			// Emptying the cache makes the next UUID lookup rebuild it from the service list.
			characteristics = new List<IBluetoothCharacteristic>();
		}

		private void UnregisterDescriptors()
		{
			descriptors = new List<IBluetoothDescriptor>();
		}

		/// <summary>
		/// Runs the lookup only when no services are known yet, so repeated discovery events on the
		/// same connection do not fetch characteristics twice; the device-type notify task is
		/// started on every call, and its flag keeps it to one task per connection.
		/// </summary>
		public void OnBluetoothServicesDiscoveredNew(object sender, EventArgs args)
		{
			if (services == null) {
				services = new List<IBluetoothService> ();
			}
			if (services.Count == 0) {
				foreach (IBluetoothService service in device.Services) {
					if (!services.Contains (service)) {
						services.Add (service);
					}
					// Service IDs are compared upper-cased, so the constants they are matched
					// against need upper-case letters.
					if (service.ID.ToString ().ToUpper ().Equals (BluetoothDefinedUUID.Service.CHANGE)) {
						if (service.Characteristics != null) {
							if (mStreamCharacteristic == null) {
								// Each lookup finishes later on a worker thread and only fills its
								// field; the notify task polls these fields instead of waiting on
								// the tasks.
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.CHANGE_STREAM)).ContinueWith((t) =>
								{
									if (t.Result != null)
									{
										mStreamCharacteristic = t.Result;
									}
								});
							}
							if (mActivityCharacteristic == null) {
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.CHANGE_ACTIVITY_UPDATE)).ContinueWith((t) =>
								{
									if (t.Result != null)
									{
										mActivityCharacteristic = t.Result;
									}
								});
							}
							if (mSettingsCharacteristic == null) {
								// As soon as the settings characteristic is found, the alert time
								// limit for the current device type is written with opcode 4.
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.CHANGE_SETTINGS)).ContinueWith((t) => {
									if (t.Result != null) {
										mSettingsCharacteristic = t.Result;
										MemoryStream ms = new MemoryStream ();
										using (BinaryWriter bw = new BinaryWriter (ms)) {
											bw.Write ((byte)4);
											// For example, the default 30000 ms is 0x7530, written
											// as bytes 4, 0x30, 0x75, 0x00, 0x00 with the least
											// significant byte first; neck and arm types convert
											// their constant from seconds to ms instead.
											int deviceChangeAlertTimeLimitInMs = 30000;
											if (deviceType == DeviceType.ChangeNeck) {
												deviceChangeAlertTimeLimitInMs = 1000 * AppConstants.DEVICE_CHANGE_NECK_ALERT_TIME_LIMIT_SEC;
											} else if (deviceType == DeviceType.ChangeArm) {
												deviceChangeAlertTimeLimitInMs = 1000 * AppConstants.DEVICE_CHANGE_ARM_ALERT_TIME_LIMIT_SEC;
											}
											bw.Write ((byte)deviceChangeAlertTimeLimitInMs);
											bw.Write ((byte)((deviceChangeAlertTimeLimitInMs >> 8) & 0xFF));
											bw.Write ((byte)((deviceChangeAlertTimeLimitInMs >> 16) & 0xFF));
											bw.Write ((byte)((deviceChangeAlertTimeLimitInMs >> 24) & 0xFF));
										}

										mSettingsCharacteristic.Write (ms.ToArray ());
									}
								});
							}
							if (mCommandCharacteristic == null) {
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.CHANGE_COMMAND)).ContinueWith((t) => {
									if (t.Result != null) {
										mCommandCharacteristic = t.Result;
									}
								});
							}
						}
						continue;
					} else if (service.ID.ToString ().ToUpper ().Equals (BluetoothDefinedUUID.Service.CHANGE_HISTORY)) {
						if (service.Characteristics != null) {
							if (mChangeHistoryMeta == null) {
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_META)).ContinueWith((t) => {
									if (t.Result != null) {
										mChangeHistoryMeta = t.Result;

									}
								});
							}
							if (mChangeHistoryAtt0 == null) {
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_ATT0)).ContinueWith((t) => {
									if (t.Result != null) {
										mChangeHistoryAtt0 = t.Result;
										mChangeHistoryAtt0.ValueUpdated += OnCharacteristicValueUpdated;
									}
								});
							}
							if (mChangeHistoryAtt1 == null) {
								// The catch only covers exceptions thrown while starting the
								// lookup; a failure inside the task shows up in t.Result in the
								// continuation, not here.
								try {
									service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_ATT1)).ContinueWith((t) => {
										if (t.Result != null) {
											mChangeHistoryAtt1 = t.Result;
											mChangeHistoryAtt1.ValueUpdated += OnCharacteristicValueUpdated;
										}
									});
								} catch (InvalidOperationException) {
									//ignore, no data
								}
							}
						}
						continue;
					} else if (service.ID.ToString ().ToUpper ().Equals (BluetoothDefinedUUID.Service.BATTERY)) {
						if (service.Characteristics != null) {
							if (mBattCharacteristic == null) {
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.BATTERY_LEVEL)).ContinueWith((t) => {
									// Checks the field again inside the continuation, so a second
									// lookup that finishes later cannot attach a second battery
									// handler.
									if (t.Result != null && mBattCharacteristic == null) {
										mBattCharacteristic = t.Result;
										mBattCharacteristic.ValueUpdated += OnCharacteristicValueUpdated;
									}
								});
							}
						}
						continue;
					}
					else if (service.ID.ToString().ToUpper().Equals(BluetoothDefinedUUID.Service.RELAX_LEGS) || service.ID.ToString().ToUpper().Equals(BluetoothDefinedUUID.Service.RELAX_LEGS_SPEC))
					{
						if (service.Characteristics != null)
						{
							// Only the sixth control characteristic is fetched, and it is fetched
							// on every call, whether or not the field is already set.
							service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_6)).ContinueWith((t) => {
								if (t.Result != null)
								{
									relaxLegsSettingsCharacteristic = t.Result;
								}
							});
						}
						continue;
					}
					else if (service.ID.ToString().ToUpper().Equals(BluetoothDefinedUUID.Service.ACTIVATE_KNEE))
					{
						if (service.Characteristics != null)
						{
							if (mActivateKneeTensIntensityCharacteristic == null)
							{
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_INTENSITY)).ContinueWith((t) => {
									if (t.Result != null) {
										mActivateKneeTensIntensityCharacteristic = t.Result;
									}
								});
							}
							if (mActivateKneeTensProgramCharacteristic == null)
							{
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_PROGRAM)).ContinueWith((t) => {
									if (t.Result != null) {
										mActivateKneeTensProgramCharacteristic = t.Result;
									}
								});
							}
							if (mActivateKneeHeatCharacteristic == null)
							{
								service.GetCharacteristicAsync(Guid.Parse(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_HEAT)).ContinueWith((t) => {
									if (t.Result != null) {
										mActivateKneeHeatCharacteristic = t.Result;
									}
								});
							}
						}
					}
				}
			}

			// Other device types get no notify task, so their characteristics are fetched but
			// never subscribed here.
			if (deviceType == DeviceType.ChangeArm || deviceType == DeviceType.ChangeNeck)
			{
				StartNotifyForChangeCharacteristics();
			}
			else if (deviceType == DeviceType.ActivateKnee)
			{
				StartNotifyForActivateKneeCharacteristics();
			}
			else if (deviceType == DeviceType.RelaxLegs)
			{
				StartNotifyForRelaxLegsCharacteristics();
			}
		}

		/// <summary>
		/// One flag per device family, so each notify task starts only once per connection; each
		/// flag is reset on connect and on disconnect.
		/// </summary>
		private volatile bool changeDeviceNotifyStarted = false;
		private volatile bool activateKneeDeviceNotifyStarted = false;
		private volatile bool relaxLegsDeviceNotifyStarted = false;

		/// <summary>
		/// Set while the caller handles a knee value, so an update for the same characteristic that
		/// arrives during that call is dropped.
		/// </summary>
		private volatile bool isUpDatingKneeHeat;
		private volatile bool isUpDatingKneeTensIntensity;
		private volatile bool isUpDatingKneeTensProgram;

		/// <summary>
		/// Background task that polls every 100 ms until the settings characteristic is fetched,
		/// then attaches the value handler on the main thread and starts updates, exiting early if
		/// the link drops.
		/// </summary>
		private void StartNotifyForRelaxLegsCharacteristics()
		{
			if (!relaxLegsDeviceNotifyStarted)
			{
				relaxLegsDeviceNotifyStarted = true;
				new Task(async () =>
				{
					await Task.Delay(100);
					while (relaxLegsSettingsCharacteristic == null)
					{
						if (!isConnectedToDevice)
						{
							return;
						}
						await Task.Delay(100);
					}
					Device.BeginInvokeOnMainThread(() => {
						relaxLegsSettingsCharacteristic.ValueUpdated += OnCharacteristicValueUpdated;
					});
					// On iOS, updates start after an extra 500 ms and only if the field was not
					// cleared by a disconnect during the wait.
					if (Device.OS == TargetPlatform.Android)
					{
						relaxLegsSettingsCharacteristic.StartUpdates();
					}
					else if (Device.OS == TargetPlatform.iOS)
					{
						await Task.Delay(500);
						if(relaxLegsSettingsCharacteristic!=null)
							relaxLegsSettingsCharacteristic.StartUpdates();
					}

				}).Start();
			}
		}

		/// <summary>
		/// Makes the time tick go to the Change device only once per connection, on the first
		/// stream value received.
		/// </summary>
		private bool changeDeviceTimeSet = false;

		/// <summary>
		/// Waits until stream, battery, activity and history meta are all fetched, attaches
		/// handlers on the main thread (battery already has one from discovery), then starts
		/// updates.
		/// </summary>
		private void StartNotifyForChangeCharacteristics()
		{
			if (!changeDeviceNotifyStarted)
			{
				changeDeviceNotifyStarted = true;
				new Task(async () =>
				{
					await Task.Delay(100);
					while(mStreamCharacteristic == null || mBattCharacteristic == null || mActivityCharacteristic == null || mChangeHistoryMeta == null)
					{
						if (!isConnectedToDevice)
						{
							return;
						}
						await Task.Delay(100);
					}
					Device.BeginInvokeOnMainThread(() => {
						mChangeHistoryMeta.ValueUpdated += OnCharacteristicValueUpdated;
						mActivityCharacteristic.ValueUpdated += OnCharacteristicValueUpdated;
						mStreamCharacteristic.ValueUpdated += OnCharacteristicValueUpdated;
					});
					// Android starts all four updates at once; iOS spaces them by 500 ms and then
					// 250 ms, and checks each field again because a disconnect during a wait sets
					// it to null.
					if (Device.OS == TargetPlatform.Android) {
						mBattCharacteristic.StartUpdates();
						mActivityCharacteristic.StartUpdates();
						mChangeHistoryMeta.StartUpdates();
						mStreamCharacteristic.StartUpdates();
					}
					else if (Device.OS == TargetPlatform.iOS)
					{
						await Task.Delay(500);
						if (mBattCharacteristic != null)
						{
							mBattCharacteristic.StartUpdates();
						}
						await Task.Delay(250);
						if (mActivityCharacteristic != null)
						{
							mActivityCharacteristic.StartUpdates();
						}
						await Task.Delay(250);
						if (mChangeHistoryMeta != null)
						{
							mChangeHistoryMeta.StartUpdates();
						}
						await Task.Delay(250);
						if (mStreamCharacteristic != null)
						{
							mStreamCharacteristic.StartUpdates();
						}
					}
				}).Start();
			}
		}

		private DateTime timeStartNotifyActivateKnee = DateTime.Now;

		/// <summary>
		/// Waits for the three knee characteristics and battery, then attaches value handlers and
		/// starts updates in the same per-platform way as the Change task.
		/// </summary>
		private void StartNotifyForActivateKneeCharacteristics()
		{
			if (!activateKneeDeviceNotifyStarted)
			{
				activateKneeDeviceNotifyStarted = true;
				new Task(async () =>
				{
					timeStartNotifyActivateKnee = DateTime.Now;
					await Task.Delay(100);
					while (mActivateKneeHeatCharacteristic == null || mActivateKneeTensIntensityCharacteristic == null || mActivateKneeTensProgramCharacteristic == null || mBattCharacteristic == null)
					{
						if (!isConnectedToDevice)
						{
							return;
						}
						await Task.Delay(100);
					}
					Device.BeginInvokeOnMainThread(() => {
						// Discovery may already have attached the battery handler; removing it
						// first leaves a single subscription.
						mBattCharacteristic.ValueUpdated -= OnCharacteristicValueUpdated;
						mBattCharacteristic.ValueUpdated += OnCharacteristicValueUpdated;
						mActivateKneeTensIntensityCharacteristic.ValueUpdated += OnCharacteristicValueUpdated;
						mActivateKneeHeatCharacteristic.ValueUpdated += OnCharacteristicValueUpdated;
						mActivateKneeTensProgramCharacteristic.ValueUpdated += OnCharacteristicValueUpdated;
					});
					if (Device.OS == TargetPlatform.Android) {
						mActivateKneeHeatCharacteristic.StartUpdates();
						mActivateKneeTensIntensityCharacteristic.StartUpdates();
						mActivateKneeTensProgramCharacteristic.StartUpdates();
						if (mBattCharacteristic != null)
						{
							mBattCharacteristic.StartUpdates();
						}
					}
					else if (Device.OS == TargetPlatform.iOS)
					{
						await Task.Delay(500);
						if (mActivateKneeHeatCharacteristic != null)
						{
							mActivateKneeHeatCharacteristic.StartUpdates();
						}
						await Task.Delay(500);
						if (mActivateKneeTensIntensityCharacteristic != null)
						{
							mActivateKneeTensIntensityCharacteristic.StartUpdates();
						}
						await Task.Delay(500);
						if (mActivateKneeTensProgramCharacteristic != null)
						{
							mActivateKneeTensProgramCharacteristic.StartUpdates();
						}
						await Task.Delay(500);
						if (mBattCharacteristic != null)
						{
							mBattCharacteristic.StartUpdates();
						}
					}
				}).Start();
			}
		}

		/// <summary>
		/// Writes opcode 4 followed by the time in milliseconds as four bytes, least significant
		/// first; for example 45 s gives 45000 = 0xAFC8, so the bytes are 4, 0xC8, 0xAF, 0, 0.
		/// Nothing is sent before the settings characteristic has been found.
		/// </summary>
		public void SendAlertTimeSetting(int seconds)
		{
			if (mSettingsCharacteristic != null)
			{
				int timeMs = seconds * 1000;
				MemoryStream ms = new MemoryStream ();
				using (BinaryWriter bw = new BinaryWriter (ms)) {
					bw.Write ((byte)4);
					bw.Write((byte)timeMs);
					bw.Write ((byte)((timeMs >> 8) & 0xFF));
					bw.Write ((byte)((timeMs >> 16) & 0xFF));
					bw.Write ((byte)((timeMs >> 24) & 0xFF));
				}

				mSettingsCharacteristic.Write (ms.ToArray ());
			}
		}

		/// <summary>
		/// Sends opcode 3 with the square of the value, rounded, as four bytes least significant
		/// first; for example 5.5 gives 30.25, rounded to 30, so the bytes are 3, 30, 0, 0, 0.
		/// </summary>
		public void SendAlertSensitivitySetting(double value)
		{
			if (mSettingsCharacteristic != null)
			{
				int sensitivity = (int)Math.Round (value * value);
				MemoryStream ms = new MemoryStream ();
				using (BinaryWriter bw = new BinaryWriter (ms)) {
					bw.Write ((byte)3);
					bw.Write ((byte)sensitivity);
					bw.Write ((byte)((sensitivity >> 8) & 0xFF));
					bw.Write ((byte)((sensitivity >> 16) & 0xFF));
					bw.Write ((byte)((sensitivity >> 24) & 0xFF));
				}

				mSettingsCharacteristic.Write (ms.ToArray ());
			}
		}

		/// <summary>
		/// Gatts the state changed.
		/// </summary>
		/// <param name="sender">Sender.</param>
		/// <param name="e">E.</param>
		private void BluetoothGattStateChanged(object sender, EventArgs e)
		{
			if (((DeviceGattChangedEventArgs)e).ErrorMessage.Equals ("GATT_STATUS_FAILURE"))
			{
				
			}
		}

		/// <summary>
		/// Looks up characteristics by UUID through the lazily built cache; the argument is
		/// compared with an upper-cased UUID string, so it must be upper case to match. Enabling
		/// attaches the value handler and then starts updates.
		/// </summary>
		public void ToggleCharacteristicNotify(string characteristicUuid, bool enable)
		{
			if (characteristics == null || characteristics.Count == 0) {
				GetCharacteristicsList ();
			}

			foreach (var ch in characteristics) {
				if (characteristicUuid.Equals (ch.Uuid.ToString ().ToUpper ())) {
					if (enable) {
						ch.ValueUpdated += OnCharacteristicValueUpdated;
						ch.StartUpdates ();
					} else {
						ch.StopUpdates ();
					}
				}
			}
		}

		/// <summary>
		/// Writes the single byte 4 to the command characteristic; nothing happens until that
		/// characteristic has been found.
		/// </summary>
		public void SendChangeClearHistory()
		{
			if (mCommandCharacteristic != null)
			{
				MemoryStream ms = new MemoryStream ();
				using (BinaryWriter bw = new BinaryWriter (ms)) {
					bw.Write ((byte)4);
				}

				mCommandCharacteristic.Write (ms.ToArray ());
			}
		}

		/// <summary>
		/// Needs meta and both attribute characteristics. On Android the reads are started without
		/// waiting, and results can arrive through the handler attached at discovery. On iOS each
		/// read is awaited in turn and its result is forwarded through ReadChangeHistoryAtt0 or
		/// ReadChangeHistoryAtt1.
		/// </summary>
		public async void ReadChangeHistory()
		{
			if (mChangeHistoryMeta != null && mChangeHistoryAtt0 != null && mChangeHistoryAtt1 != null) {
				if (Device.OS == TargetPlatform.Android)
				{
					if (mChangeHistoryAtt0.CanRead)
					{
						mChangeHistoryAtt0.ReadAsync();
					}
					if (mChangeHistoryAtt1.CanRead)
					{
						mChangeHistoryAtt1.ReadAsync();
					}
				}
				else if (Device.OS == TargetPlatform.iOS)
				{
					if (mChangeHistoryAtt0.CanRead)
					{
						await mChangeHistoryAtt0.ReadAsync().ContinueWith(ReadChangeHistoryAtt0);
					}
					if (mChangeHistoryAtt1.CanRead)
					{
						await mChangeHistoryAtt1.ReadAsync().ContinueWith(ReadChangeHistoryAtt1);
					}
				}
			}
		}

		/// <summary>
		/// Dispatches on the upper-cased UUID. For reads wrapped in CharacteristicReadEventArgs,
		/// the bytes come from the wrapped characteristic, and on Android the UUID does too. Empty
		/// or null payloads are ignored.
		/// </summary>
		public void OnCharacteristicValueUpdated(object sender, EventArgs e)
		{
			string charUuid = ((IBluetoothCharacteristic)sender).Uuid.ToString().ToUpper();
			if (Device.OS == TargetPlatform.Android && e is CharacteristicReadEventArgs)
			{
				charUuid = (e as CharacteristicReadEventArgs).Characteristic.Uuid.ToString().ToUpper();
			}

			byte[] data = ((IBluetoothCharacteristic)sender).Value;
			if (e is CharacteristicReadEventArgs)
			{
				data = (e as CharacteristicReadEventArgs).Characteristic.Value;
			}

			if (data != null && data.Length > 0)
			{
				if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.CHANGE_STREAM))
				{
					// Bytes 6 to 9 form a little-endian unsigned 32-bit value, and its square root
					// is reported; for example 0x10, 0x27, 0, 0 gives 10000, reported as 100. This
					// needs a payload of at least 10 bytes.
					byte Value0 = data[6];
					byte Value1 = data[7];
					byte Value2 = data[8];
					byte Value3 = data[9];

					ulong ui0 = ((ulong)Value0) & 0xFF;
					long l1 = ((long)Value1) & 0xFF;
					long l2 = ((long)Value2) & 0xFF;
					long l3 = ((long)Value3) & 0xFF;

					// The mask after the int cast makes a value with the top bit set stay
					// positive, for example 0x80000000 becomes 2147483648 instead of a negative
					// number.
					double value = Math.Sqrt((((int)((long)ui0 | (l1 << 8) | (l2 << 16) | (l3 << 24))) & 0xFFFFFFFFL));
					caller.OnCharacteristicValueUpdate(charUuid, value);

					if (!changeDeviceTimeSet)
					{
						changeDeviceTimeSet = true;

						// Bytes 2 to 5 are milliseconds since the sensor started, little-endian,
						// and are truncated to whole seconds; for example 125000 gives 125.
						ulong ui = ((ulong)data[2]) & 0xFF;
						long l1t = ((long)data[3]) & 0xFF;
						long l2t = ((long)data[4]) & 0xFF;
						long l3t = ((long)data[5]) & 0xFF;
						long valueT = (long)(((long)ui | (l1t << 8) | (l2t << 16) | (l3t << 24)) / 1000d);

						long timeS;
						// Seconds between 1970-01-01 and the local wall-clock time, so the result
						// includes the local UTC offset.
						timeS = (long)((TimeZoneInfo.ConvertTime(DateTime.UtcNow, TimeZoneInfo.Local)).Subtract(new DateTime(1970, 1, 1))).TotalSeconds;

						// Current seconds minus sensor uptime gives the sensor start time; this is
						// stored for GetSentStartTimeChangeDevice and also sent to the device.
						sensorStartTickS = timeS - valueT;
						SendTimeTickToChangeDevice(sensorStartTickS);
					}


				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.CHANGE_ACTIVITY_UPDATE))
				{
					byte Value0 = data[0];
					byte Value1 = data[1];
					byte Value2 = data[2];
					byte Value3 = data[3];
					byte Value4 = data[4];
					byte Value5 = data[5];
					byte Value6 = data[6];

					// Bytes 5 and 6 are a little-endian 16-bit count, for example 0x2C, 0x01 gives
					// 300; a zero in byte 0 makes the reported value 0 whatever the count is.
					long l1 = ((long)Value5) & 0xFF;
					long l2 = ((long)Value6) & 0xFF;

					long l = l1 | (l2 << 8);
					if (Value0 == 0)
					{
						l = 0;
					}

					caller.OnCharacteristicValueUpdate(charUuid, l);

				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_META))
				{
					// History payloads are passed on undecoded; the caller parses them.
					caller.OnCharacteristicValueUpdate(charUuid, data);
				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_ATT0))
				{
					caller.OnCharacteristicValueUpdate(charUuid, data);
				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.CHANGE_HISTORY_ATT1))
				{
					caller.OnCharacteristicValueUpdate(charUuid, data);
				} else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.BATTERY_LEVEL))
				{
					// The first byte is reported as a percentage, from 0 to 255 as read.
					int batteryPercentage = data[0];
					caller.OnBatteryStatusUpdate(batteryPercentage);
				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_SPEC))
				{
					// Four consecutive bytes are read directly from index 0, so this needs a
					// payload of at least four bytes.
					int sideHeat = data[0];
					int sideIntensity = data[1];
					int feetHeat = data[2];
					int feetIntensity = data[3];

					caller.OnRelaxLegsSettingsUpdate(sideHeat, sideIntensity, feetHeat, feetIntensity);
				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_1) ||
					charUuid.Equals(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_2) ||
					charUuid.Equals(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_3) ||
					charUuid.Equals(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_4) ||
					charUuid.Equals(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_5) ||
					charUuid.Equals(BluetoothDefinedUUID.Characteristic.RELAX_LEGS_CONTROL_6))
				{
					// Only 5-byte payloads are decoded; byte 0 is skipped and bytes 1 to 4 are
					// side heat, side intensity, feet heat and feet intensity.
					if (data.Count() == 5)
					{
						var SHeatRL = data[1];
						var SIntRl = data[2];
						var FHeatRl = data[3];
						var FIntRl = data[4];
						int SHeat = SHeatRL & 0xFF;
						int SInt = SIntRl & 0xFF;
						int FHeat = FHeatRl & 0xFF;
						int FInt = FIntRl & 0xFF;
						caller.OnRelaxLegsSettingsUpdate(SHeat, SInt, FHeat, FInt);
					}
				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_HEAT)){
					// The value 255 is never reported; any other first byte is passed on as a
					// setting from 0 to 254.
					if (data[0] != 255 && !isUpDatingKneeHeat)
					{
						isUpDatingKneeHeat = true;
						int heatSetting = data[0] & 0xFF;
						caller.OnActivateKneeSettingsHeatUpdate(heatSetting);
						isUpDatingKneeHeat = false;
					}
				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_INTENSITY))
				{
					if (data[0] != 255 && !isUpDatingKneeTensIntensity)
					{
						isUpDatingKneeTensIntensity = true;
						int tensIntensitySetting = data[0] & 0xFF;
						caller.OnActivateKneeSettingsTensIntensityUpdate(tensIntensitySetting);
						isUpDatingKneeTensIntensity = false;
					}
				}
				else if (charUuid.Equals(BluetoothDefinedUUID.Characteristic.ACTIVATE_KNEE_TENS_PROGRAM))
				{
					if (data[0] != 255 && !isUpDatingKneeTensProgram)
					{
						isUpDatingKneeTensProgram = true;
						int tensProgramSetting = data[0] & 0xFF;
						caller.OnActivateKneeSettingsTensProgramUpdate(tensProgramSetting);
						isUpDatingKneeTensProgram = false;
					}
				}
			}
		}

		/// <summary>
		/// Returns 0 until the first stream value of the session has set the start time.
		/// </summary>
		public long GetSentStartTimeChangeDevice(){
			return sensorStartTickS;
		}

		/// <summary>
		/// Opcode 5 followed by the low four bytes of the seconds value, least significant first;
		/// higher bits are dropped. The write is routed by UUID through the characteristic cache
		/// rather than through the settings field.
		/// </summary>
		private void SendTimeTickToChangeDevice(long timeToSend)
		{
			MemoryStream ms = new MemoryStream ();
			using (BinaryWriter bw = new BinaryWriter (ms)) {
				bw.Write ((byte)5);

				bw.Write ((byte)timeToSend);
				bw.Write ((byte)((timeToSend >> 8) & 0xFF));
				bw.Write ((byte)((timeToSend >> 16) & 0xFF));
				bw.Write ((byte)((timeToSend >> 24) & 0xFF));
			}

			WriteCharacteristicChange(BluetoothDefinedUUID.Characteristic.CHANGE_SETTINGS, ms.ToArray());
		}

		/// <summary>
		/// Compares both UUIDs upper-cased, writes only to the first match, and does nothing if no
		/// characteristic has that UUID.
		/// </summary>
		public void WriteCharacteristicChange(string characteristicUuidString, byte[] write)
		{
			if (characteristics == null || characteristics.Count == 0)
			{
				GetCharacteristicsList();
			}

			foreach (var ch in characteristics)
			{
				if (ch.Uuid.ToString().ToUpper().Equals(characteristicUuidString.ToUpper()))
				{
					ch.Write(write);
					return;
				}
			}
		}

		/// <summary>
		/// Builds the flat characteristic cache from the discovered services, skipping duplicates;
		/// it depends on service discovery having filled the service list.
		/// </summary>
		private void GetCharacteristicsList()
		{
			characteristics = new List<IBluetoothCharacteristic>();
			foreach (var serv in services)
			{
				foreach (var ch in serv.Characteristics.ToList())
				{
					if (!characteristics.Contains(ch))
					{
						characteristics.Add(ch);
					}
				}
			}
		}

		/// <summary>
		/// Continuation for the iOS history read: it wraps the read result in
		/// CharacteristicReadEventArgs so the shared handler takes its bytes from the result.
		/// </summary>
		private void ReadChangeHistoryAtt0(Task<IBluetoothCharacteristic> res)
		{
			OnCharacteristicValueUpdated(mChangeHistoryAtt0, new CharacteristicReadEventArgs
			{
				Characteristic = res.Result,
			});
		}

		private void ReadChangeHistoryAtt1(Task<IBluetoothCharacteristic> res)
		{
			OnCharacteristicValueUpdated(mChangeHistoryAtt1, new CharacteristicReadEventArgs
			{
				Characteristic = res.Result,
			});
		}
	}
}
