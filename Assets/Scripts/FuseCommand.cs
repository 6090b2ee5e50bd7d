/*
 * Merges one regiment's party into another's within the same faction. AsyncExecuter and
 * DrawPrecommandUI share the IsAvailable check, so the hint drawn before the command matches
 * whether executing it will succeed.
 */
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.Parties;
using Aoiti.Maps;
using Aoiti.UI;

public class FuseCommand : Command
{
    Regiment selectedRegiment, potentiallyFusableRegiment;

    public FuseCommand(Regiment selectedRegiment, Regiment targetRegiment)
    {
        this.selectedRegiment = selectedRegiment;
        potentiallyFusableRegiment = targetRegiment;
    }
    protected override async Task<CommandState> AsyncExecuter()
    {
        // Defaults to Failed, so an unavailable pair returns without changing either party.
        CommandState returnState = CommandState.Failed;
        if (IsAvailable(selectedRegiment, potentiallyFusableRegiment))
        {
            // The target's party absorbs the selected regiment's party, not the other way round.
            potentiallyFusableRegiment.party.Fuse(selectedRegiment.party);
            returnState = CommandState.Succesful;
        }

        return returnState;
    }

    #region logic and UI
    public static bool DrawPrecommandUI(Regiment selectedRegiment, Regiment potentiallyFusableRegiment, int UILayer)
    {
        var hintQuad = UIManager.GenerateQuad(1.0f, 1.0f, 0.25f, 0f);

        if (IsAvailable(selectedRegiment, potentiallyFusableRegiment))
        {
            // The hint is drawn half a unit below the target cell's world position, and the return
            // value tells the caller whether fusing is possible.
            Graphics.DrawMesh(hintQuad, Map.main.CellToWorld(potentiallyFusableRegiment.locatedCell) + Vector3.down * 0.5f, Quaternion.identity, UIManager.main.lockHintMaterial, UILayer);
            return true;
        }
        return false;
    }

    private static bool IsAvailable(Regiment selectedRegiment, Regiment potentiallyFusableRegiment)
    {
        return !potentiallyFusableRegiment.IsDestroyed() && potentiallyFusableRegiment.party != selectedRegiment.party
                    && potentiallyFusableRegiment.party.faction == selectedRegiment.party.faction
                    && potentiallyFusableRegiment.party.IsFusable(selectedRegiment.party);
    }
    #endregion
}
