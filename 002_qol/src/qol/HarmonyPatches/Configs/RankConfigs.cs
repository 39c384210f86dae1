namespace qol.HarmonyPatches.Configs;

public static class RankConfigs
{
    // Score needed for each rank, lowest first (RankThresholdPatch writes it into Player.rankThresholds).
    public static readonly int[] RankThresholds = new int[0];
}
