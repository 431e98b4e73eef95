/*
 * Finds water surface heights in the block grid. SurfaceAt climbs a column of water cells to its
 * top. RayToSurface marches a look ray in 0.25 steps until it enters water, then uses SurfaceAt to
 * fix the exact crossing.
 */
using UnityEngine;

namespace Boats
{
    public static class WaterSurface
    {
        /// <summary>How high in its block the water surface is taken to be.</summary>
        public static float SurfaceInCell = 0.5f;

        /// <summary>The height of the water surface at or just below a position, searching up to six blocks of water above it.</summary>
        public static bool SurfaceAt(World _world, Vector3 _worldPos, out float _surfaceY)
        {
            Vector3i cell = World.worldToBlockPos(_worldPos);
            if (_world.IsWater(cell))
            {
                // Example: a position at y 10.3 with water in cells 10 to 12 stops at 12, giving
                // 12.5. If all six cells above are water, the sixth is used.
                for (int i = 0; i < 6; i++)
                {
                    cell.y++;
                    if (!_world.IsWater(cell)) { cell.y--; break; }
                }
            }
            else
            {
                cell.y--;
                if (!_world.IsWater(cell)) { _surfaceY = 0f; return false; }
            }
            _surfaceY = cell.y + SurfaceInCell;
            return true;
        }

        /// <summary>Where a downward ray from outside the water first meets the water surface within range.</summary>
        public static bool RayToSurface(World _world, Ray _ray, float _range, out Vector3 _hit)
        {
            _hit = Vector3.zero;
            // Rays that are level, rising or barely falling are refused at once.
            if (_ray.direction.y >= -0.02f) return false;
            if (_world.IsWater(World.worldToBlockPos(_ray.origin))) return false;
            for (float d = 0.25f; d <= _range; d += 0.25f)
            {
                Vector3 p = _ray.origin + _ray.direction * d;
                float surfaceY;
                if (!_world.IsWater(World.worldToBlockPos(p)) || !SurfaceAt(_world, p, out surfaceY)) continue;
                // back is usually negative and steps up the ray to where it crosses surfaceY. With
                // direction.y -0.5, p.y 12.2 and a surface of 12.5, it moves 0.6 back.
                float back = (surfaceY - p.y) / _ray.direction.y;
                Vector3 hit = p + _ray.direction * back;
                if ((hit - _ray.origin).magnitude > _range) return false;
                _hit = new Vector3(hit.x, surfaceY, hit.z);
                return true;
            }
            return false;
        }
    }
}
