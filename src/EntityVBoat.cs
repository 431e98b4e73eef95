/*
 * Makes a driveable vehicle float, steer and take riders as a boat. Each fixed step, Step builds
 * the spec on first use, applies a buoyancy force at every float point against water or, while the
 * cushion holds, against higher ground, then turns the driver's input into helm accelerations
 * through Helm.Step and spends a rower's stamina. Every frame, Update runs four separately guarded
 * tasks: listing the boat in Loaded, waking a tipped sleeping boat, lighting the lamps and
 * ordering the water mask. The activation part maps the spot under the local player's sights to a
 * drive, sit or storage command and prompt. Spec, State, Afloat, OverGround and SurfaceY are
 * shared state that Step writes and the helm, Describe and prompts read.
 */
using Boats;
using Boats.Core;
using System;
using System.Collections.Generic;
using LorviRia.Compat;
using UnityEngine;
using UnityEngine.Scripting;

/// <summary>
/// A boat: floats on its own buoyancy points and is steered by the helm logic in Boats.Core.
/// </summary>
[Preserve]
public class EntityVBoat : EntityDriveable
{
    /// <summary>
    /// Every boat that has run Update at least once and is not unloaded; static, so shared by all
    /// boats, and filled through List and emptied in OnEntityUnload.
    /// </summary>
    internal static readonly List<EntityVBoat> Loaded = new List<EntityVBoat>();

    /// <summary>The tap-A command id for taking a seat.</summary>
    public const string CmdSit = "boatsSit";

    /// <summary>The arm's reach to anything on board.</summary>
    const float Reach = 4.5f;

    /// <summary>The MobileWorkstations assembly is looked for by name once, and its entry point is called through a delegate rather than referenced.</summary>
    static bool stationHookLooked;
    /// <summary>
    /// Null when no matching assembly or method was found; because stationHookLooked is static, the
    /// search runs once per process, and an assembly loaded after that first search is never picked
    /// up.
    /// </summary>
    static Func<EntityVehicle, string> stationHook;

    /// <summary>
    /// Keeps each boat in Loaded once although List runs every frame; reset on unload so a reloaded
    /// boat is added again.
    /// </summary>
    bool listed;

    /// <summary>null until Setup has been run</summary>
    public BoatSpec Spec;

    /// <summary>share of the float points under the surface</summary>
    public float Afloat;
    /// <summary>share of the wet points that are borne by the ground</summary>
    public float OverGround;

    /// <summary>
    /// The layer mask that both ground rays, in Step and in CushionFromHeight, are cast against, so
    /// the cushion and its estimate on resume see the same ground.
    /// </summary>
    const int GroundMask = 1073807360;

    /// <summary>
    /// True when the boat is unlocked, the local player owns it, it has no lock, or the local user
    /// is on its allowed list; Sit and the sit command both require it.
    /// </summary>
    bool MayUse()
    {
        return !isLocked || LocalPlayerIsOwner() || !hasLock() || isAllowedUser(PlatformManager.InternalLocalUserIdentifier);
    }
    /// <summary>the float points, local to the hull</summary>
    Vector3[] points;
    /// <summary>hull-local point at the tip of the bow, where the rise force is applied</summary>
    Vector3 bow;
    /// <summary>
    /// Seconds the sprint stays barred after the rower's stamina ran out.
    /// </summary>
    float sprintLock;
    /// <summary>
    /// Set by the first exception out of Step so the error is logged once per boat; later steps
    /// still run and may throw again without logging.
    /// </summary>
    bool faulted;
    /// <summary>seconds upside down or on its side</summary>
    float capsizedFor;
    /// <summary>seconds an empty, asleep boat has been tipped over</summary>
    float tippedFor;
    /// <summary>fixed time of the last physics step, negative before the first</summary>
    float lastStepAt = -1f;
    /// <summary>The model's node that is lit while somebody is aboard.</summary>
    const string LampsName = "Lamps";
    /// <summary>A body has to be that far inside a hull's footprint, and within the keel-to-gunwale band, to count as aboard.</summary>
    const float AboardMargin = 0.7f;
    /// <summary>
    /// Cached result of the search for the Lamps node; lampsLooked stops a missing node from being
    /// searched for again, since FindDeep walks the whole hierarchy.
    /// </summary>
    Transform lamps;
    bool lampsLooked;
    /// <summary>The next time the lamps are checked.</summary>
    float lampsNext;
    /// <summary>
    /// One bit per guarded part of Update (1 list, 2 righting, 4 lamps, 8 water mask), so each kind
    /// of failure is logged once per boat.
    /// </summary>
    int updateFaults;
    /// <summary>
    /// Tests the feet against the spec's Climb spots in the model's own space; boats without spots
    /// never report a ladder.
    /// </summary>
    public bool OnLadder(Vector3 _feet)
    {
        if (!HasSpots)
            return false;
        Transform t = ModelTransform != null ? ModelTransform : transform;
        // two heights, so a body stepping up with its feet just under a climb volume still counts
        foreach (float lift in new float[] { 0.05f, 1f })
        {
            // Subtracting Origin.position brings the world point into the scene coordinates the
            // transform uses; e.g. feet 0.6 below the bottom of a climb box miss at a 0.05 lift
            // but are 0.4 inside at a 1 m lift.
            Vector3 m = t.InverseTransformPoint(_feet + Vector3.up * lift - Origin.position);
            // The model-space point is passed as a three-element float array, the form
            // Spots.Inside takes.
            if (Spots.Inside(Spec.Spots, SpotKind.Climb, new float[] { m.x, m.y, m.z }))
                return true;
        }
        return false;
    }

