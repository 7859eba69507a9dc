// Stand-in for the game's (7 Days to Die) world: a new game, boxes for ground and
// blocks, entities spawned from their entity class, a local player, frames run
// through the stand-in player loop, and the game's shutdown.
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class World
{
    private readonly List<Entity> entities = new List<Entity>();
    private int nextEntityId = 1;

    public World()
    {
        GameObject.Scene.Clear();
        GUI.Drawn.Clear();
    }

    public void AddBox(string name, Vector3 center, Vector3 size, string layerName)
    {
        var box = new GameObject(name) { layer = LayerMask.NameToLayer(layerName) };
        box.transform.position = center;
        box.AddComponent<BoxCollider>().size = size;
    }

    public Entity SpawnEntity(string className, Vector3 position)
    {
        int classId = EntityClass.FromString(className);
        Type type = ModManager.GetType(EntityClass.list[classId].Properties.Values["Class"]);
        var entity = (Entity)new GameObject(className).AddComponent(type);
        entity.entityId = nextEntityId++;
        entity.transform.position = position;
        entity.Init(classId, new EntityInstanceAssets(), new EModelInstanceAssets());
        entities.Add(entity);
        return entity;
    }

    // A local player: an animator with the Origin/Hips bones, and a camera.
    public EntityPlayerLocal SpawnLocalPlayer(bool male, Vector3 position)
    {
        var player = new GameObject(male ? "playerMale" : "playerFemale").AddComponent<EntityPlayerLocal>();
        player.entityId = nextEntityId++;
        player.IsMale = male;
        player.transform.position = position;
        player.ModelTransform = new GameObject("Graphics").transform;
        player.ModelTransform.SetParent(player.transform);
        var animator = new GameObject("Player").AddComponent<Animator>();
        animator.transform.SetParent(player.ModelTransform);
        var origin = new GameObject("Origin").transform;
        origin.SetParent(animator.transform);
        new GameObject("Hips").transform.SetParent(origin);
        player.emodel = new EModelBase { avatarController = new AvatarController(animator) };
        player.playerCamera = new GameObject("Camera").AddComponent<Camera>();
        player.playerCamera.transform.SetParent(player.transform);
        entities.Add(player);
        return player;
    }

    public void RunSeconds(float seconds)
    {
        for (float elapsed = 0f; elapsed < seconds - 1e-4f; elapsed += Time.fixedDeltaTime)
        {
            PlayerLoop.RunFrame(Time.fixedDeltaTime);
        }
    }

    public void Unload(Entity entity)
    {
        entities.Remove(entity);
        entity.OnEntityUnload();
    }

    // The game's shutdown: entities unloaded, then the GameShutdown event raised.
    public void Shutdown()
    {
        foreach (Entity entity in entities.ToArray())
        {
            Unload(entity);
        }
        var data = new ModEvents.SGameShutdownData();
        ModEvents.GameShutdown.Invoke(ref data);
        ModEvents.GameShutdown.Clear();
    }
}
