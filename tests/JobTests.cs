/*
 * Drives the mod through a simulated game, one test per job: Host.Open loads the plugin and
 * returns the EnemyDirector, Host.Machine gives the spawned machine, and Content.Player and
 * Content.Spawn place players and enemies. Time advances through Engine.Step, through Engine.Run
 * for a given number of seconds, or through Host.Until, which runs until a condition holds within
 * a limit. Outcomes are read from Host.Log, Host.Screen, Host.Lid, distances to m.Mouth and
 * m.Inside, and component state. Tests that change static state (Builder's private tried field,
 * SemiFunc.Multiplayer, PhotonNetwork.IsMasterClient) set it back.
 */
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace SingingMachine;

// One test a job of the mod, each from the plugin loaded as BepInEx loads it.
public class JobTests
{
    [Fact]
    public void Load_and_register_builds_the_machine_from_the_Robe_with_the_settings_file()
    {
        var director = Host.Open();
        // Single both finds the machine and proves it is registered once. It sits in the
        // difficulty-3 list because Enemies.AddTo files each setup under its EnemyParent's
        // difficulty.
        var setup = director.enemiesDifficulty3.Single(s => s.name == Builder.PrefabName);
        Assert.Equal(30f, setup.rarityPreset.chance);
        var prefab = setup.spawnObjects.Single().Prefab;
        Assert.Equal("Singing Machine", prefab.GetComponent<EnemyParent>().enemyName);
        Assert.Equal(250, prefab.GetComponentInChildren<EnemyHealth>(true).health);
        // The Robe's own AI is gone and its animators, lights and Mesh renderer are off. Of the
        // colliders, only the body keeps the Phys Grab Object tag.
        Assert.Empty(prefab.GetComponentsInChildren<EnemyRobe>(true));
        Assert.All(prefab.GetComponentsInChildren<Animator>(true), a => Assert.False(a.enabled));
        Assert.All(prefab.GetComponentsInChildren<Light>(true), l => Assert.False(l.enabled));
        Assert.False(prefab.GetComponentsInChildren<Renderer>(true).Single(r => r.name == "Mesh").enabled);
        var solid = prefab.GetComponentsInChildren<Collider>(true).Where(c => c.CompareTag("Phys Grab Object"));
        Assert.Equal("Singing Machine Body", Assert.Single(solid).name);
        Assert.NotNull(prefab.GetComponentInChildren<MachineAI>(true));
    }

    [Fact]
    public void A_level_without_a_Robe_logs_the_builders_error_and_goes_on()
    {
        Host.Open();
        // The private static tried field is cleared so that the robe-less Open below reaches the
        // builder again after the first Open. The finally block sets it back to true whatever the
        // outcome.
        var tried = typeof(Builder).GetField("tried", BindingFlags.NonPublic | BindingFlags.Static);
        tried.SetValue(null, false);
        try
        {
            var director = Host.Open(robe: false);
            Assert.Contains(Host.Log, l => l.Contains("Could not find REPO's Robe enemy"));
            // The director still comes up as the live instance, and a Duck spawns a simulated
            // second later, so a failed build leaves the level running.
            Assert.True(director == EnemyDirector.instance);
            var duck = Content.Spawn("Enemy - Duck", new Vector3(3f, 0f, 0f));
            Engine.Run(1f);
            Assert.True(duck.Spawned);
        }
        finally { tried.SetValue(null, true); }
    }

    [Fact]
    public void Spawn_stands_the_machine_with_its_model_and_its_lid_shut()
    {
        Host.Open();
        var m = Host.Machine();
        var parts = m.model.GetComponentsInChildren<MeshFilter>();
        // There are exactly two meshes, base then lid, with three vertices each. The lid hangs
        // from the model at Builder.Hinge, and a lid angle of 0 means shut.
        Assert.Equal(new[] { "machine_base", "machine_lid" }, parts.Select(p => p.sharedMesh.name));
        Assert.All(parts, p => Assert.Equal(3, p.sharedMesh.vertices.Length));
        Assert.Equal("machine_lid_albedo", m.lid.GetComponent<Renderer>().sharedMaterial.GetTexture("_AlbedoTexture").name);
        Assert.Equal(m.lid.parent, m.model);
        Assert.Equal(Builder.Hinge, m.lid.localPosition);
        var glow = m.model.GetComponentInChildren<Light>(true);
        Assert.False(glow.enabled);
        Assert.Equal(0f, Host.Lid(m));
    }

