/*
 * Saves and restores calibration as JSON files under the user's application-data folder, one file
 * per hand. Saving takes the JSON string from the hand SDK and writes it to disk. Loading reads
 * the file and rejects text that does not start with a brace. It adds a missing closing brace if
 * the end was cut off, then passes the text back to the SDK. Both operations return false instead
 * of throwing and log the reason.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Spine.Common.Enums;
using Spine.Service.HandSDK;
using Spine.Service.Diagnostics;

namespace Spine.Service.Calibration
{
    /// <summary>
    /// Calibration JSON save/load.
    /// Path = %AppData%/Spine/Calibration/calib_ls_{left|right}.json
    /// </summary>
    public class CalibrationJsonService : ICalibrationJsonService
    {
        private readonly IHandSdkService _hand;
        private readonly ILogManager _log;

        public CalibrationJsonService(IHandSdkService hand, ILogManager log)
        {
            _hand = hand;
            _log = log;
        }

        public string GetCalibPath(HandSide side)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                   "Spine", "Calibration");
            // Runs on every call, including Exists, so writes never fail on a missing folder; it
            // does nothing when the folder already exists.
            Directory.CreateDirectory(dir);
            // Any side other than Left maps to the right-hand file.
            var fn = side == HandSide.Left ? "calib_ls_left.json" : "calib_ls_right.json";
            return Path.Combine(dir, fn);
        }

        public bool Exists(HandSide side) => File.Exists(GetCalibPath(side));

        public async Task<bool> SaveAsync(HandSide side)
        {
            try
            {
                var json = _hand.GetCalibJson(side);
                // Only a shape test, not a parse: the string must begin with "{" with no leading
                // whitespace.
                if (string.IsNullOrEmpty(json) || !json.StartsWith("{"))
                {
                    _log.AddLog($"Calib save skipped: JSON empty for {side}",
                                 LogSource.HandVisualization, LogLevel.Warning);
                    return false;
                }
                // Overwrites any existing file for that side.
                await File.WriteAllTextAsync(GetCalibPath(side), json);
                _log.AddLog("Calib saved: " + GetCalibPath(side),
                             LogSource.HandVisualization, LogLevel.Info);
                return true;
            }
            catch (Exception ex)
            {
                _log.AddLog("Calib save failed: " + ex.Message,
                             LogSource.HandVisualization, LogLevel.Error);
                return false;
            }
        }

        public async Task<bool> LoadAsync(HandSide side)
        {
            try
            {
                var path = GetCalibPath(side);
                if (!File.Exists(path)) return false;

                var json = await File.ReadAllTextAsync(path);
                // Unlike saving, leading whitespace is tolerated here.
                if (string.IsNullOrWhiteSpace(json) || !json.TrimStart().StartsWith("{"))
                {
                    _log.AddLog($"Calib load skipped: empty/invalid JSON for {side}",
                                 LogSource.HandVisualization, LogLevel.Warning);
                    return false;
                }

                // For example, text cut off after "x":1 becomes "x":1}. Only one brace is added,
                // so deeper truncation still reaches the SDK, whose return value decides the
                // outcome.
                json = RepairTruncatedJson(json, side);

                // The native loader's boolean sets both the method's result and the log level.
                var ok = _hand.LoadCalibJson(side, json);
                _log.AddLog(ok ? "Calib loaded: " + path : "Calib load failed (native): " + path,
                             LogSource.HandVisualization, ok ? LogLevel.Info : LogLevel.Error);
                return ok;
            }
            catch (Exception ex)
            {
                _log.AddLog("Calib load failed: " + ex.Message,
                             LogSource.HandVisualization, LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns the input unchanged, trailing whitespace included, when it already ends with
        /// "}". Otherwise it returns the trimmed text plus one brace and logs a warning.
        /// </summary>
        private string RepairTruncatedJson(string text, HandSide side)
        {
            var t = text.TrimEnd();
            if (t.EndsWith("}", StringComparison.Ordinal)) return text;

            _log.AddLog(
                $"Calib file was truncated (missing closing brace) — repaired on load for {side}",
                LogSource.HandVisualization, LogLevel.Warning);
            return t + "}";
        }
    }
}
