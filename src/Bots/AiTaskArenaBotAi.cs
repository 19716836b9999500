/*
 * Two AI tasks for arena bots build on the game's flee and melee tasks and gate them through
 * BotMatchLink. The flee task runs only against targets that ShouldFlee approves, and the melee
 * task targets only entities that IsOpponent reports. The melee task works out its damage again at
 * each start from a watched attribute and the weapon in the right hand.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace lanlara.src.Bots;

/// <summary>สัตว์ที่ใช้เป็น bot ในสนาม pvp — วิ่งหนีเฉพาะเมื่อ BotMatchLink อนุญาต</summary>
public class AiTaskArenaBotFlee : AiTaskFleeEntity
{
    public AiTaskArenaBotFlee(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig) { }

    public override bool IsTargetableEntity(Entity e, float range)
        => base.IsTargetableEntity(e, range) && BotMatchLink.ShouldFlee(entity, e);

    public override bool ShouldExecute()
    {
        if (!base.ShouldExecute()) return false;
        // The base check picks targetEntity first, so a target it accepts can still be refused
        // here.
        return BotMatchLink.ShouldFlee(entity, targetEntity);
    }
}

/// <summary>โจมตีเฉพาะ "ฝ่ายตรงข้าม" ตาม BotMatchLink พร้อม damage scaling ตามอาวุธ</summary>
public class AiTaskArenaBotMelee : AiTaskMeleeAttack
{
    private readonly float configuredDamage;
    private readonly float weaponDamageMultiplier;

    public AiTaskArenaBotMelee(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
        : base(entity, taskConfig, aiConfig)
    {
        // Keeps the configured damage, because StartExecute overwrites damage each time; it is the
        // fallback when the attribute is absent.
        configuredDamage = damage;
        weaponDamageMultiplier = taskConfig["weaponDamageMultiplier"].AsFloat(1f);
        attackRange = taskConfig["attackRange"].AsFloat(attackRange);
    }

    public override bool IsTargetableEntity(Entity e, float range)
        => base.IsTargetableEntity(e, range) && BotMatchLink.IsOpponent(entity, e);

    public override void StartExecute()
    {
        // Set before base.StartExecute so the attack that starts uses the resolved value.
        damage = ResolveDamage();
        base.StartExecute();
    }

    private float ResolveDamage()
    {
        float fighting = entity.WatchedAttributes.GetFloat(BotMatchLink.DamageAttribute, configuredDamage);
        var weapon = entity.RightHandItemSlot?.Itemstack?.Item;
        if (weapon == null) return fighting;
        float fromWeapon = weapon.AttackPower * weaponDamageMultiplier;
        // The larger value wins: AttackPower 4 with a multiplier of 1.5 gives 6, which beats an
        // attribute of 5 but loses to 8.
        return fromWeapon > fighting ? fromWeapon : fighting;
    }
}