    [Fact]
    public void A_lone_player_near_it_is_charmed_and_walked_to_the_trough()
    {
        Host.Open();
        var m = Host.Machine();
        // From the origin, the local player stands 5.5 m out and the other at sqrt(3² + 5.5²) ≈
        // 6.26 m. The warning shows by 1 s, and the charm follows within 1.5 s more.
        var me = Content.Player("You", new Vector3(5.5f, 0f, 0f), true);
        var them = Content.Player("Them", new Vector3(-3f, 0f, -5.5f), false);
        Engine.Run(1f);
        Assert.Contains("You hear music. Get away from it.", Host.Screen);
        Assert.True(Host.Until(() => Charm.Is(me), 1.5f));
        Assert.True(Charm.Is(them));
        Engine.Step();
        Assert.Contains("You hear the most beautiful music. You have to get closer.", Host.Screen);
        Assert.Contains("The Singing Machine has you.", Host.Screen);
        Assert.Equal("Singing Machine Eye", them.playerAvatarVisuals.playerEyes.eyeLeft.GetChild(0).name);
        Assert.Equal(0, me.playerAvatarVisuals.playerEyes.eyeLeft.childCount);
        float from = Host.Flat(me.transform.position, m.Mouth);
        Engine.Run(1f);
        Assert.True(Host.Lid(m) > 80f);
        Assert.True(Host.Flat(me.transform.position, m.Mouth) < from - 1.5f);
    }

    [Fact]
    public void A_charmed_walker_is_swallowed_ground_and_served()
    {
        Host.Open();
        var m = Host.Machine();
        var me = Content.Player("You", new Vector3(2.5f, 0f, 0f), true);
        // Starting 2.5 m out, the player is taken within 4 s. One step later the open sound plays
        // and the player sits within 0.1 m of m.Inside.
        Assert.True(Host.Until(() => m.Busy, 4f));
        Engine.Step();
        Assert.Contains(m.model.GetComponentsInChildren<AudioSource>(), a => a.name.Contains("machine_open") && a.isPlaying);
        Assert.True(Vector3.Distance(me.transform.position, m.Inside) < 0.1f);
        Engine.Run(1.7f);
        Assert.True(Mathf.Abs(Host.Lid(m)) < 2f);
        var song = m.model.GetComponentsInChildren<AudioSource>().Single(a => a.name.Contains("machine_song"));
        Assert.True(song.isPlaying && song.loop);
        Assert.True(m.model.GetComponentInChildren<Light>().enabled);
        int hp = me.playerHealth.health;
        Engine.Run(1f);
        // One simulated second inside costs exactly 16 health while the player is held in place.
        Assert.Equal(hp - 16, me.playerHealth.health);
        Assert.True(Vector3.Distance(me.transform.position, m.Inside) < 0.1f);
        Assert.True(Host.Until(() => me.deadSet, 1.5f));
        var head = me.playerDeathHead.physGrabObject.rb;
        // The death head is first lifted more than 0.5 m above the mouth, still within 0.5 m of it
        // sideways, with the lid partly open. 0.3 s later it has been thrown more than 0.5 m
        // clear, with the lid open past 60.
        Assert.True(Host.Until(() => head.position.y > m.Mouth.y + 0.5f, 3f));
        Assert.True(Host.Flat(head.position, m.Mouth) < 0.5f);
        Assert.True(Host.Lid(m) > 10f);
        Engine.Run(0.3f);
        Assert.True(Host.Flat(head.position, m.Mouth) > 0.5f);
        Assert.True(Host.Lid(m) > 60f);
        Assert.True(Host.Until(() => !m.Busy, 2f));
        Assert.Contains(m.model.GetComponentsInChildren<AudioSource>(), a => a.name.Contains("machine_close") && a.isPlaying);
        Engine.Run(1f);
        Assert.Equal(0f, Host.Lid(m));
    }

