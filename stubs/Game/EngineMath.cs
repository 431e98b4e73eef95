/*
 * Stand-in for the engine's math types (not the real engine): Vector3, Quaternion, Mathf and Ray,
 * with the engine's conventions: degrees, left-handed, y up, z forward; Euler applies z, then x,
 * then y.
 */
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float _x, float _y, float _z) { x = _x; y = _y; z = _z; }

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 down { get { return new Vector3(0, -1, 0); } }
        public static Vector3 forward { get { return new Vector3(0, 0, 1); } }
        public static Vector3 right { get { return new Vector3(1, 0, 0); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }
        public Vector3 normalized
        {
            get
            {
                float _m = magnitude;
                return _m > 1e-5f ? this / _m : zero;
            }
        }

        public static Vector3 operator +(Vector3 _a, Vector3 _b) { return new Vector3(_a.x + _b.x, _a.y + _b.y, _a.z + _b.z); }
        public static Vector3 operator -(Vector3 _a, Vector3 _b) { return new Vector3(_a.x - _b.x, _a.y - _b.y, _a.z - _b.z); }
        public static Vector3 operator -(Vector3 _a) { return new Vector3(-_a.x, -_a.y, -_a.z); }
        public static Vector3 operator *(Vector3 _a, float _f) { return new Vector3(_a.x * _f, _a.y * _f, _a.z * _f); }
        public static Vector3 operator *(float _f, Vector3 _a) { return _a * _f; }
        public static Vector3 operator /(Vector3 _a, float _f) { return new Vector3(_a.x / _f, _a.y / _f, _a.z / _f); }

        public static float Dot(Vector3 _a, Vector3 _b) { return _a.x * _b.x + _a.y * _b.y + _a.z * _b.z; }
        public static Vector3 Cross(Vector3 _a, Vector3 _b)
        {
            return new Vector3(_a.y * _b.z - _a.z * _b.y, _a.z * _b.x - _a.x * _b.z, _a.x * _b.y - _a.y * _b.x);
        }

        // the unsigned angle in degrees between two directions.
        public static float Angle(Vector3 _from, Vector3 _to)
        {
            float _d = (float)Math.Sqrt(_from.sqrMagnitude * _to.sqrMagnitude);
            if (_d < 1e-15f)
            {
                return 0f;
            }
            return (float)Math.Acos(Mathf.Clamp(Dot(_from, _to) / _d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        // the angle from one direction to the other, signed by the turn about _axis.
        public static float SignedAngle(Vector3 _from, Vector3 _to, Vector3 _axis)
        {
            float _a = Angle(_from, _to);
            return Dot(_axis, Cross(_from, _to)) < 0f ? -_a : _a;
        }

        public override string ToString() { return ToString("F2"); }

        public string ToString(string _format)
        {
            CultureInfo _inv = CultureInfo.InvariantCulture;
            return "(" + x.ToString(_format, _inv) + ", " + y.ToString(_format, _inv) + ", " + z.ToString(_format, _inv) + ")";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float _x, float _y, float _z, float _w) { x = _x; y = _y; z = _z; w = _w; }

        public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }

        public static Quaternion operator *(Quaternion _a, Quaternion _b)
        {
            return new Quaternion(
                _a.w * _b.x + _a.x * _b.w + _a.y * _b.z - _a.z * _b.y,
                _a.w * _b.y + _a.y * _b.w + _a.z * _b.x - _a.x * _b.z,
                _a.w * _b.z + _a.z * _b.w + _a.x * _b.y - _a.y * _b.x,
                _a.w * _b.w - _a.x * _b.x - _a.y * _b.y - _a.z * _b.z);
        }

        public static Vector3 operator *(Quaternion _q, Vector3 _v)
        {
            // v + 2w(u x v) + 2u x (u x v), with u the vector part
            Vector3 _u = new Vector3(_q.x, _q.y, _q.z);
            Vector3 _t = Vector3.Cross(_u, _v) * 2f;
            return _v + _t * _q.w + Vector3.Cross(_u, _t);
        }

        public static Quaternion AngleAxis(float _degrees, Vector3 _axis)
        {
            Vector3 _n = _axis.normalized;
            float _half = _degrees * Mathf.Deg2Rad * 0.5f;
            float _s = (float)Math.Sin(_half);
            return new Quaternion(_n.x * _s, _n.y * _s, _n.z * _s, (float)Math.Cos(_half));
        }

        public static Quaternion Euler(float _x, float _y, float _z)
        {
            return AngleAxis(_y, Vector3.up) * AngleAxis(_x, Vector3.right) * AngleAxis(_z, Vector3.forward);
        }

        public static Quaternion Inverse(Quaternion _q)
        {
            return new Quaternion(-_q.x, -_q.y, -_q.z, _q.w);
        }

        // the angle in degrees of the turn from one rotation to the other.
        public static float Angle(Quaternion _a, Quaternion _b)
        {
            // Unity returns 0 when this dot is above 1 minus 1e-6. This stub always takes the arc
            // cosine, so two nearly equal rotations can give a small nonzero angle from float
            // rounding: a dot of 0.9999999 comes out at about a twentieth of a degree.
            float _dot = Math.Min(Math.Abs(_a.x * _b.x + _a.y * _b.y + _a.z * _b.z + _a.w * _b.w), 1f);
            return 2f * (float)Math.Acos(_dot) * Mathf.Rad2Deg;
        }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 _origin, Vector3 _direction)
        {
            origin = _origin;
            direction = _direction.normalized;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Abs(float _f) { return Math.Abs(_f); }
        public static float Max(float _a, float _b) { return _a > _b ? _a : _b; }
        public static float Sin(float _f) { return (float)Math.Sin(_f); }
        public static float Cos(float _f) { return (float)Math.Cos(_f); }
        public static float Pow(float _f, float _p) { return (float)Math.Pow(_f, _p); }
        public static float Atan2(float _y, float _x) { return (float)Math.Atan2(_y, _x); }
        public static float Clamp(float _v, float _lo, float _hi) { return _v < _lo ? _lo : _v > _hi ? _hi : _v; }
        public static float Clamp01(float _v) { return Clamp(_v, 0f, 1f); }

        public static float MoveTowards(float _current, float _target, float _maxDelta)
        {
            if (Math.Abs(_target - _current) <= _maxDelta)
            {
                return _target;
            }
            return _current + Math.Sign(_target - _current) * _maxDelta;
        }
    }
}
