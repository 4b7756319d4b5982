// Stand-in for the weapons pack's Ember Wand, as plain as it can be: a trigger, a charge, a shot that
// makes a fireball with the pack's own stats, and a battery of FireballsPerCharge bars.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace HatterWeaponsPack;

public class EmberWand : MonoBehaviour
{
    /// <summary>The pack's setting: fireballs in a full battery, one bar each.</summary>
    public static int FireballsPerCharge = 4;

    public float damage = 100f, blastDamage = 25f, blastRadius = 1f, speed = 20f, lifetime = 4f, knockback = 10f, size = 1f;
    public float chargeTime = 1f;
    public ItemBattery battery = null!;
    private bool isCharging;
    private float chargeLeft;

    private void Start()
    {
        battery = GetComponent<ItemBattery>()!;
        battery.batteryBars = FireballsPerCharge;
    }

    /// <summary>A trigger pull charges the wand; a full charge shoots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerPull()
    {
        if (isCharging || battery.BarsLeft < 1)
            return;
        isCharging = true;
        chargeLeft = chargeTime;
    }

    private void Update()
    {
        if (!isCharging || (chargeLeft -= Time.deltaTime) > 0)
            return;
        isCharging = false;
        battery.RemoveFullBar(1);
        Shoot();
    }

    public void Shoot() => Console.WriteLine(
        $"[wand] {name} shoots a fireball: damage {damage:0.##}, blast {blastDamage:0.##} within {blastRadius:0.##} m, "
      + $"speed {speed:0.##}, lifetime {lifetime:0.##} s, knockback {knockback:0.##}, size {size:0.##}, "
      + $"battery {battery.BarsLeft}/{battery.batteryBars}");
}