    [Fact]
    public void A_charmed_player_with_another_near_fetches_and_throws_them_in()
    {
        Host.Open();
        var m = Host.Machine();
        var me = Content.Player("You", new Vector3(3.5f, 0f, 0f), true);
        // The other player stands 7.5 m from the charmed one. The charmed player's message is
        // taken from the log text after the "(to you): " prefix.
        var them = Content.Player("Them", new Vector3(3.5f, 0f, 7.5f), false);
        Assert.True(Host.Until(() => Charm.Is(me), 3f));
        Assert.Contains("The music is stuck in your head. Someone else has to hear it.", Host.Log.Select(l => l.Split("(to you): ").Last()));
        // The charmed player carries the other to the machine and is let go once it is busy; only
        // the carried player, logged as the meal, dies.
        Assert.True(Host.Until(() => Charm.Carried(them), 6f));
        Assert.True(Host.Until(() => m.Busy, 8f));
        Assert.False(Charm.Is(me));
        Assert.Contains(Host.Log, l => l.Contains("(meal: Them)"));
        Assert.True(Host.Until(() => them.deadSet, 6f));
        Assert.False(me.deadSet);
    }

    [Fact]
    public void The_local_player_breaks_free_with_the_arrow_sequence_and_is_left_alone_a_while()
    {
        Host.Open();
        var m = Host.Machine();
        var me = Content.Player("You", new Vector3(5.5f, 0f, 0f), true);
        Assert.True(Host.Until(() => Charm.Is(me), 3f));
        Engine.Step();
        var first = Host.Sequence();
        Assert.Equal(4, first.Length);
        // This first key is always wrong: v when the sequence starts with ^, otherwise ^.
        Host.Press(first[0] == '^' ? "v" : "^");
        Engine.Run(0.5f);
        // The sequence is read again after the wrong press rather than reused from first, then
        // entered whole, which frees the player at once. Five seconds later the player is still
        // free, inside the 20 s cooldown the log names.
        Host.Press(Host.Sequence());
        Assert.False(Charm.Is(me));
        Assert.True(Host.Until(() => Host.Screen.Contains("You come to your senses."), 3f));
        Engine.Run(5f);
        Assert.False(Charm.Is(me));
        Assert.False(m.Busy);
        Assert.Contains(Host.Log, l => l.Contains("You is freed; on cooldown for 20 s"));
    }

