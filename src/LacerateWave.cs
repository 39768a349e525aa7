/*
 * Sends a short-lived crimson crescent sweeping forward from a player. It damages each hostile
 * character it overlaps once, and it sends a visual-only copy to other clients over a routed RPC.
 * Initialize compiles reflected hit hooks from the passive-tree assembly into delegates and
 * registers the RPC. Launch sizes the wave from stats and clamps it against geometry, then spawns
 * the damaging local wave and broadcasts its shape. Receive spawns copies with no Attack, so their
 * FixedUpdate does nothing. FixedUpdate steps the hit volume along the path, Update moves the
 * transform and fades the mesh, and each object self-destructs shortly after Duration.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using HarmonyLib;
using UnityEngine;
namespace ValheimWeaponGems {
/// <summary>
/// The static delegates and mask are shared by every wave and set once by Initialize. The instance
/// fields describe one wave: the `hit` set keeps a character from being damaged twice by the same
/// wave, and `colors`/`opacity` are per-vertex buffers that Update rewrites every frame.
/// </summary>
internal sealed class LacerateWave : MonoBehaviour{private const string RpcName="com.valheimweapongems.LacerateTravelWave.v2";private const float BaseDistance=6f,BaseWidth=.85f,Duration=.4f;private static ManualLogSource log;private static ZRoutedRpc registeredRpc;private static bool warned;private static Func<Attack,Character,Vector3,Vector3,float,HitData> makeHit;private static Action<Character,HitData> deliver;private static Func<Character,Character,bool> hostile;private static Func<int> currentAction;private static AccessTools.FieldRef<int> actionOverride;private static CyclonePovStats.ReadStats stats;private static int solidMask;internal static bool Ready{get;private set;}private readonly HashSet<Character> hit=new HashSet<Character>();private Player owner;private ItemDrop.ItemData weapon;private Attack attack;private int action;private Vector3 origin,forward,last;private float distance,halfWidth,began;private bool reverse;private Mesh mesh;private Color32[] colors;private byte[] opacity;
internal static void Initialize(ManualLogSource logger){
// Ready holds the result of Install running this callback. Both Make and Deliver throw
// MissingMethodException when their overload is absent.
log=logger;Ready=Plugin.Install(log,"lacerate-waves","traveling melee Lacerate waves",harmony=>{
// The HitTag value "Area" is parsed once and baked in as a constant, so every hit this wave builds
// or delivers carries the Area tag.
var pov=Plugin.PovAssembly;var builder=pov.GetType("PassiveTree.HitBuilder",true);var tag=pov.GetType("PassiveTree.HitTag",true);var area=Expression.Constant(Enum.Parse(tag,"Area"),tag);
var attackP=Expression.Parameter(typeof(Attack));var targetP=Expression.Parameter(typeof(Character));var pointP=Expression.Parameter(typeof(Vector3));var dirP=Expression.Parameter(typeof(Vector3));var multiplierP=Expression.Parameter(typeof(float));
// The expression tree compiles a direct call to Make with the Area tag appended, so each hit is a
// delegate call rather than a reflective Invoke.
makeHit=Expression.Lambda<Func<Attack,Character,Vector3,Vector3,float,HitData>>(Expression.Call(AccessTools.DeclaredMethod(builder,"Make",new[]{typeof(Attack),typeof(Character),typeof(Vector3),typeof(Vector3),typeof(float),tag})??throw new MissingMethodException("HitBuilder.Make"),attackP,targetP,pointP,dirP,multiplierP,area),attackP,targetP,pointP,dirP,multiplierP).Compile();
var hitP=Expression.Parameter(typeof(HitData));deliver=Expression.Lambda<Action<Character,HitData>>(Expression.Call(AccessTools.DeclaredMethod(builder,"Deliver",new[]{typeof(Character),typeof(HitData),tag})??throw new MissingMethodException("HitBuilder.Deliver"),targetP,hitP,area),targetP,hitP).Compile();
hostile=AccessTools.MethodDelegate<Func<Character,Character,bool>>(AccessTools.DeclaredMethod(builder,"Hostile",new[]{typeof(Character),typeof(Character)}));
currentAction=AccessTools.MethodDelegate<Func<int>>(AccessTools.DeclaredMethod(pov.GetType("PassiveTree.Series",true),"get_CurrentAttack",Type.EmptyTypes));
// A ref to a static int field; FixedUpdate assigns through it to swap the action index
// temporarily.
actionOverride=AccessTools.StaticFieldRefAccess<int>(AccessTools.DeclaredField(pov.GetType("PassiveTree.HitContext",true),"ActionOverride"));
stats=CyclonePovStats.Bind(pov);solidMask=LayerMask.GetMask("terrain","static_solid","piece","Default","vehicle");
// A new ZRoutedRpc instance appears after each ZNetScene.Awake, so the postfix re-registers there;
// the direct call covers an instance that already exists.
harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene),"Awake",Type.EmptyTypes),postfix:new HarmonyMethod(typeof(LacerateWave),nameof(RegisterRpc)));
RegisterRpc();});}
/// <summary>
/// Registers at most once per RPC instance; when none exists yet it does nothing and the next Awake
/// retries.
/// </summary>
private static void RegisterRpc(){var rpc=ZRoutedRpc.instance;if(rpc==null||rpc==registeredRpc)return;rpc.Register<ZPackage>(RpcName,Receive);registeredRpc=rpc;}
internal static void Launch(Attack source,Player player,ItemDrop.ItemData item,ResolvedSupports supports,int index){
// Example: area .2, IncreasedArea .3, areaMultiplier 1 give 1.5, so size ≈1.225; with range 1 the
// travel is 6×1.225≈7.35 m and the half-width is .85×1.225≈1.04 m (logged doubled as width). The
// clamp keeps size within .1–10.
var stat=stats(player,item);float size=Mathf.Sqrt(Mathf.Clamp((1f+stat.area+supports.IncreasedArea)*stat.areaMultiplier,.01f,100f));float distance=Mathf.Clamp(BaseDistance*size*stat.range,.25f,60f);float width=BaseWidth*size;
// Looking straight up or down flattens to near zero, so the body's forward is used instead. The
// wave starts .65 m ahead of a point 1 m above the feet, and nothing launches if a solid sits
// inside that gap.
Vector3 dir=player.GetLookDir();dir.y=0f;if(dir.sqrMagnitude<.01f)dir=player.transform.forward;dir.Normalize();Vector3 eye=player.transform.position+Vector3.up;if(ClearDistance(eye,dir,.65f)<.64f)return;Vector3 start=eye+dir*.65f;
// Travel is cut to the first solid, and an empty path cancels the launch. Wave index 2 sweeps its
// fade-in from the opposite side, and the current series action is captured now for later hits.
distance=ClearDistance(start,dir,distance);if(distance<=.02f)return;var wave=Spawn(start,dir,distance,width,index==2);wave.owner=player;wave.weapon=item;wave.attack=source;wave.action=currentAction();
if(AttackBleedingChance.TraceEnabled)log.LogInfo($"VWG Lacerate wave {index} launched: travel={distance:0.##}m, width={width*2:0.##}m, duration={Duration}s, native action={wave.action}.");
// Writes fields in exactly the order Receive reads them, and 0L addresses every peer. A send
// failure only warns; the local wave already exists.
try{if(registeredRpc!=null&&registeredRpc==ZRoutedRpc.instance){var p=new ZPackage();p.Write(player.GetPlayerID());p.Write(start);p.Write(dir);p.Write(distance);p.Write(width);p.Write(index==2);registeredRpc.InvokeRoutedRPC(0L,RpcName,p);}}catch(Exception error){Warn(error);}
}
/// <summary>
/// Echoes of the local player's own waves are ignored, and out-of-range or non-finite values drop
/// the packet. The spawned copy has no Attack and so deals no damage.
/// </summary>
private static void Receive(long sender,ZPackage package){try{var owner=package.ReadLong();var start=package.ReadVector3();var dir=package.ReadVector3();var distance=package.ReadSingle();var width=package.ReadSingle();var reverse=package.ReadBool();if(!Player.m_localPlayer||owner==Player.m_localPlayer.GetPlayerID())return;if(!Finite(start)||!Finite(dir)||dir.sqrMagnitude<.01f||!Finite(distance)||!Finite(width)||distance<=0f||distance>60f||width<=0f||width>10f)return;Spawn(start,dir.normalized,distance,width,reverse);}catch(Exception error){Warn(error);}}
/// <summary>
/// A Build failure only warns: the wave still moves and hits, just without a mesh. The timed
/// Destroy removes the object even if FixedUpdate never ends it.
/// </summary>
private static LacerateWave Spawn(Vector3 start,Vector3 dir,float reach,float width,bool reverse){var go=new GameObject("VWG traveling crimson melee wave");go.transform.SetPositionAndRotation(start,Quaternion.LookRotation(dir,Vector3.up));var wave=go.AddComponent<LacerateWave>();wave.origin=start;wave.last=start;wave.forward=dir;wave.distance=reach;wave.halfWidth=width;wave.reverse=reverse;wave.began=Time.time;try{wave.Build();}catch(Exception error){Warn(error);}Destroy(go,Duration+.08f);return wave;}
private static bool Finite(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v);
private static bool Finite(Vector3 v)=>Finite(v.x)&&Finite(v.y)&&Finite(v.z);
/// <summary>
/// Sphere-casts a .12 m radius along the path and ignores anything under a Character, returning the
/// distance to the nearest other solid minus .04. Example: length 5 and a wall at 3.0 give 2.96.
/// </summary>
private static float ClearDistance(Vector3 from,Vector3 dir,float length){if(length<=.001f)return 0f;float limit=length;foreach(var h in Physics.SphereCastAll(from,.12f,dir,length,solidMask,QueryTriggerInteraction.Ignore))if(h.collider.GetComponentInParent<Character>()==null)limit=Mathf.Min(limit,Mathf.Max(0f,h.distance-.04f));return limit;}
/// <summary>
/// Only the owner's client applies damage, and dying, teleporting or switching weapons cancels the
/// wave.
/// </summary>
private void FixedUpdate(){if(attack==null)return;if(!owner||owner!=Player.m_localPlayer||owner.IsDead()||owner.IsTeleporting()||owner.GetCurrentWeapon()!=weapon){Destroy(gameObject);return;}
// The target position comes from elapsed time; with Duration .4 and travel 7.35 m, at .2 s it is
// 3.675 m out. Only the clear part of this frame's step is swept, and a shortened step marks the
// wave blocked.
try{Vector3 next=origin+forward*(distance*Mathf.Clamp01((Time.time-began)/Duration));var motion=next-last;float length=motion.magnitude;float safe=ClearDistance(last,forward,length);bool blocked=safe+.01f<length;next=last+forward*safe;Vector3 centre=(last+next)*.5f;Quaternion rotation=Quaternion.LookRotation(forward,Vector3.up);
// The box covers the half-width sideways, .7 m up and down, and the step plus .2 m at each end, so
// consecutive steps overlap. A target behind a solid wall is skipped. It is recorded before damage
// so a throwing hit is never retried, and the launch action is forced during Make/Deliver and
// restored even on failure.
foreach(var collider in Physics.OverlapBox(centre,new Vector3(halfWidth,.7f,safe*.5f+.2f),rotation,~0,QueryTriggerInteraction.Ignore)){var target=collider.GetComponentInParent<Character>();if(target==null||hit.Contains(target)||!hostile(owner,target))continue;Vector3 point=collider.ClosestPoint(centre);var toTarget=point-centre;if(toTarget.magnitude>.01f&&ClearDistance(centre,toTarget.normalized,toTarget.magnitude)+.05f<toTarget.magnitude)continue;hit.Add(target);int previous=actionOverride();try{actionOverride()=action;var data=makeHit(attack,target,point,forward,1f);if(AttackBleedingChance.TraceEnabled)log.LogInfo($"VWG wave hit detected/submitted: target={target.name}, Slash={data.m_damage.m_slash:0.##}, action={action}.");deliver(target,data);}finally{actionOverride()=previous;}}
last=next;if(blocked||Time.time-began>=Duration)Destroy(gameObject);}catch(Exception error){log.LogWarning("VWG Lacerate wave stopped: "+error);Destroy(gameObject);}}
/// <summary>
/// Uses the UI default material; an unusable shader throws, which Spawn turns into a warning.
/// </summary>
private void Build(){var material=UnityEngine.UI.Graphic.defaultGraphicMaterial;if(material==null||material.shader==null||!material.shader.isSupported||material.shader.name=="Hidden/InternalErrorShader")throw new InvalidOperationException("Native wave material unavailable.");
// A grid of 29 columns by 5 rows gives 145 vertices, and 28×4 quads at 6 indices each give 672
// triangle indices.
float[] fraction={0f,.45f,.8f,.94f,1f},coreAlpha={0f,.20f,.42f,.8f,0f};var vertexCount=(28+1)*5;var vertices=new Vector3[vertexCount];var uvs=new Vector2[vertexCount];colors=new Color32[vertexCount];opacity=new byte[vertexCount];var triangles=new int[28*4*6];
// Columns run from −halfWidth to +halfWidth, and sine taper bulges the middle .35 m forward while
// thinning both tips to zero opacity. Rows step back up to .3 m. Alpha starts at 0 and Update
// supplies it; rows 3–4 use the lighter red.
for(int step=0;step<=28;step++){float p=step/28f,taper=Mathf.Sin(p*Mathf.PI);for(int row=0;row<5;row++){int index=step*5+row;vertices[index]=new Vector3((p*2f-1f)*halfWidth,.05f*fraction[row],.35f*taper-.3f*(1f-fraction[row]));uvs[index]=new Vector2(.5f,.5f);opacity[index]=(byte)Mathf.RoundToInt(255f*coreAlpha[row]*Mathf.Sqrt(Mathf.Max(0f,taper)));colors[index]=row>=3?new Color32(255,85,105,0):new Color32(175,4,24,0);}}
// Each quad joins vertex a with its row neighbour a+1 and the next column's a+5/a+6 as two
// triangles.
for(int step=0;step<28;step++)for(int row=0;row<4;row++){int a=step*5+row,b=(step*4+row)*6;triangles[b]=a;triangles[b+1]=a+1;triangles[b+2]=a+5;triangles[b+3]=a+1;triangles[b+4]=a+6;triangles[b+5]=a+5;}
// Marked dynamic because the vertex colours are rewritten each frame.
mesh=new Mesh{name="VWG traveling Lacerate crescent"};mesh.MarkDynamic();mesh.vertices=vertices;mesh.uv=uvs;mesh.colors32=colors;mesh.triangles=triangles;gameObject.AddComponent<MeshFilter>().sharedMesh=mesh;var renderer=gameObject.AddComponent<MeshRenderer>();renderer.sharedMaterial=material;renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;renderer.receiveShadows=false;}
/// <summary>
/// Alpha is base opacity × (1−t²) × a column reveal factor. For example, at t=.1 a column at
/// fraction .4 is fully shown, while one at .525 gives (.4−.525)×8+1=0. Reverse runs the reveal
/// from the other end.
/// </summary>
private void Update(){float t=Mathf.Clamp01((Time.time-began)/Duration);transform.position=origin+forward*(distance*t);if(mesh==null)return;for(int i=0;i<colors.Length;i++){float columnFraction=(i/5)/28f;float edge=reverse?1f-columnFraction:columnFraction;float leading=Mathf.Clamp01((t*4f-edge)*8f+1f);colors[i].a=(byte)Mathf.RoundToInt(opacity[i]*(1f-t*t)*leading);}mesh.colors32=colors;}
/// <summary>
/// Only the first failure is logged.
/// </summary>
private static void Warn(Exception error){if(!warned){warned=true;log.LogWarning("VWG Lacerate cosmetic wave unavailable: "+error.GetBaseException().Message);}}
/// <summary>
/// The runtime mesh is an asset not freed with the GameObject, so it is destroyed here.
/// </summary>
private void OnDestroy(){if(mesh!=null)Destroy(mesh);}
}}
