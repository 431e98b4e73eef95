/*
 * spins a boat's propeller at a rate eased toward idle-to-full revolutions per second, following
 * the throttle while the engine runs and winding toward zero when it is off.
 */
using System.Globalization;
using UnityEngine;

// a boat's propeller: spins while the engine is running and winds down when it is off. the spin
// follows the throttle between an idle and a full rate.

[UnityEngine.Scripting.Preserve]
public class VPBoatProp : VehiclePart
{

    private Transform prop;
    // the rate the prop is turning at now, eased toward its target rather than jumped to it.
    private float turns;

    // the revolutions per second at rest and at full throttle.
    private float idle = 1.1f;
    private float full = 5.5f;

    public override void InitPrefabConnections()
    {
        prop = GetTransform();

        // idle,full: revolutions per second at rest and at full throttle.
        string _s = GetProperty("speed");
        if (!string.IsNullOrEmpty(_s))
        {
            string[] _parts = _s.Split(',');
            // each half parses on its own, so "2" sets idle only and ",8" sets full only; a half
            // that fails keeps its default.
            if (_parts.Length > 0 && float.TryParse(_parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float _n))
            {
                idle = _n;
            }
            if (_parts.Length > 1 && float.TryParse(_parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out _n))
            {
                full = _n;
            }
        }
    }

    // the game calls this every frame: _dt is the time since the last frame in seconds.
    public override void Update(float _dt)
    {
        if (!prop)
        {
            return;
        }

        // no revs while the engine is off; otherwise idle up to full with the throttle.
        float _revs = 0f;
        if (vehicle.entity.IsEngineRunning)
        {
            // the throttle is taken as its absolute value, so astern spins the same way; e.g. -0.5
            // with the defaults gives 1.1 + 4.4 * 0.5 = 3.3 revolutions per second.
            _revs = idle + (full - idle) * Mathf.Clamp01(Mathf.Abs(vehicle.CurrentMotorTorquePercent));
        }

        // eased to the target revs: quicker spinning up than winding down.
        turns = Mathf.MoveTowards(turns, _revs, (_revs > turns ? 3.5f : 1.6f) * _dt);
        // below 0.01 revolutions per second the prop is left still.
        if (turns > 0.01f)
        {
            // revolutions per second times 360 times the frame time gives this frame's degrees,
            // e.g. 3.3 at 0.02 s is about 23.8 degrees about the local z axis.
            prop.Rotate(0f, 0f, turns * 360f * _dt, Space.Self);
        }
    }
}
