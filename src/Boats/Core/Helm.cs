/*
 * Computes one physics step of boat control. Helm.Step clamps the input, applies water drag scaled
 * by how far the hull is afloat, and adds drive from Drive.Airboat or Drive.Row. It cuts that
 * drive on land, then turns the rudder toward the steer target and adds lean and bow lift when
 * mostly afloat. Rudder, spool and row phase persist in BoatState between calls.
 */
using System;

namespace Boats.Core
{
  public static class Helm
  {
    public const float LookLead=0.2f;
    public static BoatPush Step(BoatSpec s,BoatState st,BoatInput input,float afloat,float vx,float vz,float yawRate,float dt)
    {
      var p=new BoatPush();
      var manned=input.Manned;
      var throttle=manned?Clamp(input.Throttle,-1f,1f):0f;
      var steer=manned?Clamp(input.Steer,-1f,1f):0f;
      var brake=manned&&input.Brake;
      var sprint=manned&&input.Sprint;
      // Speed ratio: vz 15 with TopSpeed 10 gives 1.5, and a TopSpeed below 1 is treated as 1.
      var ratio=Clamp(vz/Math.Max(1f,s.TopSpeed),-1f,1.5f);
      if(afloat>0f)
      {
        var along=s.DragAlong+(brake?s.Brake:0f);
        p.X-=vx*s.DragAcross*afloat;
        p.Z-=vz*along*afloat;
        p.Yaw-=yawRate*s.DragYaw*afloat;
      }
      float drive;
      if(s.Kind==BoatKind.Airboat) drive=Drive.Airboat(s,ref st.Spool,throttle,sprint,input.EngineRunning&&manned,dt);
      else drive=Drive.Row(s,ref st.RowPhase,afloat>0f?throttle:0f,sprint,dt);
      if(afloat<=0f)
      {
        drive*=s.Land;
        if(manned)
        {
          p.X-=vx*s.LandDrag;
          p.Z-=vz*s.LandDrag;
        }
      }
      else if(input.OverGround>0f) drive*=1f-Clamp(input.OverGround,0f,1f)*(1f-s.Land);
      p.Z+=drive;
      var auth=Drive.Authority(s,st.Spool,ratio);
      if(manned&&input.Look) steer=Toward(input.LookAngle,input.LookFullAt,vz,auth,yawRate);
      st.Rudder=Drive.Approach(st.Rudder,steer,s.SteerRate*dt);
      if(afloat<=0f) auth*=s.Land;
      p.Yaw+=s.Turn*st.Rudder*auth;
      if(afloat>0.5f)
      {
        p.Roll=-s.Lean*yawRate*ratio;
        if(s.Plane>0f&&ratio>0f)
        {
          var r=Math.Min(1.2f,ratio);
          p.BowLift=s.Plane*r*r;
        }
      }
      return p;
    }
    public static float Toward(float lookAngle,float fullAt,float vz,float authority,float yawRate)
    {
      var a=lookAngle;
      // When reversing with the view behind, the angle is flipped to point forward, so 150 becomes
      // -30.
      if(vz<-0.02f&&Math.Abs(a)>90f)
      {
        a+=180f;
        if(a>180f) a-=360f;
      }
      a-=yawRate*57.29578f*LookLead;
      var t=Clamp(a/Math.Max(1f,fullAt),-1f,1f);
      return authority<-0.02f?-t:t;
    }
    static float Clamp(float v,float lo,float hi)
    {
      return v<lo?lo:v>hi?hi:v;
    }
  }
}
