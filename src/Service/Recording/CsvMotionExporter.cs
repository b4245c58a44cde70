using System.Globalization;
using System.Numerics;
using System.Text;
using Spine.MVVM.Model.Recording;

namespace Spine.Service.Recording;

/// <summary>
/// Exports recorded motion frames to CSV format with quaternion data for all bones.
/// </summary>
public static class CsvMotionExporter
{
    /// <summary>
    /// The CSV layout depends on this count: each row is 1 + 17×2×4 = 137 columns.
    /// </summary>
    private const int JointsPerHand = 17;

    /// <summary>
    /// Exports recorded frames to a CSV file with all bone quaternions.
    /// Each row contains a timestamp and 34 quaternions (17 joints x 2 hands).
    /// </summary>
    /// <param name="filePath">Output file path</param>
    /// <param name="frames">Recorded frames to export</param>
    public static void Export(string filePath, IReadOnlyList<RecordedFrame> frames)
    {
        // UTF-8 without a byte-order mark, so the header starts exactly with "timestamp_ms". An
        // existing file is overwritten.
        using var writer = new StreamWriter(filePath, append: false, encoding: new UTF8Encoding(false));

        // Header row: timestamp_ms,L_j0_x,L_j0_y,L_j0_z,L_j0_w,L_j1_x,...,R_j0_x,...
        var header = new StringBuilder("timestamp_ms");
        for (int j = 0; j < JointsPerHand; j++)
            header.Append($",L_j{j}_x,L_j{j}_y,L_j{j}_z,L_j{j}_w");
        for (int j = 0; j < JointsPerHand; j++)
            header.Append($",R_j{j}_x,R_j{j}_y,R_j{j}_z,R_j{j}_w");
        writer.WriteLine(header);

        // Data rows
        var sb = new StringBuilder(256);
        foreach (var frame in frames)
        {
            sb.Clear();
            sb.Append(frame.TimestampMs);

            // Left hand quaternions
            var leftQuats = frame.LeftQuats;
            if (leftQuats != null)
            {
                for (int j = 0; j < JointsPerHand; j++)
                {
                    // Missing trailing joints are written as default (0,0,0,0), but a hand that is
                    // missing entirely is written as identity (0,0,0,1). Consumers should expect
                    // both.
                    var q = j < leftQuats.Length ? leftQuats[j] : default;
                    // Invariant culture keeps '.' as the decimal point, so locales that use a
                    // comma cannot break the CSV columns.
                    sb.Append(CultureInfo.InvariantCulture, $",{q.X:F6},{q.Y:F6},{q.Z:F6},{q.W:F6}");
                }
            }
            else
            {
                // A missing hand is filled with identity rotations so every row keeps the same
                // column count.
                for (int j = 0; j < JointsPerHand; j++)
                    sb.Append(",0,0,0,1");
            }

            // Right hand quaternions
            var rightQuats = frame.RightQuats;
            if (rightQuats != null)
            {
                for (int j = 0; j < JointsPerHand; j++)
                {
                    var q = j < rightQuats.Length ? rightQuats[j] : default;
                    sb.Append(CultureInfo.InvariantCulture, $",{q.X:F6},{q.Y:F6},{q.Z:F6},{q.W:F6}");
                }
            }
            else
            {
                for (int j = 0; j < JointsPerHand; j++)
                    sb.Append(",0,0,0,1");
            }

            writer.WriteLine(sb);
        }
    }
}
