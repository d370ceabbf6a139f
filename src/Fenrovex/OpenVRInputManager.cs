/*
 * Reads per-finger curl and splay values for both hands from SteamVR skeletal input. It shares
 * them with other processes through a named memory-mapped file guarded by a named mutex. A single
 * lazily created instance opens the mutex and mapping in its constructor, which needs
 * OpenVRManager to be ready. Init then loads the action manifest and resolves the hand and
 * action-set handles. ManualUpdate polls input into the public summaryData, WriteSharedMemory
 * copies it out and ReadSharedMemory copies the shared block back in, and each returns early when
 * its setup step did not complete.
 */
using Fenrovex;
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Valve.VR;

namespace Fenrovex
{
  public class OpenVRInputManager
  {
    /// <summary>
    /// Sequential layout with Pack = 1 fixes the byte image shared between processes. It is one
    /// 8-byte long followed by 18 four-byte floats, 80 bytes with no padding, so every process must
    /// use this exact field order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SummaryData
    {
      /// <summary>
      /// Stamped from OpenVRManager.GetCurrentTime whenever a hand is refreshed; if both hands are
      /// active in one update, the right hand's stamp is the one kept.
      /// </summary>
      public long time;

      public float leftFingerCurl0;
      public float leftFingerCurl1;
      public float leftFingerCurl2;
      public float leftFingerCurl3;
      public float leftFingerCurl4;

      public float leftFingerSplay0;
      public float leftFingerSplay1;
      public float leftFingerSplay2;
      public float leftFingerSplay3;

      public float rightFingerCurl0;
      public float rightFingerCurl1;
      public float rightFingerCurl2;
      public float rightFingerCurl3;
      public float rightFingerCurl4;

      public float rightFingerSplay0;
      public float rightFingerSplay1;
      public float rightFingerSplay2;
      public float rightFingerSplay3;
    }

    private static readonly string mutexName           = "com.github.dralator.Fenrovex.OpenVRInputManager.Mutex";
    private static readonly string memoryMappedFileName = "com.github.dralator.Fenrovex.OpenVRInputManager.MemoryMappedFile";
    /// <summary>
    /// Size of the shared mapping, taken from the struct layout, which comes to 80 bytes.
    /// </summary>
    private static readonly int     memoryMappedFileSize = Marshal.SizeOf(typeof(SummaryData));
    /// <summary>
    /// Milliseconds each shared-memory read or write waits for the mutex before that call gives up.
    /// </summary>
    private static readonly int     mutexWait            = 10;

    /// <summary>
    /// The manifests are looked up beside the executing assembly, not in the working directory.
    /// </summary>
    private static readonly string actionManifestDir       = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    private static readonly string actionManifestFileName  = Path.Combine(actionManifestDir, "actions.json");
    private static readonly string bindingManifestFileName = Path.Combine(actionManifestDir, "bindings_knuckles.json");

    #region instances

    static OpenVRInputManager _instance;
    /// <summary>
    /// Created on first access. Returns null once the finalizer has set the quitting flag, so
    /// callers must handle a null instance.
    /// </summary>
    public static OpenVRInputManager instance
    {
      get
      {
        if (_instance == null)
        {
          if (_applicationIsQuitting)
          {
            FenrovexLibLogger.Debug("The application is quitting. OpenVRInputManager won't be created.");
            return null;
          }

          _instance = new OpenVRInputManager();
        }

        return _instance;
      }
    }

    /// <summary>
    /// Forces the singleton to be created without using the result.
    /// </summary>
    public static OpenVRInputManager TouchInstance()
    {
      return instance;
    }

    protected static bool _applicationIsQuitting = false;
    /// <summary>
    /// True only after the singleton exists and before the finalizer runs; unlike instance, it
    /// never creates one.
    /// </summary>
    public static bool isAvailable
    {
      get
      {
        return !_applicationIsQuitting && _instance != null;
      }
    }

    #endregion

    #region Constructor Destructor

    /// <summary>
    /// Private, so instances come only through instance. If OpenVRManager is not ready, the thrown
    /// exception is logged and the mutex and mapping stay null, which makes both shared-memory
    /// methods return immediately for this object's lifetime.
    /// </summary>
    OpenVRInputManager()
    {
      try
      {
        if (!OpenVRManager.instance.isReady)
        {
          throw new Exception("OpenVR is not ready");
        }

        // prepare mutex and memory mapped file. able to be used from other process.
        _mutex = new Mutex(false, mutexName);
        _memoryMappedFile = MemoryMappedFile.CreateOrOpen(memoryMappedFileName, memoryMappedFileSize);
      }
      catch (Exception e)
      {
        FenrovexLibLogger.Critical(e);
      }
    }

