/*
 * Tracks the recognized glove devices, which device holds each hand role, and a separately chosen
 * feedback device. Assigning RecognizedDevices, directly or through UpdateDevices, keeps existing
 * device objects whose port and kind still match. It then restores roles, first from the previous
 * in-memory mapping and then from saved settings, and gives free left/right roles to devices that
 * have no role. The result is saved and change callbacks are raised. SwapGlove moves roles between
 * hands and saves again, while port-name lookups read or update per-device status.
 */
using Spine.Common.Enums;
using Spine.MVVM.Model.Glove;
using Spine.Service;
using Spine.Transport.Interface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Spine.Store;

public class GloveDeviceStore
{
    private readonly IAppSettingsService _appSettingsService;

    List<GloveDevice> _recognizedDevices = [];
    GloveDevice? _feedbackDevice;
    Dictionary<GloveDeviceRole, GloveDevice> _deviceByRole = [];

    public Action<bool>? CanSwapGloveRoleChanged { get; set; }
    public Action<List<GloveDevice>>? GloveDeviceListChanged { get; set; }

    public GloveDeviceStore(IAppSettingsService appSettingsService)
    {
        _appSettingsService = appSettingsService;
    }

    public List<GloveDevice> RecognizedDevices
    {
        get => _recognizedDevices;
        set
        {
            // ToDictionary throws on duplicate port names, so the current list must hold unique
            // ports.
            var prevByPort =
                _recognizedDevices.ToDictionary(d => d.PortName, d => d);

            // Unsubscribe every old device first so that devices dropped from the new list stop
            // raising the swap-availability check.
            foreach (var device in _recognizedDevices)
            {
                device.GloveDevicePropChanged -= OnGloveDevicePropChanged;
            }

            var prevRoleByPort =
                _deviceByRole.ToDictionary(kvp => kvp.Value.PortName, kvp => kvp.Key);

            _deviceByRole.Clear();

            // A new entry on port X with the same Kind as the old device on X is replaced by the
            // old object, keeping its runtime state. A different Kind, or a new port, gets a reset
            // device.
            _recognizedDevices = value.Select(newDev =>
            {
                if (prevByPort.TryGetValue(newDev.PortName, out var exist) &&
                    exist.Kind == newDev.Kind)
                {
                    return exist;
                }
                else
                {
                    InitializeDevice(newDev);
                    return newDev;
                }
            }).ToList();

            foreach (var device in _recognizedDevices)
            {
                // Reused devices were unsubscribed above, and removing before adding keeps each
                // device subscribed exactly once.
                device.GloveDevicePropChanged -= OnGloveDevicePropChanged;
                device.GloveDevicePropChanged += OnGloveDevicePropChanged;
            }

            // Saved settings only fill ports missing from the in-memory mapping, so a role held in
            // memory wins, and Unknown entries are ignored.
            var prevRoleAssignment = _appSettingsService.GetDeviceRoleAssignment();
            foreach (var kvp in prevRoleAssignment)
            {
                if (kvp.Value != GloveDeviceRole.Unknown &&
                    !prevRoleByPort.ContainsKey(kvp.Key))
                {
                    prevRoleByPort[kvp.Key] = kvp.Value;
                }
            }

            foreach (var device in _recognizedDevices)
            {
                // If two present ports map to the same role, the later device in the list takes
                // it. With {A: LeftHand, B: LeftHand}, LeftHand ends up as B.
                if (prevRoleByPort.TryGetValue(device.PortName, out var role))
                {
                    _deviceByRole[role] = device;
                }
            }

            // Assign 2 remaining glove devices to left and right role (if not already assigned and not in previous settings)
            foreach (var device in _recognizedDevices)
            {
                // A device with a known role is skipped even when another device took that role.
                // Three unassigned devices D1, D2 and D3 become LeftHand, RightHand and no role.
                if (prevRoleByPort.ContainsKey(device.PortName)) continue;

                if (!_deviceByRole.ContainsKey(GloveDeviceRole.LeftHand))
                {
                    _deviceByRole.Add(GloveDeviceRole.LeftHand, device);
                }
                else if (!_deviceByRole.ContainsKey(GloveDeviceRole.RightHand))
                {
                    _deviceByRole.Add(GloveDeviceRole.RightHand, device);
                }
            }

            SaveCurrentRoleAssignment();

            GloveDeviceListChanged?.Invoke(_recognizedDevices);
            OnGloveDevicePropChanged();
        }
    }

    /// <summary>
    /// Swapping is allowed only when at least one device exists and none is connected. The empty
    /// check is needed because All returns true on an empty list.
    /// </summary>
    void OnGloveDevicePropChanged()
    {
        if (_recognizedDevices.Count == 0)
        {
            CanSwapGloveRoleChanged?.Invoke(false);
            return;
        }
        CanSwapGloveRoleChanged?.Invoke(_recognizedDevices.All(d => !d.IsConnected));
    }

    private void InitializeDevice(GloveDevice device)
    {
        device.ResetRuntimeState();
    }

    /// <summary>
    /// Returns null when no device holds the role.
    /// </summary>
    public GloveDevice? GetDeviceByRole(GloveDeviceRole role)
    {
        if (_deviceByRole.ContainsKey(role))
        {
            return _deviceByRole[role];
        }
        return null;
    }

    public GloveDevice? GetLeftHandDevice()
    {
        return GetDeviceByRole(GloveDeviceRole.LeftHand);
    }