    /// <summary>The model's node whose renderer is drawn just ahead of the water.</summary>
    const string WaterMaskName = "WaterMask";
    /// <summary>
    /// The WaterMask renderer, looked up once; waterMaskNext paces the checks to one every two
    /// seconds.
    /// </summary>
    Renderer waterMask;
    bool waterMaskLooked;
    float waterMaskNext;
    /// <summary>
    /// A single material shared by every boat's mask, copied from the first mask material that
    /// needed a new queue, so all hulls' masks draw with that material's settings.
    /// </summary>
    static Material maskShared;

    #region The written-down physics, read by the tests and by the debug line

    /// <summary>
    /// Helm values that Helm.Step reads and updates in place each fixed step and Resume zeroes; the
    /// properties below expose them read-only.
    /// </summary>
    public readonly BoatState State = new BoatState();
    public float Spool
    {
        get { return State.Spool;  }
    }
    public float Rudder
    {
        get { return State.Rudder;  }
    }
    public float RowPhase
    {
        get { return State.RowPhase;  }
    }
    public float Cushion
    {
        get { return State.Cushion;  }
    }

    /// <summary>the mean surface height under the wet float points, NaN when none is wet</summary>
    public float SurfaceY = float.NaN;
    #endregion

    #region Physics: once per fixed step

    /// <summary>
    /// Every exception from Step is caught here, so a step that throws part way leaves the forces
    /// already added in place and skips the rest of that step.
    /// </summary>
    public override void PhysicsInputMove()
    {
        try
        {
            Step();
        }
        catch (Exception e)
        {
            if (!faulted)
            {
                faulted = true;
                GameLog.Error("[Boats] " + EntityName + " cannot float on this game build: " + e);
            }
        }
    }

    // ------------------------------------------------------------------
    // Once per fixed step.

