/*
 * Detaches one regiment from its party when it is not destroyed, shares the selected regiment's
 * party and that party allows it, then fires the game-step event. The static preview uses the same
 * check, so the hint shown matches what execution does.
 */
using Aoiti.Maps;
using Aoiti.Parties;
using System.Threading.Tasks;
using UnityEngine;
using Aoiti.UI;

public class SplitCommand : Command
{
    Regiment selectedRegiment;
    Regiment potentiallySeperableRegiment;

    public SplitCommand(Regiment selectedRegiment, Regiment seperableRegiment)
    {
        this.selectedRegiment = selectedRegiment;
        this.potentiallySeperableRegiment = seperableRegiment;
    }

    protected override async Task<CommandState> AsyncExecuter()
    {
        if (IsAvailable(selectedRegiment, potentiallySeperableRegiment))
        {
            potentiallySeperableRegiment.party.Detach(potentiallySeperableRegiment);
            // Detach runs first, so step listeners already see the split party.
            GameManager.main.OnGameStep.Invoke();
            return CommandState.Succesful;
        }
        return CommandState.Failed;
    }

    public static bool DrawPrecommandUI(Regiment selectedRegiment, Regiment potentiallySeperableRegiment, int UILayer)
    {
        Mesh quadMesh = UIManager.GenerateQuad(1f, 1f, 0.25f);

        if (IsAvailable(selectedRegiment, potentiallySeperableRegiment))
        {
            // Graphics.DrawMesh draws for one frame only, so this preview must be called every
            // frame; the quad sits half a unit below the cell.
            Graphics.DrawMesh(quadMesh, Map.main.CellToWorld(potentiallySeperableRegiment.locatedCell) + Vector3.down * 0.5f, Quaternion.identity, UIManager.main.unlockHintMaterial, UILayer);
            return true;
        }

        return false;
    }
    static bool IsAvailable(Regiment selectedRegiment, Regiment potentiallySeperableRegiment)
    {
        // Short-circuiting rejects a destroyed candidate before its party is compared or queried.
        return potentiallySeperableRegiment.IsDestroyed() == false && potentiallySeperableRegiment.party == selectedRegiment.party && potentiallySeperableRegiment.party.IsDetachable(potentiallySeperableRegiment);
    }
}
