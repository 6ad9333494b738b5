// Stand-in for the game's warehouse and pool (Il2CppSLZ.Marrow.Warehouse, Il2CppSLZ.Marrow.Pool):
// pallets and crates by barcode, and spawning a crate through its pool. A stand-in: the game's own
// pallet holds one crate, the baseball, which spawns as the baseball object the game builds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public class Barcode
    {
        public Barcode(string id) { ID = id; }
        public string ID { get; }
        public override bool Equals(object o) => o is Barcode b && b.ID == ID;
        public override int GetHashCode() => ID?.GetHashCode() ?? 0;
        public override string ToString() => ID;
    }

    /// <summary>A reference to an asset a crate spawns from.</summary>
    public class MarrowAsset
    {
        public string AssetGUID;
    }

    /// <summary>The game object a crate spawns: here, what builds it.</summary>
    public class MarrowGameObject : MarrowAsset
    {
        internal Func<GameObject> build;
    }

    public class Pallet : ScriptableObject
    {
        public Barcode Barcode;
        public string Title, Author;
        public readonly List<Crate> Crates = new List<Crate>();

        public static Pallet CreatePallet(string title, string author, bool generateBarcode) =>
            new Pallet { name = title, Title = title, Author = author, Barcode = new Barcode(author + "." + Plain(title)) };

        internal static string Plain(string title) => new string(title.Where(char.IsLetterOrDigit).ToArray());
    }

    public class Crate : ScriptableObject
    {
        public Barcode Barcode;
        public string Title, Description;
        public bool Redacted, Unlockable;
        public Pallet Pallet;
        public MarrowAsset MainAsset;
        public List<string> Tags = new List<string>();
        public List<string> BoneTags = new List<string>();

        /// <summary>A crate of the pallet, its barcode made from the pallet's and its title.</summary>
        public static T CreateCrateT<T>(Pallet pallet, string title, MarrowAsset mainAsset) where T : Crate, new() =>
            new T { name = title, Title = title, Pallet = pallet, MainAsset = mainAsset, Barcode = new Barcode(pallet.Barcode.ID + "." + Pallet.Plain(typeof(T).Name.Replace("Crate", "")) + "." + Pallet.Plain(title)) };
    }

    public class GameObjectCrate : Crate
    {
        public MarrowGameObject MainGameObject;
        public Mesh PreviewMesh;
        public Bounds ColliderBounds;
    }

    public class SpawnableCrate : GameObjectCrate { }

    public class AssetWarehouse
    {
        public static AssetWarehouse Instance { get; internal set; }

        readonly List<Pallet> pallets = new List<Pallet>();
        readonly Dictionary<string, Crate> crates = new Dictionary<string, Crate>();

        public bool TryGetCrate<T>(Barcode barcode, out T crate) where T : Crate
        {
            crate = barcode != null && crates.TryGetValue(barcode.ID, out var found) ? found as T : null;
            return crate != null;
        }

        public bool HasCrate(Barcode barcode) => barcode != null && crates.ContainsKey(barcode.ID);

        public void AddPallet(Pallet pallet) { if (!pallets.Contains(pallet)) pallets.Add(pallet); }

        public void AddCrate(Crate crate)
        {
            if (HasCrate(crate.Barcode)) throw new InvalidOperationException("The warehouse already has " + crate.Barcode.ID);
            crates[crate.Barcode.ID] = crate;
        }

        public IReadOnlyList<Crate> Crates => crates.Values.ToList();

        readonly Dictionary<string, List<Pool.Poolee>> pools = new Dictionary<string, List<Pool.Poolee>>();

        /// <summary>
        /// Spawns a crate through its pool: a despawned object of the crate is taken again, else a new
        /// one is built from the crate's game object. Placed, switched on, then told it has spawned.
        /// </summary>
        internal GameObject Spawn(string barcode, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            if (!crates.TryGetValue(barcode, out var found) || !(found is SpawnableCrate crate) || crate.MainGameObject?.build == null)
                return null;
            if (!pools.TryGetValue(barcode, out var pool)) pools[barcode] = pool = new List<Pool.Poolee>();
            pool.RemoveAll(p => p == null);
            var poolee = pool.FirstOrDefault(p => !p.gameObject.activeSelf);
            if (poolee == null)
            {
                var made = crate.MainGameObject.build();
                poolee = made.GetComponent<Pool.Poolee>() ?? made.AddComponent<Pool.Poolee>();
                pool.Add(poolee);
            }
            poolee.SpawnableCrate = crate;
            var root = poolee.transform;
            root.SetPositionAndRotation(position, rotation);
            if (scale != Vector3.zero) root.localScale = scale;
            var body = poolee.GetComponent<Rigidbody>();
            if (body != null) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            poolee.gameObject.SetActive(true);
            poolee.OnSpawn();
            return poolee.gameObject;
        }
    }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public class Poolee : MonoBehaviour
    {
        public Warehouse.SpawnableCrate SpawnableCrate;
        /// <summary>Times it has come out of its pool.</summary>
        public int Spawns { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSpawn() => Spawns++;

        /// <summary>Back into its pool, switched off.</summary>
        public void Despawn()
        {
            foreach (var grip in GetComponentsInChildren<Grip>(true)) grip.ForceDetach();
            gameObject.SetActive(false);
        }
    }
}
