using System;
using System.Collections.Generic;
using Spine.Common.Enums;
using Spine.MVVM.Model.Calibration;
using Spine.Service.HandSDK;
using Spine.Store;

namespace Spine.Service.HandSDK;

public partial class HandSdkService : IHandSdkService, IDisposable
{
    private const int DefaultIkSteps = 8;

    private bool _disposed;

    // Device-kind → model mapping lives here; the resolved HandModel is latched
    // as the calibration target.
    private readonly GloveDeviceStore _gloveDeviceStore;

    public HandSdkService(GloveDeviceStore gloveDeviceStore)
    {
        _gloveDeviceStore = gloveDeviceStore;
        CreateHandles(Profile);
    }

    // Per-device model handles, [side, BO_ATLAS=0 | BO_AXIS=1].
    private readonly HandModel[,] _deviceModels = new HandModel[2, 2];

    private const string Profile = "base";

    // Leading root-mount slots in the joint list that are not joint-angle scalars.
    private const int RootQSlots = 7;

    private readonly HandModel[] _rest = new HandModel[2];
    private readonly float[][] _restWorld = new float[2][];

    // The most recently updated handle per side — the readers' snapshot source.
    private readonly HandModel[] _lastUpdated = new HandModel[2];

    // Guards handle lifecycle + the update/read pair.
    private readonly object _updateLock = new();

    // Calibration target latched per side, resolved from the device kind.
    private readonly HandModel[] _calibTarget = new HandModel[2];

    // Per-side calibration enable flag; this service holds the live value and
    // pushes it to the native models.
    private readonly bool[] _calibEnabled = { true, true };

    // Native lifecycle diagnostics buffered until drained by the host.
    private readonly List<string> _pendingDiagnostics = [];

    public string CurrentProfile => Profile;

    private static string HandSdkRoot()
    {
        return HandSdkAssetProvisioner.EnsureProvisioned();
    }

    /// <summary>The axis-glove model profile for an atlas <paramref name="profile"/> (the
    /// <c>&lt;base&gt;_axis</c> sibling). Already-suffixed names pass through.</summary>
    internal static string AxisProfileOf(string profile) =>
        profile.EndsWith(AxisProfileSuffix, StringComparison.OrdinalIgnoreCase)
            ? profile
            : profile + AxisProfileSuffix;

    /// <summary>Axis-glove model-profile suffix.</summary>
    internal const string AxisProfileSuffix = "_axis";

    /// <summary>Create both per-device handle sets. Survives a native/asset failure:
    /// absent handles leave the hand data empty instead of aborting.</summary>
    private void CreateHandles(string profile)
    {
        string handSdkRoot;
        try
        {
            handSdkRoot = HandSdkRoot();
        }
        catch (Exception ex)
        {
            LogSdkUnavailable($"Asset provisioning failed: {ex.Message}");
            // With no asset root, every handle stays null, so all readers return empty results.
            return;
        }

        for (int s = 0; s < 2; s++)
        {
            var side = (HandSide)s;
            try
            {
                // BO_ATLAS drives the atlas glove; BO_AXIS drives the axis glove
                // with the axis profile.
                _deviceModels[s, 0] = new HandModel(side, profile, false, DefaultIkSteps, handSdkRoot);
                _deviceModels[s, 1] = new HandModel(side, AxisProfileOf(profile), true, DefaultIkSteps, handSdkRoot);
            }
            catch (Exception ex)
            {
                // A failure creating either model drops both for this side, so the side never runs
                // with one device kind missing.
                _deviceModels[s, 0]?.Dispose();
                _deviceModels[s, 1]?.Dispose();
                _deviceModels[s, 0] = null;
                _deviceModels[s, 1] = null;
                LogSdkUnavailable($"{side} model creation failed(profile={profile}): {ex.Message}");
                continue;
            }

            // Reapplies the flag held by this service, so a value set before the handles existed
            // carries over to new models.
            bool enabled = _calibEnabled[s];
            _deviceModels[s, 0]?.SetCalibEnabled(enabled);
            _deviceModels[s, 1]?.SetCalibEnabled(enabled);
        }
    }

