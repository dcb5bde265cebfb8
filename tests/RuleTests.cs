/*
 * Exercises the machine's rules scene by scene. Each case starts with Host.Open and Host.Machine,
 * adds players or monsters through Content, then lets time pass with Engine.Run or waits with
 * Host.Until. It then checks the result through Charm, Eyes, the screen and Host.Log. A test that
 * checks two cases calls Host.Open and Host.Machine again before the second one.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SingingMachine;

// The rules the jobs rest on, where a fault could hide.
public class RuleTests
{
    [Fact]
    public void The_charm_reaches_by_near_range_or_by_room_and_not_past_them_or_across_floors()
    {
        Host.Open();
        // The machine stands at x=20. Near is 3.5 units from it and must be charmed, while Far is
        // 5 units away and must not be, so the near range lies between those two distances.
        Host.Machine(new Vector3(20f, 0f, 0f));
        var near = Content.Player("Near", new Vector3(23.5f, 0f, 0f), false);
        var far = Content.Player("Far", new Vector3(15f, 0f, 0f), false);
        Engine.Run(2.5f);
        Assert.True(Charm.Is(near));
        Assert.False(Charm.Is(far));

        Host.Open();
        Host.Machine();
        // With the machine at its default spot, these three players test the room rule: one inside
        // the room, one outside at x=-9, and one at room-like x and z but 3 units up, which must
        // fail because it is on another floor.
        var inRoom = Content.Player("In the room", new Vector3(-5.5f, 0f, -5.5f), false);
        var outside = Content.Player("Outside", new Vector3(-9f, 0f, 0f), false);
        var upstairs = Content.Player("Upstairs", new Vector3(-5.5f, 3f, 5.5f), false);
        Engine.Run(2.5f);
        Assert.True(Charm.Is(inRoom));
        Assert.False(Charm.Is(outside));
        Assert.False(Charm.Is(upstairs));
    }

    [Fact]
    public void With_a_carrier_under_way_the_next_charmed_player_walks()
    {
        Host.Open();
        Host.Machine();
        var carrier = Content.Player("Carrier", new Vector3(3.5f, 0f, 0f), false);
        var carried = Content.Player("Carried", new Vector3(3.5f, 0f, 7.5f), false);
        Assert.True(Host.Until(() => Charm.Is(carrier), 3f));
        // The walker is added only after the carrier is charmed, so it becomes the next charmed
        // player while a carry is under way and must get Walk mode.
        var walker = Content.Player("Walker", new Vector3(-3.5f, 0f, 0f), false);
        Assert.True(Host.Until(() => Charm.Is(walker), 3f));
        // Charm.All is copied into a dictionary keyed by player, so each player's mode and partner
        // can be looked up.
        var info = Charm.All().ToDictionary(kv => kv.Key, kv => kv.Value);
        Assert.Equal(Charm.Mode.Carry, info[carrier].mode);
        Assert.Equal(carried, info[carrier].other);
        Assert.Equal(Charm.Mode.Walk, info[walker].mode);
    }

    [Fact]
    public void A_wrong_key_starts_a_new_sequence_and_a_hit_or_a_tumble_breaks_the_spell()
    {
        Host.Open();
        Host.Machine();
        var me = Content.Player("You", new Vector3(5.5f, 0f, 0f), true);
        Assert.True(Host.Until(() => Charm.Is(me), 3f));
        Engine.Step();
        var keys = Host.Sequence();
        // A correct first key must shorten the sequence by exactly one: the remaining keys must
        // equal keys without its first character.
        Host.Press(keys.Substring(0, 1));
        Assert.Equal(keys.Substring(1), Host.Sequence());
        // This always presses a key that differs from the second one, 'v' when it is '^' and '^'
        // otherwise. Half a second later a fresh sequence of four keys must be shown.
        Host.Press(keys[1] == '^' ? "v" : "^");
        Engine.Run(0.5f);
        Assert.Equal(4, Host.Sequence().Length);
        // Damage of 5 must break the spell within 0.1 seconds and write the knock-out line to the
        // log.
        me.playerHealth.Hurt(5);
        Engine.Run(0.1f);
        Assert.False(Charm.Is(me));
        Assert.Contains(Host.Log, l => l.Contains("The blow knocks the music out of your head."));

        Host.Open();
        Host.Machine();
        me = Content.Player("You", new Vector3(5.5f, 0f, 0f), true);
        Assert.True(Host.Until(() => Charm.Is(me), 3f));
        // A tumble request must break the spell the same way a hit does.
        me.tumble.TumbleRequest(true, false);
        Engine.Run(0.1f);
        Assert.False(Charm.Is(me));
    }

    [Fact]
    public void A_carried_player_who_breaks_free_is_dropped_and_not_taken_again_while_cooling_down()
    {
        Host.Open();
        Host.Machine();
        var carrier = Content.Player("Carrier", new Vector3(3.5f, 0f, 6.5f), false);
        // The carrier and this player stand 1.1 units apart on z.
        var me = Content.Player("You", new Vector3(3.5f, 0f, 7.6f), true);
        Assert.True(Host.Until(() => Charm.Carried(me), 3f));
        // A carried player must be tumbling 0.2 seconds in, and the Break free prompt must show
        // within one second.
        Engine.Run(0.2f);
        Assert.True(me.isTumbling);
        Assert.True(Host.Until(() => Host.Screen.Contains("Break free"), 1f));
        Host.Press(Host.Sequence());
        Assert.False(Charm.Carried(me));
        // Three more seconds pass without a new carry, which checks the cooldown after wriggling
        // free.
        Engine.Run(3f);
        Assert.False(Charm.Carried(me));
        Assert.Contains(Host.Log, l => l.Contains("(to you): You wriggle free."));
    }

    [Fact]
    public void Anyone_touching_the_trough_while_the_lid_is_up_is_eaten()
    {
        Host.Open();
        var m = Host.Machine();
        Content.Player("Charmed", new Vector3(-5.5f, 0f, 5.5f), false);
        Assert.True(Host.Until(() => Host.Lid(m) > 80f, 4f));
        // The passer is placed at (0.6, 0, 0.5) only once the lid is above 80, and being eaten
        // shows as m.Busy turning true within half a second.
        var passer = Content.Player("Passer", new Vector3(0.6f, 0f, 0.5f), false);
        Assert.True(Host.Until(() => m.Busy, 0.5f));
        Assert.Contains(Host.Log, l => l.Contains("Passer touches it while it's open; eaten."));
    }

    [Fact]
    public void A_monster_out_of_reach_loses_its_eyes()
    {
        Host.Open();
        Host.Machine();
        var duck = Content.Spawn("Enemy - Duck", new Vector3(6f, 0f, 4f)).Enemy;
        Assert.True(Host.Until(() => Eyes.HasEnemy(duck), 2f));
        // Warping the duck to x=30 puts it out of reach. Half a second later its eye must be gone
        // both from Eyes and from the duck's child transforms.
        duck.NavMeshAgent.Agent.Warp(new Vector3(30f, 0f, 0f));
        Engine.Run(0.5f);
        Assert.False(Eyes.HasEnemy(duck));
        Assert.DoesNotContain(duck.EnemyParent.GetComponentsInChildren<Transform>(), t => t.name == "Singing Machine Eye");
    }

    [Fact]
    public void Effect_materials_come_from_a_gun_particle_material_or_else_the_fallback_shader()
    {
        Host.Open();
        // With the gun prefabs loadable, the material uses the game's particle shader.
        Assert.Equal("Game/Particles Unlit Additive", EffectMaterials.Mat("machine_eye").shader.name);
        var guns = new[] { "Items/Item Gun Handgun", "Items/Item Gun Shotgun" }.Select(p => (p, g: Resources.Load<GameObject>(p))).ToArray();
        var statics = typeof(EffectMaterials).GetFields(BindingFlags.NonPublic | BindingFlags.Static);
        // Resets the private statics templateTried, template and mats through reflection, so the
        // next Mat call looks for its template again instead of reusing earlier results.
        void Forget()
        {
            statics.Single(f => f.Name == "templateTried").SetValue(null, false);
            statics.Single(f => f.Name == "template").SetValue(null, null);
            ((System.Collections.IDictionary)statics.Single(f => f.Name == "mats").GetValue(null)).Clear();
        }
        try
        {
            // Putting null at both gun paths leaves no template. The fallback shader must then be
            // used, with render queue 3100 and a texture named after the effect.
            foreach (var (p, _) in guns) Resources.Put(p, null);
            Forget();
            var m = EffectMaterials.Mat("machine_eye");
            Assert.Equal("Particles/Standard Unlit", m.shader.name);
            Assert.Equal(3100, m.renderQueue);
            Assert.Equal("machine_eye", m.mainTexture.name);
        }
        finally
        {
            // Restores the gun prefabs and clears the statics again, so later Mat calls get the
            // normal material.
            foreach (var (p, g) in guns) Resources.Put(p, g);
            Forget();
        }
    }

    [Fact]
    public void Seen_from_afar_it_stays_and_unfed_it_leaves_once_nobody_sees_it()
    {
        Host.Open();
        var m = Host.Machine();
        var parent = m.GetComponent<Enemy>().EnemyParent;
        var watcher = Content.Player("Watcher", new Vector3(0f, 0f, -15f), false);
        // A watcher 15 units away on z keeps the machine spawned through 45 seconds. Once the
        // watcher moves to x=20, the machine must leave within 2 seconds.
        Engine.Run(45f, 0.1f);
        Assert.True(parent.Spawned);
        watcher.transform.position = new Vector3(20f, 0f, 0f);
        Assert.True(Host.Until(() => !parent.Spawned, 2f));
        Assert.Contains(Host.Log, l => l.Contains("moves on (no one came)"));
    }
}