    [Fact]
    public void Monsters_in_reach_get_yellow_eyes_or_a_glow_and_are_led_or_pulled_in_and_eaten()
    {
        Host.Open();
        var m = Host.Machine();
        var duck = Content.Spawn("Enemy - Duck", new Vector3(5f, 0f, 2f)).Enemy;
        var floater = Content.Spawn("Enemy - Floater", new Vector3(-2f, 0f, 0f)).Enemy;
        var other = Content.Spawn("Enemy - Floater", new Vector3(-3.5f, 0f, 2f)).Enemy;
        var eyes = duck.EnemyParent.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("Eye ")).ToArray();
        // One side mirrored, as rigs have it: its diamond is as big as the other's.
        eyes[1].localScale = new Vector3(-0.1f, 0.1f, 0.1f);
        Engine.Run(1.2f);
        Assert.Equal("Singing Machine Eye", eyes[0].GetChild(0).name);
        var glow = floater.CenterTransform.GetChild(0);
        Assert.Equal("Singing Machine Glow", glow.name);
        Assert.NotNull(glow.GetComponent<Light>());
        Assert.True(Host.Until(() => m.Busy, 3f));
        Engine.Step();
        // The two are compared as lossyScale within 0.001, so under the mirrored eye the diamond's
        // own x scale has to carry the opposite sign.
        Assert.True(Vector3.Distance(eyes[0].GetChild(0).lossyScale, eyes[1].GetChild(0).lossyScale) < 0.001f);
        Assert.Contains(Host.Log, l => l.Contains("(meal: Floater)"));
        // The nearest Floater, 2 m out against about 4 m and 5.4 m for the others, is the meal. It
        // is held kinematic at m.Inside and made non-kinematic again once eaten.
        Assert.True(floater.Rigidbody.rb.isKinematic);
        Assert.True(Vector3.Distance(floater.Rigidbody.rb.position, m.Inside) < 0.1f);
        // The others wait while it eats: the Duck a few metres out, the other Floater where it is.
        var waits = other.Rigidbody.rb.position;
        Engine.Run(2f);
        // While it eats, the Duck waits 2.5 to 3.5 m from the mouth and the other Floater drifts
        // less than 1 m. Within 20 s both are eaten too.
        Assert.True(Host.Flat(duck.transform.position, m.Mouth) is > 2.5f and < 3.5f);
        Assert.True(Host.Until(() => floater.Health.dead, 3f));
        Assert.True(Host.Until(() => !m.Busy, 3f));
        Assert.True(Host.Flat(other.Rigidbody.rb.position, waits) < 1f);
        Assert.False(floater.Rigidbody.rb.isKinematic);
        Assert.True(Host.Until(() => duck.Health.dead && other.Health.dead, 20f));
        Assert.Contains(Host.Log, l => l.Contains("Duck reaches it"));
    }

    [Fact]
    public void After_a_meal_it_moves_on_once_unseen_and_comes_back_reset()
    {
        Host.Open();
        var m = Host.Machine();
        var parent = m.GetComponent<Enemy>().EnemyParent;
        // The player stays far off at 20 m while the Floater 3 m away is eaten. After that meal
        // the machine despawns and logs that it moves on fed.
        Content.Player("You", new Vector3(20f, 0f, 0f), true);
        var floater = Content.Spawn("Enemy - Floater", new Vector3(-3f, 0f, 0f));
        // The Floater stays gone while the machine is away, so nothing sits in the trough when it comes back.
        floater.DespawnedTimeMin = floater.DespawnedTimeMax = 1000f;
        Assert.True(Host.Until(() => m.Busy, 5f));
        Assert.True(Host.Until(() => !m.Busy, 8f));
        Assert.True(Host.Until(() => !parent.Spawned, 6f));
        Assert.Contains(Host.Log, l => l.Contains("moves on (fed)"));
        // It comes back elsewhere, and the room it left is no longer its own.
        parent.transform.position = new Vector3(-20f, 0f, 0f);
        // Respawn may take up to 95 s. One step later the machine is idle with the lid shut, and a
        // player near its old room is still uncharmed after 2.5 s.
        Assert.True(Host.Until(() => parent.Spawned, 95f));
        Engine.Step();
        Assert.False(m.Busy);
        Assert.Equal(0f, Host.Lid(m));
        var inRoom = Content.Player("In the room", new Vector3(-5.5f, 0f, 5.5f), false);
        Engine.Run(2.5f);
        Assert.False(Charm.Is(inRoom));
    }

    [Fact]
    public void Killed_it_lets_go_of_every_charm_and_eye_and_despawns()
    {
        Host.Open();
        var m = Host.Machine();
        var them = Content.Player("Them", new Vector3(3f, 0f, 0f), false);
        var duck = Content.Spawn("Enemy - Duck", new Vector3(-6f, 0f, 4f)).Enemy;
        Assert.True(Host.Until(() => Charm.Is(them) && Eyes.HasEnemy(duck), 3f));
        // 250 damage equals the health the first test expects, so this one hit kills. A single
        // step later every charm, the Duck's eyes and the player's eye are gone, and the machine
        // is despawned.
        m.GetComponent<EnemyHealth>().Hurt(250, Vector3.down);
        Engine.Step();
        Assert.Empty(Charm.All());
        Assert.False(Eyes.HasEnemy(duck));
        Assert.Equal(0, them.playerAvatarVisuals.playerEyes.eyeLeft.childCount);
        Assert.False(m.GetComponent<Enemy>().EnemyParent.Spawned);
    }

    [Fact]
    public void In_multiplayer_the_calls_go_through_the_view_and_a_client_asks_the_host_to_be_freed()
    {
        Host.Open();
        SemiFunc.Multiplayer = true;
        var m = Host.Machine();
        var me = Content.Player("You", new Vector3(5.5f, 0f, 0f), true);
        Assert.True(Host.Until(() => Charm.Is(me), 3f));
        Engine.Step();
        // Only the key press runs as a client, so the freeing goes as a request to the host. The
        // finally block restores master status.
        Photon.Pun.PhotonNetwork.IsMasterClient = false;
        try { Host.Press(Host.Sequence()); }
        finally { Photon.Pun.PhotonNetwork.IsMasterClient = true; }
        Assert.False(Charm.Is(me));
        Assert.Contains(Host.Log, l => l.Contains("You is freed"));
        // A second player 1.3 m out (sqrt(1.2² + 0.5²)) is eaten within 12 s, so freeing the local
        // player does not stop the machine.
        var them = Content.Player("Them", new Vector3(1.2f, 0f, 0.5f), false);
        Assert.True(Host.Until(() => them.deadSet, 12f));
        SemiFunc.Multiplayer = false;
    }
}
