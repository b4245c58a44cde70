using System.Globalization;
using System.Numerics;
using Spine.MVVM.Model.Recording;

namespace Spine.Service.Recording;

/// <summary>
/// Reads a CSV written by <see cref="CsvMotionExporter"/> back into frames.
/// </summary>
public static class CsvMotionReader
{
    private const int JointsPerHand = 17;

    /// <summary>
    /// Skips the header row; every data row gives a timestamp and 17 x,y,z,w quaternions per hand
    /// (left, then right). A hand written as identity rows comes back as identity rotations.
    /// </summary>
    public static List<RecordedFrame> Read(string filePath)
    {
        var frames = new List<RecordedFrame>();
        foreach (var line in File.ReadLines(filePath).Skip(1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            var cols = line.Split(',');
            frames.Add(new RecordedFrame(
                long.Parse(cols[0], CultureInfo.InvariantCulture),
                ReadHand(cols, 1),
                ReadHand(cols, 1 + JointsPerHand * 4)));
        }
        return frames;
    }

    private static Quaternion[] ReadHand(string[] cols, int start)
    {
        var quats = new Quaternion[JointsPerHand];
        for (int j = 0; j < JointsPerHand; j++)
        {
            int c = start + j * 4;
            quats[j] = new Quaternion(ParseFloat(cols[c]), ParseFloat(cols[c + 1]), ParseFloat(cols[c + 2]), ParseFloat(cols[c + 3]));
        }
        return quats;
    }

    private static float ParseFloat(string s) => float.Parse(s, CultureInfo.InvariantCulture);
}
