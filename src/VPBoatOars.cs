/*
 * animates a rowboat's two oars. Setup sorts the named oars into port and starboard by which side
 * of the middle they sit, and records each one's rest rotation. Every frame the stroke phase moves
 * forward, taken from the boat itself when it is local, driven and under way, and otherwise from
 * its own stroke rate. Each blade's share of the work is eased toward a target set by throttle and
 * steering. The phase then gives a fore-and-aft swing from its cosine and a lift from its sine.
 * phase, dir and both shares carry over from one frame to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// the rowboat's oars: while the boat is driven or steered the blades swing through their
// stroke, and steering works one blade harder than the other.

[UnityEngine.Scripting.Preserve]
public class VPBoatOars : VehiclePart
{

    // one blade either side, each with its rest rotation: the stroke swings it about that rest.
    private Transform port;
    private Transform starboard;
    private Quaternion portRest;
    private Quaternion starboardRest;
    // sweep and lift in degrees: how far a blade swings fore and aft, and how far it comes up
    // out of the water.
    private float sweep = 26f;
    private float lift = 13f;

    // degrees added to the sweep while the blades are working.
    private float center;

    // rad: where in the stroke it is, wraps round.
    private float phase;
    // which way round the stroke goes: 1 forward, -1 astern. it holds the last, so a boat
    // backing up strokes backwards.
    private float dir = 1f;

    // how much each blade is working, eased so the stroke rises and settles rather than switching.
    private float ampPort;
    private float ampStarboard;

    public override void InitPrefabConnections()
    {
        Number("sweep", ref sweep);
        Number("lift", ref lift);
        Number("center", ref center);

        // a blade left of the middle is port, the other starboard.
        Transform _mesh = vehicle.GetMeshTransform();
        string _oars = GetProperty("oars");
        if (_mesh && !string.IsNullOrEmpty(_oars))
        {
            foreach (string _name in _oars.Split(','))
            {
                Transform _oar = _mesh.Find(_name.Trim());
                if (!_oar)
                {
                    Log.Warning("[Boats] " + vehicle.GetName() + ": no oar called '" + _name.Trim() + "' in the model");
                }
                else if (_oar.localPosition.x < 0f)
                {
                    // a second oar on the same side replaces the first, and an oar at x exactly 0
                    // counts as starboard.
                    port = _oar;
                    portRest = _oar.localRotation;
                }
                else
                {
                    starboard = _oar;
                    starboardRest = _oar.localRotation;
                }
            }
        }

        // each hand on its own blade. a hand without a blade rests on the boat.
        InitIKTarget(AvatarIKGoal.LeftHand, port ? port : _mesh);
        InitIKTarget(AvatarIKGoal.RightHand, starboard ? starboard : _mesh);

        if (ikTargets == null)
        {
            ikTargets = new List<IKController.Target>();
        }
    }

    // the game calls this every frame: _dt is the time since the last frame in seconds.
    public override void Update(float _dt)
    {
        EntityVBoat _boat = vehicle.entity as EntityVBoat;
        float _power = vehicle.CurrentMotorTorquePercent;
        float _turned = Mathf.Clamp(vehicle.CurrentSteeringPercent, -1f, 1f);
        // throttle counts as moving above 1%, but steering only counts above 5%, so small stick
        // noise doesn't start a stroke.
        bool _moving = Mathf.Abs(_power) > 0.01f;
        bool _steering = Mathf.Abs(_turned) > 0.05f;

        if (_moving)
        {
            // only changed while moving, so an idle boat keeps the last direction.
            dir = _power < 0f ? -1f : 1f;
        }

        // a local boat with a driver under way takes the stroke's time from the boat; otherwise
        // the stroke runs here, and one that has begun is finished before the blades rest.
        if (_boat && !_boat.isEntityRemote && _boat.hasDriver && _moving)
        {
            // the boat's phase is used as is, keeping the blades in time with the boat's own
            // stroke.
            phase = _boat.RowPhase;
        }
        else if (_moving || _steering || phase > 0f)
        {
            // strokes per second: the boat's own rate, its turbo rate under turbo, else a default.
            float _strokeRate = 0.55f;
            // 0.55 applies when the entity is not an EntityVBoat or has no Spec yet; at that rate
            // a 0.02 s frame moves the phase by about 0.069 rad.
            if (_boat && _boat.Spec != null)
            {
                _strokeRate = vehicle.IsTurbo ? _boat.Spec.StrokeRateTurbo : _boat.Spec.StrokeRate;
            }
            phase += 2f * Mathf.PI * _strokeRate * _dt;
            if (phase >= 2f * Mathf.PI)
            {
                // while working the overshoot is kept across the wrap; once idle the phase drops
                // to 0, which stops this branch, so the blades rest at the start of the stroke.
                phase = (_moving || _steering) ? phase - 2f * Mathf.PI : 0f;
            }
        }

        // both blades work while the boat is driven; steering works one blade harder and eases
        // the other.
        float _input = _moving ? 1f : 0f;
        // e.g. moving with steering 0.4: port is 1 + 0.4, clamped to 1, and starboard is 1 - 0.4 *
        // 0.75 = 0.7. With no throttle and steering -0.6, port is 0 and starboard is 0.6, so
        // steering alone works one blade.
        float _ampPort = Mathf.Clamp01(_input * (1f - Mathf.Max(0f, -_turned) * 0.75f) + Mathf.Max(0f, _turned));
        float _ampStarboard = Mathf.Clamp01(_input * (1f - Mathf.Max(0f, _turned) * 0.75f) + Mathf.Max(0f, -_turned));
        // at 3 per second a blade goes from resting to full work in about a third of a second.
        ampPort = Mathf.MoveTowards(ampPort, _ampPort, 3f * _dt);
        ampStarboard = Mathf.MoveTowards(ampStarboard, _ampStarboard, 3f * _dt);

        // at phase 0 with sweep 26 and dir 1 the swing is -26 degrees, at phase π it is +26; dir
        // -1 mirrors it. center is scaled by the busier blade, so it only shows while the blades
        // work.
        float _sweep = -Mathf.Cos(phase) * sweep * dir + center * Mathf.Max(ampPort, ampStarboard);
        // lift is nonzero only where the sine is negative, between π and 2π, with its peak at
        // 3π/2; e.g. a sine of -0.5 gives 0.5^0.7 ≈ 0.62, about 8 degrees with lift 13.
        float _lift = Mathf.Pow(Mathf.Max(0f, -Mathf.Sin(phase)), 0.7f) * lift;

        if (starboard)
        {
            starboard.localRotation =
                Quaternion.AngleAxis(_sweep * ampStarboard, Vector3.up) *
                Quaternion.AngleAxis(_lift * ampStarboard, Vector3.forward) *
                starboardRest;
        }
        if (port)
        {
            // the port blade takes both angles negated, so the two blades mirror each other across
            // the boat.
            port.localRotation =
                Quaternion.AngleAxis(-_sweep * ampPort, Vector3.up) *
                Quaternion.AngleAxis(-_lift * ampPort, Vector3.forward) *
                portRest;
        }
    }

    // reads a number from the vehicle's XML properties and writes it to _value.
    private void Number(string _name, ref float _value)
    {
        string _s = GetProperty(_name);
        // an empty or unparsable value leaves the default, and parsing ignores the locale.
        if (!string.IsNullOrEmpty(_s) && float.TryParse(_s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float _n))
        {
            _value = _n;
        }
    }
}
