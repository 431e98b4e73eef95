/*
 * Shared types for Helm.Step and Spots: BoatInput carries one step of player input, and BoatPush
 * carries the forces, yaw, roll and bow lift that Step returns.
 */
namespace Boats.Core
{
  public enum SpotKind
  {
    Drive,
    Sit,
    Storage,
    Look,
    Climb
  }
  public struct BoatInput
  {
    public float Throttle;
    public float Steer;
    public bool Brake;
    public bool Sprint;
    public bool EngineRunning;
    public bool Manned;
    public bool Look;
    public float LookAngle;
    public float LookFullAt;
    public float OverGround;
  }
  public struct BoatPush
  {
    public float X;
    public float Z;
    public float Yaw;
    public float Roll;
    public float BowLift;
  }
}