    // makes the spec from the vehicle's properties
    public void Setup()
    {
        // BoatConfig.For builds the spec from the vehicle's properties; Rebuild must follow so the
        // float points, bow and centre of mass match it.
        Spec = BoatConfig.For(vehicle);
        Rebuild();
    }
    public void Rebuild()
    {
        // Copies the spec's float points into hull-local vectors; the bow sits at keel height half
        // a length ahead, e.g. Length 6 and Keel -0.4 give (0, -0.4, 3).
        float[][] p = Spec.FloatPoints();
        points = new Vector3[p.Length];
        for (int i = 0; i < p.Length; i++)
            points[i] = new Vector3(p[i][0], p[i][1], p[i][2]);
        bow = new Vector3(0, Spec.Keel, Spec.Length * 0.5f);
        // The rigidbody may not exist yet; Step sets the centre of mass again on every step
        // anyway.
        if (vehicleRB)
            vehicleRB.centerOfMass = new Vector3(0, Spec.Keel + Spec.ComHeight, Spec.ComAhead);
    }
    /// <summary>
    /// Order matters: resume state, centre of mass, the capsize check (which skips all forces on
    /// the step that rights the boat), cushion, buoyancy, then helm input that reads Afloat and
    /// OverGround from this same step. The bow lift is a share of the weight, e.g. BowLift 0.1 on
    /// 1000 kg gives 981 N upward at the bow.
    /// </summary>
    void Step()
    {
        if (Spec == null)
            Setup();

        Rigidbody rb = vehicleRB;
        if (!rb)
            return;
        float dt = Time.fixedDeltaTime;

        // come out of the last stop at rest
        if (lastStepAt < 0f || Time.fixedTime - lastStepAt > 0.25f) Resume(rb);
        // The first step, or a gap of more than a quarter second since the last one, zeroes spool
        // and rudder before any force is applied.
        lastStepAt = Time.fixedTime;

        // keep the centre of mass where the spec puts it
        Vector3 com = new Vector3(0, Spec.Keel + Spec.ComHeight, Spec.ComAhead);
        // Only rewritten when it has drifted by more than a millimetre (squared distance 1e-6).
        if ((rb.centerOfMass - com).sqrMagnitude > 1e-6f)
            rb.centerOfMass = com;

        // Capsized returns false while it is only counting, and true only on the step it sets the
        // boat upright, so that step adds no force.
        if (Capsized(rb, dt))
            return;

        Vector3 origin = Origin.position;
        Vector3 pos = rb.position;
        Quaternion rot = rb.rotation;

        // the cushion first: while it holds it lifts the float points off the surface
        State.Cushion = Drive.Cushion(Spec, State.Cushion, hasDriver && IsEngineRunning, dt);
        // the skirt clears its points by this much while the cushion holds
        Vector3 drop = new Vector3(0, Spec.CushionDrop * State.Cushion, 0);
        // Below 0.05 the cushion counts as down, and no ground rays are cast at all.
        bool cushioned = State.Cushion > 0.05f;
        // over the ground the lift pushes along the hull's own up axis
        Vector3 press = rot * Vector3.up;

        // Each point carries an equal share of the mass, so total lift scales with mass and not
        // with the number of points, e.g. 1200 kg over 12 points gives 100 kg per point.
        float each = rb.mass / points.Length;
        int wet = 0, borne = 0;
        float under = 0f;
        for (int i = 0; i < points.Length; i++)
        {
            // The drop is taken off in hull space before rotating, so the points sink along the
            // hull's own down axis, e.g. CushionDrop 0.5 at Cushion 0.6 lowers them by 0.3.
            Vector3 at = pos + rot * (points[i] - drop);

            // the surface each point floats at: the water plane, and on a hovering boat the ground below it where the ground is higher
            float water;
            // rb.position is in scene space; adding the origin gives the world position at which
            // the water is looked up.
            bool onWater = WaterSurface.SurfaceAt(world, at + origin, out water);
            bool onGround = false;
            // The ray starts 1.5 m above the point and runs 2.6 m, so it finds ground from 1.5 m
            // above to 1.1 m below it.
            if (cushioned && Physics.Raycast(at + new Vector3(0, 1.5f, 0), Vector3.down, out RaycastHit hit, 2.6f, GroundMask, QueryTriggerInteraction.Ignore))
            {
                // The ground counts as a surface raised by SkirtDip and by the draft still left,
                // e.g. Draft 0.4 at Cushion 0.75 adds 0.1; it wins only where no water is found or
                // it stands above the water.
                float levelled = hit.point.y + origin.y + Spec.SkirtDip + Spec.Draft * (1f - State.Cushion);
                if (!onWater || levelled > water) { water = levelled; onGround = true;  }
            }
            if (!onWater && !onGround)
                continue;
            // Depth of the point below its surface in world heights; points at or above it add
            // nothing and do not count as wet.
            float submerged = water - (at.y + origin.y);

            if (submerged <= 0f)
                continue;
            wet++;
            under += water;
            // Water always pushes straight up; ground pushes along the hull's up axis, so a tilted
            // hovercraft is pushed sideways too.
            Vector3 normal = onGround ? press : Vector3.up;

            // Buoyancy.Lift gets the depth and the point's velocity along the push direction, and
            // its result is scaled by the point's mass share.
            float lift = Buoyancy.Lift(Spec, submerged, Vector3.Dot(rb.GetPointVelocity(at), normal));
            rb.AddForceAtPosition(normal * (lift * each), at, ForceMode.Force);
            if (onGround)
                borne++;
        }
        // E.g. 9 wet of 12 points gives Afloat 0.75; if 3 of those 9 rest on ground, OverGround is
        // 0.33; with nothing wet both are 0 and SurfaceY is NaN.
        Afloat = (float)wet / points.Length;
        OverGround = wet > 0 ? (float)borne / wet : 0f;
        // the mean surface height under the wet points
        SurfaceY = wet > 0 ? under / wet : float.NaN;

        // ---------------------- the helm: read, resolve, lay out ----------------------

        MovementInput man = hasDriver ? movementInput : null;
        // Without a driver throttle, steer and brake are zero, but Sprint and EngineRunning are
        // still read from the vehicle.
        BoatInput input = new BoatInput
        {
            Manned = man != null,
            Throttle = man != null ? man.moveForward : 0f,
            Steer = man != null ? man.moveStrafe : 0f,
            Brake = man != null && man.jump,
            Sprint = vehicle.IsTurbo,
            EngineRunning = IsEngineRunning,
            OverGround = OverGround
        };
        // Look may fill in the look-steering fields before the input reaches the helm.
        Look(ref input, rot);
        // Velocities are taken into hull space: local.x is sideways speed, local.z forward speed
        // and spin.y the yaw rate.
        Quaternion inverse = Quaternion.Inverse(rot);
        Vector3 local = inverse * rb.velocity;
        Vector3 spin = inverse * rb.angularVelocity;
        // Helm.Step updates State in place and returns the accelerations to apply this step.
        BoatPush push = Helm.Step(Spec, State, input, Afloat, local.x, local.z, spin.y, dt);

        // the push and the torque are accelerations, independent of the mass
        rb.AddRelativeForce(new Vector3(push.X, 0, push.Z), ForceMode.Acceleration);
        // Yaw turns about the hull's up axis and roll about its forward axis, both as
        // accelerations.
        rb.AddRelativeTorque(new Vector3(0, push.Yaw, push.Roll), ForceMode.Acceleration);

        // the bow alone is lifted to lay the planing bottom flat
        if (push.BowLift > 0f)
            rb.AddForceAtPosition(new Vector3(0, rb.mass * Buoyancy.G * push.BowLift, 0), pos + rot * bow, ForceMode.Force);

        // a rowed boat spends the rower's stamina while it is being pulled
        if (Spec.Kind == BoatKind.Rowboat)
            Rowing(input.Throttle != 0 && Afloat > 0, input.Sprint, dt);

        // -------- what the base class does with what is left of the legacy inputs --------

        motorTorque = input.Throttle != 0 ? 1f : 0f;
        // The base class's motor and brake torques are only on or off here, 1 or 0.
        brakeTorque = input.Brake ? 1f : 0f;
        // The rudder is scaled to the vehicle's wheel angle, e.g. rudder 0.5 with SteerAngleMax 30
        // gives 15.
        wheelDir = State.Rudder * vehicle.SteerAngleMax;

        // An airboat reports its propeller spool; other kinds report the throttle clamped to
        // -1..1.
        vehicle.CurrentMotorTorquePercent = Spec.Kind == BoatKind.Airboat ? State.Spool : Mathf.Clamp(input.Throttle, -1f, 1f);
    }

