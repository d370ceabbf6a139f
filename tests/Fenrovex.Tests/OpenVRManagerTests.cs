/*
 * Tests OpenVRManager against the simulated rig: falling back from overlay to background start-up,
 * rebuilding the singleton after Dispose, the per-device table that ManualUpdate fills and shared
 * memory round-trips, which devices the table keeps, its fixed-length string fields, and its typed
 * property reads. The constructor's Rig.Reset empties the devices and refused types and drops the
 * singleton, so no test sees another's state.
 */
using System;
using System.Runtime.CompilerServices;
using Valve.VR;
using Xunit;

namespace Fenrovex.Tests
{
    [Collection("OpenVR")]
    public class OpenVRManagerTests
    {
        public OpenVRManagerTests()
        {
            Rig.Reset();
        }

        /// <summary>
        /// Only overlay refused gives a background start; only background refused gives an overlay
        /// start; with both refused, Init returns false and isReady stays false.
        /// </summary>
        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, true, true)]
        [InlineData(true, true, false)]
        public void Init_TriesOverlayThenBackground(bool refuseOverlay, bool refuseBackground, bool started)
        {
            if (refuseOverlay)
            {
                SimulatedRig.refusedApplicationTypes[EVRApplicationType.VRApplication_Overlay] = EVRInitError.Init_HmdNotFound;
            }
            if (refuseBackground)
            {
                SimulatedRig.refusedApplicationTypes[EVRApplicationType.VRApplication_Background] = EVRInitError.Init_NoServerForBackgroundApp;
            }

            var manager = OpenVRManager.instance;

            Assert.Equal(started, manager.Init());
            Assert.Equal(started, manager.isReady);
        }

        [Fact]
        public void Dispose_LeavesTheSingletonToBeBuiltAgain()
        {
            // Collecting and running pending finalizers here means that whatever the disposed
            // instance leaves to finalization has run before a new instance is fetched and
            // started.
            DisposeFreshInstance();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            Assert.NotNull(OpenVRManager.instance);
            Assert.True(Rig.Start().isReady);
        }

        /// <summary>
        /// NoInlining keeps the disposed instance's reference in this method's own frame, so the
        /// test method does not keep it alive during GC.Collect.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void DisposeFreshInstance()
        {
            OpenVRManager.instance.Dispose();
        }

        [Fact]
        public void PublishedTable_ReadsBackEveryDevice()
        {
            var hmd = Rig.Add(0, ETrackedDeviceClass.HMD, "HMD-0001");
            // The translation (1, 2, 3) is expected back as (1, 2, -3), since Z is negated. The
            // identity rotation becomes the quaternion (0, 0, 0, 1).
            hmd.pose.m3 = 1; hmd.pose.m7 = 2; hmd.pose.m11 = 3;
            Rig.Add(1, ETrackedDeviceClass.Controller, "CTRL-R", ETrackedControllerRole.RightHand);
            Rig.Add(2, ETrackedDeviceClass.Controller, "CTRL-L", ETrackedControllerRole.LeftHand);
            // Turned 90 degrees about Z.
            var tracker = Rig.Add(3, ETrackedDeviceClass.GenericTracker, "TRK-1");
            // Rows [0 -1 0; 1 0 0; 0 0 1] are a +90 degree turn about Z, expected as the
            // quaternion (0, 0, sin 45, cos 45), that is (0, 0, about 0.7071, about 0.7071).
            tracker.pose.m0 = 0; tracker.pose.m1 = -1; tracker.pose.m4 = 1; tracker.pose.m5 = 0;
            var manager = Rig.Start();

            Assert.True(manager.ManualUpdate());
            manager.WriteSharedMemory();
            // Clearing the table before ReadSharedMemory proves that every asserted field came
            // back from shared memory.
            Array.Clear(manager.trackedDeviceData, 0, manager.trackedDeviceData.Length);
            manager.ReadSharedMemory();

            var data = manager.trackedDeviceData;
            Assert.Equal(new[] { "HMD-0001", "CTRL-R", "CTRL-L", "TRK-1" }, Rig.StoredSerials(manager));
            Assert.True(data[0].SerialEquals("HMD-0001"));
            // "lighthouse" and "Model " plus the serial are the system and model that Rig.Add
            // gives every device.
            Assert.Equal("lighthouse", data[0].system);
            Assert.Equal("Model HMD-0001", data[0].model);
            Assert.Equal((int)ETrackingResult.Running_OK, data[0].result);
            Assert.Equal((int)ETrackedDeviceClass.HMD, data[0].device);
            Assert.Equal((int)ETrackedControllerRole.Invalid, data[0].role);
            Assert.Equal(new[] { 1f, 2f, -3f }, new[] { data[0].positionX, data[0].positionY, data[0].positionZ });
            Assert.Equal(new[] { 0f, 0f, 0f, 1f }, new[] { data[0].rotationX, data[0].rotationY, data[0].rotationZ, data[0].rotationW });
            Assert.Equal(1u, data[1].index);
            Assert.Equal((int)ETrackedControllerRole.RightHand, data[1].role);
            Assert.Equal((int)ETrackedControllerRole.LeftHand, data[2].role);
            Assert.Equal((int)ETrackedDeviceClass.GenericTracker, data[3].device);
            Assert.Equal(3u, data[3].index);
            Assert.Equal(0, data[3].rotationX);
            Assert.Equal(0, data[3].rotationY);
            Assert.Equal(Math.Sqrt(0.5), data[3].rotationZ, 5);
            Assert.Equal(Math.Sqrt(0.5), data[3].rotationW, 5);
        }

        [Fact]
        public void ManualUpdate_StoresOnlyHmdsControllersAndTrackersThatCanBeRead()
        {
            // HMD-NOPOSE is kept even though its pose is invalid, but TRK-NOPOSE is dropped.
            // BASE-1 is dropped for its class, TRK-GONE for being disconnected, and TRK-NOSERIAL
            // because the serial read fails with UnknownProperty. That leaves two stored serials.
            Rig.Add(0, ETrackedDeviceClass.HMD, "HMD-NOPOSE").poseIsValid = false;
            Rig.Add(1, ETrackedDeviceClass.GenericTracker, "TRK-NOPOSE").poseIsValid = false;
            Rig.Add(2, ETrackedDeviceClass.TrackingReference, "BASE-1");
            Rig.Add(3, ETrackedDeviceClass.GenericTracker, "TRK-GONE").connected = false;
            Rig.Add(4, ETrackedDeviceClass.GenericTracker, "TRK-NOSERIAL").properties.Remove(ETrackedDeviceProperty.Prop_SerialNumber_String);
            Rig.Add(5, ETrackedDeviceClass.GenericTracker, "TRK-OK");
            var manager = Rig.Start();

            manager.ManualUpdate();

            Assert.Equal(new[] { "HMD-NOPOSE", "TRK-OK" }, Rig.StoredSerials(manager));
        }

        [Fact]
        public void ControllerWithoutRole_IsStoredFromItsHundredthPass()
        {
            // Rig.Add gives the controller the role Invalid, so the stub reports no hand for it on
            // any pass.
            Rig.Add(1, ETrackedDeviceClass.Controller, "CTRL-NOROLE");
            var manager = Rig.Start();

            for (int pass = 1; pass < 100; pass++)
            {
                manager.ManualUpdate();
            }
            Assert.Empty(Rig.StoredSerials(manager));

            manager.ManualUpdate();
            Assert.Equal(new[] { "CTRL-NOROLE" }, Rig.StoredSerials(manager));
            // The controller is stored on the hundredth pass while keeping the role Invalid.
            Assert.Equal((int)ETrackedControllerRole.Invalid, manager.trackedDeviceData[0].role);
        }

        [Fact]
        public void Time_IsKeptOnlyOnRunningOk()
        {
            var tracker = Rig.Add(3, ETrackedDeviceClass.GenericTracker, "TRK-1");
            var manager = Rig.Start();
            manager.ManualUpdate();
            long runningTime = manager.trackedDeviceData[0].time;
            Assert.NotEqual(0, runningTime);

            // On Running_OutOfRange, the position (5 in X) and the result are still updated, but
            // the time stays at the last Running_OK pass.
            tracker.result = ETrackingResult.Running_OutOfRange;
            tracker.pose.m3 = 5;
            manager.ManualUpdate();

            Assert.Equal(runningTime, manager.trackedDeviceData[0].time);
            Assert.Equal((int)ETrackingResult.Running_OutOfRange, manager.trackedDeviceData[0].result);
            Assert.Equal(5, manager.trackedDeviceData[0].positionX);
        }

        [Fact]
        public void Table_HoldsSixteenSerialsWithDevicesNotRunningFirst()
        {
            // Seventeen trackers at indices 0 to 16. Index 16 is made Calibrating_InProgress,
            // which is non-zero, so StoredSerials still counts it.
            for (uint i = 0; i <= 16; i++)
            {
                Rig.Add(i, ETrackedDeviceClass.GenericTracker, $"TRK-{i}");
            }
            SimulatedRig.devices[16].result = ETrackingResult.Calibrating_InProgress;
            var manager = Rig.Start();

            manager.ManualUpdate();
            manager.ManualUpdate();

            var serials = Rig.StoredSerials(manager);
            // The table holds sixteen rows: the device that is not running comes first, so TRK-15,
            // the last running tracker, finds no room.
            Assert.Equal(16, serials.Length);
            Assert.Equal("TRK-16", serials[0]);
            Assert.DoesNotContain("TRK-15", serials);
        }

        [Fact]
        public void FixedLengthStrings_AreCutAndEndAtTheirTerminator()
        {
            // 37 characters, more than any field holds: serial and model keep 32, system keeps 16.
            var longText = new string('S', 32) + "-TAIL";
            var data = new OpenVRManager.TrackedDeviceData();

            data.serial = longText;
            data.system = longText;
            data.model = longText;
            Assert.Equal(new string('S', 32), data.serial);
            Assert.Equal(new string('S', 16), data.system);
            Assert.Equal(new string('S', 32), data.model);
            // A full 32-character serial has no terminator, so any text whose first 32 characters
            // match compares equal.
            Assert.True(data.SerialEquals(longText));

            data.serial = "AB";
            Assert.Equal("AB", data.serial);
            Assert.True(data.SerialEquals("AB"));
            // A shorter stored serial ends at its terminator: "A" is too short, "ABC" runs past
            // the end, and "AC" differs in its second character.
            Assert.False(data.SerialEquals("A"));
            Assert.False(data.SerialEquals("ABC"));
            Assert.False(data.SerialEquals("AC"));
        }

        [Fact]
        public void GetProperty_ReadsEachTypeAndFailsOnErrors()
        {
            var hmd = Rig.Add(0, ETrackedDeviceClass.HMD, "HMD-0001");
            hmd.properties[ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float] = 0.75f;
            var manager = Rig.Start();

            Assert.True(manager.GetPropertyString(0, ETrackedDeviceProperty.Prop_SerialNumber_String, out var serial));
            Assert.Equal("HMD-0001", serial);
            Assert.True(manager.GetPropertyInt32(0, ETrackedDeviceProperty.Prop_DeviceClass_Int32, out var deviceClass));
            Assert.Equal((int)ETrackedDeviceClass.HMD, deviceClass);
            Assert.True(manager.GetPropertyFloat(0, ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float, out var battery));
            Assert.Equal(0.75f, battery);

            // The stub's errors here are WrongDataType for the two type mismatches, InvalidDevice
            // for index 1, and UnknownProperty once the class property is removed.
            Assert.False(manager.GetPropertyString(0, ETrackedDeviceProperty.Prop_DeviceBatteryPercentage_Float, out _));
            Assert.False(manager.GetPropertyFloat(0, ETrackedDeviceProperty.Prop_SerialNumber_String, out _));
            Assert.False(manager.GetPropertyInt32(1, ETrackedDeviceProperty.Prop_DeviceClass_Int32, out _));
            hmd.properties.Remove(ETrackedDeviceProperty.Prop_DeviceClass_Int32);
            Assert.False(manager.GetPropertyInt32(0, ETrackedDeviceProperty.Prop_DeviceClass_Int32, out _));
        }
    }
}
