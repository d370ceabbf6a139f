using System.Linq;
using Valve.VR;
using Xunit;

namespace Fenrovex.Tests
{
    /// <summary>
    /// Sets the simulated SteamVR up for a test and gives it a fresh OpenVRManager.
    /// </summary>
    static class Rig
    {
        /// <summary>
        /// Empties the rig, shuts the runtime down and drops the OpenVRManager singleton, so the
        /// next access builds a fresh one.
        /// </summary>
        public static void Reset()
        {
            SimulatedRig.Reset();
            OpenVRManager.instance.Dispose();
        }

        public static SimulatedDevice Add(uint index, ETrackedDeviceClass deviceClass, string serial, ETrackedControllerRole role = ETrackedControllerRole.Invalid)
        {
            var device = new SimulatedDevice(deviceClass, role, serial, "lighthouse", "Model " + serial);
            SimulatedRig.devices[index] = device;
            return device;
        }

        /// <summary>
        /// Starts OpenVR as MainWindow does.
        /// </summary>
        public static OpenVRManager Start()
        {
            var manager = OpenVRManager.instance;
            Assert.True(manager.Init());
            return manager;
        }

        public static string[] StoredSerials(OpenVRManager manager)
        {
            return manager.trackedDeviceData.Where(d => d.result != 0).Select(d => d.serial).ToArray();
        }
    }
}