    /// <summary>
    /// Starts again from rest; a hovercraft's cushion is taken from how high it stands.
    /// </summary>
    void Resume(Rigidbody _rb)
    {
        State.Spool = 0f;
        State.Rudder = 0f;
        // Only a hovercraft gets a cushion estimate; a boat that does not hover resumes with none.
        State.Cushion = Spec.Hovers ? CushionFromHeight(_rb) : 0f;
    }

    /// <summary>How high the hull's keel stands over the surface or ground it would rest on, on the cushion's own scale.</summary>
    float CushionFromHeight(Rigidbody _rb)
    {
        float band = Spec.CushionDrop;
        // A band of 0.01 or less gives no cushion, and keeps the divisions below away from
        // near-zero.
        if (band <= 0.01f)
            return 0;
        Vector3 origin = Origin.position;
        float keel = _rb.position.y + origin.y + Spec.Keel;
        float water;
        // Over water the keel's height above the resting draft line is measured in bands, e.g.
        // water 10, Draft 0.4, keel 10.1, band 1 give (10.1 - 9.6) / 1 = 0.5.
        if (WaterSurface.SurfaceAt(world, _rb.position + origin, out water))
            return Mathf.Clamp01((keel - (water - Spec.Draft)) / band);
        // Over ground only the band beyond the draft counts, e.g. band 1, Draft 0.4, SkirtDip 0.1
        // and the keel 0.4 above ground give (0.4 - 0.1) / 0.6 = 0.5; with no water and no ground
        // in reach the cushion starts at 0.
        if (band - Spec.Draft > 0.01f && Physics.Raycast(_rb.position + new Vector3(0, 1.5f, 0), Vector3.down, out RaycastHit hit, 2.6f + Spec.Skirt, GroundMask, QueryTriggerInteraction.Ignore))
            return Mathf.Clamp01((keel - (hit.point.y + origin.y) - Spec.SkirtDip) / (band - Spec.Draft));
        return 0;
    }

    /// <summary>
    /// Wakes the physics of an empty, asleep boat that has lain on its side or upside down for a second.
    /// </summary>
    void WakeIfCapsized()
    {
        // Only a local, unmanned boat whose physics is inactive is counted; every other case
        // restarts the count.
        if (isEntityRemote || hasDriver || vehicleRB == null || RBActive)
        {
            tippedFor = 0;
            return;
        }
        // An up axis with y below 0.2 means the boat leans more than about 78 degrees from
        // upright.
        if ((PhysicsTransform ? PhysicsTransform : transform).up.y >= 0.2f)
        {
            tippedFor = 0;
            return;
        }
        // Frame time is used because this runs from Update, not from the fixed step.
        tippedFor += Time.deltaTime;
        if (tippedFor < 1f)
            return;
        tippedFor = 0;
        // Makes the body dynamic and awake; the righting itself is left to Capsized in the fixed
        // step.
        RBActive = true;
        vehicleRB.isKinematic = false;
        vehicleRB.WakeUp();
    }

    /// <summary>
    /// An unmanned boat on its side or upside down for 1.5 seconds is set back upright,
    /// on the surface under it or two metres above where it lay.
    /// </summary>
    bool Capsized(Rigidbody _rb, float _dt)
    {
        // Same 0.2 threshold as WakeIfCapsized; a driver aboard always resets the count.
        Vector3 up = _rb.rotation * Vector3.up;
        if (hasDriver || up.y >= 0.2f)
        {
            capsizedFor = 0;
            return false;
        }
        // Counted in fixed steps, so at a 0.02 s step the boat is righted on the 75th tipped step.
        capsizedFor += _dt;
        if (capsizedFor < 1.5f)
            return false;
        capsizedFor = 0;
        Vector3 fore = _rb.rotation * Vector3.forward;
        // Only the heading survives the righting, e.g. a forward axis of (1, 0, 0) gives a yaw of
        // 90 degrees.
        float yaw = Mathf.Atan2(fore.x, fore.z) * Mathf.Rad2Deg;
        Vector3 p = _rb.position;
        float water;
        // Over water the keel is placed Draft below the surface; anywhere else the boat is lifted
        // 2 m where it lies.
        if (WaterSurface.SurfaceAt(world, p + Origin.position, out water))
            p.y = water - Origin.position.y - Spec.Keel - Spec.Draft;
        else
            p.y += 2f;
        // Both velocities are cleared so the righted boat does not carry on tumbling.
        _rb.velocity = Vector3.zero;
        _rb.angularVelocity = Vector3.zero;
        _rb.position = p;
        _rb.rotation = Quaternion.Euler(0, yaw, 0);
        // An up axis with y below -0.2 is logged as upside down; anything between -0.2 and 0.2 as
        // on its side.
        Log.Out("[Boats] " + EntityName + " #" + entityId + " was " + (up.y < -0.2f ? "upside down" : "on its side") + ": turned back up at " + (p + Origin.position).ToString("F1"));
        return true;
    }

