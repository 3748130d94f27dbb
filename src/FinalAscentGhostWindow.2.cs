/*
 * Menu window that stays closed at start, shows the cursor and blocks player input while open, and
 * closes on cancel or pause.
 */
namespace TrueFinalAscent;

internal sealed class FinalAscentGhostWindow : MenuWindow
{
    public override bool openOnStart => false;

    public override bool showCursorWhileOpen => true;

    public override bool blocksPlayerInput => true;

    public override bool closeOnUICancel => true;

    public override bool closeOnPause => true;

    public override bool selectOnOpen => false;
}
