/*
 * Polls OpenVR for the poses of the HMD, controllers and generic trackers and keeps them in a
 * fixed array of 16 records, each keyed by device serial number. It can also copy that array to or
 * from a named memory-mapped file guarded by a named mutex, so other processes that open the same
 * names can share the data. A caller gets the singleton, calls Init to connect to OpenVR, then
 * calls ManualUpdate each frame and WriteSharedMemory to publish the records. A process that only
 * reads calls ReadSharedMemory instead, and that path does not need OpenVR. The array is locked
 * during every update and copy, so a pose update and a shared-memory copy never overlap inside one
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using Valve.VR;



namespace Fenrovex
{
	/// <summary>
	/// Process-wide singleton that owns the OpenVR system handle, the shared-memory objects and the
	/// per-serial record table. Call Dispose to release the mutex and the mapping.
	/// </summary>
	public class OpenVRManager : IDisposable
	{
		/// <summary>
		/// Sequential layout with Pack = 1 and fixed inline character fields keep the struct
		/// blittable, so an array of it can be copied directly into the mapped file. The field
		/// order and the field count are the shared format, so changing them also changes
		/// memoryMappedFileSize and what other processes read.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		public struct TrackedDeviceData
		{
			/// <summary>
			/// ETrackingResult of the last update, cast to int. GetNewDataIndex treats 0 as an
			/// unused slot.
			/// </summary>
			public int          result;

			/// <summary>
			/// OpenVR device index the serial was last seen at. It can change between updates when
			/// devices reconnect.
			/// </summary>
			public uint         index;
			/// <summary>
			/// ETrackedDeviceClass cast to int. Only HMD, Controller or GenericTracker are ever
			/// written here.
			/// </summary>
			public int          device;
			/// <summary>
			/// ETrackedControllerRole cast to int. It is Invalid for every class except
			/// controllers.
			/// </summary>
			public int          role;
			/// <summary>
			/// UTC DateTime ticks of the last update whose result was Running_OK. A pose that is
			/// not running leaves this value unchanged.
			/// </summary>
			public long         time;

			/// <summary>
			/// Position in metres, taken from the pose matrix with Z negated (see
			/// HmdMatrix34ToPositionAndRotation).
			/// </summary>
			public float        positionX;
			public float        positionY;
			public float        positionZ;

			/// <summary>
			/// Rotation quaternion derived from the same matrix, with signs mirrored to match the
			/// negated Z axis.
			/// </summary>
			public float        rotationX;
			public float        rotationY;
			public float        rotationZ;
			public float        rotationW;

			/// <summary>
			/// Up to 32 serial characters. The string ends at the first '\0', or after all 32
			/// characters if none is zero.
			/// </summary>
			public char         serial0 ;
			public char         serial1 ;
			public char         serial2 ;
			public char         serial3 ;
			public char         serial4 ;
			public char         serial5 ;
			public char         serial6 ;
			public char         serial7 ;
			public char         serial8 ;
			public char         serial9 ;
			public char         serial10;
			public char         serial11;
			public char         serial12;
			public char         serial13;
			public char         serial14;
			public char         serial15;
			public char         serial16;
			public char         serial17;
			public char         serial18;
			public char         serial19;
			public char         serial20;
			public char         serial21;
			public char         serial22;
			public char         serial23;
			public char         serial24;
			public char         serial25;
			public char         serial26;
			public char         serial27;
			public char         serial28;
			public char         serial29;
			public char         serial30;
			public char         serial31;

			/// <summary>
			/// Tracking system name, limited to 16 characters and stored the same way as the
			/// serial.
			/// </summary>
			public char         system0 ;
			public char         system1 ;
			public char         system2 ;
			public char         system3 ;
			public char         system4 ;
			public char         system5 ;
			public char         system6 ;
			public char         system7 ;
			public char         system8 ;
			public char         system9 ;
			public char         system10;
			public char         system11;
			public char         system12;
			public char         system13;
			public char         system14;
			public char         system15;

			/// <summary>
			/// Model number, up to 32 characters, stored the same way as the serial.
			/// </summary>
			public char         model0 ;
			public char         model1 ;
			public char         model2 ;
			public char         model3 ;
			public char         model4 ;
			public char         model5 ;
			public char         model6 ;
			public char         model7 ;
			public char         model8 ;
			public char         model9 ;
			public char         model10;
			public char         model11;
			public char         model12;
			public char         model13;
			public char         model14;
			public char         model15;
			public char         model16;
			public char         model17;
			public char         model18;
			public char         model19;
			public char         model20;
			public char         model21;
			public char         model22;
			public char         model23;
			public char         model24;
			public char         model25;
			public char         model26;
			public char         model27;
			public char         model28;
			public char         model29;
			public char         model30;
			public char         model31;

			/// <summary>
			/// Compares a string against the stored serial without allocating. Each position must
			/// match, and the stored character right after the string's end must be '\0'. For
			/// example, a stored "AB" matches "AB" because serial2 is '\0', but it does not match
			/// "A" because serial1 is 'B'.
			/// </summary>
			public bool SerialEquals(string serial)
			{
				int l = serial.Length;
				if(l>0) { if(this.serial0  != serial[0 ]) { return false; } } else { return this.serial0  == '\0'; }
				if(l>1) { if(this.serial1  != serial[1 ]) { return false; } } else { return this.serial1  == '\0'; }
				if(l>2) { if(this.serial2  != serial[2 ]) { return false; } } else { return this.serial2  == '\0'; }
				if(l>3) { if(this.serial3  != serial[3 ]) { return false; } } else { return this.serial3  == '\0'; }
				if(l>4) { if(this.serial4  != serial[4 ]) { return false; } } else { return this.serial4  == '\0'; }
				if(l>5) { if(this.serial5  != serial[5 ]) { return false; } } else { return this.serial5  == '\0'; }
				if(l>6) { if(this.serial6  != serial[6 ]) { return false; } } else { return this.serial6  == '\0'; }
				if(l>7) { if(this.serial7  != serial[7 ]) { return false; } } else { return this.serial7  == '\0'; }
				if(l>8) { if(this.serial8  != serial[8 ]) { return false; } } else { return this.serial8  == '\0'; }
				if(l>9) { if(this.serial9  != serial[9 ]) { return false; } } else { return this.serial9  == '\0'; }
				if(l>10){ if(this.serial10 != serial[10]) { return false; } } else { return this.serial10 == '\0'; }
				if(l>11){ if(this.serial11 != serial[11]) { return false; } } else { return this.serial11 == '\0'; }
				if(l>12){ if(this.serial12 != serial[12]) { return false; } } else { return this.serial12 == '\0'; }
				if(l>13){ if(this.serial13 != serial[13]) { return false; } } else { return this.serial13 == '\0'; }
				if(l>14){ if(this.serial14 != serial[14]) { return false; } } else { return this.serial14 == '\0'; }
				if(l>15){ if(this.serial15 != serial[15]) { return false; } } else { return this.serial15 == '\0'; }
				if(l>16){ if(this.serial16 != serial[16]) { return false; } } else { return this.serial16 == '\0'; }
				if(l>17){ if(this.serial17 != serial[17]) { return false; } } else { return this.serial17 == '\0'; }
				if(l>18){ if(this.serial18 != serial[18]) { return false; } } else { return this.serial18 == '\0'; }
				if(l>19){ if(this.serial19 != serial[19]) { return false; } } else { return this.serial19 == '\0'; }
				if(l>20){ if(this.serial20 != serial[20]) { return false; } } else { return this.serial20 == '\0'; }
				if(l>21){ if(this.serial21 != serial[21]) { return false; } } else { return this.serial21 == '\0'; }
				if(l>22){ if(this.serial22 != serial[22]) { return false; } } else { return this.serial22 == '\0'; }
				if(l>23){ if(this.serial23 != serial[23]) { return false; } } else { return this.serial23 == '\0'; }
				if(l>24){ if(this.serial24 != serial[24]) { return false; } } else { return this.serial24 == '\0'; }
				if(l>25){ if(this.serial25 != serial[25]) { return false; } } else { return this.serial25 == '\0'; }
				if(l>26){ if(this.serial26 != serial[26]) { return false; } } else { return this.serial26 == '\0'; }
				if(l>27){ if(this.serial27 != serial[27]) { return false; } } else { return this.serial27 == '\0'; }
				if(l>28){ if(this.serial28 != serial[28]) { return false; } } else { return this.serial28 == '\0'; }
				if(l>29){ if(this.serial29 != serial[29]) { return false; } } else { return this.serial29 == '\0'; }
				if(l>30){ if(this.serial30 != serial[30]) { return false; } } else { return this.serial30 == '\0'; }
				if(l>31){ if(this.serial31 != serial[31]) { return false; } } else { return this.serial31 == '\0'; }
				// Reached only when the string has at least 32 characters and the first 32 all
				// matched.
				return true;
			}

			/// <summary>
			/// Shared by every instance, since it is static. Each getter clears it first, so a
			/// returned string only holds characters from that call.
			/// </summary>
			static StringBuilder _sb = new StringBuilder(32);

			/// <summary>
			/// The getter appends characters until the first '\0' or until 32 characters. The
			/// setter copies the value and then writes a single '\0' terminator.
			/// </summary>
			public string serial
			{
				get {
					_sb.Clear();
					if(serial0  != '\0') { _sb.Append(serial0 ); } else { return _sb.ToString(); }
					if(serial1  != '\0') { _sb.Append(serial1 ); } else { return _sb.ToString(); }
					if(serial2  != '\0') { _sb.Append(serial2 ); } else { return _sb.ToString(); }
					if(serial3  != '\0') { _sb.Append(serial3 ); } else { return _sb.ToString(); }
					if(serial4  != '\0') { _sb.Append(serial4 ); } else { return _sb.ToString(); }
					if(serial5  != '\0') { _sb.Append(serial5 ); } else { return _sb.ToString(); }
					if(serial6  != '\0') { _sb.Append(serial6 ); } else { return _sb.ToString(); }
					if(serial7  != '\0') { _sb.Append(serial7 ); } else { return _sb.ToString(); }
					if(serial8  != '\0') { _sb.Append(serial8 ); } else { return _sb.ToString(); }
					if(serial9  != '\0') { _sb.Append(serial9 ); } else { return _sb.ToString(); }
					if(serial10 != '\0') { _sb.Append(serial10); } else { return _sb.ToString(); }
					if(serial11 != '\0') { _sb.Append(serial11); } else { return _sb.ToString(); }
					if(serial12 != '\0') { _sb.Append(serial12); } else { return _sb.ToString(); }
					if(serial13 != '\0') { _sb.Append(serial13); } else { return _sb.ToString(); }
					if(serial14 != '\0') { _sb.Append(serial14); } else { return _sb.ToString(); }
					if(serial15 != '\0') { _sb.Append(serial15); } else { return _sb.ToString(); }
					if(serial16 != '\0') { _sb.Append(serial16); } else { return _sb.ToString(); }
					if(serial17 != '\0') { _sb.Append(serial17); } else { return _sb.ToString(); }
					if(serial18 != '\0') { _sb.Append(serial18); } else { return _sb.ToString(); }
					if(serial19 != '\0') { _sb.Append(serial19); } else { return _sb.ToString(); }
					if(serial20 != '\0') { _sb.Append(serial20); } else { return _sb.ToString(); }
					if(serial21 != '\0') { _sb.Append(serial21); } else { return _sb.ToString(); }
					if(serial22 != '\0') { _sb.Append(serial22); } else { return _sb.ToString(); }
					if(serial23 != '\0') { _sb.Append(serial23); } else { return _sb.ToString(); }
					if(serial24 != '\0') { _sb.Append(serial24); } else { return _sb.ToString(); }
					if(serial25 != '\0') { _sb.Append(serial25); } else { return _sb.ToString(); }
					if(serial26 != '\0') { _sb.Append(serial26); } else { return _sb.ToString(); }
					if(serial27 != '\0') { _sb.Append(serial27); } else { return _sb.ToString(); }
					if(serial28 != '\0') { _sb.Append(serial28); } else { return _sb.ToString(); }
					if(serial29 != '\0') { _sb.Append(serial29); } else { return _sb.ToString(); }
					if(serial30 != '\0') { _sb.Append(serial30); } else { return _sb.ToString(); }
					if(serial31 != '\0') { _sb.Append(serial31); } else { return _sb.ToString(); }
					return _sb.ToString();
				}
				// Only the terminator is written after the new text. Old characters beyond it stay
				// in memory, but the getter stops before reaching them. Values longer than 32
				// characters are cut to 32 with no terminator.
				set {
					int l = value.Length;
					if(l>0) { serial0  = value[0 ]; } else { serial0  = '\0'; return; }
					if(l>1) { serial1  = value[1 ]; } else { serial1  = '\0'; return; }
					if(l>2) { serial2  = value[2 ]; } else { serial2  = '\0'; return; }
					if(l>3) { serial3  = value[3 ]; } else { serial3  = '\0'; return; }
					if(l>4) { serial4  = value[4 ]; } else { serial4  = '\0'; return; }
					if(l>5) { serial5  = value[5 ]; } else { serial5  = '\0'; return; }
					if(l>6) { serial6  = value[6 ]; } else { serial6  = '\0'; return; }
					if(l>7) { serial7  = value[7 ]; } else { serial7  = '\0'; return; }
					if(l>8) { serial8  = value[8 ]; } else { serial8  = '\0'; return; }
					if(l>9) { serial9  = value[9 ]; } else { serial9  = '\0'; return; }
					if(l>10){ serial10 = value[10]; } else { serial10 = '\0'; return; }
					if(l>11){ serial11 = value[11]; } else { serial11 = '\0'; return; }
					if(l>12){ serial12 = value[12]; } else { serial12 = '\0'; return; }
					if(l>13){ serial13 = value[13]; } else { serial13 = '\0'; return; }
					if(l>14){ serial14 = value[14]; } else { serial14 = '\0'; return; }
					if(l>15){ serial15 = value[15]; } else { serial15 = '\0'; return; }
					if(l>16){ serial16 = value[16]; } else { serial16 = '\0'; return; }
					if(l>17){ serial17 = value[17]; } else { serial17 = '\0'; return; }
					if(l>18){ serial18 = value[18]; } else { serial18 = '\0'; return; }
					if(l>19){ serial19 = value[19]; } else { serial19 = '\0'; return; }
					if(l>20){ serial20 = value[20]; } else { serial20 = '\0'; return; }
					if(l>21){ serial21 = value[21]; } else { serial21 = '\0'; return; }
					if(l>22){ serial22 = value[22]; } else { serial22 = '\0'; return; }
					if(l>23){ serial23 = value[23]; } else { serial23 = '\0'; return; }
					if(l>24){ serial24 = value[24]; } else { serial24 = '\0'; return; }
					if(l>25){ serial25 = value[25]; } else { serial25 = '\0'; return; }
					if(l>26){ serial26 = value[26]; } else { serial26 = '\0'; return; }
					if(l>27){ serial27 = value[27]; } else { serial27 = '\0'; return; }
					if(l>28){ serial28 = value[28]; } else { serial28 = '\0'; return; }
					if(l>29){ serial29 = value[29]; } else { serial29 = '\0'; return; }
					if(l>30){ serial30 = value[30]; } else { serial30 = '\0'; return; }
					if(l>31){ serial31 = value[31]; } else { serial31 = '\0'; return; }
				}
			}

			/// <summary>
			/// Same scheme as serial, but with only 16 slots. Longer system names are truncated to
			/// 16 characters.
			/// </summary>
			public string system
			{
				get {
					_sb.Clear();
					if(system0  != '\0') { _sb.Append(system0 ); } else { return _sb.ToString(); }
					if(system1  != '\0') { _sb.Append(system1 ); } else { return _sb.ToString(); }
					if(system2  != '\0') { _sb.Append(system2 ); } else { return _sb.ToString(); }
					if(system3  != '\0') { _sb.Append(system3 ); } else { return _sb.ToString(); }
					if(system4  != '\0') { _sb.Append(system4 ); } else { return _sb.ToString(); }
					if(system5  != '\0') { _sb.Append(system5 ); } else { return _sb.ToString(); }
					if(system6  != '\0') { _sb.Append(system6 ); } else { return _sb.ToString(); }
					if(system7  != '\0') { _sb.Append(system7 ); } else { return _sb.ToString(); }
					if(system8  != '\0') { _sb.Append(system8 ); } else { return _sb.ToString(); }
					if(system9  != '\0') { _sb.Append(system9 ); } else { return _sb.ToString(); }
					if(system10 != '\0') { _sb.Append(system10); } else { return _sb.ToString(); }
					if(system11 != '\0') { _sb.Append(system11); } else { return _sb.ToString(); }
					if(system12 != '\0') { _sb.Append(system12); } else { return _sb.ToString(); }
					if(system13 != '\0') { _sb.Append(system13); } else { return _sb.ToString(); }
					if(system14 != '\0') { _sb.Append(system14); } else { return _sb.ToString(); }
					if(system15 != '\0') { _sb.Append(system15); } else { return _sb.ToString(); }
					return _sb.ToString();
				}
				set {
					int l = value.Length;
					if(l>0) { system0  = value[0 ]; } else { system0  = '\0'; return; }
					if(l>1) { system1  = value[1 ]; } else { system1  = '\0'; return; }
					if(l>2) { system2  = value[2 ]; } else { system2  = '\0'; return; }
					if(l>3) { system3  = value[3 ]; } else { system3  = '\0'; return; }
					if(l>4) { system4  = value[4 ]; } else { system4  = '\0'; return; }
					if(l>5) { system5  = value[5 ]; } else { system5  = '\0'; return; }
					if(l>6) { system6  = value[6 ]; } else { system6  = '\0'; return; }
					if(l>7) { system7  = value[7 ]; } else { system7  = '\0'; return; }
					if(l>8) { system8  = value[8 ]; } else { system8  = '\0'; return; }
					if(l>9) { system9  = value[9 ]; } else { system9  = '\0'; return; }
					if(l>10){ system10 = value[10]; } else { system10 = '\0'; return; }
					if(l>11){ system11 = value[11]; } else { system11 = '\0'; return; }
					if(l>12){ system12 = value[12]; } else { system12 = '\0'; return; }
					if(l>13){ system13 = value[13]; } else { system13 = '\0'; return; }
					if(l>14){ system14 = value[14]; } else { system14 = '\0'; return; }
					if(l>15){ system15 = value[15]; } else { system15 = '\0'; return; }
				}
			}

			/// <summary>
			/// Same scheme as serial, with 32 slots.
			/// </summary>
			public string model
			{
				get {
					_sb.Clear();
					if(model0  != '\0') { _sb.Append(model0 ); } else { return _sb.ToString(); }
					if(model1  != '\0') { _sb.Append(model1 ); } else { return _sb.ToString(); }
					if(model2  != '\0') { _sb.Append(model2 ); } else { return _sb.ToString(); }
					if(model3  != '\0') { _sb.Append(model3 ); } else { return _sb.ToString(); }
					if(model4  != '\0') { _sb.Append(model4 ); } else { return _sb.ToString(); }
					if(model5  != '\0') { _sb.Append(model5 ); } else { return _sb.ToString(); }
					if(model6  != '\0') { _sb.Append(model6 ); } else { return _sb.ToString(); }
					if(model7  != '\0') { _sb.Append(model7 ); } else { return _sb.ToString(); }
					if(model8  != '\0') { _sb.Append(model8 ); } else { return _sb.ToString(); }
					if(model9  != '\0') { _sb.Append(model9 ); } else { return _sb.ToString(); }
					if(model10 != '\0') { _sb.Append(model10); } else { return _sb.ToString(); }
					if(model11 != '\0') { _sb.Append(model11); } else { return _sb.ToString(); }
					if(model12 != '\0') { _sb.Append(model12); } else { return _sb.ToString(); }
					if(model13 != '\0') { _sb.Append(model13); } else { return _sb.ToString(); }
					if(model14 != '\0') { _sb.Append(model14); } else { return _sb.ToString(); }
					if(model15 != '\0') { _sb.Append(model15); } else { return _sb.ToString(); }
					if(model16 != '\0') { _sb.Append(model16); } else { return _sb.ToString(); }
					if(model17 != '\0') { _sb.Append(model17); } else { return _sb.ToString(); }
					if(model18 != '\0') { _sb.Append(model18); } else { return _sb.ToString(); }
					if(model19 != '\0') { _sb.Append(model19); } else { return _sb.ToString(); }
					if(model20 != '\0') { _sb.Append(model20); } else { return _sb.ToString(); }
					if(model21 != '\0') { _sb.Append(model21); } else { return _sb.ToString(); }
					if(model22 != '\0') { _sb.Append(model22); } else { return _sb.ToString(); }
					if(model23 != '\0') { _sb.Append(model23); } else { return _sb.ToString(); }
					if(model24 != '\0') { _sb.Append(model24); } else { return _sb.ToString(); }
					if(model25 != '\0') { _sb.Append(model25); } else { return _sb.ToString(); }
					if(model26 != '\0') { _sb.Append(model26); } else { return _sb.ToString(); }
					if(model27 != '\0') { _sb.Append(model27); } else { return _sb.ToString(); }
					if(model28 != '\0') { _sb.Append(model28); } else { return _sb.ToString(); }
					if(model29 != '\0') { _sb.Append(model29); } else { return _sb.ToString(); }
					if(model30 != '\0') { _sb.Append(model30); } else { return _sb.ToString(); }
					if(model31 != '\0') { _sb.Append(model31); } else { return _sb.ToString(); }
					return _sb.ToString();
				}
				set {
					int l = value.Length;
					if(l>0) { model0  = value[0 ]; } else { model0  = '\0'; return; }
					if(l>1) { model1  = value[1 ]; } else { model1  = '\0'; return; }
					if(l>2) { model2  = value[2 ]; } else { model2  = '\0'; return; }
					if(l>3) { model3  = value[3 ]; } else { model3  = '\0'; return; }
					if(l>4) { model4  = value[4 ]; } else { model4  = '\0'; return; }
					if(l>5) { model5  = value[5 ]; } else { model5  = '\0'; return; }
					if(l>6) { model6  = value[6 ]; } else { model6  = '\0'; return; }
					if(l>7) { model7  = value[7 ]; } else { model7  = '\0'; return; }
					if(l>8) { model8  = value[8 ]; } else { model8  = '\0'; return; }
					if(l>9) { model9  = value[9 ]; } else { model9  = '\0'; return; }
					if(l>10){ model10 = value[10]; } else { model10 = '\0'; return; }
					if(l>11){ model11 = value[11]; } else { model11 = '\0'; return; }
					if(l>12){ model12 = value[12]; } else { model12 = '\0'; return; }
					if(l>13){ model13 = value[13]; } else { model13 = '\0'; return; }
					if(l>14){ model14 = value[14]; } else { model14 = '\0'; return; }
					if(l>15){ model15 = value[15]; } else { model15 = '\0'; return; }
					if(l>16){ model16 = value[16]; } else { model16 = '\0'; return; }
					if(l>17){ model17 = value[17]; } else { model17 = '\0'; return; }
					if(l>18){ model18 = value[18]; } else { model18 = '\0'; return; }
					if(l>19){ model19 = value[19]; } else { model19 = '\0'; return; }
					if(l>20){ model20 = value[20]; } else { model20 = '\0'; return; }
					if(l>21){ model21 = value[21]; } else { model21 = '\0'; return; }
					if(l>22){ model22 = value[22]; } else { model22 = '\0'; return; }
					if(l>23){ model23 = value[23]; } else { model23 = '\0'; return; }
					if(l>24){ model24 = value[24]; } else { model24 = '\0'; return; }
					if(l>25){ model25 = value[25]; } else { model25 = '\0'; return; }
					if(l>26){ model26 = value[26]; } else { model26 = '\0'; return; }
					if(l>27){ model27 = value[27]; } else { model27 = '\0'; return; }
					if(l>28){ model28 = value[28]; } else { model28 = '\0'; return; }
					if(l>29){ model29 = value[29]; } else { model29 = '\0'; return; }
					if(l>30){ model30 = value[30]; } else { model30 = '\0'; return; }
					if(l>31){ model31 = value[31]; } else { model31 = '\0'; return; }
				}
			}
		}


		/// <summary>
		/// Names of the cross-process mutex and mapping. Every process that uses the same names
		/// shares the same buffer.
		/// </summary>
		static readonly string mutexName = "com.github.dralator.Fenrovex.OpenVRManager.Mutex";
		static readonly string memoryMappedFileName = "com.github.dralator.Fenrovex.OpenVRManager.MemoryMappedFile";
		/// <summary>
		/// Number of records in the local array and in the mapped file. This count also caps how
		/// many distinct serials can be tracked.
		/// </summary>
		static readonly int maxTrackedDevice = 16;
		/// <summary>
		/// Byte size of the mapping: the marshalled size of one record multiplied by 16.
		/// </summary>
		static readonly int memoryMappedFileSize = Marshal.SizeOf(typeof(TrackedDeviceData)) * maxTrackedDevice;
		/// <summary>
		/// Milliseconds to wait for the shared mutex. If the wait times out, a read or write is
		/// skipped for that call rather than blocking.
		/// </summary>
		static readonly int mutexWait = 10;
		/// <summary>
		/// DateTime ticks are 100 ns, so 10,000,000 ticks make one second, and 60 of those make
		/// 600,000,000 ticks for a minute. Both are meant for comparison with the time field and
		/// GetCurrentTime.
		/// </summary>
		public static readonly long timeOneSecond = 10000000;
		public static readonly long timeOneMinute = 600000000;


		/// <summary>
		/// Lazily created singleton. It is not recreated once the finalizer has set
		/// _applicationIsQuitting, and in that case the getter returns null.
		/// </summary>
		static OpenVRManager _instance = null;
		public static OpenVRManager instance {
			get {
				if(_instance == null) {
					if(_applicationIsQuitting) {
						FenrovexLibLogger.Debug("The application is quitting. OpenVRManager won't be created.");
					} else {
						_instance = new OpenVRManager();
					}
				}
				return _instance;
			}
		}

		/// <summary>
		/// Set by the finalizer and never cleared in this class. After that point neither instance
		/// nor isAvailable report a live manager.
		/// </summary>
		protected static bool _applicationIsQuitting = false;
		/// <summary>
		/// Forces the singleton to be created and returns it, or returns null while quitting.
		/// </summary>
		public static OpenVRManager TouchInstance()
		{
			return instance;
		}
		/// <summary>
		/// True only when an instance already exists. Unlike instance, it never creates one.
		/// </summary>
		public static bool isAvailable
		{
			get {
				return (!_applicationIsQuitting && _instance != null);
			}
		}
		/// <summary>
		/// Returns UTC ticks, the same unit as timeOneSecond and the time field.
		/// </summary>
		public static long GetCurrentTime()
		{
			return DateTime.UtcNow.Ticks;
		}

		/// <summary>
		/// True once an OpenVR system handle is held, either from the constructor or from Init.
		/// ManualUpdate does nothing until this is true.
		/// </summary>
		public bool isReady
		{
			get {
				return (_openvr != null);
			}
		}

		/// <summary>
		/// Incremented once per ManualUpdate (including calls that throw) and once per successful
		/// ReadSharedMemory. Its first value of 0 gates the one-time debug logs.
		/// </summary>
		public int updateCount = 0;
		/// <summary>
		/// Local copy of the shared records. This array object is also the lock used by updates and
		/// by shared-memory copies.
		/// </summary>
		public readonly TrackedDeviceData[] trackedDeviceData = new TrackedDeviceData[maxTrackedDevice];
		/// <summary>
		/// Passed to GetDeviceToAbsoluteTrackingPose. Changing it changes the space that stored
		/// positions and rotations are expressed in.
		/// </summary>
		public ETrackingUniverseOrigin trackingUniverseOrigin = ETrackingUniverseOrigin.TrackingUniverseRawAndUncalibrated;


		/// <summary>
		/// Null when construction failed or after Dispose. Both shared-memory methods then return
		/// early.
		/// </summary>
		Mutex _mutex = null;
		MemoryMappedFile _memoryMappedFile = null;
		/// <summary>
		/// Sized to one full mapping.
		/// </summary>
		byte[] _memoryMappedFileBuffer = new byte[memoryMappedFileSize];
		CVRSystem _openvr = null;
		/// <summary>
		/// Filled by OpenVR on each ManualUpdate, one entry per OpenVR device index.
		/// </summary>
		readonly TrackedDevicePose_t[] _trackedDevicePoses = new TrackedDevicePose_t[OpenVR.k_unMaxTrackedDeviceCount];
		/// <summary>
		/// Maps each serial to its slot in trackedDeviceData. An entry is added the first time a
		/// serial is seen, and that slot stays with the serial from then on.
		/// </summary>
		Dictionary<string, int> _serialToDataIndex = new Dictionary<string, int>();
		ulong _frameCountPrevious;
		/// <summary>
		/// Per device index, counts the updates that found a controller with an Invalid role. It is
		/// never reset.
		/// </summary>
		int[] _invalidPassCount = new int[OpenVR.k_unMaxTrackedDeviceCount];
		/// <summary>
		/// Reused buffer for native string properties. It grows to the largest size requested so
		/// far.
		/// </summary>
		readonly StringBuilder _propertyStringBuilder = new StringBuilder(32);



		/// <summary>
		/// Private constructor, so the only way to create the manager is through the instance
		/// getter. Any failure is logged and leaves the later fields null. For example, if the
		/// mapping cannot be created, _openvr stays null even when OpenVR is running.
		/// </summary>
		private OpenVRManager()
		{
			try {
				// initiallyOwned is false, so this process only holds the mutex during a
				// WaitOne/ReleaseMutex pair.
				_mutex = new Mutex(false, mutexName);
				// Opens the mapping when another process already created it under this name,
				// otherwise creates it.
				_memoryMappedFile = MemoryMappedFile.CreateOrOpen(memoryMappedFileName, memoryMappedFileSize);
				// Picks up an OpenVR system that was already initialized. When this returns null,
				// Init has to be called before updates work.
				_openvr = OpenVR.System;
			}
			catch(Exception e) {
				FenrovexLibLogger.Critical(e);
			}
		}
		/// <summary>
		/// Runs only when Dispose was not called, because Dispose suppresses finalization. It marks
		/// the application as quitting so the singleton is not rebuilt during shutdown.
		/// </summary>
		~OpenVRManager()
		{
			_applicationIsQuitting = true;

			try {
				Dispose();
			}
			catch(Exception e) {
				FenrovexLibLogger.Critical(e);
			}
		}
		/// <summary>
		/// Idempotent: each handle is released once and then set to null. Clearing _instance lets
		/// the next instance access create a fresh manager.
		/// </summary>
		public void Dispose()
		{
			if(_mutex != null) {
				_mutex.Dispose();
				_mutex = null;
			}
			if(_memoryMappedFile != null) {
				_memoryMappedFile.Dispose();
				_memoryMappedFile = null;
			}

			// Only the reference is dropped here. OpenVR itself is not shut down by this method.
			_openvr = null;

			if(_instance == this) {
				_instance = null;
			}
			// Disposed already, so the finalizer must not run later and mark the application as
			// quitting.
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Returns true immediately if a system handle is already held. Otherwise it tries to
		/// connect as an overlay application, and if that fails it tries again as a background
		/// application. Exceptions are logged and reported as false.
		/// </summary>
		public bool Init()
		{
			FenrovexLibLogger.Debug("OpenVRManager.Init");

			if(_openvr != null) {
				FenrovexLibLogger.Debug("OpenVR is already initialized");
				return true;
			}
	
			try {

				EVRInitError	errorOverlay = EVRInitError.None;
				// Overlay mode is tried first. The background type is used only when overlay
				// initialization reports an error or returns no system.
				CVRSystem		openvrOverlay = OpenVR.Init(ref errorOverlay, EVRApplicationType.VRApplication_Overlay, "");
				if(errorOverlay != EVRInitError.None || openvrOverlay == null) {
					FenrovexLibLogger.Debug($"OpenVR Init Error: {errorOverlay}");

					EVRInitError	errorBackground = errorOverlay;
					CVRSystem		openvrBackground = OpenVR.Init(ref errorBackground, EVRApplicationType.VRApplication_Background, "");
					if(errorBackground != EVRInitError.None || openvrBackground == null) {
						FenrovexLibLogger.Debug($"OpenVR Init Error: {errorBackground}");
						return false;
					}

					openvrOverlay = openvrBackground;
				}

				_openvr = openvrOverlay;

				FenrovexLibLogger.Debug("OpenVR Initialized");

				return true;
			}
			catch(Exception e) {
				FenrovexLibLogger.Critical(e);
				return false;
			}
		}

		/// <summary>
		/// Returns false without doing anything when OpenVR is not ready. Exceptions from OpenVR
		/// are not caught here and reach the caller, but updateCount is still incremented.
		/// </summary>
		public bool ManualUpdate()
		{
			if(_openvr == null) {
				return false;
			}

			try {
				if(updateCount == 0) {
					FenrovexLibLogger.Debug("OpenVRManager.ManualUpdate begin");
				}

				// Asks OpenVR for poses predicted 45 ms ahead of now. Every record updated in this
				// call is stamped with the same currentTime.
				float predictedSecondsFromNow = 0.045f;
				long currentTime = GetCurrentTime();
				// Fills _trackedDevicePoses for every device index in a single call.
				_openvr.GetDeviceToAbsoluteTrackingPose(trackingUniverseOrigin, predictedSecondsFromNow, _trackedDevicePoses);

				// update first not running device
				for(uint i = 0; i < OpenVR.k_unMaxTrackedDeviceCount; i++) {
					// Devices that are not running are written first, so a running device is
					// written after them. If one serial shows up at two indices in the same frame,
					// the later Running_OK write is the one that remains in the record.
					if(_trackedDevicePoses[i].eTrackingResult != ETrackingResult.Running_OK) {
						UpdateTrackedDeviceIfValid(i, currentTime);
					}
				}

				// update running device only
				for(uint i = 0; i < OpenVR.k_unMaxTrackedDeviceCount; i++) {
					if(_trackedDevicePoses[i].eTrackingResult == ETrackingResult.Running_OK) {
						UpdateTrackedDeviceIfValid(i, currentTime);
					}
				}

				return true;
			}
			finally {
				// Post-increment, so the end message is logged only on the first call, matching
				// the begin message.
				if(updateCount++ == 0) {
					FenrovexLibLogger.Debug("OpenVRManager.ManualUpdate end");
				}
			}
		}

		/// <summary>
		/// Linear scan for the first slot whose result is still 0. Returns -1 once all 16 slots are
		/// used, and a new serial is then ignored.
		/// </summary>
		int GetNewDataIndex()
		{
			for(int i = 0; i < trackedDeviceData.Length; ++i) {
				if(trackedDeviceData[i].result == 0) {
					return i;
				}
			}
			return -1;
		}
		/// <summary>
		/// Skips disconnected devices. It also skips devices with an invalid pose, except the HMD
		/// index, which is always processed. A device whose serial property cannot be read is
		/// skipped as well.
		/// </summary>
		void UpdateTrackedDeviceIfValid(uint i, long time)
		{
			if(_trackedDevicePoses[i].bDeviceIsConnected == false) {
				return;
			}

			if(_trackedDevicePoses[i].bPoseIsValid == false  && i != OpenVR.k_unTrackedDeviceIndex_Hmd) {
				return;
			}

			string serial;
			if(GetPropertyString(i, ETrackedDeviceProperty.Prop_SerialNumber_String, out serial) == false) {
				return;
			}

			UpdateTrackedDevice(serial, i, time, in _trackedDevicePoses[i]);
		}
		/// <summary>
		/// Filters devices by class and role, finds or assigns the record for the serial, and
		/// copies the pose into it while holding the array lock.
		/// </summary>
		void UpdateTrackedDevice(string serial, uint deviceIndex, long time, in TrackedDevicePose_t trackedDevicePose)
		{
			ETrackedDeviceClass deviceClass = _openvr.GetTrackedDeviceClass(deviceIndex);
			// Base stations, displays and other classes are never recorded.
			if(deviceClass != ETrackedDeviceClass.HMD &&
				deviceClass != ETrackedDeviceClass.Controller &&
				deviceClass != ETrackedDeviceClass.GenericTracker) {
				return;
			}

			ETrackedControllerRole deviceRole;
			if(deviceClass == ETrackedDeviceClass.Controller) {
				deviceRole = _openvr.GetControllerRoleForTrackedDeviceIndex(deviceIndex);
				if(deviceRole == ETrackedControllerRole.Invalid) {
					// A controller without a role is skipped until this counter for its index
					// reaches 100. For example, the first 99 updates return early and the 100th
					// stores the controller with an Invalid role. Because the counter is never
					// reset, later updates always store it.
					_invalidPassCount[deviceIndex]++;
					if(_invalidPassCount[deviceIndex] < 100) { // avoid ignoring swapping 2 controllers
						return;
					}
				}
			}
			else {
				deviceRole = ETrackedControllerRole.Invalid;
			}

			var deviceResult = trackedDevicePose.eTrackingResult;

			// Held across the lookup and all field writes, so a shared-memory copy never sees a
			// record that is only partly written.
			lock(trackedDeviceData) {
				int trackedDeviceDataIndex;
				// The first time a serial is seen, it claims a free slot. The system and model
				// names are read only at this point, and they are left empty if the property read
				// fails.
				if(_serialToDataIndex.TryGetValue(serial, out trackedDeviceDataIndex) == false) {
					trackedDeviceDataIndex = GetNewDataIndex();
					if(trackedDeviceDataIndex == -1) {
						return;
					}
					_serialToDataIndex.Add(serial, trackedDeviceDataIndex);
					trackedDeviceData[trackedDeviceDataIndex].serial = serial;

					string str;
					if(GetPropertyString(deviceIndex, ETrackedDeviceProperty.Prop_TrackingSystemName_String, out str)) {
						trackedDeviceData[trackedDeviceDataIndex].system = str;
					}
					if(GetPropertyString(deviceIndex, ETrackedDeviceProperty.Prop_ModelNumber_String, out str)) {
						trackedDeviceData[trackedDeviceDataIndex].model = str;
					}

					FenrovexLibLogger.Debug($"{nameof(OpenVRManager)}.trackedDeviceData[{trackedDeviceDataIndex}]: index={deviceIndex}, serial={serial}, device={deviceClass}, result={deviceResult}");
				}

				// These fields are overwritten on every accepted update, whatever the tracking
				// result.
				trackedDeviceData[trackedDeviceDataIndex].result = (int)deviceResult;
				trackedDeviceData[trackedDeviceDataIndex].index = deviceIndex;
				trackedDeviceData[trackedDeviceDataIndex].device = (int)deviceClass;
				trackedDeviceData[trackedDeviceDataIndex].role = (int)deviceRole;

				// The timestamp moves forward only while tracking is Running_OK. Position and
				// rotation are still overwritten below on every accepted update.
				if(deviceResult == ETrackingResult.Running_OK) {
					trackedDeviceData[trackedDeviceDataIndex].time = time;
				}

				HmdMatrix34ToPositionAndRotation(
					in trackedDevicePose.mDeviceToAbsoluteTracking,
					out trackedDeviceData[trackedDeviceDataIndex].positionX,
					out trackedDeviceData[trackedDeviceDataIndex].positionY,
					out trackedDeviceData[trackedDeviceDataIndex].positionZ,
					out trackedDeviceData[trackedDeviceDataIndex].rotationX,
					out trackedDeviceData[trackedDeviceDataIndex].rotationY,
					out trackedDeviceData[trackedDeviceDataIndex].rotationZ,
					out trackedDeviceData[trackedDeviceDataIndex].rotationW
				);
			}
		}

		/// <summary>
		/// Copies the whole mapping into trackedDeviceData while holding both the named mutex and
		/// the local lock. If the mutex is not obtained within 10 ms, the call returns without
		/// reading.
		/// </summary>
		public void ReadSharedMemory()
		{
			if(_mutex == null || _memoryMappedFile == null) {
				return;
			}

			bool writable = false;
			try {
				try {
					writable = _mutex.WaitOne(mutexWait);
				}
				catch(AbandonedMutexException) {
					writable = true;
				}
				if(writable) {
					// An offset and size of 0 map the whole file, which holds exactly 16 records.
					using(var accessor = _memoryMappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read)) {
						lock(trackedDeviceData) {
							accessor.ReadArray(0, trackedDeviceData, 0, maxTrackedDevice);
						}
					}
					// Counts successful reads, so updateCount also advances in a process that only
					// reads.
					updateCount++;
				}
			}
			finally {
				// Releases the mutex only when this call actually acquired it. Releasing a mutex
				// this thread does not own would throw.
				if(writable) {
					_mutex.ReleaseMutex();
				}
			}
		}
		/// <summary>
		/// Mirror of ReadSharedMemory. Under the same mutex and lock, it copies all 16 local
		/// records into the mapping. It does not change updateCount.
		/// </summary>
		public void WriteSharedMemory()
		{
			if(_mutex == null || _memoryMappedFile == null) {
				return;
			}

			bool writable = false;
			try {
				try {
					writable = _mutex.WaitOne(mutexWait);
				}
				catch(AbandonedMutexException) {
					writable = true;
				}
				if(writable) {
					using(var accessor = _memoryMappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Write)) {
						lock(trackedDeviceData) {
							accessor.WriteArray(0, trackedDeviceData, 0, maxTrackedDevice);
						}
					}
				}
			}
			finally {
				if(writable) {
					_mutex.ReleaseMutex();
				}
			}
		}


		/// <summary>
		/// Returns |sizeval| when signval is positive, and -|sizeval| when signval is zero or
		/// negative.
		/// </summary>
		float Copysign(float sizeval, float signval)
		{
			return Math.Sign(signval) == 1 ? Math.Abs(sizeval) : -Math.Abs(sizeval);
		}

		/// <summary>
		/// Converts an OpenVR 3x4 row-major pose matrix into a position and a quaternion. The m3,
		/// m7 and m11 elements are the translation column.
		/// </summary>
		void HmdMatrix34ToPositionAndRotation(in HmdMatrix34_t matrix, out float positionX, out float positionY, out float positionZ, out float rotationX, out float rotationY, out float rotationZ, out float rotationW)
		{
			positionX = matrix.m3;
			positionY = matrix.m7;
			// Z is negated. Together with the sign choices below, this mirrors the pose across the
			// Z axis.
			positionZ = -matrix.m11;

			// Each component's magnitude comes from the matrix diagonal. Math.Max keeps rounding
			// errors from taking a square root of a negative number. For the identity matrix, w =
			// sqrt(4)/2 = 1, and x, y and z are sqrt(0)/2 = 0.
			rotationW = (float)(Math.Sqrt(Math.Max(0, 1 + matrix.m0 + matrix.m5 + matrix.m10)) / 2);
			rotationX = (float)(Math.Sqrt(Math.Max(0, 1 + matrix.m0 - matrix.m5 - matrix.m10)) / 2);
			rotationY = (float)(Math.Sqrt(Math.Max(0, 1 - matrix.m0 + matrix.m5 - matrix.m10)) / 2);
			rotationZ = (float)(Math.Sqrt(Math.Max(0, 1 - matrix.m0 - matrix.m5 + matrix.m10)) / 2);

			// The signs come from the off-diagonal differences. The X and Y differences are
			// reversed relative to Z, which mirrors the rotation to match the negated Z position.
			// A difference of exactly 0 gives a negative zero.
			rotationX = Copysign(rotationX, -matrix.m9 + matrix.m6);
			rotationY = Copysign(rotationY, -matrix.m2 + matrix.m8);
			rotationZ = Copysign(rotationZ, matrix.m4 - matrix.m1);
		}

		/// <summary>
		/// Requires isReady, because _openvr is used without a null check. Returns true only on
		/// TrackedProp_Success, and result holds what OpenVR returned either way.
		/// </summary>
		public bool GetPropertyInt32(uint idx, ETrackedDeviceProperty prop, out int result)
		{
			var error = ETrackedPropertyError.TrackedProp_Success;
			result = _openvr.GetInt32TrackedDeviceProperty(idx, prop, ref error);
			return (error == ETrackedPropertyError.TrackedProp_Success);
		}
		public bool GetPropertyFloat(uint idx, ETrackedDeviceProperty prop, out float result)
		{
			var error = ETrackedPropertyError.TrackedProp_Success;
			result = _openvr.GetFloatTrackedDeviceProperty(idx, prop, ref error);
			return (error == ETrackedPropertyError.TrackedProp_Success);
		}
		/// <summary>
		/// Reads a string property in two calls: one to get its size and one to fill the reused
		/// builder. Returns false with a null result when OpenVR is not ready or the size query
		/// fails.
		/// </summary>
		public bool GetPropertyString(uint idx, ETrackedDeviceProperty prop, out string result)
		{
			result = null;
			if(_openvr == null) {
				return false;
			}

			var error = ETrackedPropertyError.TrackedProp_Success;
			// A query with no buffer returns the required size including the terminator, and
			// reports BufferTooSmall when the property exists. For example, a 6-character serial
			// reports 7.
			var capacity = _openvr.GetStringTrackedDeviceProperty(idx, prop, null, 0, ref error);
			// Any other error, such as an unknown property or a bad index, means there is no value
			// to read.
			if(error != ETrackedPropertyError.TrackedProp_BufferTooSmall) {
				return false;
			}

			if(_propertyStringBuilder.Capacity < capacity) {
				_propertyStringBuilder.Capacity = (int)capacity;
			}
			// Setting Length gives the native call a buffer of the reported size to write into.
			_propertyStringBuilder.Length = (int)capacity;
			_openvr.GetStringTrackedDeviceProperty(idx, prop, _propertyStringBuilder, capacity, ref error);
			// The builder is reused by every call, so result is the only copy of this value.
			result = _propertyStringBuilder.ToString();
			return (error == ETrackedPropertyError.TrackedProp_Success);
		}
	}
}
