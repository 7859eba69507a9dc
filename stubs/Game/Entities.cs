// Stand-in for the game's (7 Days to Die) entities: Entity, EntityAlive,
// EntityPlayerLocal, EntityDriveable and the vehicle data they carry. Written from
// the mod's calls; it does the game's part around them: stats, attach slots that
// place a rider at GetAttachedToInfo, and the vehicle's fixed step around
// PhysicsInputMove (velocityMax reset to the vehicle's limit, PhysicsInputMove,
// then AirDragVelScale and the velocityMax clamp on the planar velocity).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using UnityEngine;

public sealed class EntityInstanceAssets
{
}

public sealed class EModelInstanceAssets
{
}

public sealed class AttachedToEntitySlotInfo
{
    public Vector3 enterPosition;
    public Vector3 enterRotation;
}

public sealed class MovementInput
{
    public float moveForward;
    public float moveStrafe;
    public bool jump;
    public bool down;
    public bool running;
}

public sealed class Stat
{
    public int Value;
    public int BaseMax;
    public int OriginalMax;
}

public sealed class EntityStats
{
    public readonly Stat Health = new Stat();
}

public sealed class AvatarController
{
    private readonly Animator animator;

    public AvatarController(Animator animator)
    {
        this.animator = animator;
    }

    public Animator GetAnimator()
    {
        return animator;
    }
}

public sealed class EModelBase
{
    public AvatarController avatarController;
}

public class Entity : MonoBehaviour
{
    private readonly Entity[] attached = new Entity[1];
    public int entityId;
    public bool isEntityRemote;
    public Transform ModelTransform;
    public Transform PhysicsTransform;
    public Entity AttachedToEntity;
    public EntityStats Stats = new EntityStats();

    public int Health
    {
        get { return Stats.Health.Value; }
        set { Stats.Health.Value = value; }
    }

    public int GetMaxHealth()
    {
        return Stats.Health.BaseMax;
    }

    public virtual void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
    }

    public virtual void Update()
    {
        for (int slot = 0; slot < attached.Length; slot++)
        {
            if (attached[slot] != null)
            {
                AttachedToEntitySlotInfo info = GetAttachedToInfo(slot);
                attached[slot].transform.position = transform.TransformPoint(info.enterPosition);
                attached[slot].transform.rotation = transform.rotation * Quaternion.Euler(info.enterRotation);
            }
        }
    }

    public virtual void OnEntityUnload()
    {
        Destroy(gameObject);
    }

    public virtual AttachedToEntitySlotInfo GetAttachedToInfo(int slotIndex)
    {
        return new AttachedToEntitySlotInfo();
    }

    public virtual int AttachEntityToSelf(Entity entity, int slot = -1)
    {
        slot = slot < 0 ? System.Array.IndexOf(attached, null) : slot;
        if (slot < 0 || slot >= attached.Length || attached[slot] != null)
        {
            return -1;
        }
        attached[slot] = entity;
        entity.AttachedToEntity = this;
        var rider = entity as EntityAlive;
        if (rider != null && ModelTransform != null)
        {
            rider.IKTargets.Add(ModelTransform);
        }
        return slot;
    }

    public virtual void DetachEntity(Entity entity)
    {
        int slot = FindAttachSlot(entity);
        if (slot >= 0)
        {
            attached[slot] = null;
            entity.AttachedToEntity = null;
        }
    }

    public Entity GetAttached(int slot)
    {
        return attached[slot];
    }

    public int FindAttachSlot(Entity entity)
    {
        return System.Array.IndexOf(attached, entity);
    }
}

public class EntityAlive : Entity
{
    public bool IsMale;
    public EModelBase emodel;
    // Stand-in only: the IK targets the game gives a rider on attach.
    public readonly List<Transform> IKTargets = new List<Transform>();

    public void RemoveIKTargets()
    {
        IKTargets.Clear();
    }
}

public class EntityPlayerLocal : EntityAlive
{
    public Camera playerCamera;
}

public sealed class ItemValue
{
    public int BaseMaxUseTimes;
    public readonly List<ItemClassModifier> Modifications = new List<ItemClassModifier>();

    public int MaxUseTimes
    {
        get { return BaseMaxUseTimes + Modifications.Sum(modification => modification.DegradationMaxBonus); }
    }
}

