using UnityEngine;
using UnityEngine.AI;

namespace SingingMachine;

/// <summary>
/// Holds a monster at a target point: each frame it overrides the monster's agent speed through the
/// game's own agent control and re-points it at the target. The hold lapses shortly after the last
/// call to Hold, when it is released, or when the monster or its agent goes away.
/// </summary>
[DefaultExecutionOrder(10000)]
internal class Lure : MonoBehaviour
{
    private Enemy enemy;
    private Vector3 target;
    // The hold ends at this time unless Hold is called again.
    private float until;

    /// <summary>
    /// Each call renews the hold for 0.4 seconds, so callers must repeat it at least that often; an
    /// existing Lure is reused, keeping one per enemy.
    /// </summary>
    internal static void Hold(Enemy e, Vector3 to)
    {
        var l = e.GetComponent<Lure>();
        if (!l)
        {
            l = e.gameObject.AddComponent<Lure>();
        }
        l.enemy = e;
        // Snap the target onto the nav mesh so the agent can path to it.
        if (NavMesh.SamplePosition(to, out var hit, 3f, NavMesh.AllAreas))
        {
            to = hit.position;
        }
        l.target = to;
        // Expires shortly unless renewed.
        l.until = Time.time + 0.4f;
    }

    internal static void Release(Enemy e)
    {
        var l = e ? e.GetComponent<Lure>() : null;
        if (l)
        {
            Destroy(l);
        }
    }

    private void Update()
    {
        if (!enemy || Time.time > until || !enemy.HasNavMeshAgent || !enemy.NavMeshAgent)
        {
            Destroy(this);
            return;
        }
        var nav = enemy.NavMeshAgent;
        // The component stays; the hold still ends once until passes.
        if (!nav.Agent)
        {
            return;
        }

        // An inactive agent cannot path at all.
        if (nav.IsDisabled())
        {
            nav.Enable();
        }
        if (nav.IsStopped())
        {
            nav.Stop(0f);
        }
        // Speed is 70% of default but at least 1.5: default 3 gives 2.1, default 1 gives 1.5.
        nav.OverrideAgent(Mathf.Max(1.5f, nav.DefaultSpeed * 0.7f),
            Mathf.Max(4f, nav.DefaultAcceleration), 0.3f);
        if (!nav.Agent.enabled || !nav.Agent.isOnNavMesh)
        {
            return;
        }
        // Leave a path that is already under way alone: re-stating it every frame only
        // makes the monster twitch without changing where it ends up.
        var dest = nav.Agent.destination;
        // 0.25 is squared, so the destination is redirected only when it drifts more than 0.5
        // units from the target.
        if ((!nav.Agent.hasPath && !nav.Agent.pathPending) || (dest - target).sqrMagnitude > 0.25f)
        {
            nav.SetDestination(target);
        }
    }
}
