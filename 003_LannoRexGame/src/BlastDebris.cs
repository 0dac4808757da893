using System;
using System.Collections.Generic;
using System.Linq;
using LannoRex.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LannoRex.Game
{
    // A destroyed castle block becomes several shards that carry their own RayFire material slots. Collapse uses the same components in a second physics scene so settled block/debris contacts can be simulated without moving the golf-ball world.
    public sealed class BlastDebris:IDisposable
    {
        /// <summary>
        /// One slot per block style, indexed by a layout's ArtIds; a slot stays null when its
        /// resource is missing or malformed, and Break refuses pieces of that style.
        /// </summary>
        readonly BlastFractureAsset[] _assets=new BlastFractureAsset[BlockBlastRules.Count];
        /// <summary>
        /// Indexed by piece id and sized to the board's PieceCount in Reset; a slot is null for
        /// pieces that were not standing then.
        /// </summary>
        GameObject[] _supports=Array.Empty<GameObject>(),_creatures=Array.Empty<GameObject>();
        bool[] _broken=Array.Empty<bool>();
        /// <summary>
        /// Every released shard, block and creature, walked by Tick until it fades out or its
        /// object is destroyed.
        /// </summary>
        readonly List<Faller> _fallers=new List<Faller>();
        /// <summary>
        /// With Maximum combine, each contact uses the higher bounciness of the two colliders.
        /// </summary>
        readonly PhysicsMaterial _bounce=new PhysicsMaterial("Block Blast rubble"){bounciness=0.38f,dynamicFriction=0.55f,staticFriction=0.65f,bounceCombine=PhysicsMaterialCombine.Maximum};
        /// <summary>
        /// Step is the fixed simulation step in seconds; FadeSeconds is how long a settled body
        /// takes to shrink to nothing.
        /// </summary>
        const float Step=0.02f,FadeSeconds=0.45f;
        BlockBlastRules _board;
        BlastLevel _layout;
        Scene _scene;
        PhysicsScene _physics;
        GameObject _root,_fragments;
        /// <summary>
        /// -1 means no player is set; together with _board it decides whether Reset can reuse the
        /// current contents.
        /// </summary>
        int _player=-1;
        /// <summary>
        /// _accumulator holds real time not yet simulated; _clock counts only simulated seconds
        /// since the last Clear, so ages in Tick follow the physics.
        /// </summary>
        float _accumulator,_clock;
        // Spin, in radians per second, given to a tall column tipping over.
        public const float ToppleSpin=1.4f;

        /// <summary>
        /// Counts every child of the fragment root, shards and cloned blocks or creatures alike;
        /// zero before Reset or after Clear.
        /// </summary>
        public int FragmentCount=>_fragments==null?0:_fragments.transform.childCount;
        public bool Available=>_assets.Any(a=>a!=null);
        // True while any fallen block, shard or creature is still moving.
        public bool AnyMoving{get{
            // Fading bodies are skipped, and a creature counts as moving until its sensor is Done,
            // whatever its speed.
            foreach(Faller body in _fallers)
                if(body.Node!=null&&body.FadeStart<0)
                    if(body.Creature!=null){if(!body.Creature.Done)return true;}
                    else if(body.Body!=null&&!body.Body.IsSleeping()&&body.Body.linearVelocity.sqrMagnitude>0.2f)return true;
            return false;
        }}
        // Raised with the id of a standing creature that was knocked out.
        public Action<int> Crushed;
        /// <summary>
        /// Raised with the id and world position of a falling creature when it is knocked out.
        /// </summary>
        public Action<int,Vector3> Landed;
        /// <summary>
        /// Raised with the last world position of a fallen block once it has faded; shards and
        /// creatures never raise it.
        /// </summary>
        public Action<Vector3> Vanished;

        public BlastDebris()
        {
            // A style is kept only if it has at least two fragments, one position per fragment and
            // no null mesh.
            for(int style=0;style<_assets.Length;style++){
                BlastFractureAsset asset=Resources.Load<BlastFractureAsset>(BlastFractureAsset.ResourceFolder+"piece-"+style);
                if(asset==null||asset.Fragments==null||asset.Positions==null||asset.Fragments.Length<2||asset.Fragments.Length!=asset.Positions.Length)continue;
                if(asset.Fragments.All(m=>m!=null))_assets[style]=asset;
            }
        }

        /// <summary>
        /// The private scene is created on first use; origin and rotation place the root so
        /// board-local piece centres line up with the visible castle.
        /// </summary>
        public void Reset(Vector3 origin,Quaternion rotation,BlockBlastRules board,int player)
        {
            // Same board object and player: only creatures that are no longer standing are hidden,
            // and shards, fallers and broken flags are kept.
            if(_root!=null&&ReferenceEquals(_board,board)&&_player==player){
                for(int i=0;i<_creatures.Length;i++)if(_creatures[i]!=null&&!board.Standing(player,i))_creatures[i].SetActive(false);
                return;
            }
            Clear();_board=board;_player=player;_layout=board.Layout;
            _supports=new GameObject[board.PieceCount];_creatures=new GameObject[board.PieceCount];_broken=new bool[board.PieceCount];
            if(!_scene.IsValid()){
                // The GUID keeps the name unique, since the scene is created with its own local 3D
                // physics.
                _scene=SceneManager.CreateScene("Block Blast debris "+Guid.NewGuid().ToString("N"),new CreateSceneParameters(LocalPhysicsMode.Physics3D));
                _physics=_scene.GetPhysicsScene();
            }
            _root=new GameObject("Block Blast physical debris");
            SceneManager.MoveGameObjectToScene(_root,_scene);
            _root.transform.SetPositionAndRotation(origin,rotation);
            // Shards go under their own root so they can be counted and cleared together.
            _fragments=new GameObject("RayFire fragments");
            _fragments.transform.SetParent(_root.transform,false);
            // A box 1 unit thick centred at y -0.5 puts the floor's top face at local y 0.
            Solid("Debris floor",new Vector3(0,-0.5f,1),new Vector3(100,1,100));
            for(int i=0;i<_supports.Length;i++){
                if(!board.Standing(player,i))continue;
                BlastPiece piece=board.Layout.Pieces[i];
                if(piece.Material==BlastMaterial.Target)_creatures[i]=Creature(i,piece);
                else if(piece.Material!=BlastMaterial.Target)_supports[i]=Solid("Standing block "+i,piece.Center.ToUnity(),(piece.HalfSize*2).ToUnity());
            }
        }

        /// <summary>
        /// Builds a static box collider under the root on layer 2, Unity's built-in Ignore Raycast
        /// layer.
        /// </summary>
        GameObject Solid(string name,Vector3 position,Vector3 size)
        {
            GameObject row=new GameObject(name);
            row.transform.SetParent(_root.transform,false);
            row.transform.localPosition=position;
            row.layer=2;
            row.AddComponent<BoxCollider>().size=size;
            row.GetComponent<Collider>().sharedMaterial=_bounce;
            return row;
        }

        GameObject Creature(int id,BlastPiece piece)
        {
            // A standing creature gets a round kinematic collider that reports when it is knocked out.
            GameObject row=new GameObject("Standing creature "+id);
            row.transform.SetParent(_root.transform,false);
            row.transform.localPosition=piece.Center.ToUnity();
            row.layer=2;
            SphereCollider shape=row.AddComponent<SphereCollider>();
            // Example: half sizes X 0.5 and Y 0.8 give a radius of 0.45.
            shape.radius=(float)Math.Min(piece.HalfSize.X,piece.HalfSize.Y)*0.9f;
            shape.sharedMaterial=_bounce;
            // Kinematic, so blocks cannot push the creature, while it still takes part in
            // contacts.
            row.AddComponent<Rigidbody>().isKinematic=true;
            BlastCrushSensor sensor=row.AddComponent<BlastCrushSensor>();
            sensor.Id=id;sensor.Health=BlastCharacters.Health(piece.CharacterTier);
            // Hides the standing creature if its id is in range, then forwards the id to Crushed.
            sensor.KnockedOut=knocked=>{
                if(knocked>=0&&knocked<_creatures.Length&&_creatures[knocked]!=null)_creatures[knocked].SetActive(false);
                Crushed?.Invoke(knocked);
            };
            return row;
        }

        public void RemoveSupport(int id)
        {
            if(id>=0&&id<_supports.Length&&_supports[id]!=null)_supports[id].SetActive(false);
            if(id>=0&&id<_creatures.Length&&_creatures[id]!=null)_creatures[id].SetActive(false);
        }

        public bool Break(int id,Transform source,Material interior,Vector3 impactPosition,bool explosion)
        {
            // Fails for a bad id, a style with no fracture asset, a call before Reset, a null
            // source, or a piece already handed over.
            if(id<0||id>=_broken.Length||_assets[_layout.ArtIds[id]]==null||_fragments==null||source==null||_broken[id])return false;
            BlastFractureAsset asset=_assets[_layout.ArtIds[id]];
            // The renderer with the largest bounds is taken as the visible face, and its materials
            // are reused on the shards.
            MeshFilter facade=source.GetComponentsInChildren<MeshFilter>().OrderByDescending(f=>f.GetComponent<Renderer>().bounds.size.sqrMagnitude).FirstOrDefault();
            if(facade==null)return false;
            Material[] materials=facade.GetComponent<Renderer>().sharedMaterials;
            // Scale the authored fracture to this piece's layout size.
            Vector3 authored=BlastCastle.Pieces[_layout.ArtIds[id]].HalfSize.ToUnity();
            Vector3 layout=_layout.Pieces[id].HalfSize.ToUnity();
            // Per-axis ratio of layout size to authored size. Example: authored half size (1,1,1)
            // and layout half size (0.5,2,0.5) give scale (0.5,2,0.5), which stretches both shard
            // offsets and meshes.
            Vector3 scale=new Vector3(layout.x/authored.x,layout.y/authored.y,layout.z/authored.z);
            for(int i=0;i<asset.Fragments.Length;i++){
                GameObject shard=new GameObject("RayFire piece "+id+" shard "+i);
                shard.layer=2;shard.transform.SetParent(_fragments.transform,false);
                shard.transform.SetPositionAndRotation(source.TransformPoint(Vector3.Scale(asset.Positions[i],scale)),source.rotation);
                shard.transform.localScale=scale;
                Mesh mesh=asset.Fragments[i];
                shard.AddComponent<MeshFilter>().sharedMesh=mesh;
                MeshRenderer render=shard.AddComponent<MeshRenderer>();
                Material[] used=new Material[mesh.subMeshCount];
                // Submeshes beyond the facade's material count, such as the cut faces, get the
                // interior material.
                for(int k=0;k<used.Length;k++)used[k]=k<materials.Length?materials[k]:interior;
                render.sharedMaterials=used;
                MeshCollider shape=shard.AddComponent<MeshCollider>();
                shape.sharedMesh=mesh;shape.convex=true;shape.sharedMaterial=_bounce;
                Rigidbody body=shard.AddComponent<Rigidbody>();
                // Uses the unscaled mesh bounds volume times 30, kept between 0.2 and 30.
                body.mass=Mathf.Clamp(mesh.bounds.size.x*mesh.bounds.size.y*mesh.bounds.size.z*30,.2f,30);
                body.linearDamping=0.12f;body.angularDamping=0.18f;body.solverIterations=8;
                body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
                body.interpolation=RigidbodyInterpolation.Interpolate;
                Vector3 away=shard.transform.position-impactPosition;
                // Keeps every shard moving upward: the vertical part is damped to a fifth but
                // never below 0.3, before normalising.
                away.y=Mathf.Max(0.3f,away.y*0.2f);
                body.linearVelocity=away.normalized*(explosion?3.8f:1.5f)+Vector3.up*(explosion?2.2f:0.6f);
                // Spin comes from sine and cosine of the piece and shard indices, so the same
                // break always tumbles the same way.
                body.angularVelocity=new Vector3(Mathf.Sin(id+i)*3,Mathf.Cos(i*2)*2,Mathf.Sin(i*3+id)*3);
                Track(shard.transform,body,true);
            }
            // Marking broken last means a second Break, Fall or Topple on this id returns false.
            RemoveSupport(id);
            source.gameObject.SetActive(false);
            _broken[id]=true;
            return true;
        }

        public bool Fall(int id,Transform source,Vector3 from,float push=1.5f,float lift=0.55f)
        {
            // Same guards as Break, except no fracture asset is needed.
            if(_fragments==null||source==null||id<0||id>=_broken.Length||_broken[id])return false;
            // Only the horizontal direction from the hit point is used; if it is zero, normalized
            // gives zero and the block gets only lift.
            Vector3 away=source.position-from;
            away.y=0;
            Rigidbody body=Release(id,source);
            body.linearVelocity=away.normalized*push+Vector3.up*lift;
            // Spin is set in root-local axes, with its roll sign alternating by id parity. A push
            // of 5 doubles it, while pushes up to 2.5 keep it at the base rate.
            body.angularVelocity=_root.transform.TransformDirection(new Vector3(.3f,.2f,id%2==0?.9f:-.9f))*Mathf.Max(1,push/2.5f);
            return true;
        }

        // Knock the column over in the sideways way instead of dropping it where it stood, and its own height and footprint decide how hard it lands when it does.
        public bool Topple(int id,Transform source,Vector3 way)
        {
            if(_fragments==null||source==null||id<0||id>=_broken.Length||_broken[id])return false;
            Rigidbody body=Release(id,source);
            Vector3 half=_layout.Pieces[id].HalfSize.ToUnity();
            // A near-zero direction falls back to forward, so normalising never divides by zero.
            way.y=0;way=way.sqrMagnitude>1e-6f?way.normalized:Vector3.forward;
            // A span reaching the ground is the column’s footprint there; its centre is raised by whichever axis that is leaning along.
            float ground=Mathf.Abs(way.x)*half.x+Mathf.Abs(way.z)*half.z;
            // Only a column more than 1.2 times as tall as that half footprint tips over; a squat
            // block spins slowly and slides instead.
            bool falls=half.y>ground*1.2f;
            Vector3 spin=Vector3.Cross(Vector3.up,way)*(falls?ToppleSpin:.5f);
            // Spin crossed with the offset from the leading bottom edge to the centre gives the
            // centre's velocity for a rotation about that edge. Example: with half (0.5,2,0.5)
            // leaning along x, spin (0,0,-1.4) and offset (-0.5,2,0) give (2.8,0.7,0). A squat
            // block also gets 0.8 of forward slide.
            Vector3 arm=Vector3.Cross(spin,Vector3.up*half.y-way*ground)+(falls?Vector3.zero:way*.8f);
            body.linearVelocity=_root.transform.TransformDirection(arm);
            body.angularVelocity=_root.transform.TransformDirection(spin);
            return true;
        }

        // Cloning keeps the block’s mesh and material, so a fallen box still reads and lands as the very stone that stood there rather than a stand-in cube that doesn’t match.
        Rigidbody Release(int id,Transform source)
        {
            // Callers must have checked the id and broken flag first, since Release marks the
            // piece without checking.
            GameObject node=Clone(id,source,"Fallen block "+id);
            BoxCollider shape=node.AddComponent<BoxCollider>();
            shape.size=(_layout.Pieces[id].HalfSize*2).ToUnity();shape.sharedMaterial=_bounce;
            Rigidbody body=node.AddComponent<Rigidbody>();
            // Volume times 10, kept between 1 and 80. Example: a 1 by 4 by 1 block weighs 40.
            body.mass=Mathf.Clamp(shape.size.x*shape.size.y*shape.size.z*10,1,80);
            body.linearDamping=0.08f;body.angularDamping=0.18f;body.solverIterations=10;
            body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
            body.interpolation=RigidbodyInterpolation.Interpolate;
            Track(node.transform,body,false);RemoveSupport(id);source.gameObject.SetActive(false);_broken[id]=true;
            return body;
        }

        // A falling creature is cloned with a round collider; when it is knocked out it pops, reports where it landed and is removed.
        public bool FallCreature(int id,Transform source,Vector3 from)
        {
            // Shares the guards of Fall and Topple, and also marks the piece broken so it is
            // handed over only once.
            if(_fragments==null||source==null||id<0||id>=_broken.Length||_broken[id])return false;
            GameObject node=Clone(id,source,"Falling creature "+id);
            BlastPiece column=_layout.Pieces[id];
            SphereCollider shape=node.AddComponent<SphereCollider>();
            shape.radius=(float)Math.Min(column.HalfSize.X,column.HalfSize.Y)*0.9f;shape.sharedMaterial=_bounce;
            Rigidbody body=node.AddComponent<Rigidbody>();
            body.mass=3;body.linearDamping=0.05f;body.angularDamping=0.3f;body.solverIterations=8;
            body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
            body.interpolation=RigidbodyInterpolation.Interpolate;
            Vector3 away=source.position-from;away.y=0;
            body.linearVelocity=away.normalized*1.2f+Vector3.up*0.8f;
            BlastCharacterLife life=node.GetComponentInChildren<BlastCharacterLife>(true);
            if(life!=null)life.Fear(3);
            BlastCrushSensor sensor=node.AddComponent<BlastCrushSensor>();
            sensor.Id=id;
            sensor.KnockedOut=knocked=>{
                // The sensor may still fire after the node is gone, so a destroyed node is
                // ignored.
                if(node==null)return;
                node.GetComponentInChildren<BlastCharacterLife>(true)?.Pop();
                Landed?.Invoke(knocked,node.transform.position);
                // The 0.4-second delay lets the pop play before removal. Tick then drops the
                // faller when its Node reads as null.
                UnityEngine.Object.Destroy(node,0.4f);
            };
            // Setting Creature makes Tick and AnyMoving treat this body by its sensor instead of
            // by fading.
            Track(node.transform,body,false).Creature=sensor;
            RemoveSupport(id);source.gameObject.SetActive(false);_broken[id]=true;
            return true;
        }

        GameObject Clone(int id,Transform source,string name)
        {
            // Parenting under the fragment root puts the copy in the private scene, and Clear
            // removes it.
            GameObject node=UnityEngine.Object.Instantiate(source.gameObject,_fragments.transform);
            node.name=name;
            node.transform.SetPositionAndRotation(source.position,source.rotation);node.transform.localScale=source.localScale;
            // Every child moves to layer 2 as well, matching the other debris.
            foreach(Transform child in node.GetComponentsInChildren<Transform>())child.gameObject.layer=2;
            return node;
        }

        Faller Track(Transform node,Rigidbody body,bool fragment)
        {
            // Records the current simulated clock and the starting scale, which the fade shrinks
            // from.
            Faller fall=new Faller{Node=node,Body=body,Scale=node.localScale,Released=_clock,Fragment=fragment};
            _fallers.Add(fall);return fall;
        }

        public void Tick(float deltaTime)
        {
            // Does nothing before Reset, after Clear, or after Dispose.
            if(_root==null||!_physics.IsValid())return;
            // Cap a long frame so a hitch doesn't run a burst of physics steps.
            _accumulator+=Mathf.Clamp(deltaTime,0,.06f);
            float elapsed=0;
            while(_accumulator>=Step){_physics.Simulate(Step);_accumulator-=Step;elapsed+=Step;}
            _clock+=elapsed;
            // Walks backwards so RemoveAt does not skip the next entry.
            for(int i=_fallers.Count-1;i>=0;i--){
                Faller fall=_fallers[i];
                if(fall.Node==null){_fallers.RemoveAt(i);continue;}
                float age=_clock-fall.Released;
                // A falling creature is not faded; it is knocked out once it has fallen long enough.
                if(fall.Creature!=null){if(!fall.Creature.Done&&age>2.2f)fall.Creature.KnockOut();continue;}
                if(fall.FadeStart<0){
                    // A shard must stay still long enough to count even if it got only a small nudge, so keep that sampled across settling frames instead of dropping to zero at one low-speed call of Rigidbody.IsSleeping.
                    bool still=fall.Body==null||fall.Body.IsSleeping()||(fall.Body.linearVelocity.sqrMagnitude<.12f&&fall.Body.angularVelocity.sqrMagnitude<1);
                    // Any moving sample resets the still time to zero, so 0.5 s must pass without
                    // interruption.
                    fall.Still=still?fall.Still+elapsed:0;
                    // Shards may fade after 0.8 s and must fade by 3.5 s; fallen blocks get 1.2 s
                    // and 6 s.
                    float minAge=fall.Fragment?.8f:1.2f,maxAge=fall.Fragment?3.5f:6;
                    if(age>=minAge&&(fall.Still>=.5f||age>=maxAge))fall.FadeStart=_clock;
                } else {
                    // Shrinks linearly from full scale. Example: 0.225 s into the 0.45 s fade, the
                    // scale is half the original.
                    float visible=1-(_clock-fall.FadeStart)/FadeSeconds;
                    if(visible>0)fall.Node.localScale=fall.Scale*visible;
                    else {
                        Vector3 at=fall.Node.position;
                        // Deactivating first hides the body at once, since Destroy takes effect
                        // only at the end of the frame.
                        fall.Node.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(fall.Node.gameObject);
                        _fallers.RemoveAt(i);
                        if(!fall.Fragment)Vanished?.Invoke(at);
                    }
                }
            }
        }

        public void Clear()
        {
            // Deactivating before Destroy removes the debris from view and physics at once, as
            // Destroy is deferred.
            if(_root!=null){_root.SetActive(false);UnityEngine.Object.Destroy(_root);}
            _root=null;_fragments=null;_accumulator=0;_clock=0;_board=null;_player=-1;_fallers.Clear();
            // The arrays keep their length, so Break and the other handover methods still run
            // until the next Reset reallocates them.
            Array.Clear(_supports,0,_supports.Length);Array.Clear(_creatures,0,_creatures.Length);Array.Clear(_broken,0,_broken.Length);
        }

        public void Dispose()
        {
            Clear();
            // Setting the scene to default afterwards makes a later Reset create a fresh scene.
            if(_scene.IsValid())SceneManager.UnloadSceneAsync(_scene);
            _scene=default;
            // The shared physics material is destroyed here, so this object cannot be reused after
            // Dispose.
            UnityEngine.Object.Destroy(_bounce);
        }

        sealed class Faller
        {
            /// <summary>
            /// Node is the moving transform; Scale is its scale at release, used by the fade.
            /// </summary>
            public Transform Node;public Rigidbody Body;public Vector3 Scale;
            /// <summary>
            /// Released is the simulated clock at release; Still is the unbroken time it has read
            /// as at rest.
            /// </summary>
            public float Released,Still;
            public bool Fragment;
            public BlastCrushSensor Creature;  // Set for a falling creature.
            /// <summary>
            /// -1 while the body has not started fading; otherwise the simulated time the fade
            /// began.
            /// </summary>
            public float FadeStart=-1;
        }
    }
}
