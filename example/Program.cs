/*
 * Example host: does Unity's part by filling the stand-in's Addressables catalog, then drives a real
 * GroupedAssetManager through each of its jobs and prints what the library returns.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Galnefen.AssetManagement.Example {
    /// <summary>
    /// A component carried by the example's prefab.
    /// </summary>
    public class Health : Component {
        public int points = 100;
    }

    public static class Program {
        public static async Task Main() {
            // What Unity's build would put into the catalog: one prefab and a few plain assets.
            var enemy = new GameObject("Enemy");
            enemy.AddComponent<Health>();
            Addressables.AddToCatalog("Prefabs/Enemy", enemy);
            foreach (string address in new[] { "Textures/Logo", "Textures/Ground", "Audio/Click", "Audio/Theme" }) {
                Addressables.AddToCatalog(address, new UnityEngine.Object() { name = address });
            }
            var manager = new GroupedAssetManager();

            // 1. Loading into a group.
            UnityEngine.Object logo = await manager.Load<UnityEngine.Object>("Textures/Logo", AssetGroup.Menu);
            Console.WriteLine("1. Task form loaded " + logo.name);
            manager.Load<UnityEngine.Object>("Audio/Click", AssetGroup.Menu, (asset) => {
                Console.WriteLine("1. Callback form loaded " + asset.name);
            });
            var levelAssets = new List<UnityEngine.Object>();
            manager.LoadInto("Textures/Ground", AssetGroup.Level, levelAssets);
            Console.WriteLine("1. LoadInto added " + levelAssets[0].name);

            // 2. Instantiating a prefab into a group.
            GameObject instance = await manager.Instantiate<GameObject>("Prefabs/Enemy", AssetGroup.Level);
            Console.WriteLine("2. Instantiated GameObject " + instance.name);
            Health health = await manager.Instantiate<Health>("Prefabs/Enemy", AssetGroup.Level);
            Console.WriteLine("2. Instantiated Health with " + health.points + " points on " + health.gameObject.name);

            // 3. Waiting for one group, before and after a load of an address that is not in the catalog.
            Console.WriteLine("3. WaitUntilLoaded(Menu) counted " + await manager.WaitUntilLoaded(AssetGroup.Menu));
            Task<UnityEngine.Object> missing = manager.Load<UnityEngine.Object>("Textures/Missing", AssetGroup.Menu);
            Console.WriteLine("3. WaitUntilLoaded(Menu) counted " + await manager.WaitUntilLoaded(AssetGroup.Menu));
            try {
                await missing;
            } catch (AssetLoadException exception) {
                Console.WriteLine("3. The load itself failed: " + exception.Message);
            }

            // 4. Waiting for every group.
            Console.WriteLine("4. WaitUntilAllGroupsLoaded counted " + await manager.WaitUntilAllGroupsLoaded());

            // 5. One asset in two groups is released with the last of them.
            await manager.Load<UnityEngine.Object>("Audio/Theme", AssetGroup.Global);
            await manager.Load<UnityEngine.Object>("Audio/Theme", AssetGroup.Cutscene);
            Console.WriteLine("5. Unload(Global) released " + manager.Unload(AssetGroup.Global) +
                "; live handles of Audio/Theme: " + Addressables.LiveHandleCount("Audio/Theme"));
            Console.WriteLine("5. Unload(Cutscene) released " + manager.Unload(AssetGroup.Cutscene) +
                "; live handles of Audio/Theme: " + Addressables.LiveHandleCount("Audio/Theme"));

            // 6. An ungrouped load beside a group keeps the asset until it is unloaded by address.
            await manager.LoadAssets<UnityEngine.Object>(new[] { "Textures/Logo" }, false);
            Console.WriteLine("6. Unload(Menu) released " + manager.Unload(AssetGroup.Menu) +
                "; live handles of Textures/Logo: " + Addressables.LiveHandleCount("Textures/Logo"));
            Console.WriteLine("6. Unload(\"Textures/Logo\") returned " + manager.Unload("Textures/Logo") +
                "; live handles of Textures/Logo: " + Addressables.LiveHandleCount("Textures/Logo"));
        }
    }
}
