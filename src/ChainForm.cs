namespace TrueFinalAscent
{
    // How a chain block is turned: climbed up (the vanilla way), laid flat, or climbed down
    // (ChainBlock.Form; Down wins over Flat).
    internal enum ChainForm : byte
    {
        Up = 0,
        Flat = 1,
        Down = 2
    }
}
