/*
 * Builds glowing ring visuals from LineRenderers and a disk mesh. Ring creates a looping circle
 * and attaches a MagicGeometry component that owns a material made by ExtraVisual.NewMaterial.
 * PortalRunes draws twelve small arrow marks around that ring using the same material, so it does
 * nothing on an object without the component. The component destroys the material when it is
 * destroyed, so every rune line on a ring shares that one material's lifetime. Disk returns a
 * triangle-fan mesh of the given radius.
 */
using UnityEngine;

namespace YAPYAPExpanded;

internal sealed class MagicGeometry:MonoBehaviour
{
    /// <summary>
    /// Created in Ring and assigned to the ring line and every rune line as sharedMaterial, so each
    /// child draws with this single instance.
    /// </summary>
    private Material material;
    /// <summary>
    /// Points lie in the local XY plane because useWorldSpace is false, so the rotation argument
    /// decides which way the ring faces.
    /// </summary>
    internal static GameObject Ring(string name,Vector3 position,Quaternion rotation,Color color,float radius,int segments)
    {
        GameObject root=new(name);
        root.transform.SetPositionAndRotation(position,rotation);
        MagicGeometry glow=root.AddComponent<MagicGeometry>();
        glow.material=ExtraVisual.NewMaterial(color);
        LineRenderer line=root.AddComponent<LineRenderer>();
        line.useWorldSpace=false;
        line.loop=true;
        line.widthMultiplier=0.025f;
        line.positionCount=segments;
        line.sharedMaterial=glow.material;
        line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows=false;
        for(int i=0;i<segments;i++)
        {
            // Segments are evenly spaced; with segments=4 and radius=1 the points are (1,0),
            // (0,1), (-1,0) and (0,-1), and loop closes the last one back to the first.
            float angle=i*Mathf.PI*2f/segments;
            line.SetPosition(i,new Vector3(Mathf.Cos(angle)*radius,Mathf.Sin(angle)*radius,0f));
        }
        return root;
    }
    internal static Mesh Disk(float radius,int count)
    {
        // Vertex 0 stays at the origin as the fan centre, and its UV is set to the texture centre
        // (0.5, 0.5).
        Vector3[] vertices=new Vector3[count+1];
        Vector2[] uv=new Vector2[count+1];
        int[] triangles=new int[count*3];
        uv[0]=Vector2.one*.5f;
        for(int i=0;i<count;i++)
        {
            float angle=i*Mathf.PI*2f/count;
            vertices[i+1]=new Vector3(Mathf.Cos(angle),Mathf.Sin(angle),0f)*radius;
            // Maps the unit circle into the 0..1 UV square, so the rim at angle 0 gets UV (1,
            // 0.5).
            uv[i+1]=new Vector2(Mathf.Cos(angle),Mathf.Sin(angle))*.5f+Vector2.one*.5f;
            triangles[i*3]=0;
            // The modulo wraps the last triangle back to the first rim vertex: with count=8, i=7
            // gives (0, 1, 8).
            triangles[i*3+1]=(i+1)%count+1;
            triangles[i*3+2]=i+1;
        }
        Mesh mesh=new(){vertices=vertices,uv=uv,triangles=triangles};
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }
    private void OnDestroy()
    {
        // A material made at runtime is not released with the GameObject, so destroying it here
        // frees it once the ring goes away.
        if(material!=null)
            Destroy(material);
    }
    internal static void PortalRunes(GameObject ring,float radius)
    {
        MagicGeometry glow=ring.GetComponent<MagicGeometry>();
        if(glow==null)
            return;
        // Twelve marks spaced PI/6 apart, one every 30 degrees, placed 8.5% outside the ring
        // radius.
        for(int i=0;i<12;i++)
        {
            float angle=i*Mathf.PI/6f;
            GameObject root=new("PortalRune"+i);
            root.transform.SetParent(ring.transform,false);
            root.transform.localPosition=new Vector3(Mathf.Cos(angle),Mathf.Sin(angle),0f)*radius*1.085f;
            // Subtracting 90 degrees turns each mark's local +Y to point radially outward, so the
            // arrow's tip at (0,-scale) points toward the ring centre.
            root.transform.localRotation=Quaternion.Euler(0f,0f,angle*Mathf.Rad2Deg-90f);
            LineRenderer shape=root.AddComponent<LineRenderer>();
            shape.useWorldSpace=false;
            shape.loop=false;
            shape.widthMultiplier=0.014f;
            shape.sharedMaterial=glow.material;
            shape.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
            shape.receiveShadows=false;
            // Arrow size follows the ring; radius 2 gives scale 0.13.
            float scale=radius*0.065f;
            Vector3[] arrow={new(-scale,scale*.5f,0f),new(0f,-scale,0f),new(scale,scale*.5f,0f),new(0f,0f,0f),new(0f,scale,0f)};
            shape.positionCount=arrow.Length;
            shape.SetPositions(arrow);
        }
    }
}
