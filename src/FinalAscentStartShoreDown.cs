namespace TrueFinalAscent
{
    /// <summary>
    /// The start style of a run that starts on a descending or flat Shore block (slot 0, not a mod's):
    /// a Shore style bound to its place, so it is rebuilt when the start place changes.
    /// </summary>
    internal sealed class FinalAscentStartShoreDown : FinalAscentStartStyle
    {
        private readonly ChainInstance _place;
        private readonly bool _down;
        private readonly bool _flat;

        internal FinalAscentStartShoreDown(ChainInstance place)
        {
            _place = place;
            _down = place != null && place.Down;
            _flat = place != null && place.Flat;
        }

        internal override ChainKind Kind { get { return ChainKind.Shore; } }

        /// <summary>Whether this style was made for this place as it stands (same place, same descent and flatness).</summary>
        internal bool For(ChainInstance place)
        {
            return place != null && ReferenceEquals(place, _place) && place.Down == _down && place.Flat == _flat;
        }
    }
}
