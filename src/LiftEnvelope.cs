/*
 * Builds one lift balloon under a given parent. It adds a textured ellipsoid envelope, eight seam
 * lines drawn along its meridians, two suspension cables and an anchor block. The positions are
 * local to the parent, with the envelope centered 14 above it.
 */
using UnityEngine;

namespace Callaro.Prototype
{
    using static PrototypeGeometry;

    public static class LiftEnvelope
    {
        public static void Create(Transform parent)
        {
            const float d=4.5f, h=9f;
            // A unit sphere scaled to 4.5×9×4.5 and centered at h+5=14 spans heights 9.5 to 18.5.
            var envelope=Shape(parent,"Ribbed lift envelope",PrimitiveType.Sphere,new Vector3(0,h+5,0),new Vector3(d,h,d),new Color(.64f,.56f,.39f),false);
            var envelopeMaterial=envelope.GetComponent<Renderer>().sharedMaterial;
            // A generic cotton texture at this scale reads as graph paper; the readable stripes are geometry.
            envelopeMaterial.mainTexture=Resources.Load<Texture2D>("CallaroLiftFabric"); envelopeMaterial.SetFloat("_Glossiness",.08f);
            for(int i=0;i<8;i++)
            {
                // The eight seams are spaced 45° apart around the vertical axis.
                float angle=i*Mathf.PI/4; var seam=new GameObject("Envelope seam"); seam.transform.SetParent(parent,false);
                var line=seam.AddComponent<LineRenderer>(); line.useWorldSpace=false; line.sharedMaterial=Resources.Load<Material>("CallaroCable"); line.generateLightingData=true;
                line.startWidth=line.endWidth=.045f; line.startColor=line.endColor=new Color(.21f,.19f,.14f); line.positionCount=21;
                // Each seam is a meridian running just outside the envelope's surface.
                for(int j=0;j<=20;j++)
                {
                    float t=j*Mathf.PI/20;
                    // As t goes from 0 to π, each point runs from the top of the envelope to the
                    // bottom. The radii are 0.02 larger than the envelope's, so the line is not
                    // hidden inside it. At t=π/2 the point lies at height 14, at a horizontal
                    // radius of 2.27.
                    line.SetPosition(j,new Vector3(Mathf.Sin(t)*(d*.5f+.02f)*Mathf.Cos(angle),h+5+Mathf.Cos(t)*(h*.5f+.02f),Mathf.Sin(t)*(d*.5f+.02f)*Mathf.Sin(angle)));
                }
            }
            // A cylinder primitive is 2 tall, so scaling it by 5 and centering it at 5 makes each
            // cable run from 0 to 10. The top reaches just past the envelope's lowest point at
            // 9.5.
            foreach(float x in new[]{-1.2f,1.2f}) Shape(parent,"Suspension cable",PrimitiveType.Cylinder,new Vector3(x,5,0),new Vector3(.045f,5,.045f),Metal,false);
            Shape(parent,"Lift anchor",PrimitiveType.Cube,new Vector3(0,-.5f,0),new Vector3(2,.5f,2),Metal,false);
        }
    }
}