    /// <summary>
    /// Marks the application as quitting so instance will not recreate the object. It then releases
    /// this process's handles and clears the singleton only if the singleton still points here.
    /// </summary>
    ~OpenVRInputManager()
    {
      _applicationIsQuitting = true;

      try
      {
        if (_mutex != null)
        {
          _mutex.Dispose();
          _mutex = null;
        }

        if (_memoryMappedFile != null)
        {
          _memoryMappedFile.Dispose();
          _memoryMappedFile = null;
        }

        if (_instance == this)
        {
          _instance = null;
        }
      }
      catch (Exception e)
      {
        FenrovexLibLogger.Critical(e);
      }
    }

    #endregion

    #region API

    /// <summary>
    /// Byte size and single-entry array passed to UpdateActionState; Init fills in the entry.
    /// </summary>
    uint _actionSetSize = (uint)Marshal.SizeOf(typeof(VRActiveActionSet_t));
    VRActiveActionSet_t[] _actionSets = new VRActiveActionSet_t[1];

    public void ReadSharedMemory()
    {
      if (_mutex == null || _memoryMappedFile == null)
      {
        return;
      }

      bool hasMutex = false;

      try
      {
        // A timeout leaves summaryData unchanged. An AbandonedMutexException still means ownership
        // was obtained, so it counts as acquired.
        try
        {
          hasMutex = _mutex.WaitOne(mutexWait);
        }
        catch (AbandonedMutexException)
        {
          hasMutex = true;
        }

        if (hasMutex)
        {
          // Offset 0 and size 0 map the view over the whole mapping, and the struct is read from
          // its start.
          using (var accessor = _memoryMappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read))
          {
            accessor.Read(0, out summaryData);
          }
        }
      }
      finally
      {
        // Released only when held, since releasing a mutex this thread does not own throws.
        if (hasMutex)
        {
          _mutex.ReleaseMutex();
        }
      }
    }