// The vehicle's values from Config/vehicles.xml, one property a field of the same name.
public sealed class Vehicle
{
    private static readonly Dictionary<string, DynamicProperties> Configs = new Dictionary<string, DynamicProperties>();
    private readonly EntityDriveable entity;
    public float VelocityMaxForward;
    public float VelocityMaxBackward;
    public float VelocityMaxTurboForward;
    public float VelocityMaxTurboBackward;
    public float MotorTorqueForward;
    public float MotorTorqueBackward;
    public float MotorTorqueTurboForward;
    public float MotorTorqueTurboBackward;
    public float SteerAngleMax;
    public float SteerRate;
    public float SteerCenteringRate;
    public float AirDragVelScale = 1f;
    public float EffectLightIntensity = 1f;
    public float EffectVelocityMaxPer = 1f;
    public float EffectMotorTorquePer = 1f;
    public bool IsTurbo;
    public readonly ItemValue itemValue = new ItemValue();

    public Vehicle(string name, EntityDriveable entity)
    {
        this.entity = entity;
        DynamicProperties properties = Configs[name];
        foreach (string key in properties.Values.Keys)
        {
            FieldInfo field = typeof(Vehicle).GetField(key);
            if (field != null)
            {
                float value = 0f;
                properties.ParseFloat(key, ref value);
                field.SetValue(this, value);
            }
        }
        properties.ParseInt("Durability", ref itemValue.BaseMaxUseTimes);
    }

    public Vector3 CurrentVelocity
    {
        get { return entity.vehicleRB != null ? entity.vehicleRB.velocity : Vector3.zero; }
    }

    public FastTags<TagGroup.Global> ModTags
    {
        get { return itemValue.Modifications.Aggregate(new FastTags<TagGroup.Global>(), (tags, modification) => tags | modification.ModifierTags); }
    }

    public int GetHealth()
    {
        return entity.Health;
    }

    internal static void Load(XDocument config)
    {
        foreach (XElement element in config.Descendants("vehicle"))
        {
            Configs[element.Attribute("name").Value] = DynamicProperties.Read(element);
        }
    }
}

public class EntityDriveable : Entity
{
    public Vehicle vehicle;
    public Rigidbody vehicleRB;
    public MovementInput movementInput = new MovementInput();
    public bool IsEngineRunning;
    public bool IsHeadlightOn;
    protected float velocityMax;
    protected float wheelMotor;
    protected float motorTorque;
    protected float brakeTorque;
    protected float wheelDir;

    public bool hasDriver
    {
        get { return GetAttached(0) != null; }
    }

    // Builds the vehicle from its entity class: the Mesh prefab through the bundle
    // cache, its physics root (Physics) and model root (Graphics), and its vehicle data.
    public override void Init(int _entityClass, EntityInstanceAssets _assets, EModelInstanceAssets _eModelAssets)
    {
        base.Init(_entityClass, _assets, _eModelAssets);
        EntityClass entityClass = EntityClass.list[_entityClass];
        GameObject prefab = DataLoader.LoadAsset<GameObject>(entityClass.Properties.Values["Mesh"]);
        if (prefab != null)
        {
            Transform model = Instantiate(prefab).transform;
            model.SetParent(transform);
            model.localPosition = Vector3.zero;
            model.localRotation = Quaternion.identity;
            ModelTransform = model.Find("Graphics");
            PhysicsTransform = model.Find("Physics");
            if (PhysicsTransform != null)
            {
                PhysicsTransform.SetParent(null);
                vehicleRB = PhysicsTransform.GetComponent<Rigidbody>();
            }
        }
        vehicle = new Vehicle(entityClass.entityClassName, this);
        Stats.Health.BaseMax = Stats.Health.OriginalMax = Health = vehicle.itemValue.MaxUseTimes;
    }

    public virtual void PhysicsInputMove()
    {
    }

    public EntityPlayerLocal GetAttachedPlayerLocal()
    {
        return GetAttached(0) as EntityPlayerLocal;
    }

    private void FixedUpdate()
    {
        if (vehicleRB == null)
        {
            return;
        }
        vehicle.IsTurbo = hasDriver && IsEngineRunning && movementInput.running;
        velocityMax = (vehicle.IsTurbo ? vehicle.VelocityMaxTurboForward : vehicle.VelocityMaxForward) * vehicle.EffectVelocityMaxPer;
        PhysicsInputMove();
        Vector3 velocity = vehicleRB.velocity;
        Vector3 planar = Vector3.ClampMagnitude(new Vector3(velocity.x, 0f, velocity.z) * vehicle.AirDragVelScale, velocityMax);
        vehicleRB.velocity = new Vector3(planar.x, velocity.y, planar.z);
    }

    public override void Update()
    {
        if (PhysicsTransform != null)
        {
            transform.position = PhysicsTransform.position;
            transform.rotation = PhysicsTransform.rotation;
        }
        base.Update();
    }

    public override void OnEntityUnload()
    {
        if (PhysicsTransform != null)
        {
            Destroy(PhysicsTransform.gameObject);
        }
        base.OnEntityUnload();
    }
}
