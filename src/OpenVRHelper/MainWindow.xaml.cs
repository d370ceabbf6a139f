/*
 * Runs a status window whose worker thread polls OpenVR through OpenVRManager and
 * OpenVRInputManager, calls their WriteSharedMemory, and shows the latest values on screen. The
 * constructor allows only one running instance by taking a named mutex. In Beat Saber mode it also
 * requires the game window and hides this one. It then initializes the managers and starts
 * MainThread before InitializeComponent. MainThread is a loop that sleeps about 5 ms per pass,
 * keeps separate due times for the game check (1 s), redraw (100 ms) and input update (10 ms), and
 * polls tracked device poses on every pass. Command-line switches choose which sources run, and
 * OnClosed aborts the thread and shuts the application down.
 */
using Fenrovex;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Valve.VR;

namespace OpenVRHelper
{
    public partial class MainWindow : Window
    {
        // 重複起動防止
        private static readonly string mutexName = "com.github.exampleuser.Fenrovex.OpenVRHelper";
        /// <summary>
        /// Named mutex created unowned when the type initializes; the constructor tries to take it,
        /// and a second process that finds it held shows a message and closes.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(false, mutexName);

        // 起動時引数
        private static readonly HashSet<string> args = new HashSet<string>(Environment.GetCommandLineArgs());
        /// <summary>
        /// GetCommandLineArgs includes the executable path, so Count == 1 means no switches were
        /// given and both data sources default on. Switches match as case-insensitive substrings
        /// anywhere in an argument, and the HashSet drops exact duplicates. Example: launching with
        /// only /BeatSaber gives Count == 2, so this flag and inputSkeletalActionData are both
        /// false unless also named, and MainThread then exits the process.
        /// </summary>
        private static readonly bool trackedDevicePose = args.Count == 1 || args.Any(x => x.IndexOf("/TrackedDevicePose", StringComparison.OrdinalIgnoreCase) >= 0);
        private static readonly bool inputSkeletalActionData = args.Count == 1 || args.Any(x => x.IndexOf("/InputSkeletalActionData", StringComparison.OrdinalIgnoreCase) >= 0);
        /// <summary>
        /// Unlike the two flags above, Beat Saber mode is never on by default; it turns on only
        /// when its switch is passed.
        /// </summary>
        private static readonly bool beatSaber = args.Any(x => x.IndexOf("/BeatSaber", StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Returns IntPtr.Zero when no top-level window matches both the class name and the title.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Sets the minimum timer resolution in milliseconds, which affects how closely
        /// Thread.Sleep follows its requested time.
        /// </summary>
        [DllImport("winmm.dll")]
        private static extern uint timeBeginPeriod(uint uMilliseconds);

        /// <summary>
        /// Stays null when the constructor returns early, which OnClosed checks before aborting.
        /// </summary>
        private Thread _thread = null;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainWindow()
        {
            // 重複起動
            bool hasMutex = false;
            try
            {
                // A zero timeout tries to take ownership without blocking; false means another
                // process holds the mutex.
                hasMutex = mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                // An abandoned mutex is still acquired by this wait, so it counts as owned and
                // startup continues.
                hasMutex = true;
            }
            // Each failure path below shows a message and closes before _thread is created, so no
            // polling loop is started.
            if (!hasMutex)
            {
                AutoClosingMessageBox.Show("Application already running", 3000);
                Close();
                return;
            }

            // ビートセーバ
            if (beatSaber)
            {
                // ビートセーバ探す
                if (FindBeatSaberWindow() == IntPtr.Zero)
                {
                    AutoClosingMessageBox.Show("Beat Saber window not found", 3000);
                    Close();
                    return;
                }

                // 非表示にする
                App.Current.MainWindow.Hide();
            }

            // OpenVRマネージャ初期化
            try
            {
                // A false return is turned into an exception so it shares the catch path with any
                // exception Init itself throws.
                if (!OpenVRManager.instance.Init())
                {
                    throw new Exception();
                }
            }
            catch
            {
                AutoClosingMessageBox.Show("OpenVR init error", null, 3000);
                Close();
                return;
            }

            // OpenVRインプットマネージャ初期化
            if (inputSkeletalActionData)
            {
                // Initialized only when skeletal data is enabled; MainThread calls its
                // ManualUpdate only under the same flag.
                OpenVRInputManager.instance.Init();
            }

            // スレッド開始
            _thread = new Thread(MainThread);
            // The thread starts before InitializeComponent runs; MainThread's first step is a 500
            // ms sleep before it reads window visibility or touches any control.
            _thread.Start();

            InitializeComponent();
        }

        /// <summary>
        /// ビートセーバのウィンドウハンドルを探す
        /// </summary>
        private IntPtr FindBeatSaberWindow()
        {
            // Matches the Unity window class titled Beat Saber; used at startup and once per
            // second from MainThread.
            return FindWindow("UnityWndClass", "Beat Saber");
        }

        /// <summary>
        /// ウィンドウが閉じられた直後
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            if (_thread != null)
            {
                // Stops the endless polling loop before Shutdown; without this the worker keeps
                // running after the window has closed.
                _thread.Abort();
            }
            Application.Current.Shutdown();
        }

        (float, float, float) QuaternionToVector3(float x, float y, float z, float w)
        {
            // Converts a rotation quaternion to Euler angles in degrees by building the
            // rotation-matrix entries and reading angles off them: X from asin(-m21), Y from
            // atan2(m20, m22), Z from atan2(m01, m11). Example: identity (0,0,0,1) gives m21 = 0,
            // m20 = 0, m22 = 1, m01 = 0, m11 = 1, so the result is (0, 0, 0).
            float sqx = x * x;
            float sqy = y * y;
            float sqz = z * z;

            float xy = x * y;
            float xz = x * z;
            float yz = y * z;

            float wx = w * x;
            float wy = w * y;
            float wz = w * z;

            // Only the entries read by the angle formulas are built. The expressions assume a unit
            // quaternion; if |m21| lands beyond 1 outside the tolerance below, Math.Asin returns
            // NaN.
            float m00 = 1.0f - 2.0f * sqy - 2.0f * sqz; float m01 = 2.0f * xy + 2.0f * wz; float m02 = 2.0f * xz - 2.0f * wy;
            float m11 = 1.0f - 2.0f * sqx - 2.0f * sqz;
            float m20 = 2.0f * xz + 2.0f * wy; float m21 = 2.0f * yz - 2.0f * wx; float m22 = 1.0f - 2.0f * sqx - 2.0f * sqy;

            float rx, ry, rz;
            // When m21 is ±1 the pitch is ∓90 degrees and yaw and roll collapse into one axis. Yaw
            // is fixed at 0 and the whole turn goes into Z, because the Atan2 pair used below
            // would be near (0,0) and unstable.
            if (Math.Abs(m21 - 1.0f) < 0.000001f)
            {
                // The 1e-6 tolerance absorbs float rounding, such as m21 coming out as 0.99999994
                // instead of exactly 1.
                rx = (float)(-(Math.PI / 2.0f));
                ry = 0.0f;
                rz = (float)Math.Atan2(-m02, m00);
            }
            else if (Math.Abs(m21 + 1.0f) < 0.000001f)
            {
                // Example: a 90 degree turn about X, with x = w ≈ 0.7071, gives wx = 0.5 and m21 =
                // 0 - 2·0.5 = -1, so this branch runs: rx = 90 degrees, and with m02 = 0 and m00 =
                // 1, rz = 0.
                rx = (float)(Math.PI / 2.0f);
                ry = 0.0f;
                rz = (float)Math.Atan2(m02, m00);
            }
            else
            {
                rx = (float)Math.Asin(-m21);
                ry = (float)Math.Atan2(m20, m22);
                rz = (float)Math.Atan2(m01, m11);
            }

            // Radians to degrees; Y and Z fall in [-180, 180] from Atan2, and X in [-90, 90] from
            // Asin.
            rx = rx / (float)Math.PI * 180.0f;
            ry = ry / (float)Math.PI * 180.0f;
            rz = rz / (float)Math.PI * 180.0f;

            return (rx, ry, rz);
        }

        /// <summary>
        /// 画面更新スレッド
        /// </summary>
        private void MainThread()
        {
            // The next* values are due times in TickCount milliseconds. Each fires when now passes
            // it, and is then pushed forward.
            int now = Environment.TickCount;
            int nextGameCheck = now;
            int nextRedraw = now;
            // redraw is true only on loop passes that should redraw the window.
            bool redraw = false;
            int nextInputUpdate = now;

            // Runs before anything touches window state; by then the constructor, which started
            // this thread before InitializeComponent, has had 500 ms to finish.
            Thread.Sleep(500);

            // 画面表示状態
            bool isVisible = this.Window.IsVisible;

            // フラグチェック
            if (!trackedDevicePose && !inputSkeletalActionData)
            {
                // With both sources off there is nothing to poll, so the whole process exits, not
                // just this thread.
                Environment.Exit(0);
                return;
            }

            // タイマ精度
            _ = timeBeginPeriod(1);

            // Runs until the process exits or OnClosed aborts the thread; the timeBeginPeriod(1)
            // call above keeps each 5 ms sleep close to its requested length.
            while (true)
            {
                // スリープ
                Thread.Sleep(5);

                // One timestamp per pass is shared by all the due-time checks below.
                now = Environment.TickCount;

                // ビートセーバ
                if (beatSaber && now > nextGameCheck)
                {
                    // The due time moves forward before the lookup, so the window search runs at
                    // most once a second.
                    nextGameCheck = now + 1000;

                    // ビートセーバ無い
                    if (FindBeatSaberWindow() == IntPtr.Zero)
                    {
                        // When the game window is gone, the whole process exits, not just the
                        // loop.
                        Environment.Exit(0);
                        return;
                    }
                }

                // 画面更新フラグ
                if (isVisible)
                {
                    // 10FPS
                    redraw = now > nextRedraw;
                    if (redraw)
                    {
                        // The due time is set from now, not from the old due time, so a late pass
                        // causes no catch-up redraws; a pass at 1107 after a due time of 1100 sets
                        // the next one to 1207.
                        nextRedraw = now + 100;
                    }
                }
                else
                {
                    // isVisible is read only once, after the startup sleep, so a window hidden in
                    // Beat Saber mode never redraws and no Dispatcher calls are made.
                    redraw = false;
                }

                // TrackedDevicePoseデータ
                if (trackedDevicePose)
                {
                    // OpenVR更新
                    if (OpenVRManager.instance.ManualUpdate())
                    {
                        // Poses are polled on every pass, about every 5 ms, unlike the 10 ms input
                        // schedule; WriteSharedMemory runs only when ManualUpdate reports true.
                        OpenVRManager.instance.WriteSharedMemory();
                    }

                    // 画面描画
                    if (redraw)
                    {
                        // Counts devices placed in the five Other slots; it resets on each redraw,
                        // so the slots fill again in trackedDeviceData order.
                        int otherCount = 0;

                        foreach (var data in OpenVRManager.instance.trackedDeviceData)
                        {
                            // A zero result skips the entry entirely, leaving whatever its
                            // controls last showed.
                            if (data.result == 0) continue;

                            // HMD
                            if (data.device == (int)ETrackedDeviceClass.HMD)
                            {
                                // Invoke is synchronous, so this thread waits for the UI thread to
                                // apply each device before moving on; the angle conversion also
                                // runs on the UI thread.
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                                {
                                    // result is cast back to ETrackingResult to show its enum
                                    // name; positions get three decimals and angles one.
                                    HmdState.Text = ((ETrackingResult)data.result).ToString();
                                    HmdSerial.Text = data.serial;
                                    HmdVectorX.Text = $"{data.positionX:F3}";
                                    HmdVectorY.Text = $"{data.positionY:F3}";
                                    HmdVectorZ.Text = $"{data.positionZ:F3}";
                                    var angles = QuaternionToVector3(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                                    HmdRotationX.Text = $"{angles.Item1:F1}";
                                    HmdRotationY.Text = $"{angles.Item2:F1}";
                                    HmdRotationZ.Text = $"{angles.Item3:F1}";
                                }));
                            }

                            // コントローラ（左手）
                            else if (data.device == (int)ETrackedDeviceClass.Controller && data.role == (int)ETrackedControllerRole.LeftHand)
                            {
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                                {
                                    CLState.Text = ((ETrackingResult)data.result).ToString();
                                    CLSerial.Text = data.serial;
                                    CLVectorX.Text = $"{data.positionX:F3}";
                                    CLVectorY.Text = $"{data.positionY:F3}";
                                    CLVectorZ.Text = $"{data.positionZ:F3}";
                                    var angles = QuaternionToVector3(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                                    CLRotationX.Text = $"{angles.Item1:F1}";
                                    CLRotationY.Text = $"{angles.Item2:F1}";
                                    CLRotationZ.Text = $"{angles.Item3:F1}";
                                }));
                            }

                            // コントローラ（右手）
                            else if (data.device == (int)ETrackedDeviceClass.Controller && data.role == (int)ETrackedControllerRole.RightHand)
                            {
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                                {
                                    CRState.Text = ((ETrackingResult)data.result).ToString();
                                    CRSerial.Text = data.serial;
                                    CRVectorX.Text = $"{data.positionX:F3}";
                                    CRVectorY.Text = $"{data.positionY:F3}";
                                    CRVectorZ.Text = $"{data.positionZ:F3}";
                                    var angles = QuaternionToVector3(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                                    CRRotationX.Text = $"{angles.Item1:F1}";
                                    CRRotationY.Text = $"{angles.Item2:F1}";
                                    CRRotationZ.Text = $"{angles.Item3:F1}";
                                }));
                            }

                            // その他のデバイス
                            else if(otherCount == 0)
                            {
                                // Any shown entry that is not the HMD or a left or right
                                // controller lands here, including controllers with another role;
                                // the first five fill slots 1 to 5 in order, and later ones are
                                // not displayed.
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                                {
                                    OtherState1.Text = ((ETrackingResult)data.result).ToString();
                                    OtherSerial1.Text = data.serial;
                                    OtherVectorX1.Text = $"{data.positionX:F3}";
                                    OtherVectorY1.Text = $"{data.positionY:F3}";
                                    OtherVectorZ1.Text = $"{data.positionZ:F3}";
                                    var angles = QuaternionToVector3(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                                    OtherRotationX1.Text = $"{angles.Item1:F1}";
                                    OtherRotationY1.Text = $"{angles.Item2:F1}";
                                    OtherRotationZ1.Text = $"{angles.Item3:F1}";
                                }));
                                // Incremented on this thread, after the synchronous Invoke, so the
                                // next other device takes the next slot.
                                otherCount += 1;
                            }
                            else if (otherCount == 1)
                            {
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                                {
                                    OtherState2.Text = ((ETrackingResult)data.result).ToString();
                                    OtherSerial2.Text = data.serial;
                                    OtherVectorX2.Text = $"{data.positionX:F3}";
                                    OtherVectorY2.Text = $"{data.positionY:F3}";
                                    OtherVectorZ2.Text = $"{data.positionZ:F3}";
                                    var angles = QuaternionToVector3(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                                    OtherRotationX2.Text = $"{angles.Item1:F1}";
                                    OtherRotationY2.Text = $"{angles.Item2:F1}";
                                    OtherRotationZ2.Text = $"{angles.Item3:F1}";
                                }));
                                otherCount += 1;
                            }
                            else if (otherCount == 2)
                            {
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                                {
                                    OtherState3.Text = ((ETrackingResult)data.result).ToString();
                                    OtherSerial3.Text = data.serial;
                                    OtherVectorX3.Text = $"{data.positionX:F3}";
                                    OtherVectorY3.Text = $"{data.positionY:F3}";
                                    OtherVectorZ3.Text = $"{data.positionZ:F3}";
                                    var angles = QuaternionToVector3(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                                    OtherRotationX3.Text = $"{angles.Item1:F1}";
                                    OtherRotationY3.Text = $"{angles.Item2:F1}";
                                    OtherRotationZ3.Text = $"{angles.Item3:F1}";
                                }));
                                otherCount += 1;
                            }
                            else if (otherCount == 3)
                            {
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                                {
                                    OtherState4.Text = ((ETrackingResult)data.result).ToString();
                                    OtherSerial4.Text = data.serial;
                                    OtherVectorX4.Text = $"{data.positionX:F3}";
                                    OtherVectorY4.Text = $"{data.positionY:F3}";
                                    OtherVectorZ4.Text = $"{data.positionZ:F3}";
                                    var angles = QuaternionToVector3(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                                    OtherRotationX4.Text = $"{angles.Item1:F1}";
                                    OtherRotationY4.Text = $"{angles.Item2:F1}";
                                    OtherRotationZ4.Text = $"{angles.Item3:F1}";
                                }));
                                otherCount += 1;
                            }
                            else if (otherCount == 4)
                            {
                                Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                                {
                                    OtherState5.Text = ((ETrackingResult)data.result).ToString();
                                    OtherSerial5.Text = data.serial;
                                    OtherVectorX5.Text = $"{data.positionX:F3}";
                                    OtherVectorY5.Text = $"{data.positionY:F3}";
                                    OtherVectorZ5.Text = $"{data.positionZ:F3}";
                                    var angles = QuaternionToVector3(data.rotationX, data.rotationY, data.rotationZ, data.rotationW);
                                    OtherRotationX5.Text = $"{angles.Item1:F1}";
                                    OtherRotationY5.Text = $"{angles.Item2:F1}";
                                    OtherRotationZ5.Text = $"{angles.Item3:F1}";
                                }));
                                otherCount += 1;
                            }
                        }
                    }
                }

                // InputSkeletalActionDataデータ
                if (inputSkeletalActionData)
                {
                    // OpenVRInputManager更新
                    if (now > nextInputUpdate)
                    {
                        // 100FPS
                        nextInputUpdate = now + 10;

                        // Input is updated at most once per 10 ms and written out only when
                        // ManualUpdate reports true.
                        if (OpenVRInputManager.instance.ManualUpdate())
                        {
                            OpenVRInputManager.instance.WriteSharedMemory();
                        }
                    }

                    // 画面描画
                    if (redraw)
                    {
                        // summaryData is read on the UI thread when the delegate runs; curl values
                        // 0 to 4 and splay values 0 to 3 are shown with two decimals.
                        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                        {
                            flFingerCurl0_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerCurl0:F2}";
                            flFingerCurl1_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerCurl1:F2}";
                            flFingerCurl2_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerCurl2:F2}";
                            flFingerCurl3_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerCurl3:F2}";
                            flFingerCurl4_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerCurl4:F2}";
                            flFingerSplay0_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerSplay0:F2}";
                            flFingerSplay1_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerSplay1:F2}";
                            flFingerSplay2_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerSplay2:F2}";
                            flFingerSplay3_Left.Text = $"{OpenVRInputManager.instance.summaryData.leftFingerSplay3:F2}";
                        }));

                        // Right-hand values go in a second synchronous call, after the left-hand
                        // call has finished.
                        Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(delegate
                        {
                            flFingerCurl0_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerCurl0:F2}";
                            flFingerCurl1_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerCurl1:F2}";
                            flFingerCurl2_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerCurl2:F2}";
                            flFingerCurl3_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerCurl3:F2}";
                            flFingerCurl4_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerCurl4:F2}";
                            flFingerSplay0_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerSplay0:F2}";
                            flFingerSplay1_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerSplay1:F2}";
                            flFingerSplay2_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerSplay2:F2}";
                            flFingerSplay3_Right.Text = $"{OpenVRInputManager.instance.summaryData.rightFingerSplay3:F2}";
                        }));
                    }
                }
            }
        }
    }
}
