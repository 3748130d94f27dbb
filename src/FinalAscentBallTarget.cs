using UnityEngine;

namespace TrueFinalAscent;

/// <summary>
/// Interact volume on a rolling player: it hands everything on to the character's own interactible
/// while the whole-run ball mode is on.
/// </summary>
internal sealed class FinalAscentBallTarget : MonoBehaviour, IInteractible
{
    internal Character Owner;

    /// <summary>
    /// Null whenever the owner or its refs are missing; every member below falls back to this
    /// object's own transform or empty text.
    /// </summary>
    private CharacterInteractible Real => Owner != null && Owner.refs != null ? Owner.refs.interactible : null;

    public bool IsInteractible(Character interactor)
    {
        CharacterInteractible real = Real;
        // Only offered in whole-run mode, and never to the rolling player itself.
        return FinalAscentBallMode.Whole && real != null && interactor != Owner && real.IsInteractible(interactor);
    }

    public void Interact(Character interactor) { CharacterInteractible real = Real; if (real != null) { real.Interact(interactor); } }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => Real != null ? Real.Center() : transform.position;
    public Transform GetTransform() => Real != null ? Real.GetTransform() : transform;
    public string GetInteractionText() => Real != null ? Real.GetInteractionText() : "";
    public string GetName() => Real != null ? Real.GetName() : "";
}
