/*
 * Tests that OpenVRInputManager reads both hands' skeletal summaries from the simulated SteamVR
 * and publishes them through shared memory. The constructor resets the rig, starts the runtime
 * with Rig.Start, and only then initialises the input manager. The order matters because the
 * stub's OpenVR.Input is null after SimulatedRig.Reset and exists again only once OpenVR.Init has
 * run.
 */
using Valve.VR;
using Xunit;

namespace Fenrovex.Tests
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, and both test classes share the static
    /// SimulatedRig and the manager singletons.
    /// </summary>
    [Collection("OpenVR")]
    public class OpenVRInputManagerTests
    {
        /// <summary>
        /// Each set holds five curls then four splays, in the order SetHand and Left/Right use. The
        /// three sets differ from one another at every position, so a swapped or stale value fails
        /// the comparison.
        /// </summary>
        static readonly float[] open = { 0.1f, 0.2f, 0.3f, 0.4f, 0.5f, 0.6f, 0.7f, 0.8f, 0.9f };
        static readonly float[] fist = { 1.0f, 0.9f, 0.8f, 0.7f, 0.6f, 0.5f, 0.4f, 0.3f, 0.2f };
        static readonly float[] point = { 0.0f, 1.0f, 1.0f, 1.0f, 1.0f, 0.25f, 0.5f, 0.75f, 0.125f };

        readonly OpenVRInputManager _input;

        public OpenVRInputManagerTests()
        {
            Rig.Reset();
            Rig.Start();
            // As MainWindow does, with the actions.json shipped beside Fenrovex.dll.
            _input = OpenVRInputManager.instance;
            _input.Init();
            Assert.True(_input.isReady);
        }

        /// <summary>
        /// Sets a hand's five curl then four splay values.
        /// </summary>
        static void SetHand(SimulatedHand hand, bool active, float[] v)
        {
            hand.active = active;
            hand.summary = new VRSkeletalSummaryData_t
            {
                flFingerCurl0 = v[0], flFingerCurl1 = v[1], flFingerCurl2 = v[2], flFingerCurl3 = v[3], flFingerCurl4 = v[4],
                flFingerSplay0 = v[5], flFingerSplay1 = v[6], flFingerSplay2 = v[7], flFingerSplay3 = v[8],
            };
        }

        /// <summary>
        /// Left and Right read the fields in the same order SetHand writes them, so the arrays can
        /// be compared whole with Assert.Equal.
        /// </summary>
        static float[] Left(OpenVRInputManager.SummaryData d)
        {
            return new[] { d.leftFingerCurl0, d.leftFingerCurl1, d.leftFingerCurl2, d.leftFingerCurl3, d.leftFingerCurl4, d.leftFingerSplay0, d.leftFingerSplay1, d.leftFingerSplay2, d.leftFingerSplay3 };
        }

        static float[] Right(OpenVRInputManager.SummaryData d)
        {
            return new[] { d.rightFingerCurl0, d.rightFingerCurl1, d.rightFingerCurl2, d.rightFingerCurl3, d.rightFingerCurl4, d.rightFingerSplay0, d.rightFingerSplay1, d.rightFingerSplay2, d.rightFingerSplay3 };
        }

        [Fact]
        public void PublishedFingerData_ReadsBackBothHands()
        {
            SetHand(SimulatedRig.leftHand, true, open);
            SetHand(SimulatedRig.rightHand, true, fist);

            Assert.True(_input.ManualUpdate());
            _input.WriteSharedMemory();
            // Clearing summaryData before reading proves that the asserted values came back
            // through shared memory and not from the last update.
            _input.summaryData = new OpenVRInputManager.SummaryData();
            _input.ReadSharedMemory();

            Assert.NotEqual(0, _input.summaryData.time);
            Assert.Equal(open, Left(_input.summaryData));
            Assert.Equal(fist, Right(_input.summaryData));
        }

        [Fact]
        public void InactiveHand_KeepsItsEarlierValues()
        {
            SetHand(SimulatedRig.leftHand, true, open);
            SetHand(SimulatedRig.rightHand, true, fist);
            // This first pass stores open and fist as the values an inactive hand must later keep.
            _input.ManualUpdate();

            // The stub's GetSkeletalActionData reports the hand's active flag. The inactive left
            // hand keeps open, while the active right hand takes point.
            SetHand(SimulatedRig.leftHand, false, point);
            SetHand(SimulatedRig.rightHand, true, point);
            Assert.True(_input.ManualUpdate());
            Assert.Equal(open, Left(_input.summaryData));
            Assert.Equal(point, Right(_input.summaryData));

            SetHand(SimulatedRig.rightHand, false, open);
            // Once neither hand is active, ManualUpdate returns false and the right hand keeps the
            // point values from the previous pass.
            Assert.False(_input.ManualUpdate());
            Assert.Equal(point, Right(_input.summaryData));
        }
    }
}
