/*
 * reaches game logging and buff methods whose parameter lists differ between game builds. Each one
 * is found by reflection once, when its class first loads, and compiled into a delegate. The
 * delegate fills any trailing optional parameters with their declared defaults. When no usable
 * overload exists, the delegate is null and callers fall back to Log.Warning with a marker, or
 * report a failed buff.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace LorviRia.Compat
{
    /// <summary>Logging that still exists on every game build. Nothing references the old typed
    /// <c>Log.Error(string,params string[])</c> overload directly.</summary>
    public static class GameLog
    {
        /// <summary>
        /// null when Log has no matching Error overload on this build; Error then writes a warning
        /// starting "ERR" instead.
        /// </summary>
        private static readonly Action<string> error = Bind<Action<string>>(typeof(Log), "Error", typeof(string));
        private static readonly Action<Exception> exception = Bind<Action<Exception>>(typeof(Log), "Exception", typeof(Exception));

        public static void Error(string msg)
        {
            if (error != null) { error(msg); return; }
            Log.Warning("ERR " + msg);
        }

        public static void Error(string format, params object[] args)
        {
            string _msg;
            // with no args the format is logged untouched, so braces in a plain message survive; a
            // broken format also falls back to the raw text.
            try { _msg = args == null || args.Length == 0 ? format : string.Format(format, args); }
            catch (FormatException) { _msg = format; }
            Error(_msg);
        }

        public static void Exception(Exception e)
        {
            if (exception != null) { exception(e); return; }
            Log.Warning("EXC " + e);
        }

        public static void Out(string msg)
        {
            Log.Out(msg);
        }

        public static void Warning(string msg)
        {
            Log.Warning(msg);
        }

        internal static TDelegate Bind<TDelegate>(Type type, string name, params Type[] lead)
            where TDelegate : Delegate
        {
            try
            {
                // picks a public static method with this name whose first parameters match lead
                // exactly and whose remaining ones are all optional and not by-ref, preferring the
                // shortest list; e.g. with lead (string), Error(string) wins over a hypothetical
                // Error(string, int = 0).
                var _entry = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Where(x => x.Name == name)
                    .Select(x => (x, ps: x.GetParameters()))
                    .Where(t => t.ps.Length >= lead.Length &&
                        t.ps.Take(lead.Length).Select(p => p.ParameterType).SequenceEqual(lead) &&
                        t.ps.Skip(lead.Length).All(p => p.IsOptional && !p.ParameterType.IsByRef))
                    .OrderBy(t => t.ps.Length)
                    .FirstOrDefault();
                // FirstOrDefault on the tuple gives a default tuple when nothing matched, and its
                // x is null.
                if (_entry.x == null)
                {
                    return null;
                }

                // one expression parameter per lead type, followed by a constant for each trailing
                // default; DBNull.Value means no default was recorded, and null is passed in its
                // place.
                var _args = lead.Select((t, i) => Expression.Parameter(t, "a" + i)).ToArray();
                return Expression.Lambda<TDelegate>(
                    Expression.Call(_entry.x,
                        _args.Cast<Expression>().Concat(_entry.ps.Skip(lead.Length).Select(
                            p => Expression.Constant(p.DefaultValue == DBNull.Value ? null : p.DefaultValue, p.ParameterType)))),
                    _args).Compile();
            }
            catch (Exception _e)
            {
                // any reflection or compile failure is logged and gives null, so callers take
                // their fallback.
                Log.Warning("[LorviRia.Compat] could not bind " + type.Name + "." + name + ": " + _e.Message);
                return null;
            }
        }
    }

    /// <summary>Buff API that still exists on every game build. Nothing references the old three-argument overload directly.</summary>
    public static class GameBuffs
    {
        /// <summary>
        /// bound once for the whole game session; null when no fitting AddBuff exists.
        /// </summary>
        private static readonly Func<EntityBuffs, string, EntityBuffs.BuffStatus> addBuff = BindAddBuff();

        public static EntityBuffs.BuffStatus AddBuffCompat(this EntityBuffs buffs, string name)
        {
            if (addBuff == null)
            {
                Log.Warning("[LorviRia.Compat] no EntityBuffs.AddBuff(string, ...) in this game - buff " + name + " not added.");
                // callers get a failure status rather than an exception.
                return EntityBuffs.BuffStatus.FailedInvalidName;
            }
            return addBuff(buffs, name);
        }

        private static Func<EntityBuffs, string, EntityBuffs.BuffStatus> BindAddBuff()
        {
            try
            {
                // an instance AddBuff returning BuffStatus whose first parameter is the buff name
                // and whose others are all optional; the shortest such overload is chosen.
                var _entry = typeof(EntityBuffs).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(x => x.Name == "AddBuff" && x.ReturnType == typeof(EntityBuffs.BuffStatus))
                    .Select(x => (x, ps: x.GetParameters()))
                    .Where(t => t.ps.Length >= 1 && t.ps[0].ParameterType == typeof(string) && t.ps.Skip(1).All(p => p.IsOptional && !p.ParameterType.IsByRef))
                    .OrderBy(t => t.ps.Length)
                    .FirstOrDefault();
                if (_entry.x == null)
                {
                    return null;
                }

                var _b = Expression.Parameter(typeof(EntityBuffs), "buffs");
                var _n = Expression.Parameter(typeof(string), "name");
                var _args = new Expression[] { _n }.Concat(_entry.ps.Skip(1).Select(
                    p => Expression.Constant(p.DefaultValue == DBNull.Value ? null : p.DefaultValue, p.ParameterType)));
                // compiled as buffs.AddBuff(name, defaults...), with the target instance passed as
                // the first delegate argument.
                return Expression.Lambda<Func<EntityBuffs, string, EntityBuffs.BuffStatus>>(
                    Expression.Call(_b, _entry.x, _args), _b, _n).Compile();
            }
            catch (Exception _e)
            {
                Log.Warning("[LorviRia.Compat] could not bind EntityBuffs.AddBuff: " + _e.Message);
                return null;
            }
        }
    }
}
