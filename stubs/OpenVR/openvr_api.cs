// Stand-in for Valve's OpenVR C# binding (Valve.VR) and for the SteamVR runtime with its headset,
// controllers and trackers, which cannot run here. It holds only the members that Fenrovex and
// OpenVRHelper call, written from those callers, and answers from a simulated rig (SimulatedRig)
// that a test sets up. A real headset needs Valve's openvr_api binding and native library instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Valve.VR
{
	public enum ETrackingResult
	{
		Uninitialized = 1,
		Calibrating_InProgress = 100,
		Calibrating_OutOfRange = 101,
		Running_OK = 200,
		Running_OutOfRange = 201,
		Fallback_RotationOnly = 300,
	}

	public enum ETrackedDeviceClass
	{
		Invalid = 0,
		HMD = 1,
		Controller = 2,
		GenericTracker = 3,
		TrackingReference = 4,
	}

	public enum ETrackedControllerRole
	{
		Invalid = 0,
		LeftHand = 1,
		RightHand = 2,
	}

	public enum ETrackedDeviceProperty
	{
		Prop_TrackingSystemName_String = 1000,
		Prop_ModelNumber_String = 1001,
		Prop_SerialNumber_String = 1002,
		Prop_DeviceBatteryPercentage_Float = 1012,
		Prop_DeviceClass_Int32 = 1029,
	}

	public enum ETrackedPropertyError
	{
		TrackedProp_Success = 0,
		TrackedProp_WrongDataType = 1,
		TrackedProp_BufferTooSmall = 3,
		TrackedProp_UnknownProperty = 4,
		TrackedProp_InvalidDevice = 5,
	}

	public enum EVRInitError
	{
		None = 0,
		Init_HmdNotFound = 108,
		Init_NoServerForBackgroundApp = 121,
	}

	public enum EVRApplicationType
	{
		VRApplication_Overlay = 2,
		VRApplication_Background = 3,
	}

	public enum EVRInputError
	{
		None = 0,
		NameNotFound = 1,
		InvalidHandle = 3,
		InvalidParam = 4,
		MismatchedActionManifest = 15,
	}

	public enum EVRSummaryType
	{
		FromAnimation = 0,
		FromDevice = 1,
	}

	public enum ETrackingUniverseOrigin
	{
		TrackingUniverseSeated = 0,
		TrackingUniverseStanding = 1,
		TrackingUniverseRawAndUncalibrated = 2,
	}

	/// <summary>
	/// Row-major 3x4 pose; the translation is m3, m7 and m11.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct HmdMatrix34_t
	{
		public float m0, m1, m2, m3;
		public float m4, m5, m6, m7;
		public float m8, m9, m10, m11;
	}

	/// <summary>
	/// Valve's TrackedDevicePose_t also holds vVelocity and vAngularVelocity between the matrix and
	/// the tracking result; this stub has neither, so its layout and size differ.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct TrackedDevicePose_t
	{
		public HmdMatrix34_t mDeviceToAbsoluteTracking;
		public ETrackingResult eTrackingResult;
		[MarshalAs(UnmanagedType.I1)] public bool bPoseIsValid;
		[MarshalAs(UnmanagedType.I1)] public bool bDeviceIsConnected;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct InputSkeletalActionData_t
	{
		[MarshalAs(UnmanagedType.I1)] public bool bActive;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct VRSkeletalSummaryData_t
	{
		public float flFingerCurl0, flFingerCurl1, flFingerCurl2, flFingerCurl3, flFingerCurl4;
		public float flFingerSplay0, flFingerSplay1, flFingerSplay2, flFingerSplay3;
	}

	/// <summary>
	/// Valve's VRActiveActionSet_t also has ulSecondaryActionSet and padding before nPriority; this
	/// stub's struct is smaller.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct VRActiveActionSet_t
	{
		public ulong ulActionSet;
		public ulong ulRestrictedToDevice;
		public int nPriority;
	}

	/// <summary>
	/// One simulated device. Its properties hold strings, ints and floats by property.
	/// </summary>
	public class SimulatedDevice
	{
		public ETrackedDeviceClass deviceClass;
		public ETrackedControllerRole role;
		public HmdMatrix34_t pose;
		public ETrackingResult result = ETrackingResult.Running_OK;
		public bool poseIsValid = true;
		public bool connected = true;
		public readonly Dictionary<ETrackedDeviceProperty, object> properties = new Dictionary<ETrackedDeviceProperty, object>();

		public SimulatedDevice(ETrackedDeviceClass deviceClass, ETrackedControllerRole role, string serial, string system, string model)
		{
			this.deviceClass = deviceClass;
			this.role = role;
			pose.m0 = pose.m5 = pose.m10 = 1;
			properties[ETrackedDeviceProperty.Prop_SerialNumber_String] = serial;
			properties[ETrackedDeviceProperty.Prop_TrackingSystemName_String] = system;
			properties[ETrackedDeviceProperty.Prop_ModelNumber_String] = model;
			properties[ETrackedDeviceProperty.Prop_DeviceClass_Int32] = (int)deviceClass;
		}
	}

	public class SimulatedHand
	{
		public bool active;
		public VRSkeletalSummaryData_t summary;
	}

	/// <summary>
	/// The simulated SteamVR: its devices by index, both hands, and the application types that
	/// Init refuses with their error.
	/// </summary>
	public static class SimulatedRig
	{
		public static readonly Dictionary<uint, SimulatedDevice> devices = new Dictionary<uint, SimulatedDevice>();
		public static readonly Dictionary<EVRApplicationType, EVRInitError> refusedApplicationTypes = new Dictionary<EVRApplicationType, EVRInitError>();
		public static readonly SimulatedHand leftHand = new SimulatedHand();
		public static readonly SimulatedHand rightHand = new SimulatedHand();

		/// <summary>
		/// Empties the rig and shuts the runtime down, so OpenVR.System and OpenVR.Input are null
		/// until the next Init.
		/// </summary>
		public static void Reset()
		{
			devices.Clear();
			refusedApplicationTypes.Clear();
			leftHand.active = rightHand.active = false;
			leftHand.summary = rightHand.summary = new VRSkeletalSummaryData_t();
			OpenVR.System = null;
			OpenVR.Input = null;
		}
	}

	public static class OpenVR
	{
		public const uint k_unMaxTrackedDeviceCount = 64;
		public const uint k_unTrackedDeviceIndex_Hmd = 0;
		public const ulong k_ulInvalidInputValueHandle = 0;

		public static CVRSystem System { get; internal set; }
		public static CVRInput Input { get; internal set; }

		public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType, string pchStartupInfo)
		{
			if(SimulatedRig.refusedApplicationTypes.TryGetValue(eApplicationType, out peError)) {
				return null;
			}
			peError = EVRInitError.None;
			if(System == null) {
				System = new CVRSystem();
				Input = new CVRInput();
			}
			return System;
		}
	}

	public class CVRSystem
	{
		internal CVRSystem() { }

		/// <summary>
		/// eOrigin and fPredictedSecondsToPhotonsFromNow are ignored, and the stored pose is copied
		/// as it is. SteamVR returns poses relative to the chosen origin and predicted by that many
		/// seconds.
		/// </summary>
		public void GetDeviceToAbsoluteTrackingPose(ETrackingUniverseOrigin eOrigin, float fPredictedSecondsToPhotonsFromNow, TrackedDevicePose_t[] pTrackedDevicePoseArray)
		{
			for(uint i = 0; i < pTrackedDevicePoseArray.Length; i++) {
				var pose = new TrackedDevicePose_t();
				if(SimulatedRig.devices.TryGetValue(i, out var device)) {
					pose.mDeviceToAbsoluteTracking = device.pose;
					pose.eTrackingResult = device.result;
					pose.bPoseIsValid = device.poseIsValid;
					pose.bDeviceIsConnected = device.connected;
				}
				pTrackedDevicePoseArray[i] = pose;
			}
		}

		public ETrackedDeviceClass GetTrackedDeviceClass(uint unDeviceIndex)
		{
			return SimulatedRig.devices.TryGetValue(unDeviceIndex, out var device) ? device.deviceClass : ETrackedDeviceClass.Invalid;
		}

		public ETrackedControllerRole GetControllerRoleForTrackedDeviceIndex(uint unDeviceIndex)
		{
			return SimulatedRig.devices.TryGetValue(unDeviceIndex, out var device) ? device.role : ETrackedControllerRole.Invalid;
		}

		/// <summary>
		/// Returns the length with its terminator. Like the binding's marshalling, the builder holds
		/// exactly the text afterwards.
		/// </summary>
		public uint GetStringTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, StringBuilder pchValue, uint unBufferSize, ref ETrackedPropertyError pError)
		{
			if(!TryGetProperty(unDeviceIndex, prop, ref pError, out string text)) {
				return 0;
			}
			uint size = (uint)text.Length + 1;
			if(pchValue == null || unBufferSize < size) {
				pError = ETrackedPropertyError.TrackedProp_BufferTooSmall;
				return size;
			}
			pchValue.Clear().Append(text);
			pError = ETrackedPropertyError.TrackedProp_Success;
			return size;
		}

		public int GetInt32TrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError)
		{
			return TryGetProperty(unDeviceIndex, prop, ref pError, out int value) ? value : 0;
		}

		public float GetFloatTrackedDeviceProperty(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError)
		{
			return TryGetProperty(unDeviceIndex, prop, ref pError, out float value) ? value : 0;
		}

		static bool TryGetProperty<T>(uint unDeviceIndex, ETrackedDeviceProperty prop, ref ETrackedPropertyError pError, out T value)
		{
			value = default(T);
			if(!SimulatedRig.devices.TryGetValue(unDeviceIndex, out var device)) {
				pError = ETrackedPropertyError.TrackedProp_InvalidDevice;
				return false;
			}
			if(!device.properties.TryGetValue(prop, out var stored)) {
				pError = ETrackedPropertyError.TrackedProp_UnknownProperty;
				return false;
			}
			if(!(stored is T)) {
				pError = ETrackedPropertyError.TrackedProp_WrongDataType;
				return false;
			}
			value = (T)stored;
			pError = ETrackedPropertyError.TrackedProp_Success;
			return true;
		}
	}

	/// <summary>
	/// Reads SteamVR's action manifest JSON; handles are 1-based positions in its lists.
	/// </summary>
	public class CVRInput
	{
		[DataContract]
		class ActionManifest
		{
			[DataMember] public ManifestEntry[] actions = new ManifestEntry[0];
			[DataMember] public ManifestEntry[] action_sets = new ManifestEntry[0];
		}

#pragma warning disable 0649 // filled by the JSON serializer
		[DataContract]
		class ManifestEntry
		{
			[DataMember] public string name;
			[DataMember] public string type;
			[DataMember] public string skeleton;
		}
#pragma warning restore 0649

		ActionManifest _manifest = new ActionManifest();
		// Offsets action handles past the set handles, so no two names share one.
		const ulong actionHandleBase = 1000;
		readonly Dictionary<string, SimulatedHand> _handsBySkeleton = new Dictionary<string, SimulatedHand> {
			{ "/skeleton/hand/left", SimulatedRig.leftHand },
			{ "/skeleton/hand/right", SimulatedRig.rightHand },
		};
		// Each hand as it was at the last UpdateActionState, by skeleton path.
		readonly Dictionary<string, SimulatedHand> _snapshot = new Dictionary<string, SimulatedHand>();

		internal CVRInput() { }

		public EVRInputError SetActionManifestPath(string pchActionManifestPath)
		{
			if(!File.Exists(pchActionManifestPath)) {
				return EVRInputError.InvalidParam;
			}
			try {
				using(var stream = File.OpenRead(pchActionManifestPath)) {
					var manifest = (ActionManifest)new DataContractJsonSerializer(typeof(ActionManifest)).ReadObject(stream);
					if(manifest.actions == null || manifest.action_sets == null) {
						return EVRInputError.MismatchedActionManifest;
					}
					_manifest = manifest;
				}
				return EVRInputError.None;
			}
			catch(Exception) {
				return EVRInputError.MismatchedActionManifest;
			}
		}

		public EVRInputError GetActionSetHandle(string pchActionSetName, ref ulong pHandle)
		{
			return FindHandle(_manifest.action_sets, pchActionSetName, 0, ref pHandle);
		}

		public EVRInputError GetActionHandle(string pchActionName, ref ulong pHandle)
		{
			return FindHandle(_manifest.actions, pchActionName, actionHandleBase, ref pHandle);
		}

		static EVRInputError FindHandle(ManifestEntry[] entries, string name, ulong handleBase, ref ulong pHandle)
		{
			int i = Array.FindIndex(entries, e => string.Equals(e.name, name, StringComparison.OrdinalIgnoreCase));
			if(i < 0) {
				return EVRInputError.NameNotFound;
			}
			pHandle = handleBase + (ulong)i + 1;
			return EVRInputError.None;
		}

		public EVRInputError UpdateActionState(VRActiveActionSet_t[] pSets, uint unSizeOfVRSelectedActionSet_t)
		{
			if(pSets.Length == 0 || pSets.Any(s => s.ulActionSet < 1 || s.ulActionSet > (ulong)_manifest.action_sets.Length)) {
				return EVRInputError.InvalidHandle;
			}
			foreach(var hand in _handsBySkeleton) {
				_snapshot[hand.Key] = new SimulatedHand { active = hand.Value.active, summary = hand.Value.summary };
			}
			return EVRInputError.None;
		}

		public EVRInputError GetSkeletalActionData(ulong action, ref InputSkeletalActionData_t pActionData, uint unActionDataSize)
		{
			pActionData.bActive = false;
			if(!TryGetSnapshot(action, out var hand)) {
				return EVRInputError.InvalidHandle;
			}
			pActionData.bActive = hand.active;
			return EVRInputError.None;
		}

		/// <summary>
		/// eSummaryType is ignored here, so FromAnimation and FromDevice give the same snapshot.
		/// SteamVR derives the summary from the animated skeleton or from the device accordingly.
		/// </summary>
		public EVRInputError GetSkeletalSummaryData(ulong action, EVRSummaryType eSummaryType, ref VRSkeletalSummaryData_t pSkeletalSummaryData)
		{
			if(!TryGetSnapshot(action, out var hand)) {
				return EVRInputError.InvalidHandle;
			}
			pSkeletalSummaryData = hand.summary;
			return EVRInputError.None;
		}

		/// <summary>
		/// The hand that a skeleton action names, as it was at the last UpdateActionState.
		/// </summary>
		bool TryGetSnapshot(ulong action, out SimulatedHand hand)
		{
			hand = null;
			if(action <= actionHandleBase || action > actionHandleBase + (ulong)_manifest.actions.Length) {
				return false;
			}
			var entry = _manifest.actions[action - actionHandleBase - 1];
			return entry.type == "skeleton" && _snapshot.TryGetValue(entry.skeleton ?? "", out hand);
		}
	}
}
