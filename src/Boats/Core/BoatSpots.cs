/*
 * Reads boat interaction boxes from text and tests them against points and view rays. Parse splits
 * the text on ';' and turns each entry into an axis-aligned Spot. Pick casts a ray through all
 * non-climb spots using Enter and returns the nearest index. Inside checks whether a point lies in
 * any spot of one kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Boats.Core
{
  public sealed class Spot
  {
    public SpotKind Kind;
    public string Name="";
    public int Seat;
    public float[] Lo=new float[3];
    public float[] Hi=new float[3];
    public override string ToString()
    {
      var inv=CultureInfo.InvariantCulture;
      var head=Kind==SpotKind.Sit?"sit "+Seat:Kind==SpotKind.Look?"look "+Name:Kind.ToString().ToLowerInvariant();
      return string.Format(inv,"{0} {1:0.##},{2:0.##},{3:0.##}..{4:0.##},{5:0.##},{6:0.##}",head,Lo[0],Lo[1],Lo[2],Hi[0],Hi[1],Hi[2]);
    }
  }
  public static class Spots
  {
    public const float Slack=0.08f;
    /// <summary>
    /// Entries look like 'sit 2: 0,0,0,1,1,1'. Blank entries are skipped, and rejected ones are
    /// added to bad when it is given, so one typo drops only its own spot.
    /// </summary>
    public static Spot[] Parse(string _text,List<string> bad=null)
    {
      var r=new List<Spot>();
      if(string.IsNullOrEmpty(_text)) return r.ToArray();
      foreach(var raw in _text.Split(';'))
      {
        var e=raw.Trim();
        if(e.Length==0) continue;
        var s=ParseOne(e);
        if(s==null)
        {
          if(bad!=null) bad.Add(e);
          continue;
        }
        r.Add(s);
      }
      return r.ToArray();
    }
    static Spot ParseOne(string _entry)
    {
      var colon=_entry.IndexOf(':');
      // A missing colon, or one in first position, rejects the entry; words after the needed ones
      // are ignored.
      if(colon<=0) return null;
      var words=_entry.Substring(0,colon).Trim().Split(new[]{' '},StringSplitOptions.RemoveEmptyEntries);
      var box=_entry.Substring(colon+1).Split(',');
      if(words.Length==0||box.Length!=6) return null;
      var inv=CultureInfo.InvariantCulture;
      var s=new Spot();
      switch(words[0].ToLowerInvariant())
      {
        case "drive":s.Kind=SpotKind.Drive;break;
        case "storage":s.Kind=SpotKind.Storage;break;
        case "climb":s.Kind=SpotKind.Climb;break;
        case "sit":
          s.Kind=SpotKind.Sit;
          if(words.Length<2||!int.TryParse(words[1],NumberStyles.Integer,inv,out s.Seat)||s.Seat<0) return null;
          break;
        case "look":
          s.Kind=SpotKind.Look;
          if(words.Length<2) return null;
          s.Name=words[1];
          break;
        default:return null;
      }
      var v=new float[6];
      for(int i=0;i<6;i++)
        if(!float.TryParse(box[i].Trim(),NumberStyles.Float,inv,out v[i])) return null;
      // Corners may come in any order, and min/max keeps Lo from ever exceeding Hi, which Enter
      // and Inside rely on.
      for(int i=0;i<3;i++)
      {
        s.Lo[i]=Math.Min(v[i],v[i+3]);
        s.Hi[i]=Math.Max(v[i],v[i+3]);
      }
      return s;
    }
    public static int Pick(Spot[] _spots,float[] _o,float[] _d,float _hit,float _reach)
    {
      if(_spots==null||_spots.Length==0) return -1;
      var mag=Math.Sqrt(_d[0]*_d[0]+_d[1]*_d[1]+_d[2]*_d[2]);
      if(mag<1e-6) return -1;
      var dir=new[]{(float)(_d[0]/mag),(float)(_d[1]/mag),(float)(_d[2]/mag)};
      // Slack lets a box just behind the surface the ray hit still count: a hit at 1.5 allows up
      // to 1.58 if reach is larger.
      var limit=Math.Min(_reach,_hit+Slack);
      var best=-1;
      var near=float.MaxValue;
      for(int i=0;i<_spots.Length;i++)
      {
        if(_spots[i].Kind==SpotKind.Climb) continue;
        if(!Enter(_spots[i],_o,dir,out var t)) continue;
        // Because Enter starts near at 0, a ray starting inside a box gets t = 0 and is skipped;
        // on equal distances the earlier spot is kept.
        if(t<=0f||t>limit||t>=near) continue;
        near=t;
        best=i;
      }
      return best;
    }
    public static bool Inside(Spot[] _spots,SpotKind _kind,float[] _p)
    {
      if(_spots==null) return false;
      foreach(var s in _spots)
      {
        if(s.Kind!=_kind) continue;
        if(_p[0]<s.Lo[0]||_p[0]>s.Hi[0]) continue;
        if(_p[1]<s.Lo[1]||_p[1]>s.Hi[1]) continue;
        if(_p[2]<s.Lo[2]||_p[2]>s.Hi[2]) continue;
        return true;
      }
      return false;
    }
    public static bool Enter(Spot _s,float[] _o,float[] _d,out float _t)
    {
      // Slab test: near starts at 0, so boxes wholly behind the origin fail, and t is measured in
      // lengths of _d.
      float near=0f,far=float.MaxValue;
      for(int i=0;i<3;i++)
      {
        // A ray parallel to an axis can only hit if its origin already lies between that axis's
        // bounds.
        if(Math.Abs(_d[i])<1e-7f)
        {
          if(_o[i]<_s.Lo[i]||_o[i]>_s.Hi[i])
          {
            _t=0f;
            return false;
          }
          continue;
        }
        var f=1f/_d[i];
        var a=(_s.Lo[i]-_o[i])*f;
        var b=(_s.Hi[i]-_o[i])*f;
        if(a>b)
        {
          var s=a;
          a=b;
          b=s;
        }
        if(a>near) near=a;
        if(b<far) far=b;
        if(near>far)
        {
          _t=0f;
          return false;
        }
      }
      _t=near;
      return true;
    }
  }
}
