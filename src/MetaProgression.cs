using UnityEngine;

// The player's banked Monster Cores (MC), mirrored from the server.
public class MetaProgression : MonoBehaviour
{
    public static MetaProgression Instance { get; private set; }

    public int permanentCores;

    private void Awake()
    {
        Instance = this;
    }

    // The server's new balance is canonical; mcDebited is what it charged, 0 on a cap refund.
    public void ApplyMcSpend(int mcDebited, int newMcBalance)
    {
        permanentCores = newMcBalance;
    }

    public void OverrideFromServer(SupabaseClient.ProgressionResult progression)
    {
        permanentCores = progression.permanent_cores;
    }
}
