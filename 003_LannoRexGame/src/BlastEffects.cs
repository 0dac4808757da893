using System.Collections.Generic;
using UnityEngine;

namespace LannoRex.Game
{
    // Cartoon burst effects are prefabs loaded from Resources by name on first use and cached.
    public sealed class BlastEffects
    {
        readonly Dictionary<string,GameObject> _prefabs=new Dictionary<string,GameObject>();
        readonly List<GameObject> _active=new List<GameObject>();

        // Particles scale with the hierarchy, so the burst follows the given scale and its parent; a burst is destroyed after six seconds or on Clear.
        public bool Play(string name,Transform parent,Vector3 at,float scale)
        {
            // A failed load is cached as null, so a missing name is not retried.
            if(!_prefabs.TryGetValue(name,out GameObject prefab))_prefabs[name]=prefab=Resources.Load<GameObject>("LannoRex/BlockBlast/Effects/"+name);
            if(prefab==null)return false;
            GameObject burst=UnityEngine.Object.Instantiate(prefab,parent);
            burst.name="Cartoon FX "+name;
            burst.transform.localPosition=at;
            burst.transform.localScale=Vector3.one*scale;
            foreach(ParticleSystem system in burst.GetComponentsInChildren<ParticleSystem>()){
                ParticleSystem.MainModule main=system.main;
                // Hierarchy scaling makes particles follow the burst's own scale and its parent's.
                main.scalingMode=ParticleSystemScalingMode.Hierarchy;
                system.Play();
            }
            // Destroyed bursts are pruned, so the list only holds live ones.
            _active.RemoveAll(go=>go==null);_active.Add(burst);
            UnityEngine.Object.Destroy(burst,6);
            return true;
        }

        public void Clear()
        {
            foreach(GameObject burst in _active)if(burst!=null){burst.SetActive(false);UnityEngine.Object.Destroy(burst);}
            _active.Clear();
        }
    }
}
