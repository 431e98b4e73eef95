/*
 * Stand-in for the engine's physics (not the real engine). A Rigidbody keeps its pose on its
 * transform and adds every force into totals the host can read and clear; nothing integrates
 * motion. Casts test axis-aligned box colliders on their game object's layer.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Only Force and Acceleration exist in this stub; Unity's ForceMode also has Impulse and
    /// VelocityChange.
    /// </summary>
    public enum ForceMode
    {
        Force,
        Acceleration
    }

    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public Vector3 centerOfMass;
        public float mass = 1f;
        public bool isKinematic;
        public bool sleeping;

        // the totals of this step: forces and torques, and accelerations given as such.
        public Vector3 Force, Torque, Acceleration, AngularAcceleration;

        public Vector3 position
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }

        public Vector3 worldCenterOfMass { get { return position + rotation * centerOfMass; } }

        public void WakeUp()
        {
            sleeping = false;
        }

        public Vector3 GetPointVelocity(Vector3 _point)
        {
            return velocity + Vector3.Cross(angularVelocity, _point - worldCenterOfMass);
        }

        public void AddForceAtPosition(Vector3 _force, Vector3 _position, ForceMode _mode)
        {
            Add(_force, Vector3.Cross(_position - worldCenterOfMass, _force), _mode);
        }

        public void AddRelativeForce(Vector3 _force, ForceMode _mode)
        {
            Add(rotation * _force, Vector3.zero, _mode);
        }

        public void AddRelativeTorque(Vector3 _torque, ForceMode _mode)
        {
            Add(Vector3.zero, rotation * _torque, _mode);
        }

        private void Add(Vector3 _linear, Vector3 _angular, ForceMode _mode)
        {
            if (_mode == ForceMode.Acceleration)
            {
                Acceleration += _linear;
                AngularAcceleration += _angular;
            }
            else
            {
                Force += _linear;
                Torque += _angular;
            }
        }

        public void ClearForces()
        {
            Force = Torque = Acceleration = AngularAcceleration = Vector3.zero;
        }
    }

    public class Collider : Component
    {
    }

    // an axis-aligned box centred on its transform, of the given size.
    public class BoxCollider : Collider
    {
        /// <summary>
        /// The box follows only the transform's position: unlike Unity's BoxCollider, it has no
        /// center offset and ignores the transform's rotation and scale.
        /// </summary>
        public Vector3 size = new Vector3(1, 1, 1);

        public BoxCollider()
        {
            Physics.colliders.Add(this);
        }
    }

    public class CharacterController : Component
    {
        public float height = 1.8f;
        public float radius = 0.3f;
        public float skinWidth = 0.08f;
        public float stepOffset = 0.3f;
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        // every box collider made; the host clears it with a new scene.
        public static readonly List<BoxCollider> colliders = new List<BoxCollider>();

        /// <summary>
        /// _query is ignored here, and a ray that starts inside a box hits it at distance 0,
        /// whereas Unity skips a collider the ray starts inside.
        /// </summary>
        public static bool Raycast(Vector3 _origin, Vector3 _direction, out RaycastHit _hit, float _maxDistance, int _layerMask, QueryTriggerInteraction _query)
        {
            var _hits = new RaycastHit[colliders.Count];
            int _count = Cast(_origin, 0f, _direction, _hits, _maxDistance, _layerMask);
            _hit = default;
            for (int i = 0; i < _count; i++)
            {
                if (_hit.collider == null || _hits[i].distance < _hit.distance)
                {
                    _hit = _hits[i];
                }
            }
            return _count > 0;
        }

        /// <summary>
        /// The sphere is tested as each box grown by _radius on every axis, and the hit point is
        /// the sphere's centre on entry, whereas Unity sweeps a true sphere and reports the point
        /// on the collider's surface.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 _origin, float _radius, Vector3 _direction, RaycastHit[] _results, float _maxDistance, int _layerMask, QueryTriggerInteraction _query)
        {
            return Cast(_origin, _radius, _direction, _results, _maxDistance, _layerMask);
        }

        // a ray, or a sphere of _radius swept along it, against every live box on a masked layer.
        private static int Cast(Vector3 _origin, float _radius, Vector3 _direction, RaycastHit[] _results, float _maxDistance, int _layerMask)
        {
            Vector3 _d = _direction.normalized;
            int _count = 0;
            foreach (BoxCollider _box in colliders)
            {
                if (_count >= _results.Length || (_layerMask & (1 << _box.gameObject.layer)) == 0 || !_box.gameObject.activeSelf)
                {
                    continue;
                }
                Vector3 _half = _box.size * 0.5f + new Vector3(_radius, _radius, _radius);
                Vector3 _c = _box.transform.position;
                if (Enter(_c - _half, _c + _half, _origin, _d, out float _t) && _t <= _maxDistance)
                {
                    _results[_count++] = new RaycastHit { point = _origin + _d * _t, distance = _t, collider = _box };
                }
            }
            return _count;
        }

        // slab test: how far along the ray it enters the box (0 when it starts inside).
        private static bool Enter(Vector3 _lo, Vector3 _hi, Vector3 _o, Vector3 _d, out float _t)
        {
            float[] _lows = { _lo.x, _lo.y, _lo.z }, _highs = { _hi.x, _hi.y, _hi.z }, _os = { _o.x, _o.y, _o.z }, _ds = { _d.x, _d.y, _d.z };
            float _near = 0f, _far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(_ds[i]) < 1e-7f)
                {
                    if (_os[i] < _lows[i] || _os[i] > _highs[i])
                    {
                        _t = 0f;
                        return false;
                    }
                    continue;
                }
                float _a = (_lows[i] - _os[i]) / _ds[i], _b = (_highs[i] - _os[i]) / _ds[i];
                _near = Math.Max(_near, Math.Min(_a, _b));
                _far = Math.Min(_far, Math.Max(_a, _b));
            }
            _t = _near;
            return _near <= _far;
        }
    }
}