    public GloveDevice? GetRightHandDevice()
    {
        return GetDeviceByRole(GloveDeviceRole.RightHand);
    }

    public GloveDevice? GetFeedbackDevice()
    {
        return _feedbackDevice;
    }

    public void SetFeedbackDevice(GloveDevice gloveDevice)
    {
        _feedbackDevice = gloveDevice;
    }

    /// <summary>
    /// A null portName matches only devices whose PortName is also null.
    /// </summary>
    public GloveDevice? GetDeviceByPortName(string? portName)
    {
        if (_recognizedDevices == null)
            return null;
        return _recognizedDevices.FirstOrDefault(d => d.PortName == portName);
    }
    
    /// <summary>
    /// Linear scan over at most a few roles; returns Unknown for ports that hold no role.
    /// </summary>
    public GloveDeviceRole GetDeviceRoleByPortName(string portName)
    {
        foreach (var kvp in _deviceByRole)
        {
            if (kvp.Value.PortName == portName)
                return kvp.Key;
        }
        return GloveDeviceRole.Unknown;
    }

    /// <summary>
    /// An unknown port reports Error rather than null.
    /// </summary>
    public GloveDeviceCommStatus GetDeviceCommStatus(string portName)
    {
        var device = GetDeviceByPortName(portName);
        if (device != null)
        {
            return device.DeviceCommStatus;
        }
        return GloveDeviceCommStatus.Error;
    }
    
    public GloveDeviceCommandType GetDeviceCommandType(string portName)
    {
        var device = GetDeviceByPortName(portName);
        if (device != null)
        {
            return device.DeviceCommandType;
        }
        return GloveDeviceCommandType.Error;
    }

    public bool IsValidDataReceived(string portName)
    {
        var device = GetDeviceByPortName(portName);
        return device != null && device.IsValidDataReceived;
    }
    public void SetValidDataReceived(string portName)
    {
        var device = GetDeviceByPortName(portName);
        if (device != null)
        {
            device.IsValidDataReceived = true;
        }
    }
    /// <summary>
    /// With both hands assigned the devices trade places, and with one hand assigned that device
    /// moves to the other hand. With none, it returns without saving or raising callbacks.
    /// </summary>
    public void SwapGlove()
    {
        var hasLeft = _deviceByRole.ContainsKey(GloveDeviceRole.LeftHand);
        var hasRight = _deviceByRole.ContainsKey(GloveDeviceRole.RightHand);

        if (!hasLeft && !hasRight) return;

        if (hasLeft && hasRight)
        {
            var prevLeft = _deviceByRole[GloveDeviceRole.LeftHand];
            var prevRight = _deviceByRole[GloveDeviceRole.RightHand];
            // Both keys are removed before adding because Dictionary.Add throws when the key
            // already exists.
            _deviceByRole.Remove(GloveDeviceRole.LeftHand);
            _deviceByRole.Remove(GloveDeviceRole.RightHand);
            _deviceByRole.Add(GloveDeviceRole.LeftHand, prevRight);
            _deviceByRole.Add(GloveDeviceRole.RightHand, prevLeft);
        }
        else
        {
            var currentRole = hasLeft ? GloveDeviceRole.LeftHand : GloveDeviceRole.RightHand;
            var newRole = hasLeft ? GloveDeviceRole.RightHand : GloveDeviceRole.LeftHand;
            var prevDevice = _deviceByRole[currentRole];
            _deviceByRole.Remove(currentRole);
            _deviceByRole.Add(newRole, prevDevice);
        }

        SaveCurrentRoleAssignment();
        GloveDeviceListChanged?.Invoke(_recognizedDevices);
        OnGloveDevicePropChanged();
    }

    /// <summary>
    /// The saved map is keyed by port and holds only devices that currently have a role.
    /// </summary>
    private void SaveCurrentRoleAssignment()
    {
        var roleByPort = _deviceByRole.ToDictionary(
            kvp => kvp.Value.PortName,
            kvp => kvp.Key);

        _appSettingsService.SetDeviceRoleAssignment(roleByPort);
    }

    public void UpdateDevices(List<GloveDevice> devices)
    {
        RecognizedDevices = devices;
    }

    /// <summary>
    /// The property is written only when the status actually changes.
    /// </summary>
    public void UpdateCommStatus(string portName, GloveDeviceCommStatus newStatus)
    {
        var device = GetDeviceByPortName(portName);
        if (device != null && device.DeviceCommStatus != newStatus)
        {
            device.DeviceCommStatus = newStatus;
        }
    }

    /// <summary>
    /// Same change-only write as UpdateCommStatus, for the client-side status.
    /// </summary>
    public void UpdateClientCommStatus(string portName, ClientCommStatus newStatus)
    {
        var device = GetDeviceByPortName(portName);
        if (device != null && device.ClientCommStatus != newStatus)
        {
            device.ClientCommStatus = newStatus;
        }
    }

    /// <summary>
    /// Runtime state and the feedback device are cleared, but role assignments and saved settings
    /// are left as they are.
    /// </summary>
    public void ResetAllRuntimeStates()
    {
        foreach (var device in _recognizedDevices)
        {
            device.ResetRuntimeState();
        }
        _feedbackDevice = null;
        GloveDeviceListChanged?.Invoke(_recognizedDevices);
        OnGloveDevicePropChanged();
    }
}