    /// <summary>Steers towards where the driver looks, when the game turns vehicles towards the view.</summary>
    void Look(ref BoatInput _input, Quaternion _rot)
    {
        // Nothing is set unless a driver is aboard and the game turns vehicles towards the view.
        if (!_input.Manned || !isTurnTowardsLook)
            return;
        EntityPlayerLocal p = GetAttachedPlayerLocal();
        if (!p || !p.vp_FPCamera)
            return;
        _input.Look = true;
        _input.LookFullAt = vehicle.SteerAngleMax;

        // holding the right mouse button frees the view without steering
        if (Input.GetMouseButton(1))
            return;
        // Both directions are flattened to the horizontal plane, and the angle is signed about
        // world up, so a view 30 degrees to the right of the bow gives +30.
        Vector3 bow = _rot * Vector3.forward;
        bow.y = 0;
        Vector3 view = p.vp_FPCamera.Forward;
        view.y = 0;
        _input.LookAngle = Vector3.SignedAngle(bow, view, Vector3.up);
    }
    /// <summary>
    /// Runs only on a rowboat; it drains Spec.Stamina per second while sprint-rowing, e.g. 10 per
    /// second at a 0.02 s step is 0.2 a step.
    /// </summary>
    void Rowing(bool _pulling, bool _sprint, float _dt)
    {
        EntityAlive e = AttachedMainEntity as EntityAlive;
        if (!e)
            return;

        // holding sprint runs and empties the stamina
        bool running = _pulling && _sprint;
        e.CurrentMovementTag = running ? EntityAlive.MovementTagRunning : EntityAlive.MovementTagIdle;
        if (running && Spec.Stamina > 0f)
            e.AddStamina(-Spec.Stamina * _dt);

        // While stamina is below 1 the lock is set back to 2 s on every step, so it counts down
        // only once stamina has reached 1 again.
        if (e.Stamina < 1f)
            sprintLock = 2f;
        if (sprintLock > 0f)
        {
            sprintLock -= _dt;
            vehicle.CanTurbo = false;
            return;
        }
        vehicle.CanTurbo = true;
    }
    #endregion

    #region Diagnostics

    /// <summary>the boat's state on one debug line</summary>
    public string Describe()
    {
        // Builds the spec if needed, so the line can be asked for before the first physics step.
        if (Spec == null)
            Setup();
        Vector3 v = vehicleRB ? vehicleRB.velocity : Vector3.zero;
        // The draft shown is the mean surface minus the keel height, e.g. SurfaceY 10.3 and keel
        // 10.0 give 0.30 m; speed is horizontal only and heave is the vertical speed.
        float keel = position.y + Spec.Keel;
        return EntityName + " #" + entityId
            + ": afloat " + Afloat.ToString("0.00")
            + (float.IsNaN(SurfaceY) ? ", nothing under it" : ", draws " + (SurfaceY - keel).ToString("0.00") + " m")
            + (Spec.Hovers ? ", cushion " + Cushion.ToString("0.00") + (OverGround > 0 ? " (" + OverGround.ToString("0.00") + " over ground)" : "") : "")
            + ", speed " + new Vector3(v.x, 0, v.z).magnitude.ToString("0.0") + " m/s"
            + ", heave " + v.y.ToString("0.00")
            + ", helm " + Rudder.ToString("0.00")
            + (Spec.Kind == BoatKind.Airboat ? ", prop " + Spool.ToString("0.00") : "")
            + ", up " + (vehicleRB ? (vehicleRB.rotation * Vector3.up).y.ToString("0.00") : "-")
            + (hasDriver ? ", manned" : ", empty")
            + (RBActive ? "" : ", asleep")
            ;
    }
    #endregion

    #region Unity hooks
    public override void Update()
    {
        // The base update runs first; the boat's own parts follow in a fixed order.
        base.Update();
        // each part is guarded on its own, so one that breaks on a game build does not stop the others
        try
        {
            List();
        }
        catch (Exception e)
        {
            UpdateFault(1, "the ladder list", e);
        }
        try
        {
            WakeIfCapsized();
        }
        catch (Exception e)
        {
            UpdateFault(2, "righting", e);
        }
        try
        {
            UpdateLamps();
        }
        catch (Exception e)
        {
            UpdateFault(4, "lamps", e);
        }
        try
        {
            UpdateWaterMask();
        }
        catch (Exception e)
        {
            UpdateFault(8, "water mask", e);
        }
    }

    /// <summary>Once per category per boat is enough: this runs every frame on every loaded boat.</summary>
    void UpdateFault(int _bit, string _what, Exception _e)
    {
        // Only the exception message is logged, once per boat per category; later failures of that
        // part are silent.
        if ((updateFaults & _bit) != 0)
            return;
        updateFaults |= _bit;
        Log.Warning("[Boats] " + EntityName + " " + _what + ": " + _e.Message);
    }

    /// <summary>The model's Lamps node is lit only while somebody is aboard, checked four times a second.
    /// The player list is walked, so remote players count too.</summary>
    void UpdateLamps()
    {
        // Checked four times a second at most, and never on a dedicated server.
        if (Time.time < lampsNext || GameManager.IsDedicatedServer)
            return;
        lampsNext = Time.time + 0.25f;
        if (!lampsLooked)
        {
            lampsLooked = true;
            lamps = FindDeep(transform, LampsName);
        }
        if (lamps == null)
            return;
        // The node is switched only when its state differs from what is wanted.
        bool want = AnyoneAboard();
        if (lamps.gameObject.activeSelf != want)
            lamps.gameObject.SetActive(want);
    }

