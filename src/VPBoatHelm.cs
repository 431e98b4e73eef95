/*
 * holds a boat's helm arm and its rudders, and turns them with the steering. Setup finds the arm
 * and the named rudders in the model and records the rotation each has at rest. Every frame the
 * steering value, kept between -1 and 1, is scaled by each part's angle and applied on top of that
 * rest rotation. Rest rotations are taken once, so the pose never drifts however many frames run.
 * Numbers from the vehicle's properties replace the defaults only when they parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// the helm for boats: turns the rudders and the helm arm with the steering. it needs no motor
// and no fuel.

[UnityEngine.Scripting.Preserve]
public class VPBoatHelm : VehiclePart
{

    // 'rudders' in vehicles.xml: transform names separated by commas. the helm swings them all.
    private readonly List<Transform> rudders = new List<Transform>();
    /// <summary>
    /// filled in step with rudders, so index i here is always the rest of rudders[i]; Update relies
    /// on the two lists having the same length.
    /// </summary>
    private readonly List<Quaternion> rudderRest = new List<Quaternion>();
    // the helm arm: rotated about its own forward axis, which is how a ship's wheel turns.
    private Transform stick;
    private Quaternion stickRest;

    // how far over the arm and the rudders swing at full deflection.
    private float stickAngle = 14f;
    private float rudderAngle = 28f;

    public override void InitPrefabConnections()
    {
        stick = GetTransform();
        if (stick)
        {
            // taken before any Update has turned the arm, so each frame's turn starts from the
            // model's own pose rather than adding to the last frame's.
            stickRest = stick.localRotation;
        }

        Number("stickAngle", ref stickAngle);
        Number("rudderAngle", ref rudderAngle);

        Transform _mesh = vehicle.GetMeshTransform();
        string _rudders = GetProperty("rudders");
        if (_mesh && !string.IsNullOrEmpty(_rudders))
        {
            foreach (string _name in _rudders.Split(','))
            {
                Transform _rudder = _mesh.Find(_name.Trim());
                if (_rudder)
                {
                    rudders.Add(_rudder);
                    rudderRest.Add(_rudder.localRotation);
                }
                else
                {
                    Log.Warning("[Boats] " + vehicle.GetName() + ": no rudder called '" + _name.Trim() + "' in the model");
                }
            }
        }

        // the left hand rests on the arm; the right one too when 'handR' says "stick".
        InitIKTarget(AvatarIKGoal.LeftHand, stick ? stick : _mesh);
        // the value is trimmed and lowercased, so " Stick " counts too; without an arm the right
        // hand goes to the mesh.
        bool _stickHand = stick && GetProperty("handR").Trim().ToLowerInvariant() == "stick";
        InitIKTarget(AvatarIKGoal.RightHand, _stickHand ? stick : _mesh);

        // afterwards ikTargets is never null.
        if (ikTargets == null)
        {
            ikTargets = new List<IKController.Target>();
        }
    }

    // the game calls this every frame: _dt is the time since the last frame in seconds.
    public override void Update(float _dt)
    {
        // e.g. steering 0.5 with the default angles turns the arm -7 degrees and every rudder -14
        // degrees.
        float _turned = Mathf.Clamp(vehicle.CurrentSteeringPercent, -1f, 1f);

        if (stick)
        {
            stick.localRotation = Quaternion.AngleAxis(-_turned * stickAngle, Vector3.forward) * stickRest;
        }

        for (int i = 0; i < rudders.Count; i++)
        {
            rudders[i].localRotation = Quaternion.AngleAxis(-_turned * rudderAngle, Vector3.up) * rudderRest[i];
        }
    }

    // reads a number from the vehicle's XML properties and writes it to _value.
    private void Number(string _name, ref float _value)
    {
        string _s = GetProperty(_name);
        // parsed with the invariant culture, so "0.5" reads the same on any locale; an empty or
        // unparsable value leaves the default as it is.
        if (!string.IsNullOrEmpty(_s) && float.TryParse(_s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float _n))
        {
            _value = _n;
        }
    }
}
