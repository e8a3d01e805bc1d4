/*
 * Draws client-side particle, ring and sphere effects for three spell kinds. Each effect stays
 * alive only while callers keep refreshing it. The caller holds the component reference and passes
 * it to Refresh on every call. Refresh builds a new GameObject when none is live, then updates
 * position, activity and expiry. Update starts a fade once the visual expires, its spell is null
 * or the client stops, then destroys the object. OnDestroy removes the visual from the shared
 * Active list and drops its camera claim. Vacuum visuals that build a distortion material
 * reference-count each URP camera's color-texture request through two static dictionaries.
 */
using System.Collections.Generic;
using Mirror;
using YAPYAP;
using UnityEngine;
using UnityEngine.Rendering.Universal;
namespace YAPYAPExpanded
{
    internal sealed class ExtraVisual : MonoBehaviour
    {
        /// <summary>
        /// Shared by all visuals, oldest first: Refresh evicts from index 0 and OnDestroy removes
        /// the destroyed entry.
        /// </summary>
        internal static readonly List<ExtraVisual> Active = new List<ExtraVisual>();
        internal ExtraSpell Spell;
        /// <summary>
        /// NetworkTime seconds; once passed, Update calls Finish.
        /// </summary>
        internal double Expires;
        /// <summary>
        /// Range 0..1 and nonzero only for Vacuum; it speeds up the core pulse and the inward
        /// particle flow.
        /// </summary>
        internal float Activity;
        private ParticleSystem ps,distortion;
        private ParticleSystem.Particle[] particles;
        private Vector3[] directions;
        private GameObject core,shell;
        private GameObject[] rings;
        /// <summary>
        /// A finish value of -1 means still live; Finish stores Time.time here and the fade-out
        /// runs 0.65 s from it.
        /// </summary>
        private float started,finish=-1f;
        private Material distortMaterial;
        private Texture2D noise;
        private UniversalAdditionalCameraData cameraData;
        /// <summary>
        /// Number of live visuals currently forcing requiresColorTexture on each camera;
        /// CameraOriginal keeps the value the camera had before its first claim so it can be put
        /// back.
        /// </summary>
        private static readonly Dictionary<UniversalAdditionalCameraData,int> CameraClaims=new Dictionary<UniversalAdditionalCameraData,int>();
        private static readonly Dictionary<UniversalAdditionalCameraData,bool> CameraOriginal=new Dictionary<UniversalAdditionalCameraData,bool>();
        /// <summary>
        /// Some channels exceed 1, and Update multiplies the Vacuum tint further by Activity to
        /// brighten the core.
        /// </summary>
        internal static Color Tint(ExtraId id){if(id==ExtraId.Orbit)return new Color(.75f,.35f,1.3f,.8f);return id==ExtraId.Vacuum?new Color(.18f,1.4f,.35f,.65f):new Color(.12f,1.1f,.65f,.7f);}
        internal static Material NewMaterial(Color color){var shader=Shader.Find("Sprites/Default")??Shader.Find("Universal Render Pipeline/Unlit")??Shader.Find("Unlit/Color");return shader==null?null:new Material(shader){color=color};}
        internal static void Refresh(ref ExtraVisual visual,ExtraSpell spell,Vector3 position,Quaternion rotation)
        {
            if(!SpellVfx.Enabled)return;
            // Reuse the live visual; a new one is built only when none exists or the old one is
            // fading out. Before that, the oldest entries are evicted so the list never grows past
            // SpellVfx.Maximum.
            if(visual==null||visual.finish>=0f){while(Active.Count>=SpellVfx.Maximum){var old=Active[0];Active.RemoveAt(0);if(old!=null)Destroy(old.gameObject);}
                var go=new GameObject("Expanded_"+spell.Definition.Name);visual=go.AddComponent<ExtraVisual>();visual.Spell=spell;visual.transform.position=position;visual.Initialize();Active.Add(visual);}
            // Each refresh pushes expiry 1.25 s ahead, so a visual that stops being refreshed
            // fades out on its own. Vacuum activity maps pitch 0..60 degrees to 0..1; for example,
            // 30 degrees gives 0.5, and an upward (negative) pitch gives 0.
            visual.transform.position=position;visual.Activity=spell.Definition.Id==ExtraId.Vacuum?Mathf.Clamp01(Mathf.DeltaAngle(0f,rotation.eulerAngles.x)/60f):0f;visual.Expires=NetworkTime.time+1.25;
        }
        /// <summary>
        /// Gives every particle one fixed random direction, which Update reuses each frame instead
        /// of simulating motion. Vacuum gets a faint shell at 0.8 of the radius, a small core and
        /// the distortion sphere. Orbit gets three tilted rings. Any other id gets one flat ring
        /// lifted to the FishRain spawn height.
        /// </summary>
        private void Initialize()
        {
            started=Time.time;
            var p=SpellVfx.Particles;
            ps=SpellVfx.ParticlesAt(transform,true,p,Tint(Spell.Definition.Id),.045f);
            particles=new ParticleSystem.Particle[p];directions=new Vector3[p];for(var i=0;i<p;i++)directions[i]=Random.onUnitSphere;
            var r=Spell.Definition.Radius;
            if(Spell.Definition.Id==ExtraId.Vacuum){shell=SpellVfx.MeshObject("GreenGravitySphere",transform,SpellVfx.Sphere,SpellVfx.SolidGlow,new Color(.06f,.65f,.18f,.09f));shell.transform.localScale=Vector3.one*r*.8f;
                core=SpellVfx.MeshObject("PulsingEnergyCore",transform,SpellVfx.Sphere,SpellVfx.SolidGlow,Tint(ExtraId.Vacuum));core.transform.localScale=Vector3.one*.25f;BuildDistortion(r*.8f);}
            else if(Spell.Definition.Id==ExtraId.Orbit){rings=new GameObject[3];for(var ring=0;ring<3;ring++)rings[ring]=SpellVfx.Ring(transform,r*(.94f+ring*.055f),Quaternion.Euler(90+ring*35,0,ring*60),Tint(ExtraId.Orbit),true);}
            else{rings=new[]{SpellVfx.Ring(transform,r,Quaternion.Euler(90,0,0),Tint(ExtraId.FishRain),true)};rings[0].transform.localPosition=Vector3.up*Balance.F("FishRain","SpawnHeight");}
        }
        /// <summary>
        /// Bails out silently when the shader is missing or unsupported. It warns and discards the
        /// material when there is no _DistortionStrength, so only the shell and core show.
        /// </summary>
        private void BuildDistortion(float radius)
        {
            var shader=Shader.Find("Universal Render Pipeline/Particles/Unlit");
            if(shader==null||!shader.isSupported)return;
            distortMaterial=new Material(shader);SpellVfx.Transparent(distortMaterial,false);
            if(!distortMaterial.HasProperty("_DistortionStrength")){Destroy(distortMaterial);distortMaterial=null;Plugin.Log?.LogWarning("VACUUM: loaded particle shader has no distortion property; volumetric sphere remains visible.");return;}
            distortMaterial.EnableKeyword("_DISTORTION_ON");distortMaterial.EnableKeyword("_NORMALMAP");distortMaterial.SetFloat("_DistortionStrength",.055f);
            if(distortMaterial.HasProperty("_DistortionBlend"))distortMaterial.SetFloat("_DistortionBlend",.12f);if(distortMaterial.HasProperty("_DistortionEnabled"))distortMaterial.SetFloat("_DistortionEnabled",1);distortMaterial.color=new Color(.08f,.7f,.17f,.07f);
            // Builds a 32x32 normal map in linear space with sine and cosine ripples of up to 0.13
            // around the flat normal colour (0.5, 0.5, 1).
            noise=new Texture2D(32,32,TextureFormat.RGBA32,false,true);var normals=new Color[1024];for(var y=0;y<32;y++)for(var x=0;x<32;x++){var sx=Mathf.Sin(x*.5f+y*.31f)*.13f;var sy=Mathf.Cos(y*.43f-x*.23f)*.13f;normals[y*32+x]=new Color(.5f+sx,.5f+sy,1,1);}
            noise.SetPixels(normals);noise.Apply(false,true);if(distortMaterial.HasProperty("_BumpMap"))distortMaterial.SetTexture("_BumpMap",noise);
            // One mesh particle with the sphere mesh; its size is a diameter, so radius*2 matches
            // the shell.
            distortion=SpellVfx.ParticlesAt(transform,true,1,Tint(ExtraId.Vacuum),radius*2);var renderer=distortion.GetComponent<ParticleSystemRenderer>();renderer.renderMode=ParticleSystemRenderMode.Mesh;renderer.mesh=SpellVfx.Sphere;renderer.sharedMaterial=distortMaterial;
            // The particle is written only once, here, with a long lifetime; Update never rewrites
            // it.
            distortion.SetParticles(new[]{new ParticleSystem.Particle{position=Vector3.zero,startSize=radius*2,startColor=Color.white,remainingLifetime=100,startLifetime=100}},1);AcquireCamera();
        }
        /// <summary>
        /// Does nothing when the current camera is unchanged. On a camera switch it releases the
        /// old claim first, and the first claim on a camera records its original
        /// requiresColorTexture. Two Vacuum visuals on one camera give a count of 2. The first
        /// release drops it to 1, and the second restores the setting.
        /// </summary>
        private void AcquireCamera()
        {
            var camera=CameraManager.Instance?.currentCamera??Camera.main;var next=camera==null?null:camera.GetComponent<UniversalAdditionalCameraData>();if(next==cameraData)return;ReleaseCamera();if(next==null)return;cameraData=next;int claims; if(!CameraClaims.TryGetValue(next,out claims)){CameraOriginal[next]=next.requiresColorTexture;claims=0;}CameraClaims[next]=claims+1;next.requiresColorTexture=true;
        }
        private void ReleaseCamera()
        {
            // cameraData is cleared before the lookup, so calling this again, as OnDestroy does,
            // has no effect.
            if(cameraData==null)return;var claimed=cameraData;cameraData=null;int claims;if(!CameraClaims.TryGetValue(claimed,out claims))return;if(claims>1){CameraClaims[claimed]=claims-1;return;}bool original;if(CameraOriginal.TryGetValue(claimed,out original))claimed.requiresColorTexture=original;CameraClaims.Remove(claimed);CameraOriginal.Remove(claimed);
        }
        private void Update()
        {
            // The finish<0 guard makes Finish fire at most once from here.
            if(finish<0f && (Spell==null || !NetworkClient.active || NetworkTime.time>=Expires))Finish();
            // Fade falls linearly over 0.65 s after Finish; for example, 0.325 s later it gives
            // 0.5, and at 0.65 s the object is destroyed.
            var age=Time.time-started;var fade=finish<0?1:Mathf.Clamp01(1-(Time.time-finish)/.65f);if(fade<=0){Destroy(gameObject);return;}if(Spell==null)return;
            var definition=Spell.Definition;var radius=definition.Radius;
            if(definition.Id==ExtraId.Orbit && Spell.CasterIdentity != null)transform.position=Spell.CasterIdentity.transform.position+Vector3.up*Balance.F("Orbit","Height");
            // Grows in with smoothstep over the first 0.4 s; the fade also shrinks it while it
            // fades out.
            transform.localScale=Vector3.one*Mathf.SmoothStep(0,1,Mathf.Min(1,age/.4f))*fade;
            // The pulse swings between 0.6 and 1.0 at 2 to 7 rad/s. With Activity 1 the core's
            // base size 0.38 pulses between 0.228 and 0.38.
            if(core!=null){var pulse=.8f+.2f*Mathf.Sin(age*(2f+Activity*5));core.transform.localScale=Vector3.one*(.23f+.15f*Activity)*pulse;
                SpellVfx.Tint(core.GetComponent<Renderer>(),Tint(definition.Id)*(1+Activity*1.8f));
                SpellVfx.Tint(shell.GetComponent<Renderer>(),new Color(.08f,.8f+Activity*.5f,.2f,.07f+Activity*.06f));
                // Checked each frame so that a camera change moves the claim to the new camera.
                if(distortion!=null)AcquireCamera();}
            if(rings != null)for(var i=0;i<rings.Length;i++)rings[i].transform.Rotate(0,0,Time.deltaTime*(10+7*i),Space.Self);
            for(var i=0;i<particles.Length;i++)
            {
                // Spacing of 0.618 staggers the particles across the cycle. Vacuum cycles at 0.25
                // to 0.55 per second depending on Activity; the others cycle at 0.13.
                var phase=Mathf.Repeat(i*.618f+age*(definition.Id==ExtraId.Vacuum?.25f+Activity*.3f:.13f),1);Vector3 position;
                // Vacuum particles travel from the radius to the centre, and FishRain particles
                // fall from spawn height to the ring's plane within the radius. Orbit particles
                // sit still on a shell at 0.9 of the radius.
                if(definition.Id==ExtraId.Vacuum)position=directions[i]*radius*(1-phase);else if(definition.Id==ExtraId.FishRain)position=new Vector3(directions[i].x*radius,Balance.F("FishRain","SpawnHeight")*(1-phase),directions[i].z*radius);else position=directions[i]*radius*.9f;
                // Size shrinks from 0.08 to 0.025 over a cycle, and Vacuum alpha peaks mid-path
                // through the sine. A lifetime of 1 rewritten every frame keeps the particles
                // alive.
                particles[i].position=position;particles[i].startSize=.025f+.055f*(1-phase);var color=Tint(definition.Id);color.a*=fade*(definition.Id==ExtraId.Vacuum?Mathf.Sin(phase*Mathf.PI):.8f);particles[i].startColor=color;particles[i].remainingLifetime=1;particles[i].startLifetime=1;
            }
            ps.SetParticles(particles,particles.Length);
        }
        /// <summary>
        /// Vacuum gets no burst; every other spell bursts at its radius when it ends.
        /// </summary>
        internal void Finish(){if(finish>=0)return;finish=Time.time;if(Spell!=null&&Spell.Definition.Id!=ExtraId.Vacuum)SpellVfx.Burst(transform.position,Tint(Spell.Definition.Id),Spell.Definition.Radius);}
        /// <summary>
        /// Frees the material and texture created in BuildDistortion.
        /// </summary>
        private void OnDestroy(){Active.Remove(this);ReleaseCamera();if(distortMaterial!=null)Destroy(distortMaterial);if(noise!=null)Destroy(noise);}
    }
}