    /// <summary>Left-side atlas and axis model profiles with their sensor counts.</summary>
    public string ModelSummary() =>
        $"atlas={_deviceModels[0, 0]?.ProfileName}(sensors {_deviceModels[0, 0]?.SensorCount}) " +
        $"axis={_deviceModels[0, 1]?.ProfileName}(sensors {_deviceModels[0, 1]?.SensorCount})";


    /// <summary>Take the buffered native-lifecycle diagnostics (SDK-unavailable reasons
    /// queued during handle creation) for the host to log. Empty after a drain until
    /// new ones are queued.</summary>
    public IReadOnlyList<string> DrainDiagnostics()
    {
        lock (_pendingDiagnostics)
        {
            // Returns a shared empty array to avoid allocating when nothing is pending.
            if (_pendingDiagnostics.Count == 0) return Array.Empty<string>();
            // Copies under the lock so entries queued during the drain are neither lost nor
            // returned twice.
            var drained = _pendingDiagnostics.ToArray();
            _pendingDiagnostics.Clear();
            return drained;
        }
    }

    private void LogSdkUnavailable(string message)
    {
        string logMessage = $"[HandSdkService] HandSDK native unavailable — hand data will be empty. {message}";
        // Written to the console right away, and also kept until the host drains it.
        Console.WriteLine(logMessage);
        lock (_pendingDiagnostics)
        {
            _pendingDiagnostics.Add(logMessage);
        }
    }

    /// <summary>Dispose every per-device handle (both models) and the rest-pose
    /// handles with their cached transforms.</summary>
    private void DestroyHandles()
    {
        for (int s = 0; s < 2; s++)
        for (int d = 0; d < 2; d++)
        {
            _deviceModels[s, d]?.Dispose();
            _deviceModels[s, d] = null;
        }

        for (int s = 0; s < 2; s++)
        {
            _rest[s]?.Dispose();
            _rest[s] = null;
            _restWorld[s] = null;
        }
    }

    public float[] ProcessAtlas(float[] rawData, HandSide side) => Process(rawData, side, false);

    public float[] ProcessAxis(float[] rawData, HandSide side) => Process(rawData, side, true);

    /// <summary>Solved joint-angle scalars from the handle that last updated this side,
    /// excluding the root-mount slots. Reads only the retained Q, never solves; empty
    /// when this side has not solved yet.</summary>
    public (string[] names, float[] values) GetJointScalars(HandSide side)
    {
        lock (_updateLock)
        {
            var handle = _lastUpdated[(int)side];
            float[] q = handle?.Q();
            var names = handle?.JointNames;
            if (q == null || names == null) return (Array.Empty<string>(), Array.Empty<float>());

            // The root-mount slots come first, so the usable count is the shorter of Q and the
            // name list minus seven. For example, 27 Q values with 30 names yield 20 scalars taken
            // from index 7 onward.
            int n = Math.Min(q.Length, names.Count) - RootQSlots;
            // Seven or fewer entries means only root slots are present, so the result is empty,
            // not a negative-length array.
            if (n <= 0) return (Array.Empty<string>(), Array.Empty<float>());

            var ids = new string[n];
            var values = new float[n];
            for (int i = 0; i < n; i++)
            {
                ids[i] = names[RootQSlots + i];
                values[i] = q[RootQSlots + i];
            }

            return (ids, values);
        }
    }

    /// <summary>Latest per-link world transforms from the handle that last updated this side.</summary>
    public float[] WorldTransforms(HandSide side)
    {
        lock (_updateLock)
        {
            return _lastUpdated[(int)side]?.WorldTransforms() ?? Array.Empty<float>();
        }
    }

