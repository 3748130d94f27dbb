namespace TrueFinalAscent
{
    // One modifier the ghosts can vote onto the coming weather (FinalAscentGhostVote.Mods): its key,
    // the cluster it is drawn from and the tone its button is painted in.
    internal sealed class GhostMod
    {
        internal string Key;
        internal WeatherCluster Cluster;
        internal GhostTone Tone;
    }
}