    /// <summary>someone alive aboard - attached to the boat, or inside its footprint between keel and gunwale</summary>
    public bool AnyoneAboard()
    {
        // The footprint is widened by AboardMargin, e.g. Beam 2 and Length 6 give half sizes 1.7
        // and 3.7; height counts from 0.3 below the keel to 5 above it.
        if (Spec == null)
            Setup();
        if (world == null || world.Players == null)
            return false;
        Transform t = ModelTransform != null ? ModelTransform : transform;
        float halfBeam = Spec.Beam * 0.5f + AboardMargin;
        float halfLen = Spec.Length * 0.5f + AboardMargin;
        foreach (EntityPlayer p in world.Players.list)
        {
            if (p == null || p.IsDead())
                continue;
            // A player attached to this boat counts at once, wherever the body is.
            if (p.AttachedToEntity == this)
                return true;
            Vector3 m = t.InverseTransformPoint(p.position - Origin.position);
            if (Mathf.Abs(m.x) <= halfBeam && Mathf.Abs(m.z) <= halfLen && m.y >= Spec.Keel - 0.3f && m.y <= Spec.Keel + 5f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Depth-first search that returns the first node with the name in child order, the starting
    /// node included; null when none matches.
    /// </summary>
    static Transform FindDeep(Transform _t, string _name)
    {
        if (_t == null)
            return null;
        if (_t.name == _name)
            return _t;
        for (int i = 0; i < _t.childCount; i++)
        {
            Transform f = FindDeep(_t.GetChild(i), _name);
            if (f != null)
                return f;
        }
        return null;
    }

    /// <summary>
    /// Draws the model's water mask one step ahead of the game's water in the render queue, so the water
    /// is kept out of the hull. Checked every two seconds; the queue found is logged whenever it changes.
    /// </summary>
    void UpdateWaterMask()
    {
        if (GameManager.IsDedicatedServer || Time.time < waterMaskNext)
            return;
        waterMaskNext = Time.time + 2f;
        // Once looked up and not found, or once the found renderer is destroyed, the mask is never
        // searched for again.
        if (!waterMaskLooked || waterMask == null)
        {
            if (waterMaskLooked && waterMask == null)
                return;
            waterMaskLooked = true;
            Transform t = FindDeep(transform, WaterMaskName);
            waterMask = t != null ? t.GetComponent<Renderer>() : null;
            if (waterMask == null)
                return;
        }
        int queue = WaterQueue();
        // Only a water queue above 2500, past the opaque queues, gets the mask one step before it,
        // e.g. water at 3000 puts the mask at 2999; an unreadable queue of -1 leaves the mask
        // untouched.
        if (queue > 2500 && waterMask.sharedMaterial.renderQueue != queue - 1)
        {
            if (maskShared == null)
            {
                // The copy is made once from the first mask that needs it; later boats reuse it
                // whatever their own material was.
                maskShared = new Material(waterMask.sharedMaterial);
                maskShared.name = "BoatsWaterMaskAtWaterQueue";
            }
            maskShared.renderQueue = queue - 1;
            waterMask.sharedMaterial = maskShared;
        }
        // waterQueueSaid is static, so a change of queue is logged once across all boats, not once
        // per boat.
        if (queue != waterQueueSaid)
        {
            waterQueueSaid = queue;
            Log.Out("[Boats] the game's water is drawn at queue " + queue + "; a hull's water mask at " + waterMask.sharedMaterial.renderQueue + (queue >= 0 && queue <= 2500 ? " - the water is drawn with the opaque things on this build, so the mask cannot keep it out of the hulls" : ""));
        }
    }

    /// <summary>
    /// Starts at int.MinValue so the first queue read, even -1, always differs and is logged.
    /// </summary>
    static int waterQueueSaid = int.MinValue;

    /// <summary>The render queue of the game's water material, or -1 when it cannot be read.</summary>
    static int WaterQueue()
    {
        try
        {
            // Reads the first material of the second mesh description; any missing link or
            // exception gives -1.
            MeshDescription[] meshes = MeshDescription.meshes;
            if (meshes != null && meshes.Length > 1 && meshes[1] != null)
            {
                Material[] surfaces = meshes[1].materials;
                if (surfaces != null && surfaces.Length > 0 && surfaces[0] != null)
                    return surfaces[0].renderQueue;
            }
        }
        catch (Exception) { }
        return -1;
    }

    void List()
    {
        if (!listed)
        {
            listed = true;
            Loaded.Add(this);
        }
    }

    public override void OnEntityUnload()
    {
        // listed is cleared so a later Update lists the boat again.
        Loaded.Remove(this);
        listed = false;
        base.OnEntityUnload();
    }
    #endregion

    #region Tap A and its seats

    /// <summary>True only on a boat that defines a spot - other boats keep the base class's labels</summary>
    public bool HasSpots
    {
        get
        {
            // Builds the spec on first use, so the activation code can run before the first
            // physics step.
            if (Spec == null)
                Setup();
            return Spec.Spots.Length != 0;
        }
    }

    /// <summary>The spot the local player has their sights on, in the boat's model space; null when none</summary>
    public Spot Aimed(EntityPlayerLocal _p)
    {
        if (_p == null || !HasSpots)
            return null;
        // The look ray is brought into model space: its origin has the floating origin removed
        // first, its direction is only rotated.
        Transform t = ModelTransform != null ? ModelTransform : transform;
        Ray look = _p.GetLookRay();
        Vector3 o = t.InverseTransformPoint(look.origin - Origin.position);
        Vector3 d = t.InverseTransformDirection(look.direction);
        // Spots.Pick gets the ray, how far along it the sights meet a surface and the reach, and
        // returns a spot index or a negative number for none.
        int i = Spots.Pick(Spec.Spots, new float[] { o.x, o.y, o.z }, new float[] { d.x, d.y, d.z }, HitDistance(_p, look), Reach);
        return i < 0 ? null : Spec.Spots[i];
    }

    /// <summary>How far along the sights they meet a surface, when they meet one.</summary>
    static float HitDistance(EntityPlayerLocal _p, Ray _look)
    {
        // float.MaxValue stands for no usable hit, so the spot pick is then limited by the reach
        // alone.
        WorldRayHitInfo h = _p.HitInfo;
        if (h == null || !h.bHitValid)
            return float.MaxValue;
        Vector3 look = _look.direction.normalized;
        float best = float.MaxValue;
        float bestCross = float.MaxValue;
        // the hit is tried both as it is and shifted by the floating origin; the one nearer the line of sight wins
        Vector3[] where = { h.hit.pos, h.hit.pos + Origin.position };
        foreach (Vector3 point in where)
        {
            Vector3 rel = point - _look.origin;
            float along = Vector3.Dot(rel, look);
            float cross = (rel - look * along).sqrMagnitude;
            // A candidate has to lie in front of the eye; the one closest to the line wins.
            if (along > 0 && cross < bestCross)
            {
                bestCross = cross;
                best = along;
            }
        }
        // The hit is kept only within 1 m of the line (squared distance below 1), e.g. 3 m ahead
        // and 0.5 m off gives 3.
        return bestCross < 1f ? best : float.MaxValue;
    }

    /// <summary>The prompt text from the MobileWorkstations mod, when it is loaded and gives one; null otherwise or when it throws.</summary>
    string StationText()
    {
        // The first call scans the loaded assemblies by name and caches a delegate to a Text
        // method that takes a vehicle; every later call reuses that result.
        if (!stationHookLooked)
        {
            stationHookLooked = true;
            Type patches = null;
            foreach (System.Reflection.Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.GetName().Name == "MobileWorkstations")
                {
                    patches = a.GetType("MobileWorkstations.Patches");
                    break;
                }
            }
            System.Reflection.MethodInfo m = patches != null ? patches.GetMethod("Text", new[] { typeof(EntityVehicle) }) : null;
            if (m != null)
                stationHook = (Func<EntityVehicle, string>)Delegate.CreateDelegate(typeof(Func<EntityVehicle, string>), m);
        }
        try
        {
            // A hook that throws gives null on that call, and the plain prompt is shown instead.
            return stationHook != null ? stationHook(this) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    bool SeatFree(int _seat)
    {
        // Out-of-range seats count as taken, as do seats that already have someone attached.
        return _seat >= 0 && _seat < GetAttachMaxCount() && GetAttached(_seat) == null;
    }

    /// <summary>The command the local player's sights would run right now</summary>
    public string TapCommand(EntityPlayerLocal _p)
    {
        // Maps the aimed spot's kind to a command id; Look spots and no spot give null.
        Spot s = Aimed(_p);
        if (s == null)
            return null;
        switch (s.Kind)
        {
            case SpotKind.Drive:
                return "drive";
            case SpotKind.Sit:
                return CmdSit;
            case SpotKind.Storage:
                return "storage";
            default:
                return null;
        }
    }

    /// <summary>Whether a command name is the given command id, compared as written.</summary>
    static bool CommandIs(ReadOnlySpan<char> _name, string _id)
    {
        return _name.SequenceEqual(_id.AsSpan());
    }

    /// <summary>Adds the Sit command, which runs only when the sights are on a free seat.</summary>
    public override void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
        base.InitLocalActivationCommands(_addCallback);
        // The sit command is added after the base class's commands.
        _addCallback(new EntityActivationCommand(CmdSit, "drive", null, null));
    }

    public override bool AllowActivationCommand(ReadOnlySpan<char> _commandName, EntityPlayerLocal _playerFocusing)
    {
        if (CommandIs(_commandName, CmdSit))
        {
            // Sitting needs spots, a living boat and a focusing player who is not already attached
            // to anything.
            if (!HasSpots || IsDead() || _playerFocusing == null || _playerFocusing.AttachedToEntity != null)
                return false;
            Spot s = Aimed(_playerFocusing);
            // All of these hold: the sights are on a sit spot whose seat is free, the player may
            // attach, the vehicle is driveable and MayUse allows it.
            return s != null && s.Kind == SpotKind.Sit && SeatFree(s.Seat) && CanAttach(_playerFocusing) && isDriveable() && MayUse();
        }
        // A boat without spots falls straight through to the base class's rules.
        if (HasSpots)
        {
            // drive is offered only at the helm, with the base class's own rules
            if (CommandIs(_commandName, "drive"))
            {
                Spot s = Aimed(_playerFocusing);
                return s != null && s.Kind == SpotKind.Drive && base.AllowActivationCommand(_commandName, _playerFocusing);
            }
            // seats are taken through the spots, so ride is not offered
            if (CommandIs(_commandName, "ride"))
                return false;
        }
        return base.AllowActivationCommand(_commandName, _playerFocusing);
    }

    public override void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
        // Only the sit command is handled here; every other command goes to the base class.
        if (CommandIs(_command.commandId, CmdSit))
            Sit(_playerFocusing);
        else
            base.OnEntityActivated(_command, _playerFocusing);
    }

    /// <summary>Re-checked here because the tick between the prompt and the press may have taken the seat</summary>
    void Sit(EntityPlayerLocal _p)
    {
        // Every condition is checked again at the press, since the seat or the lock may have
        // changed since the prompt.
        Spot s = Aimed(_p);
        if (s == null || s.Kind != SpotKind.Sit || !SeatFree(s.Seat) || _p.AttachedToEntity != null || !MayUse())
            return;
        // not while an item action runs or a dialog is open
        LocalPlayerUI ui = LocalPlayerUI.GetUIForPlayer(_p);
        // Refused while a held item action runs, an item entry is in use, or the paging window is
        // open.
        if (_p.inventory.IsHoldingItemActionRunning() || (ui != null && (ui.xui.IsUsingItemActionEntryUse || ui.windowManager.IsWindowOpen("windowpaging"))))
            return;
        // refused under a barring effect, with the game's refusal sound
        if (EffectManager.GetValue((PassiveEffects)179, null, 0f, _p, null, EntityClass.Tags) > 0)
        {
            // A barring passive effect above zero refuses the seat with this sound.
            Audio.Manager.PlayInsidePlayerHead("twitch_no_attack");
            return;
        }
        // The mount event fires before the attach to the aimed seat.
        _p.MountEvent(true);
        _p.StartAttachToEntity(this, s.Seat);

        // The boat's map marker and vehicle waypoint are turned off once someone sits.
        if (NavObject != null)
            NavObject.IsActive = false;
        _p.Waypoints.UpdateEntityVehicleWayPoint(this, false);
    }

    /// <summary>on the server, refuses a seat somebody else already holds</summary>
    public override int AttachEntityToSelf(Entity _entity, int slot = -1)
    {
        // Only on the server, a seat held by a different entity is refused with -1; the same
        // entity again, or slot -1, goes to the base class.
        if (slot >= 0 && slot < attachedEntities.Length && attachedEntities[slot] != null && attachedEntities[slot] != _entity && ConnectionManager.Instance.IsServer)
            return -1;
        return base.AttachEntityToSelf(_entity, slot);
    }

    /// <summary>Whether a command runs for what the sights are on</summary>
    public bool TapRuns(EntityPlayerLocal _p, string _commandId)
    {
        // A spot without a command, such as a Look spot, lets every command run; with no spot in
        // the sights none runs.
        if (Aimed(_p) == null)
            return false;
        string id = TapCommand(_p);
        return id == null || id == _commandId;
    }

    /// <summary>The prompt for what the local player's sights are on.</summary>
    public override string GetActivationText()
    {
        // The primary local player is used; without one, or on a boat without spots, the base
        // class's text is shown.
        EntityPlayerLocal p = GameManager.Instance != null && GameManager.Instance.World != null ? GameManager.Instance.World.GetPrimaryPlayer() : null;
        if (p == null || !HasSpots)
            return base.GetActivationText();
        // The prompt shows both the normal and the permanent activate bindings.
        string b = XUiUtils.GetBindingXuiMarkupString(p.playerInput.Activate) + XUiUtils.GetBindingXuiMarkupString(p.playerInput.PermanentActions.Activate);
        string name = Localization.Get(LocalizedEntityName);
        Spot s = Aimed(p);
        string text;
        // With no spot in the sights, the hook's text, when it gives one, replaces the whole
        // prompt, the lock line included.
        if (s == null)
        {
            // the MobileWorkstations text, when it has one
            string station = StationText();
            if (station != null)
                return station;
            // The missing-stations line is added only when no hook was found but the vehicle's
            // spots name stations.
            text = string.Format(Localization.Get("boatsTapNone"), b, name);
            // the spots name stations but the mod that serves them is missing
            if (stationHook == null && BoatConfig.HasStationSpots(vehicle))
                text += "\n" + Localization.Get("boatsNoStations");
        }
        else if (s.Kind == SpotKind.Look)
        {
            // the label the spots file names it
            text = string.Format(Localization.Get("boatsTapInfo"), b, string.Format(Localization.Get("boatsTapLook"), Localization.Get(s.Name)), name);
        }
        else if (s.Kind == SpotKind.Drive && IsDriven())
        {
            // the helm belongs to somebody already
            text = string.Format(Localization.Get("boatsTapInfo"), b, Localization.Get("boatsTapHelmTaken"), name);
        }
        else if (s.Kind == SpotKind.Sit && !SeatFree(s.Seat))
        {
            // A taken seat shows an info line instead of the sit prompt.
            text = string.Format(Localization.Get("boatsTapInfo"), b, Localization.Get("boatsTapSeatTaken"), name);
        }
        else
        {
            // Any kind not named before, apart from Drive and Sit, is worded as storage.
            string what = Localization.Get(s.Kind == SpotKind.Drive ? "boatsTapHelm" : s.Kind == SpotKind.Sit ? "boatsTapSit" : "boatsTapStorage");
            text = string.Format(Localization.Get("boatsTapPrompt"), b, what, name);
        }
        // A boat locked for this player shows the locked label above whichever text was chosen.
        return IsLockedForLocalPlayer(p) ? Localization.Get("ttLocked") + "\n" + text : text;
    }
    #endregion
}