    /// <summary>
    /// Works like ReadSharedMemory with the same 10 ms wait, but copies the current summaryData
    /// over the whole shared block. If the mutex is not obtained, the write is skipped with no
    /// error.
    /// </summary>
    public void WriteSharedMemory()
    {
      if (_mutex == null || _memoryMappedFile == null)
      {
        return;
      }

      var hasMutex = false;
      try
      {
        try
        {
          hasMutex = _mutex.WaitOne(mutexWait);
        }
        catch (AbandonedMutexException)
        {
          hasMutex = true;
        }

        if (hasMutex)
        {
          using (var accessor = _memoryMappedFile.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Write))
          {
            accessor.Write(0, ref summaryData);
          }
        }
      }
      finally
      {
        if (hasMutex)
        {
          _mutex.ReleaseMutex();
        }
      }
    }

    /// <summary>
    /// Becomes true only when Init finishes with a successful action-set lookup.
    /// </summary>
    public bool isReady
    {
      get
      {
        return _ovri != null;
      }
    }

    uint _actionDataSize = 0;

    /// <summary>
    /// Must run after OpenVR.Input is available and before ManualUpdate. Missing manifest files and
    /// failed manifest or hand-handle calls are only logged. Readiness depends only on the
    /// action-set lookup, because ovriError holds just that result when it is checked.
    /// </summary>
    public void Init()
    {
      FenrovexLibLogger.Debug("OpenVRInputManager: initializing");

      var ovri = OpenVR.Input;

      if (ovri == null)
      {
        FenrovexLibLogger.Debug("OpenVR Input is not ready");
        return;
      }

      if (!File.Exists(actionManifestFileName))
      {
        FenrovexLibLogger.Debug("ActionManifest not found: " + actionManifestFileName);
      }

      if (!File.Exists(bindingManifestFileName))
      {
        FenrovexLibLogger.Debug("BindingManifest not found: " + bindingManifestFileName);
      }

      var ovriError = ovri.SetActionManifestPath(actionManifestFileName);
      if (ovriError != EVRInputError.None)
      {
        FenrovexLibLogger.Debug(string.Format("SetActionManifestPath: {0}", ovriError));
      }

      // Passed to GetSkeletalActionData in ManualUpdate; it stays 0 until Init reaches this point.
      _actionDataSize = (uint)Marshal.SizeOf(typeof(InputSkeletalActionData_t));

      ovriError = ovri.GetActionHandle("/actions/default/in/SkeletonLeftHand", ref _leftHandHandle);
      if (ovriError != EVRInputError.None)
      {
        FenrovexLibLogger.Debug(string.Format("GetActionHandle: {0}", ovriError));
      }

      ovriError = ovri.GetActionHandle("/actions/default/in/SkeletonRightHand", ref _rightHandHandle);
      if (ovriError != EVRInputError.None)
      {
        FenrovexLibLogger.Debug(string.Format("GetActionHandle: {0}", ovriError));
      }

      ovriError = ovri.GetActionSetHandle("/actions/default", ref _actionSetHandle);
      if (ovriError != EVRInputError.None)
      {
        FenrovexLibLogger.Debug(string.Format("GetActionSetHandle: {0}", ovriError));
      }

      // One active action set, not restricted to any device, at priority 0.
      _actionSets[0].ulActionSet = _actionSetHandle;
      _actionSets[0].ulRestrictedToDevice = OpenVR.k_ulInvalidInputValueHandle;
      _actionSets[0].nPriority = 0;

      if (ovriError == EVRInputError.None)
      {
        FenrovexLibLogger.Debug("OpenVRInputManager: initialized");
        _ovri = OpenVR.Input;
      }
    }

    CVRInput _ovri;

    ulong _leftHandHandle;
    InputSkeletalActionData_t _actionDataLeft = new InputSkeletalActionData_t();
    VRSkeletalSummaryData_t _summaryDataLeft = new VRSkeletalSummaryData_t();

    ulong _rightHandHandle;
    InputSkeletalActionData_t _actionDataRight = new InputSkeletalActionData_t();
    VRSkeletalSummaryData_t _summaryDataRight = new VRSkeletalSummaryData_t();

    ulong _actionSetHandle;

    /// <summary>
    /// Filled by ManualUpdate or ReadSharedMemory and written out by WriteSharedMemory. Fields of a
    /// hand that was inactive keep their previous values.
    /// </summary>
    public SummaryData summaryData;

    private Mutex _mutex;
    private MemoryMappedFile _memoryMappedFile;

    /// <summary>
    /// Returns false when Init has not succeeded. UpdateActionState must come first so the skeletal
    /// data reflects this frame. Each hand is copied only if its skeletal action is active, and
    /// true means at least one hand produced new data. For example, with only the left hand
    /// tracked, the left values and time change, the right values stay as they were, and true is
    /// returned.
    /// </summary>
    public bool ManualUpdate()
    {
      if (!isReady)
      {
        return false;
      }

      var updated = false;

      _ovri.UpdateActionState(_actionSets, _actionSetSize);
      _ovri.GetSkeletalActionData(_leftHandHandle, ref _actionDataLeft, _actionDataSize);

      if (_actionDataLeft.bActive)
      {
        // FromDevice selects the summary values reported by the device.
        _ovri.GetSkeletalSummaryData(_leftHandHandle, EVRSummaryType.FromDevice, ref _summaryDataLeft);

        summaryData.time = OpenVRManager.GetCurrentTime();
        summaryData.leftFingerCurl0 = _summaryDataLeft.flFingerCurl0;
        summaryData.leftFingerCurl1 = _summaryDataLeft.flFingerCurl1;
        summaryData.leftFingerCurl2 = _summaryDataLeft.flFingerCurl2;
        summaryData.leftFingerCurl3 = _summaryDataLeft.flFingerCurl3;
        summaryData.leftFingerCurl4 = _summaryDataLeft.flFingerCurl4;

        summaryData.leftFingerSplay0 = _summaryDataLeft.flFingerSplay0;
        summaryData.leftFingerSplay1 = _summaryDataLeft.flFingerSplay1;
        summaryData.leftFingerSplay2 = _summaryDataLeft.flFingerSplay2;
        summaryData.leftFingerSplay3 = _summaryDataLeft.flFingerSplay3;

        updated = true;
      }

      _ovri.GetSkeletalActionData(_rightHandHandle, ref _actionDataRight, _actionDataSize);

      if (_actionDataRight.bActive)
      {
        _ovri.GetSkeletalSummaryData(_rightHandHandle, EVRSummaryType.FromDevice, ref _summaryDataRight);

        summaryData.time = OpenVRManager.GetCurrentTime();
        summaryData.rightFingerCurl0 = _summaryDataRight.flFingerCurl0;
        summaryData.rightFingerCurl1 = _summaryDataRight.flFingerCurl1;
        summaryData.rightFingerCurl2 = _summaryDataRight.flFingerCurl2;
        summaryData.rightFingerCurl3 = _summaryDataRight.flFingerCurl3;
        summaryData.rightFingerCurl4 = _summaryDataRight.flFingerCurl4;

        summaryData.rightFingerSplay0 = _summaryDataRight.flFingerSplay0;
        summaryData.rightFingerSplay1 = _summaryDataRight.flFingerSplay1;
        summaryData.rightFingerSplay2 = _summaryDataRight.flFingerSplay2;
        summaryData.rightFingerSplay3 = _summaryDataRight.flFingerSplay3;

        updated = true;
      }

      return updated;
    }

    #endregion
  }
}
