/*
 * Tests whether a box or capsule passes through a circular aperture of a given radius, centred on
 * the z axis at the plane z = plane, using points given in that frame.
 */
namespace YAPYAPExpanded;
using System;
using System.Linq;
using Mirror;
using UnityEngine;
using YAPYAP;
internal static class PortalApertureGeometry
{
    /// <summary>
    /// Edges that miss the plane return true; a crossing sets intersects and must land inside the
    /// circle.
    /// </summary>
    internal static bool EdgeFits(Vector3 a,Vector3 b,float plane,float radius,ref bool intersects)
    {
        var da=a.z-plane;var db=b.z-plane;
        if(da*db>0)return true;
        if(Math.Abs(da-db)<.000001f)
        {
            if(Math.Abs(da)>.00001f)return true;
            intersects=true;
            return Inside(a,radius)&&Inside(b,radius);
        }
        var time=da/(da-db);
        if(time<0||time>1)return true;
        intersects=true;
        return Inside(a+(b-a)*time,radius);
    }
    private static bool Inside(Vector3 point,float radius)=>radius>0&&point.x*point.x+point.y*point.y<radius*radius;
    internal static bool BoxFits(Vector3[] corners,float plane,float radius)
    {
        if(corners==null||corners.Length!=8||radius<=0)return false;
        bool intersects=false;
        // Index pairs differing in one bit form the 12 box edges; a box that never touches the
        // plane fails.
        for(int index=0;index<8;index++)for(int bit=1;bit<=4;bit*=2)if((index&bit)==0&&!EdgeFits(corners[index],corners[index|bit],plane,radius,ref intersects))return false;
        return intersects;
    }
    internal static bool CapsuleFits(Vector3 centre,Vector3 axis,float half,float r,float plane,float radius)
    {
        if(r<0||half<0||radius<=0)return false;
        float min=-half,max=half;
        if(Math.Abs(axis.z)>.000001f)
        {
            float a=(plane-r-centre.z)/axis.z,b=(plane+r-centre.z)/axis.z;
            // Clips the axis to the part within r of the plane, then checks both ends.
            min=Math.Max(min,Math.Min(a,b));max=Math.Min(max,Math.Max(a,b));
            if(min>max)return false;
        }
        else if(Math.Abs(centre.z-plane)>r)return false;
        Vector3 first=centre+axis*min,second=centre+axis*max;
        return Math.Max(Math.Sqrt(first.x*first.x+first.y*first.y),Math.Sqrt(second.x*second.x+second.y*second.y))+r<radius;
    }
}
