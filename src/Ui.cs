using UnityEngine;

namespace SingingMachine;

// What the local player sees of the machine, drawn with IMGUI by one small component that lives across levels.
// Each call renews what it shows, so it goes once the callers stop.
internal class Ui : MonoBehaviour
{
    static Ui ui;
    float warned = -9f, struggled = -9f, strength;
    bool building;
    int[] run = new int[0];
    int at;

    static Ui Get()
    {
        if (!ui)
        {
            var go = new GameObject("Singing Machine UI");
            DontDestroyOnLoad(go);
            ui = go.AddComponent<Ui>();
        }
        return ui;
    }

    // A charm on you, or one still building on you.
    internal static void Warning(float amount, bool building = false)
    {
        var u = Get();
        u.warned = Time.time;
        u.strength = amount;
        u.building = building;
    }

    // The key sequence (0 up, 1 right, 2 down, 3 left) and how many keys are in.
    internal static void Minigame(int[] run, int at)
    {
        var u = Get();
        u.struggled = Time.time;
        u.run = run;
        u.at = at;
    }

    void OnGUI()
    {
        float y = Screen.height * 0.25f;
        // Shown while renewed: a frame or two without a call takes it down.
        if (Time.time - warned < 0.1f)
        {
            GUI.color = new Color(1f, 0.85f, 0.25f, strength);
            Line(building ? "You hear music. Get away from it." : "The Singing Machine has you.", ref y);
        }
        GUI.color = Color.white;
        if (Time.time - struggled < 0.1f && run.Length > 0)
        {
            var keys = "Break free:";
            for (int i = 0; i < run.Length; i++) keys += (i == at ? " | " : " ") + Charm.Arrow[run[i]];
            Line(at >= run.Length ? keys + " |" : keys, ref y);
        }
        if (Tell.Now != null) Line(Tell.Now, ref y);
    }

    static void Line(string text, ref float y)
    {
        GUI.Label(new Rect(Screen.width * 0.5f - 300f, y, 600f, 30f), text);
        y += 32f;
    }
}
