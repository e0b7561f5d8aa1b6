/*
 * Pairs a camera's identifier with its display name in one record.
 */
namespace Reel.Capture;

public sealed record CameraDevice(string Id, string Name);
