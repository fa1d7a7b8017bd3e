/*
 * Pairs a display name with an input name; the reserved TestPatternInput value marks the shared
 * test-pattern entry.
 */
namespace BelneTor.Client.Services;

public sealed record CameraDevice(string DisplayName, string InputName)
{
    public const string TestPatternInput = "belnetor:test-pattern";

    public static CameraDevice TestPattern { get; } = new("Test görüntüsü (kamera yok)", TestPatternInput);

    public bool IsTestPattern => InputName == TestPatternInput;
}