    /// <summary>Latest per-link quaternions from the handle that last updated this side.</summary>
    public float[] Quaternions(HandSide side)
    {
        lock (_updateLock)
        {
            return _lastUpdated[(int)side]?.Quaternions() ?? Array.Empty<float>();
        }
    }

    /// <summary>Output link names of the handle that last updated this side, falling
    /// back to the side's atlas handle.</summary>
    public IReadOnlyList<string> OutputLinkNames(HandSide side)
    {
        // Reads without the update lock. Before any solve, it falls back to the atlas handle's
        // names.
        var handle = _lastUpdated[(int)side] ?? _deviceModels[(int)side, 0];
        return handle?.OutputLinkNames ?? Array.Empty<string>();
    }


    /// <summary>
    /// Rest-pose world transforms for a side, solved once on a dedicated handle with
    /// calibration disabled and cached until the handles are destroyed.
    /// </summary>
    public float[] RestWorldTransforms(HandSide side)
    {
        lock (_updateLock)
        {
            int s = (int)side;
            if (_restWorld[s] != null)
            {
                // The cached array is returned directly, so every caller receives the same
                // instance.
                return _restWorld[s];
            }

            HandModel rest = _rest[s];
            if (rest == null)
            {
                try
                {
                    // Own handle, kept apart from the device handles.
                    rest = new HandModel(side, Profile, false, DefaultIkSteps, HandSdkRoot());
                }
                catch
                {
                    // Creation failure is not cached, so the next call tries again.
                    return Array.Empty<float>();
                }

                // Disabled so the rest pose is not shifted by calibration; this flag is never
                // changed by SetCalibEnabled.
                rest.SetCalibEnabled(false);
                _rest[s] = rest;
            }

            // Identity sensor rotations = the model's rest; a few IK steps converge to it.
            var zero = new float[rest.SensorCount * 4];
            // Unit quaternions, one per four-float group: every sensor of the model is set to
            // (1,0,0,0), assuming w comes first. Any length other than a multiple of four would
            // leave a partial group.
            for (int i = 0; i < zero.Length; i += 4) zero[i] = 1f;
            // Fixed iteration count rather than a convergence test; the result is cached below, so
            // this runs once per side until the handles are destroyed.
            for (int step = 0; step < DefaultIkSteps; step++) rest.Update(zero);
            return _restWorld[s] = rest.WorldTransforms();
        }
    }

    #region Device-kind target resolution

    /// <summary>Resolve the side's device kind to its model handle and LATCH it as the
    /// calib target. Atlas gloves → BO_ATLAS, axis gloves → BO_AXIS. Null when the
    /// side has no registered device or its handle is unavailable.</summary>
    private HandModel ResolveAndLatchTarget(HandSide side)
    {
        var device = side == HandSide.Left
            ? _gloveDeviceStore.GetLeftHandDevice()
            : _gloveDeviceStore.GetRightHandDevice();

        var handle = device?.Kind switch
        {
            DeviceKind.AtlasGlove => _deviceModels[(int)side, 0],
            DeviceKind.AxisGlove => _deviceModels[(int)side, 1],
            _ => null,
        };
        if (handle == null)
        {
            // Clears the latched target as well, so later steps and queries see no target instead
            // of a handle for a device kind no longer present.
            _calibTarget[(int)side] = null;
            return null;
        }

        _calibTarget[(int)side] = handle;
        return handle;
    }

    private HandModel CalibTarget(HandSide side) => _calibTarget[(int)side];

    #endregion

    #region Calibration

    // Step Idle resolves and latches the target; the other steps and the query
    // verbs use the latched one.

    public bool CalibGoToStep(HandSide side, CalibrationStep step)
    {
        lock (_updateLock)
        {
            var handle = step == CalibrationStep.Idle
                ? ResolveAndLatchTarget(side)
                : CalibTarget(side);
            return handle != null && handle.CalibGoToStep((int)step);
        }
    }

    public void CalibCapture(HandSide side, bool on)
    {
        lock (_updateLock)
        {
            // Starting a capture re-resolves the target, so a device swapped since Idle is picked
            // up; stopping a capture goes to the handle that was latched.
            var handle = on ? ResolveAndLatchTarget(side) : CalibTarget(side);
            handle?.CalibCapture(on);
        }
    }

    public CalibrationStep CalibStep(HandSide side)
    {
        lock (_updateLock)
        {
            var handle = CalibTarget(side);
            // With no latched target, the reported step is Idle.
            return handle == null ? CalibrationStep.Idle : (CalibrationStep)handle.CalibStep();
        }
    }

    public Service.HandSDK.CalibPhase CalibPhase(HandSide side)
    {
        lock (_updateLock)
        {
            var handle = CalibTarget(side);
            return handle?.CalibPhase() ?? Service.HandSDK.CalibPhase.Idle;
        }
    }


    public Service.HandSDK.CalibReason CalibReason(HandSide side)
    {
        lock (_updateLock)
        {
            var handle = CalibTarget(side);
            return handle?.CalibReason() ?? Service.HandSDK.CalibReason.None;
        }
    }
    public int CalibProgress(HandSide side)
    {
        lock (_updateLock)
        {
            return CalibTarget(side)?.CalibProgress() ?? 0;
        }
    }

    public bool CalibReanchor(HandSide side)
    {
        lock (_updateLock)
        {
            // Falls back to resolving from the device kind when no Idle step has latched a target
            // yet, so a re-anchor can run without restarting calibration.
            var handle = CalibTarget(side) ?? ResolveAndLatchTarget(side);
            if (handle == null) return false;

            // A failed calibration is recaptured only on Flat; otherwise re-anchor in place.
            if (handle.CalibPhase() == Service.HandSDK.CalibPhase.Failed)
            {
                // Only a failure on the Flat step can be recaptured; a failure on any other step
                // returns false and leaves the handle as it is.
                if (handle.CalibStep() != (int)CalibrationStep.Flat) return false;
                handle.CalibCapture(true);
            }
            else
            {
                handle.CalibReanchor();
            }

            var phase = handle.CalibPhase();
            // Success means the model accepted the request and is now working, not that
            // calibration has completed.
            return phase == Service.HandSDK.CalibPhase.Capturing || phase == Service.HandSDK.CalibPhase.Processing;
        }
    }

    public string GetCalibJson(HandSide side)
    {
        lock (_updateLock)
        {
            return CalibTarget(side)?.GetCalibJson() ?? string.Empty;
        }
    }

    public bool LoadCalibJson(HandSide side, string json)
    {
        if (string.IsNullOrEmpty(json)) return false;
        lock (_updateLock)
        {
            // Loading re-resolves and latches, so the JSON goes to the model for the device now
            // registered, and later queries read the same handle.
            var handle = ResolveAndLatchTarget(side);
            return handle != null && handle.LoadCalibJson(json);
        }
    }

    public void SetCalibEnabled(HandSide side, bool enabled)
    {
        lock (_updateLock)
        {
            // Stored even when both handles are null, so CreateHandles can apply it later.
            _calibEnabled[(int)side] = enabled;
            _deviceModels[(int)side, 0]?.SetCalibEnabled(enabled);
            _deviceModels[(int)side, 1]?.SetCalibEnabled(enabled);
        }
    }

    /// <summary>
    /// Reads without the lock; a single bool read cannot tear.
    /// </summary>
    public bool IsCalibEnabled(HandSide side) => _calibEnabled[(int)side];

    #endregion

    public void Dispose()
    {
        // This guard sits outside the lock, so two concurrent calls could both get past it;
        // DestroyHandles nulls each field after disposing it.
        if (_disposed) return;
        _disposed = true;
        lock (_updateLock)
        {
            DestroyHandles();
        }
    }
}
